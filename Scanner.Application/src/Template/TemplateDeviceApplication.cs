/*
 * Checks whether a template's target settings can be applied to one connected live device, shows
 * each target's current device value next to it, and then writes the targets in one batch.
 * PreviewAsync runs the gate checks in GetBlockingReason, matches each target to a configuration
 * entry of the session in BuildPlan, reads the current values and returns a preview. ApplyAsync
 * takes that preview, repeats the gates and the plan, then writes each planned value and reports
 * per-item progress. Both methods keep the session they started with and compare it by reference
 * after each await to detect a reconnect. All device access goes through the shared
 * LiveDeviceWorkspace.
 */
using Scanner.Application.Features.Device;
using Scanner.Application.Shared;
using Scanner.Domain.Device;
using Scanner.Domain.Template;

namespace Scanner.Application.Features.Template;

public sealed class TemplateDeviceApplication
{
    /// <summary>
    /// Shared workspace that owns the device list, the change notification and all configuration
    /// reads and writes; this class holds no other state.
    /// </summary>
    private readonly LiveDeviceWorkspace _devices;

    public TemplateDeviceApplication(LiveDeviceWorkspace devices) =>
        _devices = devices;

    public IReadOnlyList<LiveDevice> Devices => _devices.Devices;

    /// <summary>
    /// Subscriptions are passed straight through to the workspace event, so handlers are attached
    /// to the workspace itself.
    /// </summary>
    public event EventHandler? Changed
    {
        add => _devices.Changed += value;
        remove => _devices.Changed -= value;
    }

    /// <summary>
    /// True only when the device has a session, the template names a model key, and the workspace
    /// reports that key compatible with the session's device model.
    /// </summary>
    public bool MatchesModel(TemplateDefinition template, LiveDevice device) =>
        device.Session is { } session &&
        template.SdkModelKey is { } modelKey &&
        _devices.IsTemplateModelCompatible(modelKey, session.Device.Model);

