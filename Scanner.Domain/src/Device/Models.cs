/*
 * Immutable records for the device layer: a recently connected device with a formatted detail
 * line, setting definitions that check a candidate value against their kind, and results for
 * setting attempts, previews and quick actions.
 */
namespace Scanner.Domain.Device;

public sealed record RecentDevice(DiscoveredDevice Device, DateTimeOffset LastConnectedAt)
{
    public string DisplayName => Device.DisplayName;

    public string Detail => $"{Device.DisplayModel} · {LastConnectedAt.ToLocalTime():MM-dd HH:mm} · {(Device.IsPreview ? "当前会话示例历史" : "当前会话历史")}";

    /// <summary>
    /// Carries the known model from a previous entry with the same device Id into this one,
    /// returning this unchanged when there is no such entry or its model is not known.
    /// </summary>
    public RecentDevice PreserveRecordedModel(RecentDevice? previous)
    {
        if (previous is null || previous.Device.Id != Device.Id || !DeviceModelName.IsKnown(previous.Device.Model))
            return this;
        // When both models are known, the previous one is kept only if this model was set manually
        // and the previous was not; an unknown current model is always replaced.
        if (DeviceModelName.IsKnown(Device.Model))
        {
            if (Device.ModelSource != DeviceModelSource.Manual || previous.Device.ModelSource == DeviceModelSource.Manual)
                return this;
        }

        return this with
        {
            Device = Device with
            {
                DisplayName = previous.Device.DisplayName,
                Model = previous.Device.Model,
                ModelSource = previous.Device.ModelSource
            }
        };
    }
}

public sealed record DeviceSettingAttempt(string EntryKey, string Label, string TargetValue, DeviceSettingAttemptState State, string Message, DateTimeOffset Timestamp);

public sealed record DeviceSettingDefinition(string EntryKey, string Group, string Label, string Description, DeviceSettingKind Kind, string SuggestedValue, IReadOnlyList<string> Choices, int Minimum = 0, int Maximum = 100, string? CurrentValue = null, string CurrentValueSource = "Unknown")
{
    public string? Validate(string value) => Validate(value, message => message.ToString());

    /// <summary>
    /// Returns null when the value passes, otherwise the first failing check's message built
    /// through format, so callers can localize the interpolated text.
    /// </summary>
    public string? Validate(string value, Func<FormattableString, string> format)
    {
        if (Kind == DeviceSettingKind.Choice && !Choices.Contains(value)) return format($"请选择有效选项。");
        if (Kind == DeviceSettingKind.Integer && (!int.TryParse(value, out var number) || number < Minimum || number > Maximum)) return format($"请输入 {Minimum}–{Maximum} 之间的整数。");
        // For Text, Minimum bounds the trimmed length while Maximum bounds the untrimmed length.
        if (Kind == DeviceSettingKind.Text && value.Trim().Length < Minimum) return format($"至少输入 {Minimum} 个有效字符。");
        if (Kind == DeviceSettingKind.Text && value.Length > Maximum) return format($"最多输入 {Maximum} 个字符。");
        return null;
    }
}

public sealed record DeviceSettingPreview(string EntryKey, string Label, string TargetValue, string CurrentValueSource);
public sealed record DeviceQuickActionResult(DeviceQuickAction Action, DeviceSettingAttemptState State, string Message);
