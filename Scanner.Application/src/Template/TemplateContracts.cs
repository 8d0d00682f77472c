/*
 * Holds the records the template feature passes around: preview history entries with localized
 * result labels, template models, per-target setting codes with payload and error fields, and
 * import drafts.
 */
using Scanner.Application.Shared;
namespace Scanner.Application.Features.Template;
public sealed record OfflinePreviewHistoryEntry(
    DateTimeOffset HappenedAt, string? TemplateId, int ItemCount, string Action, string Result)
{
    /// <summary>The template's current name, filled in by the page; the id where it was deleted.</summary>
    public string? TemplateName { get; init; }

    /// <summary>
    /// Unmatched Result codes map to the unknown-preview label instead of throwing.
    /// </summary>
    public string ResultLabel => Result switch
    {
        "PreviewOnly" => WorkspaceText.Get("仅步骤预览"), "PreviewSaved" => WorkspaceText.Get("文字预览已保存 · 非设备交付"),
        "PreviewCopied" => WorkspaceText.Get("文字预览已复制 · 非设备交付"), "Cancelled" => WorkspaceText.Get("用户已取消 · 未保存"),
        "Failed" => WorkspaceText.Get("操作失败 · 未交付"), _ => WorkspaceText.Get("预览结果未知")
    };
}
public sealed record TemplateModel(string ModelKey, string DisplayName, string? Transport = null)
{
    /// <summary>
    /// Replaces the record's generated ToString, so text conversion shows only DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;
}
public sealed record TemplateSettingCode(
    Scanner.Domain.Template.TemplateTarget Target, string CodeKey, string? Symbology, string? Payload, string? Error)
{
    /// <summary>
    /// Init-only outside the positional list, so deconstruction skips it, though record equality
    /// still compares it.
    /// </summary>
    public string? Transport { get; init; }
}
public sealed record TemplateImportDraft(
    string Name, string ModelScope, IReadOnlyList<Scanner.Domain.Template.TemplateTarget> Targets, TemplateModel? Model);
