/*
 * Holds one device setting compared with a template target, and derives a localized status label
 * and a caution flag from its flags.
 */
using Scanner.Desktop.Localization;

namespace Scanner.Desktop.Features.Template;

public sealed record TemplateDeviceComparisonRow(
    string Name,
    string CurrentValue,
    string TargetValue,
    string Source,
    bool CurrentValueUnknown,
    bool MatchesTarget,
    bool IsBlocked,
    string BlockedReason)
{
    /// <summary>
    /// Checks run in order: blocked, then unknown, then match, so an unknown value never reports as
    /// matching.
    /// </summary>
    public string Status => IsBlocked ? UiText.Get("无法应用") : CurrentValueUnknown ? UiText.Get("当前值未知") : MatchesTarget ? UiText.Get("值相同") : UiText.Get("值不同");

    /// <summary>
    /// This ignores IsBlocked, so a blocked row is a caution only when its value is unknown or
    /// differs.
    /// </summary>
    public bool IsCaution => CurrentValueUnknown || !MatchesTarget;
}
