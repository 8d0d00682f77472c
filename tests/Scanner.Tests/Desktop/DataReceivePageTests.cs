/*
 * Drives the data-receive page through the composed main window. Each test connects a preview
 * device from the devices page, opens receive from the tools page and starts it. The tests then
 * check CSV export of samples, storage-mode upload and device clearing, and that clearing the list
 * keeps history. The last test wires the live SDK gateway over USB serial by hand and checks that
 * a triggered scan arrives as a non-preview record. State is polled with Until rather than awaited
 * through page events.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Scanner.Application.Features.DataReceive;
using Scanner.Application.Features.Device;
using Scanner.Application.Shared;
using Scanner.Desktop.Composition;
using Scanner.Desktop.Features.DataReceive;
using Scanner.Desktop.Features.Device;
using Scanner.Desktop.Features.Tools;
using Scanner.Desktop.Shared;
using Scanner.Desktop.Shell;
using Scanner.Domain.Device;
using Scanner.Infrastructure.ScannerSdk;
using ScannerSDK;

namespace Scanner.Tests.Desktop;

[Collection(nameof(Gateway.ScannerSdkCollection))]
public class DataReceivePageTests
{
    /// <summary>
    /// Polls every 25 ms up to 200 times, about five seconds, then asserts once more, so a
    /// condition that is still false fails the test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    /// <summary>The window as the program composes it, a connected preview device, tools → data receive, started.</summary>
    private static async Task<(MainWindow Window, DataReceivePageViewModel Receive)> OpenStarted()
    {
        var window = DesktopComposition.CreateMainWindow();
        window.Show();
        var shell = (MainWindowViewModel)window.DataContext!;
        var devices = (DevicePageViewModel)shell.Pages[0].ViewModel;
        devices.ManualConnectCommand.Execute(null);
        await Until(() => devices.IsConnected);
        ((ToolsPageViewModel)shell.Pages.Single(page => page.Key == "tools").ViewModel).OpenDeviceReceiveCommand.Execute(null);
        var receive = Assert.IsType<DataReceivePageViewModel>(shell.SelectedPage.ViewModel);
        receive.StartCommand.Execute(null);
        await Until(() => receive.IsActive);
        return (window, receive);
    }

    [AvaloniaFact]
    public async Task SamplesExportAsCsvInTheDialogThePageShows()
    {
        var (window, receive) = await OpenStarted();
        receive.SampleCommand.Execute(null);
        receive.SampleCommand.Execute(null);

        receive.ExportCommand.Execute(null);
        // RunJobs processes queued UI work so the export dialog is in the visual tree before it is
        // looked up.
        Dispatcher.UIThread.RunJobs();

        // Two samples give a first line plus two rows, with the newer sample, 0002, listed first.
        var lines = receive.ExportPreview.Split('\n');
        Assert.Equal(3, lines.Length);
        Assert.Contains("\"DEMO-ITEM-0002\"", lines[1]);
        Assert.Contains("\"DEMO-ITEM-0001\"", lines[2]);
        var dialog = Assert.Single(window.GetVisualDescendants().OfType<ReceiveExportDialog>());
        dialog.Hide();
        // Hiding the dialog is expected to clear ShowExport on the view model.
        await Until(() => !receive.ShowExport);
    }

    [AvaloniaFact]
    public async Task StorageModeUploadsTheStoredRecordsAndClearsThemAfterConfirmation()
    {
        var (_, receive) = await OpenStarted();
        receive.SetStorageModeCommand.Execute(null);

        receive.UploadCommand.Execute(null);
        // Uploading in storage mode is expected to bring 18 stored records, each tagged with the
        // device-storage upload channel.
        await Until(() => receive.Records.Count == 18);
        Assert.All(receive.Records, record => Assert.Equal("设备储存上传", record.Channel));

        receive.ClearDeviceCommand.Execute(null);
        Assert.True(receive.ConfirmDeviceClear);
        receive.ConfirmDeviceClearCommand.Execute(null);
        // Confirming the device clear empties the device store, shown as 0 of 1000, but leaves the
        // 18 uploaded records in the list.
        Assert.Equal("0 / 1000 条", receive.StorageCountLabel);
        Assert.Equal(18, receive.Records.Count);
    }

    [AvaloniaFact]
    public async Task ClearingTheListKeepsTheHistoryWhenHistoryIsChosen()
    {
        var (_, receive) = await OpenStarted();
        receive.ChooseHistoryCommand.Execute(null);
        receive.SampleCommand.Execute(null);

        receive.ClearCommand.Execute(null);
        receive.ConfirmClearCommand.Execute(null);
        Assert.Empty(receive.Records);

        // Toggling the scope shows history, where the cleared sample is still kept.
        receive.ToggleRecordScopeCommand.Execute(null);
        Assert.Equal("DEMO-ITEM-0001", Assert.Single(receive.Records).Text);
    }

    [AvaloniaFact]
    public async Task ATriggeredScanFromTheConnectedScannerArrivesInTheList()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "the native stand-in is built on Linux");
        // The variable is set only around DiscoverAsync and removed right after, so later tests in
        // the process don't see it.
        Environment.SetEnvironmentVariable("SCANNER_SDK_NATIVE_DISCOVERY", "1");
        var gateway = new ScannerSdkLiveDeviceGateway([TransportType.UsbSerial]);
        var journal = new OperationJournal();
        var devices = new LiveDeviceWorkspace(gateway, journal, null);
        var preferences = new WorkspacePreferences();
        // The page is built directly over the live gateway rather than through DesktopComposition,
        // and it shares one journal and one preferences object with the device workspace.
        var receive = new DataReceivePageViewModel(
            new ReceiveWorkspace(preferences, journal, devices, gateway), preferences,
            new WorkspaceActions((_, _) => Task.FromResult(false), _ => Task.CompletedTask), _ => { });
        await devices.DiscoverAsync();
        Environment.SetEnvironmentVariable("SCANNER_SDK_NATIVE_DISCOVERY", null);
        var scanner = devices.Devices.First();
        await devices.ConnectAsync(scanner);
        await Until(() => receive.HasCurrentDevice);

        receive.StartCommand.Execute(null);
        await Until(() => receive.IsActive);
        await devices.RunQuickActionAsync(scanner, DeviceQuickAction.TriggerScan);

        await Until(() => receive.Records.Count == 1);
        // IsPreview false shows the record did not come from sample data.
        Assert.False(receive.Records[0].IsPreview);
        await devices.DisconnectAsync(scanner);
    }
}
