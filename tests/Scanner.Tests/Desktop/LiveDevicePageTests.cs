/*
 * Composes the main window with the desktop SDK device gateway, connects a device through the USB
 * guide, and drives the devices page through its real controls. ConnectAsync does the shared
 * setup: it enables native discovery, shows the window, searches, picks the model and waits until
 * the connected device is ready. Each test then acts on the page and ends with CloseAsync. Until
 * is the polling helper used everywhere here and by TemplatePageTests. It pumps the UI dispatcher
 * between checks, because view-model updates are posted there and nothing else runs that queue in
 * a headless test.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Scanner.Desktop.Composition;
using Scanner.Desktop.Features.Device;
using Scanner.Desktop.Shell;
using Scanner.Infrastructure.ScannerSdk;

namespace Scanner.Tests.Desktop;

/// <summary>
/// The devices page in live mode, composed as the program composes it, over the native stand-in
/// (stubs/ScannerSDK.Native) that the test build puts next to the test assembly. The SDK is
/// process-wide, so these run in the SDK tests' collection.
/// </summary>
[Collection("ScannerSdkCollection")]
public sealed class LiveDevicePageTests
{
    /// <summary>
    /// Polls at most 400 times with a 25 ms delay, about ten seconds plus job time. The final
    /// Assert turns a timeout into a test failure instead of letting the test go on with unready
    /// state.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 400 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Assert.True(condition());
    }

    /// <summary>Opens the USB guide, searches and connects the simulated NT-1228BC.</summary>
    private static async Task<(MainWindow Window, MainWindowViewModel Shell, LiveDevicePageViewModel Page, LiveDeviceRow Device)> ConnectAsync()
    {
        // Environment variables are process-wide, and nothing here clears this one, so it stays
        // set for later tests in the same process.
        Environment.SetEnvironmentVariable("SCANNER_SDK_NATIVE_DISCOVERY", "1");
        var window = DesktopComposition.CreateMainWindow(
            deviceGateway: ScannerSdkDeviceGateway.CreateForDesktop(UsbDiscoveryTransport.WindowsSdk));
        window.Show();
        var shell = (MainWindowViewModel)window.DataContext!;
        // The cast assumes the first shell page is the live device page and throws if the page
        // order changes.
        var page = (LiveDevicePageViewModel)shell.Pages[0].ViewModel;

        page.OpenUsbGuideCommand.Execute(null);
        page.GuideSearchCommand.Execute(null);
        // Waits until discovery lists the model, so the First call below cannot throw.
        await Until(() => page.GuideDevices.Any(row => row.Model == "NT-1228BC"));
        var device = page.GuideDevices.First(row => row.Model == "NT-1228BC");
        page.SelectedGuideDevice = device;
        page.GuideConnectCommand.Execute(null);
        await Until(() => page.SelectedDevice is { IsReady: true });
        return (window, shell, page, device);
    }

    private static async Task CloseAsync(MainWindow window, MainWindowViewModel shell)
    {
        window.Close();
        // The helper returns only once the window is no longer visible, so the next test does not
        // start while this window is still open.
        shell.ConfirmExitCommand.Execute(null);
        await Until(() => !window.IsVisible);
    }

    /// <summary>
    /// Single fails if the page is missing from the visual tree or appears twice.
    /// </summary>
    private static LiveDevicePage View(MainWindow window) =>
        window.GetVisualDescendants().OfType<LiveDevicePage>().Single();

    [AvaloniaFact]
    public async Task UsbGuideConnectsAndTheConfigurationTabReadsAndWrites()
    {
        var (window, shell, page, device) = await ConnectAsync();
        // Connecting opens exactly one tab, and it holds the same row object the guide returned.
        Assert.Same(device, Assert.Single(page.OpenTabs));
        Assert.Contains(device, page.VisibleDevices);
        Assert.Equal(("电量 87%", "R23E14"), (device.BatteryStatus, device.FirmwareSummary));

        View(window).FindControl<TabControl>("DeviceDetailTabs")!.SelectedIndex = 1;
        var rows = device.Configuration.UngroupedRows;
        // The two Single calls expect exactly one row with a value input and exactly one without.
        var sleep = rows.Single(row => row.ShowValueInput);
        var mode = rows.Single(row => !row.ShowValueInput);
        await Until(() => sleep.ValueDraft.Length > 0 && mode.SelectedChoice is not null);
        // A multi-value setting read from the device keeps its choice list; only on/off settings toggle.
        Assert.False(mode.ShowToggle);

        // Always picks a different value. If the current value is 300 the target is 301, otherwise
        // it is 300, so the write is a real change.
        var target = sleep.ValueDraft == "300" ? "301" : "300";
        var box = View(window).GetVisualDescendants().OfType<TextBox>().Single(box => box.DataContext == sleep);
        box.Text = target;
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        // Success is seen when the description shows the new value as read back from the device.
        await Until(() => sleep.Description.StartsWith($"当前值：{target}（设备读取于"));

        await CloseAsync(window, shell);
    }

    [AvaloniaFact]
    public async Task ConnectivitySettingIsWrittenOnlyAfterConfirmation()
    {
        var (window, shell, page, device) = await ConnectAsync();
        View(window).FindControl<TabControl>("DeviceDetailTabs")!.SelectedIndex = 1;
        device.DetailTabIndex = 2;
        // The output category's Bluetooth mode (HID, SPP, BLE) may interrupt the connection.
        var bluetoothMode = device.Configuration.UngroupedRows.Single(row => row.Choices.Count == 3);
        await Until(() => bluetoothMode.SelectedChoice is not null && bluetoothMode.CanEdit);
        var current = bluetoothMode.SelectedChoice;
        var target = bluetoothMode.Choices.First(choice => choice != current);

        View(window).GetVisualDescendants().OfType<ComboBox>()
            .Single(box => box.DataContext == bluetoothMode).SelectedItem = target;
        // Picking a new choice raises a confirmation instead of writing, and the row's selection
        // falls back to the current choice until the user confirms.
        Assert.True(page.HasConfirmation);
        await Until(() => bluetoothMode.SelectedChoice == current);

        page.ConfirmCommand.Execute(null);
        // After confirmation the row becomes editable again with the target choice selected.
        await Until(() => bluetoothMode.CanEdit && bluetoothMode.SelectedChoice == target);

        await CloseAsync(window, shell);
    }

    [AvaloniaFact]
    public async Task TriggeredScanLandsInTheScanListAndToastsOnOtherPages()
    {
        var (window, shell, _, device) = await ConnectAsync();
        // Leaves the devices page so that a scan must surface as a toast. The toast text must
        // equal the recorded scan content.
        shell.Navigate("tools");

        device.TriggerScanCommand.Execute(null);
        await Until(() => device.ScanRecords.Count == 1 && shell.HasScanToast);
        Assert.Equal(device.ScanRecords[0].Content, shell.ActiveScanToast!.Text);

        await CloseAsync(window, shell);
    }
}
