/*
 * Declares manual catalog records: named entries with a link and an optional image, grouped under
 * titles.
 */
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;

namespace Scanner.Desktop.Features.Support;

public sealed record ManualCatalogEntry(string Name, string Url, string? ImagePath = null);

public sealed record ManualCatalogGroup(string Title, IReadOnlyList<ManualCatalogEntry> Entries);
