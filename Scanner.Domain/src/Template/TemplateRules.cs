/*
 * Defines template records and the checks run on a proposed template. Validate collects every
 * problem instead of stopping at the first one, and passes each message through a translate
 * function. The shorter overload leaves messages unchanged.
 */
namespace Scanner.Domain.Template;
public sealed record TemplateTarget(string EntryKey, string Name, string ValueKind, string TargetValue);
public sealed record TemplateDefinition(string Id, string Name, string ModelScope, IReadOnlyList<TemplateTarget> Targets, bool IsExample, DateTimeOffset UpdatedAt)
{ public string? SdkModelKey { get; init; } public string? SdkTransport { get; init; } }
public sealed record TemplateDifference(string Name, string EntryKey, string TargetValue, string CurrentValue = "未知", string Source = "Unknown · 尚无设备读取证据");
public sealed record TemplateItemResult(string Name, string EntryKey, string Status);
public sealed record TemplateApplyReport(string Status, IReadOnlyList<TemplateItemResult> Items);
public static class TemplateRules
{
    public static IReadOnlyList<string> Validate(string name, string modelScope, IReadOnlyList<TemplateTarget> targets)
        => Validate(name, modelScope, targets, static message => message);
    public static IReadOnlyList<string> Validate(
        string name,
        string modelScope,
        IReadOnlyList<TemplateTarget> targets,
        Func<string, string> translate)
    {
        var errors = new List<string>();
        // Length is measured after trimming, so surrounding spaces do not count toward the
        // 80-character limit.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 80) errors.Add(translate("模板名称必须为 1–80 个字符。"));
        if (string.IsNullOrWhiteSpace(modelScope) || modelScope.Trim().Length > 80) errors.Add(translate("请填写 1–80 个字符的目标范围。"));
        if (targets.Count == 0) errors.Add(translate("至少添加一个设置目标。"));
        if (targets.Count > 100) errors.Add(translate("模板最多包含 100 个目标。"));
        // Each target adds at most one error, prefixed with its display name, because
        // ValidateTarget returns only the first rule it breaks.
        foreach (var target in targets)
            if (ValidateTarget(target) is { } error)
                errors.Add($"{target.Name}: {translate(error)}");
        // Keys are trimmed and compared ordinally, so "A" and "a" are treated as different keys.
        if (targets.Select(x => x.EntryKey.Trim()).Distinct(StringComparer.Ordinal).Count() != targets.Count)
            errors.Add(translate("EntryKey 不可重复。"));
        return errors;
    }
    /// <summary>
    /// Returns null when the target is valid, otherwise an untranslated message.
    /// </summary>
    public static string? ValidateTarget(TemplateTarget target)
    {
        if (string.IsNullOrWhiteSpace(target.EntryKey) || target.EntryKey.Length > 120 || target.EntryKey.Any(char.IsWhiteSpace))
            return "EntryKey 必须为 1–120 个不含空白的字符。";
        // A name over 80 characters passes only when it equals the entry key, which is capped at
        // 120.
        if (string.IsNullOrWhiteSpace(target.Name) || (target.Name.Length > 80 && target.Name != target.EntryKey))
            return "显示名称必须为 1–80 个字符。";
        // ValueKind must match exactly. Text accepts an empty value but Choice does not.
        return target.ValueKind switch
        {
            "Integer" => int.TryParse(target.TargetValue, out _) ? null : "请输入有效的 32 位整数。",
            "Boolean" => bool.TryParse(target.TargetValue, out _) ? null : "布尔值请填写 true 或 false。",
            "Text" => target.TargetValue.Length <= 200 ? null : "文本不能超过 200 个字符。",
            "Choice" => string.IsNullOrWhiteSpace(target.TargetValue) || target.TargetValue.Length > 200 ? "请选择有效的设置值。" : null,
            _ => "设置值类型不受支持。"
        };
    }
}
