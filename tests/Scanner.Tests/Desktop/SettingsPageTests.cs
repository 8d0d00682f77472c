/*
 * Exercises the settings area through the composed main window. It covers the discovery filter and
 * the known-devices switch narrowing the device list, with a discard prompt for unsaved filter
 * edits, and clearing one local-data category after confirmation. It also covers a support summary
 * that leaves out device identifiers, the operation log's filters and two-step clear, and the
 * manual page passing a model's manual link to an injected opener. Where a test needs devices,
 * discovery first finds the three sample devices.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Scanner.Desktop.Composition;
using Scanner.Desktop.Features.Device;
using Scanner.Desktop.Features.Diagnostics;
using Scanner.Desktop.Features.Settings;
using Scanner.Desktop.Features.Support;
using Scanner.Desktop.Shell;

namespace Scanner.Tests.Desktop;

public class SettingsPageTests
{
    /// <summary>
    /// openLink replaces the window's link opener so a test can capture the requested Uri.
    /// </summary>
    private static (MainWindow Window, MainWindowViewModel Shell) Open(Func<Uri, Task<bool>>? openLink = null)
    {
        var window = DesktopComposition.CreateMainWindow(openLink);
        window.Show();
        return (window, (MainWindowViewModel)window.DataContext!);
    }

    private static object Page(MainWindowViewModel shell, string key) =>
        shell.Pages.Single(page => page.Key == key).ViewModel;

    /// <summary>
    /// Unlike the helpers in the other test classes, this one does not assert: it waits up to about
    /// five seconds, then runs pending UI jobs and leaves the check to the caller.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Dispatcher.UIThread.RunJobs();
    }

    private static async Task<DevicePageViewModel> DiscoveredDevices(MainWindowViewModel shell)
    {
        var devices = (DevicePageViewModel)Page(shell, "devices");
        devices.DiscoverCommand.Execute(null);
        await Until(() => devices.VisibleDevices.Count == 3);
        return devices;
    }

    [AvaloniaFact]
    public async Task DiscoveryFilterAndKnownDevicesNarrowTheDeviceListAndUnsavedEditsAskBeforeLeaving()
    {
        var (window, shell) = Open();
        var devices = await DiscoveredDevices(shell);
        shell.Navigate("discovery-filter");
        Dispatcher.UIThread.RunJobs();
        var settings = (SettingsPageViewModel)shell.SelectedPage.ViewModel;
        Assert.True(window.GetVisualDescendants().OfType<DiscoveryFilterPage>().Single().IsEffectivelyVisible);

        settings.DiscoveryFilter.Enabled = true;
        settings.DiscoveryFilter.Keywords = "仓库";
        // Leaving with unsaved filter edits keeps the settings page selected and asks to discard;
        // cancelling and then saving applies the filter.
        shell.Navigate("devices");
        Assert.Equal("settings", shell.SelectedPage.Key);
        Assert.True(settings.DiscoveryFilter.ShowDiscardConfirmation);
        settings.DiscoveryFilter.CancelDiscardCommand.Execute(null);
        settings.DiscoveryFilter.SaveCommand.Execute(null);

        Assert.Equal("已开启 · 1 个关键词", settings.DiscoveryFilterSummary);
        // Only one of the three devices matches the keyword, and turning on known-only empties the
        // list.
        Assert.Equal("preview-handheld-a", Assert.Single(devices.VisibleDevices).Id);
        settings.OnlyKnownDevices = true;
        Assert.Empty(devices.VisibleDevices);
        shell.Navigate("devices");
        // With the edits saved, navigation now leaves the settings page.
        Assert.Equal("devices", shell.SelectedPage.Key);
    }

    [AvaloniaFact]
    public async Task LocalDataClearsOnlyTheCheckedCategoryAfterConfirmation()
    {
        var (_, shell) = Open();
        await DiscoveredDevices(shell);
        shell.Navigate("local-data");
        var settings = (SettingsPageViewModel)shell.SelectedPage.ViewModel;
        settings.SaveReceivedRecords = true;
        var localData = settings.LocalData;
        localData.Refresh();
        var journal = localData.Rows.Single(row => row.Id == "diagnostics");
        journal.IsSelected = true;
        // The diagnostics count is read before clearing so the status text can be checked against
        // it.
        var logged = journal.Count;

        localData.RequestClearCommand.Execute(null);
        Assert.True(localData.IsConfirming);
        Assert.Contains("操作与诊断", localData.Confirmation);
        localData.ConfirmClearCommand.Execute(null);
        await Until(() => localData.Status.Length > 0);

        Assert.Equal(0, localData.Rows.Single(row => row.Id == "diagnostics").Count);
        // The three discovered devices remain, since their category was not checked.
        Assert.Equal(3, localData.Rows.Single(row => row.Id == "devices").Count);
        Assert.Equal($"已清空所选类别中的 {logged} 条记录。", localData.Status);
    }

    [AvaloniaFact]
    public async Task SupportSummaryLeavesOutDeviceIdentifiers()
    {
        var (_, shell) = Open();
        var devices = await DiscoveredDevices(shell);
        devices.SelectedDevice = devices.VisibleDevices[0];
        devices.ConnectCommand.Execute(null);
        await Until(() => devices.IsConnected);
        shell.Navigate("support");
        var support = ((SettingsPageViewModel)shell.SelectedPage.ViewModel).Support;

        support.BuildPreviewCommand.Execute(null);

        Assert.True(support.CopyCommand.CanExecute(null));
        // The summary states what it leaves out and must not contain the connected device's id.
        Assert.Contains("不包含接收正文、网络凭据、设备唯一标识", support.Preview);
        Assert.DoesNotContain("preview-handheld-a", support.Preview);
        Assert.Contains("最近操作摘要", support.Preview);
    }

    [AvaloniaFact]
    public void OperationLogFiltersByKeywordModuleAndResultAndClearsOnlyAfterConfirmation()
    {
        var (_, shell) = Open();
        ((SettingsPageViewModel)Page(shell, "settings")).SaveReceivedRecords = false;
        var log = (DiagnosticsPageViewModel)Page(shell, "diagnostics");
        // The example failure adds one failed diagnostic entry, and the save-choice change above
        // adds a settings entry, so each filter below should leave exactly one.
        log.AddExampleFailureCommand.Execute(null);

        log.Outcome = "失败";
        Assert.Equal("示例失败事件", Assert.Single(log.VisibleEntries).Action);
        log.Outcome = "全部结果";
        log.Area = "软件设置";
        Assert.Equal("接收保存选择", Assert.Single(log.VisibleEntries).Action);
        log.Area = "全部模块";
        log.Filter = "timeout";
        Assert.Equal("诊断", Assert.Single(log.VisibleEntries).Area);

        // Clear without a prior request leaves the entries in place; only after RequestClear does
        // it empty the log.
        log.ClearCommand.Execute(null);
        Assert.Single(log.VisibleEntries);
        log.RequestClearCommand.Execute(null);
        log.ClearCommand.Execute(null);
        Assert.True(log.IsEmpty);
    }

    [AvaloniaFact]
    public async Task ManualPageModelClickAsksTheBrowserToOpenItsManual()
    {
        Uri? opened = null;
        var (window, shell) = Open(uri => { opened = uri; return Task.FromResult(true); });
        shell.Navigate("manual");
        Dispatcher.UIThread.RunJobs();
        var manual = (ManualPageViewModel)shell.SelectedPage.ViewModel;
        // Searching narrows the catalog so that exactly one manual entry button is rendered.
        manual.SearchText = "c750";
        Dispatcher.UIThread.RunJobs();
        var button = window.GetVisualDescendants().OfType<Button>()
            .Single(item => item.DataContext is ManualCatalogEntry);

        // Raises the click as a routed event, as a user click would, then waits for the injected
        // opener to be called.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => opened is not null);

        Assert.Equal("https://docs1.manuals.example/c750/", opened?.ToString());
        Assert.Equal("已请求默认浏览器打开“C750”手册。", manual.Status);
    }
}
