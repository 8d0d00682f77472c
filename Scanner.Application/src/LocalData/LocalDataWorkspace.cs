/*
 * Aggregates a fixed list of local data sources and addresses each one by Id to summarize it, list
 * its details or clear it.
 */
using Scanner.Application.Shared;

namespace Scanner.Application.Features.LocalData;

public sealed class LocalDataWorkspace(IReadOnlyList<ILocalDataSource> sources)
{
    public IReadOnlyList<LocalDataSummary> ReadSummary() =>
        sources.Select(source => new LocalDataSummary(source.Id, source.Title, source.Description, source.Count)).ToArray();

    /// <summary>
    /// An Id that matches no source yields an empty list, and when Ids repeat only the first
    /// matching source is read.
    /// </summary>
    public IReadOnlyList<string> ReadDetails(string id) =>
        sources.FirstOrDefault(source => source.Id == id)?.ReadSummaries() ?? Array.Empty<string>();

    public async Task<int> ClearAsync(IReadOnlyCollection<string> ids)
    {
        var selected = sources.Where(source => ids.Contains(source.Id)).ToArray();
        // The counts are summed before clearing, so the result reflects each source's count as it
        // stood beforehand, and requested ids that match no source add nothing.
        var count = selected.Sum(source => source.Count);
        foreach (var source in selected)
        {
            // Sources are cleared one at a time in list order, so an exception stops the loop and
            // leaves the remaining sources uncleared.
            await source.ClearAsync();
        }
        return count;
    }
}