    public async Task<TemplateDevicePreview> PreviewAsync(
        TemplateDefinition template,
        LiveDevice device,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var targets = template.Targets.ToArray();
        var session = device.Session;
        // When blocked, every target still gets a preview item with no reading, so the caller can
        // show the reason next to each one.
        var blockedReason = GetBlockingReason(template, device, session);
        if (blockedReason is not null || session is null)
        {
            var blockedItems = targets
                .Select(target => CreatePreviewItem(target, null, blockedReason))
                .ToArray();
            return new(template, device, session, targets, blockedItems, blockedReason);
        }

        // Plan items keep the order of the targets, and ApplyAsync relies on that same ordering.
        var plan = BuildPlan(device, session, targets);
        // Blocked items with no entry are dropped by OfType, and entries the session cannot read
        // are skipped, so they show as unknown.
        var entries = plan
            .Select(item => item.Entry)
            .OfType<DeviceConfigurationEntry>()
            .Where(entry => _devices.SupportsConfigurationOperation(
                device, session, entry, write: false))
            .ToArray();
        // Ordinal keys because entry keys are compared exactly, as in BuildPlan.
        var readings = new Dictionary<string, DeviceConfigurationReading>(StringComparer.Ordinal);
        await _devices.ReadConfigurationBatchAsync(
            device, session, entries,
            (entry, result) =>
            {
                // Only successful readings from a typed SDK refresh count as evidence; readings
                // from any other source are ignored, so that item keeps an unknown current value.
                if (!result.Failed && result.Reading is { Source: DeviceConfigurationValueSource.SdkTypedRefresh } reading)
                    readings[entry.EntryKey] = reading;
            },
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        // A reconnect during the read makes the readings belong to another session, so they are
        // discarded and the preview is blocked.
        if (!ReferenceEquals(device.Session, session))
        {
            readings.Clear();
            blockedReason = WorkspaceText.Get("设备连接已变化，请重新检查。");
        }
        else if (plan.Length == 0 || plan.Any(item => item.BlockedReason is not null))
            blockedReason = WorkspaceText.Get("模板包含无法应用的设置，请检查各项目标。");
        var items = plan
            .Select(item => CreatePreviewItem(
                item.Target,
                readings.GetValueOrDefault(item.Target.EntryKey),
                item.BlockedReason,
                item.Entry,
                item.Value))
            .ToArray();
        return new(template, device, session, targets, items, blockedReason);
    }

    /// <summary>
    /// Returns a final report and calls progress with a fresh snapshot before and after each single
    /// write; it writes nothing unless every gate and plan item still passes.
    /// </summary>
    public async Task<TemplateApplyReport> ApplyAsync(
        TemplateDevicePreview preview,
        Action<TemplateApplyReport> progress,
        CancellationToken cancellationToken = default)
    {
        // One result per preview target, in the same order, so plan and write indexes can address
        // this array directly.
        var items = preview.Targets
            .Select(target => new TemplateItemResult(
                target.Name, target.EntryKey, WorkspaceText.Get("未执行")))
            .ToArray();
        // Copies the array so a snapshot that was already handed to progress does not change when
        // later items are updated.
        TemplateApplyReport Snapshot(string status) => new(status, items.ToArray());
        if (!preview.CanApply || preview.Session is not { } session)
            return Snapshot(preview.BlockedReason ?? WorkspaceText.Get("设备连接或状态已变化，请重新检查。"));
        // Compares element by element, so a template edited after the preview stops the apply
        // before any write.
        if (!preview.Targets.SequenceEqual(preview.Template.Targets))
            return Snapshot(WorkspaceText.Get("模板目标已变化，请重新检查。"));
        var blockedReason = GetBlockingReason(preview.Template, preview.Device, session);
        if (blockedReason is not null)
            return Snapshot(blockedReason);
        if (cancellationToken.IsCancellationRequested)
            return Snapshot(WorkspaceText.Get("已取消，未执行写入。"));
        // The plan is rebuilt against the current session because the support for each entry may
        // have changed since the preview.
        var plan = BuildPlan(preview.Device, session, preview.Targets);
        if (plan.Any(item => item.BlockedReason is not null))
        {
            // Plan index equals item index, so each blocked item shows its own reason while the
            // others stay not executed.
            for (var index = 0; index < plan.Length; index++)
            {
                if (plan[index].BlockedReason is { } itemReason) items[index] = items[index] with { Status = itemReason };
            }
            return Snapshot(WorkspaceText.Get("设备设置支持已变化，请重新检查。"));
        }

        // After the check above, every entry and value here is non-null, because a missing entry
        // or unresolved value always sets a block reason.
        var writes = plan
            .Select(item => (item.Entry, item.Value))
            .ToArray();
        // Holds the index of a write that has started but has no result yet, or -1 when none is
        // pending.
        var writingIndex = -1;
        var confirmedCount = 0;
        await _devices.WriteConfigurationBatchAsync(
            preview.Device,
            session,
            writes,
            index =>
            {
                writingIndex = index;
                items[index] = items[index] with { Status = WorkspaceText.Get("正在写入…") };
                progress(Snapshot(WorkspaceText.Get("正在应用到设备。")));
            },
            (index, result) =>
            {
                // Clearing the pending index means only a write that was started but never
                // finished gets the unknown status below.
                writingIndex = -1;
                items[index] = items[index] with { Status = result.Message };
                if (!result.Failed) confirmedCount++;
                progress(Snapshot(WorkspaceText.Get("正在应用到设备。")));
            },
            cancellationToken);
        // A write that started without a reported result is marked as unknown.
        if (writingIndex >= 0)
            items[writingIndex] = items[writingIndex] with { Status = WorkspaceText.Get("写入已开始，设备结果未知。") };
        // Cancellation is reported ahead of a session change; both report how many writes the
        // device confirmed.
        if (cancellationToken.IsCancellationRequested)
            return Snapshot(WorkspaceText.Format(
                $"应用已取消，已确认 {confirmedCount} 项。"));
        if (!ReferenceEquals(preview.Device.Session, session))
            return Snapshot(WorkspaceText.Format(
                $"设备连接已变化，已确认 {confirmedCount} 项。"));
        // For example, 3 targets with 2 confirmed writes give the stopped message with 2 / 3; only
        // an exact match reports full success.
        return confirmedCount == items.Length
            ? Snapshot(WorkspaceText.Format($"设备已确认 {confirmedCount} 项。"))
            : Snapshot(WorkspaceText.Format($"应用已停止，已确认 {confirmedCount} / {items.Length} 项。请检查逐项结果。"));
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: model key, connection and readiness,
    /// firmware, model match, then other work running on the device.
    /// </summary>
    private string? GetBlockingReason(
        TemplateDefinition template,
        LiveDevice device,
        DeviceSession? session)
    {
        if (string.IsNullOrWhiteSpace(template.SdkModelKey))
            return WorkspaceText.Get("请先为模板选择 SDK 支持的机型。");
        // The device must still be listed by the workspace, must not be a preview device, and must
        // still use this same session in the Ready state.
        if (!Devices.Contains(device) || device.Device.IsPreview || session is null ||
            !ReferenceEquals(device.Session, session) ||
            device.State != LiveDeviceConnectionState.Ready)
            return WorkspaceText.Get("请先在设备页连接目标扫描枪。");
        if (!session.HasKnownFirmware) return WorkspaceText.Get("尚未取得设备固件版本。");
        if (!MatchesModel(template, device))
            return WorkspaceText.Get("模板机型与当前设备不一致。");
        if (device.IsConfiguring || device.PendingQuickAction is not null)
            return WorkspaceText.Get("设备正在处理其他操作，请稍后重新检查。");
        return null;
    }

    /// <summary>
    /// Produces exactly one planned setting per target, in target order, each with its entry,
    /// resolved value and either null or a block reason.
    /// </summary>
    private PlannedSetting[] BuildPlan(
        LiveDevice device,
        DeviceSession session,
        IReadOnlyList<TemplateTarget> targets)
    {
        var plan = new List<PlannedSetting>(targets.Count);
        foreach (var target in targets)
        {
            // Matches by exact key and takes the first match; with no configuration list the entry
            // is null and the target is blocked.
            var entry = session.Configuration?.FirstOrDefault(candidate =>
                candidate.EntryKey == target.EntryKey);
            if (entry is null)
            {
                plan.Add(new(target, null, null, WorkspaceText.Get("当前设备未提供此设置项。")));
                continue;
            }

            var value = ResolveValue(target, entry);
            string? blockedReason;
            // Only normal-risk settings may be applied from a template; the read acknowledgement
            // beep setting is excluded even if normal-risk.
            if (entry.Risk != DeviceConfigurationRisk.Normal ||
                ReferenceEquals(entry, session.ReadAckBeepSetting?.Entry))
                blockedReason = WorkspaceText.Get("此设置需在设备页单独操作。");
            else if (!_devices.SupportsConfigurationOperation(
                device, session, entry, write: true))
                blockedReason = entry.WriteUnavailableReason ?? WorkspaceText.Get("当前设备会话不支持写入此项。");
            else if (value is null || !entry.AcceptsTarget(value))
                blockedReason = WorkspaceText.Get("目标值或类型与当前设备能力不匹配。");
            else
                blockedReason = null;
            plan.Add(new(target, entry, value, blockedReason));
        }
        // Returned as an array so callers can index it alongside the result items.
        return [.. plan];
    }

    /// <summary>
    /// Returns null when the target's kind string differs from the entry's enum name. Boolean
    /// "True" parses to true and maps to the Value of the choice whose BooleanValue is true.
    /// Integer "007" becomes "7", while "-5" or "+5" fail under NumberStyles.None and give null.
    /// Choice and Text values pass through unchanged.
    /// </summary>
    private static string? ResolveValue(
        TemplateTarget target,
        DeviceConfigurationEntry entry) =>
        target.ValueKind == entry.ValueKind.ToString()
            ? entry.ValueKind switch
            {
                DeviceConfigurationValueKind.Boolean when
                    bool.TryParse(target.TargetValue, out var booleanValue) =>
                    entry.Choices.FirstOrDefault(option =>
                        option.BooleanValue == booleanValue)?.Value,
                DeviceConfigurationValueKind.Integer when
                    int.TryParse(target.TargetValue,
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var integerValue) =>
                    integerValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
                DeviceConfigurationValueKind.Choice or DeviceConfigurationValueKind.Text =>
                    target.TargetValue,
                _ => null,
            }
            : null;

    /// <summary>
    /// Without a reading, the current value shows as unknown and MatchesTarget is false.
    /// </summary>
    private static TemplateDevicePreviewItem CreatePreviewItem(
        TemplateTarget target,
        DeviceConfigurationReading? reading,
        string? blockedReason,
        DeviceConfigurationEntry? entry = null,
        string? plannedValue = null)
    {
        var currentValue = reading?.Value ?? WorkspaceText.Get("未知");
        // Boolean readings are shown as "true" or "false" through their choice, but MatchesTarget
        // below still compares the raw device value with the planned choice value.
        if (reading is not null && entry?.ValueKind == DeviceConfigurationValueKind.Boolean)
        {
            var canonical = entry.Choices.FirstOrDefault(option =>
                        option.Value == reading.Value)?.BooleanValue;
            if (canonical is { } currentBoolean)
                currentValue = currentBoolean ? "true" : "false";
        }
        return new(
            target.Name,
            target.EntryKey,
            target.TargetValue,
            currentValue,
            reading is null
                ? WorkspaceText.Get("Unknown · 尚无设备读取证据")
                : WorkspaceText.Format($"SDK · 设备读取于 {reading.Timestamp.ToLocalTime():HH:mm:ss}"),
            blockedReason)
        {
            HasCurrentValue = reading is not null,
            MatchesTarget = reading is not null &&
                string.Equals(reading.Value, plannedValue, StringComparison.Ordinal),
        };
    }

    /// <summary>
    /// Entry and Value are null when the device has no matching setting; BlockedReason is null only
    /// for settings that can be written.
    /// </summary>
    private sealed record PlannedSetting(
        TemplateTarget Target,
        DeviceConfigurationEntry? Entry,
        string? Value,
        string? BlockedReason);
}
