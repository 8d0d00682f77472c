/*
 * Walks from the tools page into the Wi-Fi receive page through the tools command. It then checks
 * that port input is validated, that the sample command adds one record, and that Back returns to
 * tools.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Scanner.Desktop.Composition;
using Scanner.Desktop.Features.Tools;
using Scanner.Desktop.Features.Wifi;
using Scanner.Desktop.Shell;

namespace Scanner.Tests.Desktop;

public class WifiPageTests
{
    [AvaloniaFact]
    public async Task ToolsCardOpensThePageWhereAnInvalidPortFailsAndASampleMakesARecord()
    {
        var window = DesktopComposition.CreateMainWindow();
        window.Show();
        var shell = (MainWindowViewModel)window.DataContext!;
        shell.Navigate("tools");
        ((ToolsPageViewModel)shell.SelectedPage.ViewModel).OpenWifiReceiveCommand.Execute(null);
        var page = (WifiPageViewModel)shell.SelectedPage.ViewModel;
        // Runs pending dispatcher jobs so the page view is created before the visual tree is
        // searched for it.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.NotNull(window.GetVisualDescendants().OfType<WifiPage>().FirstOrDefault());

        // 70000 is above 65535, so starting must fail, leave the page inactive and set a status
        // naming the 1–65535 range.
        page.Port = "70000";
        page.StartCommand.Execute(null);
        Assert.False(page.IsActive);
        Assert.Contains("端口必须在 1–65535 之间。", page.Status);

        page.Port = "9000";
        page.StartCommand.Execute(null);
        // Waits up to about two seconds (100 × 20 ms) for the receiver to become active before the
        // sample is sent.
        for (var i = 0; i < 100 && !page.IsActive; i++) await Task.Delay(20);
        page.SampleCommand.Execute(null);

        Assert.Equal("DEMO-SOURCE-01（示例来源）", Assert.Single(page.Records).Source);
        shell.BackCommand.Execute(null);
        Assert.Equal("tools", shell.SelectedPage.Key);
    }
}
