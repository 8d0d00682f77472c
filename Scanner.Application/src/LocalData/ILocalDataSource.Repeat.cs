/*
 * Contract for a named local data set with an id, title, description, count, summaries and async
 * clear.
 */
namespace Scanner.Application.Features.LocalData;

public interface ILocalDataSource
{
    string Id { get; }

    string Title { get; }

    string Description { get; }

    int Count { get; }

    IReadOnlyList<string> ReadSummaries();

    Task ClearAsync();
}
