/*
 * Simulates a scanner device for the preview. Discovery, connection, setting writes and quick
 * actions each wait a fixed delay. Each then either succeeds or, when the caller passes
 * simulateFailure, throws TimeoutException with a fixed message key. Discovery returns the same
 * three built-in examples as GetManualExamples. Connection wraps the chosen device in a session
 * with fixed firmware text. The setting definitions are a fixed list that does not depend on the
 * session, and no state is kept between calls.
 */
using Scanner.Application.Features.Device;
using Scanner.Application.Shared;
using Scanner.Domain.Device;

namespace Scanner.Infrastructure.Preview.Device;

/// <summary>
/// DEMO 预览设备网关；所有设备、数值与操作均为虚构示例。
/// </summary>
public sealed class PreviewDeviceGateway : IDeviceGateway, IDeviceActionGateway
{
    /// <summary>
    /// Builds a new list on each call, so changing one result does not affect later ones.
    /// </summary>
    public IReadOnlyList<DiscoveredDevice> GetManualExamples() =>
    [
        new DiscoveredDevice(
            "preview-handheld-a",
            WorkspaceText.Get("仓库手持机 A（示例）"),
            "示例手持型号",
            "BLE 演示",
            -48),
        new DiscoveredDevice(
            "preview-desktop-b",
            WorkspaceText.Get("前台扫描台 B（示例）"),
            "示例桌面型号",
            "USB 演示",
            -62),
        new DiscoveredDevice(
            "preview-handheld-c",
            WorkspaceText.Get("备用手持机 C（示例）"),
            "示例手持型号",
            "BLE 演示",
            -75)
    ];

    public async Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(CancellationToken cancellationToken)
    {
        // Cancelling the token during the delay throws before any devices are returned.
        await Task.Delay(700, cancellationToken);
        return GetManualExamples();
    }

    public async Task<DeviceSession> ConnectAsync(
        DiscoveredDevice device,
        bool simulateFailure,
        CancellationToken cancellationToken)
    {
        // The delay runs first, so a cancelled token throws TaskCanceledException before
        // simulateFailure is checked.
        await Task.Delay(1_000, cancellationToken);
        if (simulateFailure)
            throw new TimeoutException("preview.connection.timeout");

        // The session keeps the passed device as given; the firmware text and the number 82 are
        // the same for every connection.
        return new DeviceSession(device, WorkspaceText.Get("DEMO 1.0 · 示例固件"), 82);
    }

    /// <summary>
    /// Group, label and hint go through WorkspaceText.Get, while defaults and option strings are
    /// passed unchanged. Each Choice default appears in its own option list. For the interval and
    /// prefix entries, the trailing numbers match the limits their hint text states.
    /// </summary>
    public IReadOnlyList<DeviceSettingDefinition> GetSettingDefinitions(DeviceSession session) =>
    [
        new DeviceSettingDefinition(
            "preview.device.name",
            WorkspaceText.Get("设备"),
            WorkspaceText.Get("蓝牙名称（演示目标）"),
            WorkspaceText.Get("只保存演示目标；真实名称、字节限制与写入能力待 SDK 提供。"),
            DeviceSettingKind.Text,
            "DEMO-SCANNER",
            [],
            1,
            32),
        new DeviceSettingDefinition(
            "preview.scan.mode",
            WorkspaceText.Get("扫描"),
            WorkspaceText.Get("触发方式"),
            WorkspaceText.Get("仅用于演示选项表单，不代表设备支持能力。"),
            DeviceSettingKind.Choice,
            "按键触发",
            ["按键触发", "连续扫描", "感应触发"]),
        new DeviceSettingDefinition(
            "preview.scan.interval",
            WorkspaceText.Get("扫描"),
            WorkspaceText.Get("重复读取间隔（ms）"),
            WorkspaceText.Get("请输入 100–5000；此值不会写入设备。"),
            DeviceSettingKind.Integer,
            "500",
            [],
            100,
            5000),
        new DeviceSettingDefinition(
            "preview.output.suffix",
            WorkspaceText.Get("输出"),
            WorkspaceText.Get("结束符"),
            WorkspaceText.Get("预览扫码输出的结束符选项。"),
            DeviceSettingKind.Choice,
            "回车",
            ["无", "回车", "换行", "Tab"]),
        new DeviceSettingDefinition(
            "preview.output.prefix",
            WorkspaceText.Get("输出"),
            WorkspaceText.Get("输出前缀"),
            WorkspaceText.Get("最多 16 个字符，建议使用虚构测试内容。"),
            DeviceSettingKind.Text,
            "",
            [],
            0,
            16),
        new DeviceSettingDefinition(
            "preview.feedback.volume",
            WorkspaceText.Get("反馈"),
            WorkspaceText.Get("提示音"),
            WorkspaceText.Get("演示反馈选项，真实能力将在 SDK 接入后提供。"),
            DeviceSettingKind.Choice,
            "中",
            ["关闭", "低", "中", "高"]),
        new DeviceSettingDefinition(
            "preview.symbology.enabled",
            WorkspaceText.Get("码制"),
            WorkspaceText.Get("示例码制开关"),
            WorkspaceText.Get("这是表单样例，不是设备码制支持清单。"),
            DeviceSettingKind.Choice,
            "启用",
            ["启用", "停用"])
    ];

    public async Task WriteSettingAsync(
        DeviceSession session,
        string entryKey,
        string targetValue,
        bool simulateFailure,
        CancellationToken cancellationToken)
    {
        // Only the delay and simulateFailure decide the outcome; session, key and value are not
        // read, so success changes nothing.
        await Task.Delay(850, cancellationToken);
        if (simulateFailure)
            throw new TimeoutException("preview.setting.write.timeout");
    }

    public async Task ExecutePreviewActionAsync(
        DeviceSession session,
        DeviceQuickAction action,
        bool simulateFailure,
        CancellationToken cancellationToken)
    {
        // Follows the same pattern as setting writes: the session and action are not read, and
        // only the delay and the failure flag matter.
        await Task.Delay(650, cancellationToken);
        if (simulateFailure)
            throw new TimeoutException("preview.device.action.timeout");
    }
}
