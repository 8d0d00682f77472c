/*
 * Tests the devices page of the composed main window after a manual connect to the preview device.
 * It covers a setting write that needs confirmation and rejects an out-of-range value, and a
 * simulated write failure. It also covers a simulated scan-test timeout followed by a disconnect,
 * and the settings listed for a group chosen by its English name.
 */
using Avalonia.Headless.XUnit;
using Scanner.Desktop.Composition;
using Scanner.Desktop.Features.Device;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shell;

namespace Scanner.Tests.Desktop;

public class DevicePageTests
{
    private static async Task<DevicePageViewModel> ConnectedAsync()
    {
        var window = DesktopComposition.CreateMainWindow();
        window.Show();
        var devices = (DevicePageViewModel)((MainWindowViewModel)window.DataContext!).Pages[0].ViewModel;
        devices.ManualConnectCommand.Execute(null);
        await Until(() => devices.IsConnected);
        return devices;
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 50 ms up to 100 times, about five seconds, then asserts the condition.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>
    /// Sets the interval value and the failure flag, starts the write, confirms it, and waits until
    /// both the page and the editor stop writing, then returns the editor for inspection.
    /// </summary>
    private static async Task<DeviceSettingEditor> WriteIntervalAsync(DevicePageViewModel devices, string value, bool fail)
    {
        var interval = devices.Settings.Single(item => item.Definition.EntryKey == "preview.scan.interval");
        interval.Value = value;
        interval.SimulateWriteFailure = fail;
        interval.BeginWriteCommand.Execute(null);
        Assert.True(interval.ShowWriteConfirmation);
        interval.ConfirmWriteCommand.Execute(null);
        await Until(() => !devices.IsWriting && !interval.IsWriting);
        return interval;
    }

    [AvaloniaFact]
    public async Task ConfirmedWriteShowsItsResultAndAnInvalidValueIsNotOffered()
    {
        var devices = await ConnectedAsync();
        Assert.Contains("82%", devices.DeviceDetails);

        var interval = devices.Settings.Single(item => item.Definition.EntryKey == "preview.scan.interval");
        // 50 is expected to be rejected before any confirmation is offered, while 800 below is
        // accepted.
        interval.Value = "50";
        interval.BeginWriteCommand.Execute(null);
        Assert.True(interval.HasError);
        Assert.False(interval.ShowWriteConfirmation);

        interval = await WriteIntervalAsync(devices, "800", fail: false);
        Assert.Contains("已确认（演示）", interval.WriteResult);
        Assert.Contains("800", interval.WriteResult);
    }

    [AvaloniaFact]
    public async Task FailedWriteShowsTheFailure()
    {
        var devices = await ConnectedAsync();

        var interval = await WriteIntervalAsync(devices, "800", fail: true);

        Assert.Contains("失败（演示）", interval.WriteResult);
        Assert.Contains("写入失败", devices.StatusMessage);
        // The simulated-failure flag is expected to reset itself after one write.
        Assert.False(interval.SimulateWriteFailure);
    }

    [AvaloniaFact]
    public async Task ScanTestTimeoutIsReportedAndDisconnectReturnsToTheList()
    {
        var devices = await ConnectedAsync();
        devices.OpenScanTestCommand.Execute(null);
        devices.StartScanTestCommand.Execute(null);
        await Until(() => devices.IsWaitingForScan);

        devices.SimulateScanTimeoutCommand.Execute(null);
        await Until(() => !devices.IsWaitingForScan);

        Assert.Equal("等待超时，可重试", devices.ScanPhaseLabel);
        Assert.Contains("超时", devices.TestStatus);
        Assert.Empty(devices.ScanTests);

        devices.DisconnectCommand.Execute(null);
        await Until(() => !devices.IsConnected);
        // Disconnecting returns the page to tab 0, the device list.
        Assert.Equal(0, devices.SelectedTabIndex);
    }

    [AvaloniaFact]
    public async Task AGroupChosenInEnglishListsItsSettings()
    {
        UiText.ApplyLanguage(UiText.Languages[1]);
        try
        {
            var devices = await ConnectedAsync();
            // The group is set by its English name because the language was switched to
            // Languages[1] above, and the finally block restores Languages[0].
            devices.SettingGroup = "Scanning";
            Assert.Equal(["preview.scan.mode", "preview.scan.interval"], devices.VisibleSettings.Select(item => item.Definition.EntryKey));

            // Opening rename narrows the visible settings to the device-name entry alone.
            devices.OpenRenameCommand.Execute(null);
            Assert.Equal("preview.device.name", Assert.Single(devices.VisibleSettings).Definition.EntryKey);
        }
        finally
        {
            UiText.ApplyLanguage(UiText.Languages[0]);
        }
    }
}
