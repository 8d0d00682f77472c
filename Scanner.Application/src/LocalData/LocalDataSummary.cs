/*
 * Immutable snapshot of one data source's identity, display text and item count.
 */
namespace Scanner.Application.Features.LocalData;

public sealed record LocalDataSummary(string Id, string Title, string Description, int Count);
