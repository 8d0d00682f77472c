/*
 * Immutable records for an exported set of setting codes: one header document plus its per-code
 * items.
 */
using System.Text.Json;
using Scanner.Domain.Template;

namespace Scanner.Application.Features.Template;

public sealed record SettingCodeExportDocument(string TemplateName, string Model, DateTimeOffset ExportedAt, IReadOnlyList<SettingCodeExportItem> Items);

public sealed record SettingCodeExportItem(string Name, string TargetValue, string Symbology, string Payload);
