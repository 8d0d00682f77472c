/*
 * Contract for a local data store that reports its count, summarizes its entries and clears
 * asynchronously.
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
