/*
 * Builds the desktop main window and wires up every workspace, page view model and local-data
 * source behind it. CreateMainWindow picks live mode when the device gateway also implements
 * ILiveDeviceGateway, and otherwise preview mode on simulated device and receive ports. That
 * choice drives the device page, the receive workspace, the SDK details on the support and about
 * pages, and the shutdown path. All workspaces share one WorkspacePreferences and one
 * OperationJournal, so settings and journal entries are visible across pages. The file also
 * renders setting codes into Avalonia bitmaps and resolves per-user data file paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Scanner.Application.Features.Device;
using Scanner.Application.Features.DataReceive;
using Scanner.Application.Features.LocalData;
using Scanner.Application.Features.Support;
using Scanner.Application.Features.Wifi;
using Scanner.Application.Shared;
using Scanner.Desktop.Features.Device;
using Scanner.Desktop.Features.DataReceive;
using Scanner.Desktop.Features.OfflineDelivery;
using Scanner.Desktop.Features.Diagnostics;
using Scanner.Desktop.Features.LocalData;
using Scanner.Desktop.Features.Settings;
using Scanner.Desktop.Features.Support;
using Scanner.Desktop.Features.Template;
using Scanner.Desktop.Features.Tools;
using Scanner.Desktop.Features.Wifi;
using Scanner.Desktop.Shared;
using Scanner.Desktop.Shell;
using Scanner.Desktop.Localization;
using Scanner.Application.Features.Template;
using Scanner.Infrastructure.Exports;
using Scanner.Infrastructure.Exports.Barcodes;
using Scanner.Infrastructure.ScannerSdk;
using Scanner.Infrastructure.Persistence;
using Scanner.Infrastructure.Platform;
using Scanner.Infrastructure.Preview.Device;
using Scanner.Infrastructure.Preview.Receiving;
using Scanner.Infrastructure.Preview.Templates;
using Scanner.Domain.Template;

namespace Scanner.Desktop.Composition;

public static class DesktopComposition
{
    /// <summary>
    /// Each call makes a new store over the same file, so InitializeLanguage and the
    /// LanguagePreference save callback use separate instances that share one path.
    /// </summary>
    private static UiLanguageStore LanguageStore() =>
        new(GetDataFilePath("interface-language.txt"));

    /// <summary>
    /// The user's templates in the given file, served beside the read-only examples shipped next
    /// to the program.
    /// </summary>
    internal static JsonTemplateStore TemplateStore(string? path) =>
        new(path, Path.Combine(AppContext.BaseDirectory, "ExampleTemplates.json"));

    internal static void InitializeLanguage() =>
        UiText.ApplyAtStartup(LanguageStore().Read());

    /// <summary>
    /// Desktop entry point: a Windows SDK USB transport, file-backed template and recent-device
    /// stores under the per-user data folder, and a language preference that persists through the
    /// language store. openLink and pickTemplateJson are left at null here.
    /// </summary>
    internal static MainWindow CreateMainWindowForDesktop(bool showDeveloperTests) =>
        CreateMainWindow(
            deviceGateway: ScannerSdkDeviceGateway.CreateForDesktop(
                UsbDiscoveryTransport.WindowsSdk),
            templateStore: TemplateStore(GetDataFilePath("templates.json")),
            recentDeviceStore: new JsonLiveDeviceRecentStore(GetDataFilePath("recent-devices.json")),
            languagePreference: new LanguagePreference(LanguageStore().SaveAsync),
            showDeveloperTests: showDeveloperTests,
            sdkPackageVersion: ScannerSdkDeviceGateway.PackageVersion);

    /// <summary>
    /// Every parameter is optional; called with none, it yields preview mode with an in-memory
    /// template store and a default language preference.
    /// </summary>
    public static MainWindow CreateMainWindow(
        Func<Uri, Task<bool>>? openLink = null,
        IDeviceGateway? deviceGateway = null,
        ITemplateStore? templateStore = null,
        Func<CancellationToken, Task<string?>>? pickTemplateJson = null,
        ILiveDeviceRecentStore? recentDeviceStore = null,
        LanguagePreference? languagePreference = null,
        bool showDeveloperTests = false,
        string? sdkPackageVersion = null)
    {
        templateStore ??= new InMemoryTemplateStore();
        languagePreference ??= new LanguagePreference();
        // Declared before it is assigned because the actions getter at the DesktopWorkspaceActions
        // call captures it; invoking that getter before the window is created near the end would
        // dereference null.
        MainWindow? window = null;
        var preferences = new WorkspacePreferences();
        var journal = new OperationJournal();
        // Live mode depends only on the gateway's runtime type; recentDeviceStore may still be
        // null, and then recent devices are never loaded on open.
        var liveDevices = deviceGateway is ILiveDeviceGateway liveGateway
            ? new LiveDeviceWorkspace(liveGateway, journal, recentDeviceStore) : null;
        // The SDK version is kept only in live mode. localSdk is true when live but no version was
        // supplied, so CreateMainWindowForDesktop produces it only if
        // ScannerSdkDeviceGateway.PackageVersion is null.
        var packageVersion = liveDevices is null ? null : sdkPackageVersion;
        var localSdk = liveDevices is not null && packageVersion is null;
        // Three descriptions: preview, live with Bluetooth discovery, and live USB only.
        var deviceDescription = liveDevices is null ? "发现示例设备，体验连接、设置与扫码验证。"
            : liveDevices.SupportsBluetoothDiscovery ? "发现、连接和管理 USB 与蓝牙扫描枪。"
                : "发现、连接和管理 USB 扫描枪。";
        // Exactly one of liveDevices and previewDevice is non-null. A gateway that is not live
        // still backs the preview workspace, and PreviewDeviceGateway is used only when none is
        // given.
        var previewDevice = liveDevices is null ? new DeviceWorkspace(deviceGateway ?? new PreviewDeviceGateway(), journal) : null;
        var templates = new TemplateWorkspace(templateStore, journal);
        // templateCatalog is null unless the gateway implements ITemplateSdkCatalog, and applying
        // templates to devices exists only in live mode.
        var templateCatalog = deviceGateway as ITemplateSdkCatalog;
        var templateDeviceApplication = liveDevices is null ? null
            : new TemplateDeviceApplication(liveDevices);
        // Live receive reads from the live workspace, with storage only if the gateway implements
        // ILiveDeviceReceiveStorage. Preview receive uses a simulated port plus a callback that
        // reports the connected preview device.
        var receive = liveDevices is not null
            ? new ReceiveWorkspace(preferences, journal, liveDevices, deviceGateway as ILiveDeviceReceiveStorage)
            : new ReceiveWorkspace(preferences, journal, new PreviewReceivePort(), () =>
            {
                // Session is read at each call rather than captured, so the context follows later
                // connects and disconnects; with no session the callback returns null.
                var session = previewDevice?.Session;
                return session is null ? null
                    : new ReceiveDeviceContext(session.Device.Id, session.Device.DisplayName, "");
            });
        // The Wi-Fi receive demo always runs on a simulated port, in both modes.
        var wifi = new WifiWorkspace(preferences, journal, new PreviewReceivePort());
        // Kept in a variable so the cleanup callback can unsubscribe this exact delegate; live
        // mode never subscribes it.
        EventHandler deviceChanged = (_, _) => receive.HandleDeviceChanged();
        if (previewDevice is not null)
            previewDevice.Changed += deviceChanged;
        var runtime = new RuntimeInfoProvider(typeof(App).Assembly.GetName().Version?.ToString(3) ?? UiText.Get("未知"));
        var support = new SupportWorkspace(
            runtime, journal, localSdk) { SdkPackageVersion = packageVersion };
        var actions = DesktopWorkspaceActions.Create(
            () => window!,
            new TextFileWriter(),
            new ReceiveWorkbookWriter(),
            new SettingCodeExportWriter(),
            openLink,
            pickTemplateJson);
        // Notices are read once and passed to the about page.
        var notices = EmbeddedNoticeReader.Read(typeof(App).Assembly, "Scanner.Desktop.ThirdPartyNotices");
        // Arguments, in order: a page factory that receives the navigate callback, a cleanup
        // callback, the active-work describer, and the live workspace (null in preview mode).
        var shell = new MainWindowViewModel(
            navigate =>
            {
                object devicePage;
                IReadOnlyList<ILocalDataSource> deviceData;
                if (liveDevices is not null)
                {
                    // The live device page renders codes through the symbology/payload overload,
                    // while the template page uses the TemplateSettingCode overload that validates
                    // first.
                    devicePage = new LiveDevicePageViewModel(liveDevices, preferences, navigate,
                        (symbology, payload) => RenderSettingCode(symbology, payload));
                    deviceData = LiveDeviceData(liveDevices);
                }
                else
                {
                    // The preview page stays typed so PreviewDeviceData can read and clear its
                    // scan records.
                    var previewPage = new DevicePageViewModel(previewDevice!, navigate, preferences);
                    devicePage = previewPage;
                    deviceData = PreviewDeviceData(previewDevice!, previewPage);
                }
                // One diagnostics instance serves both the standalone "diagnostics" page and, only
                // when showDeveloperTests is set, the settings page.
                var diagnostics = new DiagnosticsPageViewModel(journal, actions, navigate);
                // Each ShellPage takes an id, title, description and view model. The optional
                // fifth argument names another page id from this list, such as "tools" for receive
                // and wifi.
                return new ShellPage[]
                {
                    new("devices", "设备", deviceDescription, devicePage),
                    new("templates", "模板", "管理设置目标、应用到设备及生成设置码。",
                        new TemplatePageViewModel(
                            templates, actions, navigate, templateCatalog, templateDeviceApplication,
                            code => RenderSettingCode(code))),
                    new("tools", "工具", "打开数据接收工具。", new ToolsPageViewModel(navigate, receive.IsLive)),
                    new("settings", "设置", "外观、连接、接收保存与隐私偏好。",
                        new SettingsPageViewModel(
                            preferences, journal, navigate,
                            new DiscoveryFilterPageViewModel(preferences, navigate),
                            new LocalDataPageViewModel(new LocalDataWorkspace(
                            [
                                ..deviceData,
                                new WorkspaceDataSource("templates", "本地模板",
                                    "删除本机保存的模板，历史记录可单独清理。",
                                    () => templateStore.GetAll().Count(item => !item.IsExample),
                                    () => templateStore.GetAll().Where(item => !item.IsExample)
                                        .Select(item => UiText.Format($"{item.Name} · {item.ModelScope} · {item.Targets.Count} 个目标"))
                                        .ToArray(), templates.ClearCustomTemplates),
                                new WorkspaceDataSource("template-apply-history", "模板应用历史",
                                    "只含演示执行时间与计数，不含设置目标值；清空不删除模板。",
                                    () => templates.ApplyHistory.Count,
                                    () => templates.ApplyHistory.Select(item =>
                                        UiText.Format($"{item.HappenedAt.ToLocalTime():MM-dd HH:mm:ss} · {item.ItemCount} 项 · 模拟完成 {item.SimulatedSuccessCount} / 失败 {item.FailedCount} / 未执行 {item.UnexecutedCount} · {HistoryResultLabel(item.Result)}"))
                                        .ToArray(), templates.ClearApplyHistory),
                                new WorkspaceDataSource("offline-history", "离线预览历史",
                                    "预览、保存、复制、取消和失败分别记录，不表示生成了正式设置码。",
                                    () => templates.OfflineHistory.Count,
                                    () => templates.OfflineHistory.Select(item =>
                                        UiText.Format($"{item.HappenedAt.ToLocalTime():MM-dd HH:mm:ss} · {UiText.Get(item.Action)} · {item.ItemCount} 项 · {HistoryResultLabel(item.Result)}"))
                                        .ToArray(), templates.ClearOfflineHistory),
                                new WorkspaceDataSource("receive", "数据接收历史",
                                    receive.IsLive ? "清除本次运行中保存的接收历史。"
                                        : "只清除已选择保存的演示接收历史，不清空设备储存。",
                                    () => receive.HistoryCount,
                                    () => receive.HistoryRecords.Select(item =>
                                        $"{item.TimeLabel} · {DataReceivePageViewModel.RecordSourceLabel(item)} · {item.ByteCount} bytes").ToArray(),
                                    receive.ClearHistory),
                                new WorkspaceDataSource("diagnostics", "操作与诊断", "清空当前会话脱敏操作记录。",
                                    () => journal.Count,
                                    () => journal.Entries.Select(item =>
                                        $"{item.TimeLabel} · {UiText.Get(item.Area)} · {UiText.Get(item.Action)} · {UiText.Get(item.Outcome)}").ToArray(),
                                    journal.Clear),
                            ]), navigate),
                            new SupportPageViewModel(support, actions, navigate),
                            new AboutPageViewModel(
                                runtime.Read(),
                                typeof(Avalonia.Application).Assembly.GetName().Version?.ToString(3) ?? UiText.Get("不可用"),
                                typeof(FluentAvalonia.Styling.FluentAvaloniaTheme).Assembly.GetName().Version?.ToString(3) ?? UiText.Get("不可用"),
                                notices,
                                actions,
                                () => navigate("manual"),
                                localSdk) { SdkPackageVersion = packageVersion },
                            receive.IsLive,
                            languagePreference,
                            showDeveloperTests ? diagnostics : null)),
                    new("receive", "数据接收",
                        receive.IsLive ? "接收已连接扫描枪的数据，查看和导出记录。" : "演示扫码接收、设备储存、历史记录与导出。",
                        new DataReceivePageViewModel(receive, preferences, actions, navigate), "tools"),
                    new("wifi", "Wi-Fi 接收", "演示 TCP、HTTP 与 MQTT 网络接收；不打开真实端口。",
                        new WifiPageViewModel(wifi, preferences, actions, navigate), "tools"),
                    new("offline-delivery", "离线交付", "检查设置目标与顺序，预览交付步骤。",
                        new OfflineDeliveryPageViewModel(templates, actions, navigate), "templates"),
                    new("diagnostics", "操作日志", "按关键词、模块或结果筛选当前会话的操作记录。", diagnostics, "settings"),
                    new("manual", "设置手册", "选择型号，在默认浏览器中打开设置手册。",
                        new ManualPageViewModel(actions))
                };
            },
            () =>
            {
                // Preview cleanup unsubscribes, cancels, and starts a disconnect whose task is
                // discarded, so completion is not awaited. Receive and wifi are disposed in both
                // modes.
                if (previewDevice is not null)
                {
                    previewDevice.Changed -= deviceChanged;
                    previewDevice.Cancel();
                    _ = previewDevice.DisconnectAsync();
                }
                receive.Dispose();
                wifi.Dispose();
            },
            () => DescribeActiveWork(),
            liveDevices);
        // Pending language saves finish before closing. In live mode receive is disposed before
        // the live sessions are closed, and this runs alongside the shell's own cleanup, so
        // receive may be disposed twice.
        window = new MainWindow { DataContext = shell, BeforeCloseAsync = async () =>
        {
            await languagePreference.WaitForSaveAsync();
            if (liveDevices is null) return;
            receive.Dispose(); await liveDevices.CloseAsync();
        }};
        // Recent devices load only after the window opens, and only when both a live workspace and
        // a store exist.
        if (liveDevices is not null && recentDeviceStore is not null)
            window.Opened += async (_, _) => await liveDevices.LoadRecentDevicesAsync();
        return window;

        // Returns null when nothing is pending, otherwise a localized list. For example, a
        // connected preview device plus two received records gives the prefix followed by the
        // sample session and current receive list labels, joined by the list separator. Run
        // history counts only in live mode.
        string? DescribeActiveWork()
        {
            var activeWork = new List<string>();
            if (liveDevices is not null && (liveDevices.ActiveSessionCount > 0 || liveDevices.IsBusy))
                activeWork.Add(UiText.Get("SDK 设备会话或操作"));
            if (previewDevice?.IsConnected is true || previewDevice?.IsBusy is true)
                activeWork.Add(UiText.Get("示例设备会话"));
            if (receive.IsActive || receive.IsBusy) activeWork.Add(UiText.Get("数据接收任务"));
            if (receive.Count > 0) activeWork.Add(UiText.Get("当前接收列表"));
            if (receive.IsLive && receive.HistoryCount > 0) activeWork.Add(UiText.Get("本次运行接收历史"));
            if (templates.ApplyHistory.Count + templates.OfflineHistory.Count > 0)
                activeWork.Add(UiText.Get("模板与离线演示历史"));
            return activeWork.Count == 0 ? null : UiText.Get("当前有：") + string.Join(UiText.Get("、"), activeWork);
        }
    }

    private static Bitmap RenderSettingCode(TemplateSettingCode code)
    {
        // Both fields must be present; otherwise an ArgumentException carries a localized message.
        if (code.Symbology is null || code.Payload is null) throw new ArgumentException(
            UiText.Get("设置码内容不完整。"));
        return RenderSettingCode(code.Symbology, code.Payload);
    }

    /// <summary>
    /// Renders BGRA pixels and copies them row by row at 96 DPI. The framebuffer stride can exceed
    /// width × 4, so for a width of 101 each source row is 404 bytes while the destination advances
    /// by framebuffer.RowBytes. On failure the bitmap is disposed and the exception rethrown; on
    /// success the caller owns it.
    /// </summary>
    private static Bitmap RenderSettingCode(string symbology, string payload)
    {
        var image = SettingCodeRenderer.Render(symbology, payload);
        var bitmap = new WriteableBitmap(new PixelSize(image.Width, image.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        try
        {
            // The lock is released by the using declaration before the bitmap is returned.
            using var framebuffer = bitmap.Lock();
            // Copied into a managed array because Marshal.Copy needs one as its source.
            var pixels = image.BgraPixels.ToArray();
            var rowBytes = image.Width * 4;
            for (var y = 0; y < image.Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(
                    pixels, y * rowBytes, IntPtr.Add(framebuffer.Address, y * framebuffer.RowBytes), rowBytes);
            return bitmap;
        }
        catch { bitmap.Dispose(); throw; }
    }

    /// <summary>
    /// The source ids match the preview list below, so the local-data page sees the same three
    /// categories in either mode.
    /// </summary>
    private static IReadOnlyList<ILocalDataSource> LiveDeviceData(LiveDeviceWorkspace workspace) =>
    [
        new WorkspaceDataSource("devices", "发现缓存", "仅清除发现结果，保留活动会话和最近设备。",
            () => workspace.Devices.Count(item => item.IsDiscovered),
            () => workspace.Devices.Where(item => item.IsDiscovered)
                .Select(item => $"{item.Device.DisplayName} · {item.Device.Transport}").ToArray(),
            workspace.ClearDiscoveryCache),
        new WorkspaceDataSource("recent-devices", "离线设备历史", "移除未连接设备的最近记录，保留活动设备。",
            () => OfflineRecentDevices(workspace).Count(),
            () => OfflineRecentDevices(workspace)
                .Select(item => $"{item.Device.DisplayName} · {item.LastConnectedAt!.Value.ToLocalTime():MM-dd HH:mm:ss}").ToArray(),
            workspace.ClearInactiveRecentDevicesAsync),
        new WorkspaceDataSource("scan-tests", "扫码测试", "清空各设备当前连接的扫码测试记录。",
            () => workspace.Devices.Sum(item => item.ScanTests.Count),
            () => new[] { UiText.Format($"扫码测试：{workspace.Devices.Sum(item => item.ScanTests.Count)} 条") }, workspace.ClearScanTests)
    ];

    /// <summary>
    /// Offline means a device has a last-connected time, no session, and no connect or disconnect
    /// in progress. The HasValue check is what makes LastConnectedAt!.Value in the listing above
    /// non-null.
    /// </summary>
    private static IEnumerable<LiveDevice> OfflineRecentDevices(LiveDeviceWorkspace workspace) =>
        workspace.Devices.Where(item =>
            item.LastConnectedAt.HasValue && item.Session is null && !item.IsChangingConnection);

    /// <summary>
    /// Recent-device entries for the current session's device are left out of both the count and
    /// the listing, matching the promise to keep the active device.
    /// </summary>
    private static IReadOnlyList<ILocalDataSource> PreviewDeviceData(
        DeviceWorkspace device, DevicePageViewModel page) =>
    [
        new WorkspaceDataSource("devices", "发现缓存", "仅清除发现列表，保留活动会话。",
            () => device.DiscoveryCacheCount,
            () => device.Devices.Select(item => $"{item.DisplayName} · {item.Model} · {item.Transport}").ToArray(),
            device.ClearDiscoveryCache),
        new WorkspaceDataSource("recent-devices", "其他最近设备", "移除非当前设备的连接历史，保留活动设备记录。",
            () => device.RecentDevices.Count(item => item.Device.Id != device.Session?.Device.Id),
            () => device.RecentDevices.Where(item => item.Device.Id != device.Session?.Device.Id)
                .Select(item => $"{item.DisplayName} · {item.LastConnectedAt.ToLocalTime():MM-dd HH:mm:ss}").ToArray(),
            device.ClearInactiveRecentDevices),
        new WorkspaceDataSource("scan-tests", "扫码测试", "仅清空设备页的扫码测试记录。",
            () => page.ScanRecords.Count,
            () => [UiText.Format($"扫码测试：{page.ScanRecords.Count} 条")], page.ClearScanTests)
    ];

    /// <summary>
    /// Maps recorded result codes to labels; any other code, including new ones, shows the
    /// unconfirmed label.
    /// </summary>
    private static string HistoryResultLabel(string result) => result switch
    {
        "PreviewCompleted" => UiText.Get("演示完成"),
        "PreviewPartiallyFailed" => UiText.Get("演示部分失败"),
        "PreviewOnly" => UiText.Get("仅步骤预览"),
        "PreviewSaved" => UiText.Get("文字预览已保存"),
        "PreviewCopied" => UiText.Get("文字预览已复制"),
        "Cancelled" => UiText.Get("已取消"),
        "Failed" => UiText.Get("失败"),
        _ => UiText.Get("未确认")
    };

    /// <summary>
    /// On macOS this is the user profile plus Library/Application Support; elsewhere it is
    /// LocalApplicationData. DoNotVerify skips creating or checking the folder, and null is
    /// returned when the result is not fully qualified.
    /// </summary>
    private static string? GetDataFilePath(string fileName)
    {
        var folder = Environment.GetFolderPath(
            OperatingSystem.IsMacOS() ? Environment.SpecialFolder.UserProfile
                : Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        if (!Path.IsPathFullyQualified(folder)) return null;
        if (OperatingSystem.IsMacOS())
            folder = Path.Combine(folder, "Library", "Application Support");
        return Path.Combine(folder, "Scanner Studio", fileName);
    }

}
