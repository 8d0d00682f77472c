/*
 * Models the manual catalog as titled groups of named links. It is deserialized once from the
 * ResourceText JSON and cached, and ToString returns the display text.
 */
using System.Text.Json;

namespace Scanner.Desktop.Features.Support;

public sealed record ManualCatalogEntry(string Name, string Url)
{
    public override string ToString() => Name;
}

public sealed record ManualCatalogGroup(string Title, IReadOnlyList<ManualCatalogEntry> Entries)
{
    public override string ToString() => Title;
}

public static partial class ManualCatalog
{
    private static IReadOnlyList<ManualCatalogGroup>? _groups;

    /// <summary>
    /// The first read parses and caches the list. A JSON literal null throws instead of yielding a
    /// null catalog.
    /// </summary>
    public static IReadOnlyList<ManualCatalogGroup> Groups => _groups ??=
        JsonSerializer.Deserialize<List<ManualCatalogGroup>>(ResourceText)
        ?? throw new InvalidOperationException("静态手册资源无效。");

    public static int EntryCount => Groups.Sum(group => group.Entries.Count);
}
