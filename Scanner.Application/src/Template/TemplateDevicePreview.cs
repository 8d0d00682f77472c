/*
 * Holds a preview of applying a template to a live device: per-entry rows comparing target and
 * current values, plus an optional reason blocking the whole apply. CanApply reads the device's
 * live state on every access, so its answer can change after the preview is built.
 */
using Scanner.Application.Features.Device;
using Scanner.Domain.Device;
using Scanner.Domain.Template;

namespace Scanner.Application.Features.Template;

public sealed record TemplateDevicePreviewItem(
    string Name,
    string EntryKey,
    string TargetValue,
    string CurrentValue,
    string Source,
    string? BlockedReason)
{
    public bool HasCurrentValue { get; init; }
    public bool MatchesTarget { get; init; }
}

public sealed class TemplateDevicePreview
{
    internal TemplateDevicePreview(
        TemplateDefinition template,
        LiveDevice device,
        DeviceSession? session,
        IReadOnlyList<TemplateTarget> targets,
        IReadOnlyList<TemplateDevicePreviewItem> items,
        string? blockedReason)
    {
        Template = template;
        Device = device;
        Session = session;
        Targets = targets;
        Items = items;
        BlockedReason = blockedReason;
    }

    public TemplateDefinition Template { get; }
    public LiveDevice? Device { get; }
    public DeviceSession? Session { get; }
    public IReadOnlyList<TemplateDevicePreviewItem> Items { get; }
    public string? BlockedReason { get; }
    /// <summary>
    /// True only if nothing blocks, there is at least one item, and the device still uses the
    /// session captured here, is Ready, is not configuring and has no pending quick action.
    /// </summary>
    public bool CanApply =>
        BlockedReason is null
        && Items.Count > 0
        && Session is not null
        && Device!.Session == Session
        && Device.State == LiveDeviceConnectionState.Ready
        && !Device.IsConfiguring
        && Device.PendingQuickAction is null;
    /// <summary>
    /// Internal, so callers outside the assembly see only the display rows in Items.
    /// </summary>
    internal IReadOnlyList<TemplateTarget> Targets { get; }
}
