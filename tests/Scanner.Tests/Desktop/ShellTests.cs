/*
 * Drives the real main window on the headless Avalonia platform to check shell navigation, page
 * search and the exit prompt. Each test builds a fresh window through the composition root and
 * shows it. It then reads the shell view model from the window's DataContext, so assertions can
 * inspect both named controls and view-model state.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using FluentAvalonia.UI.Controls;
using Scanner.Desktop.Composition;
using Scanner.Desktop.Features.Device;
using Scanner.Desktop.Shell;

namespace Scanner.Tests.Desktop;

public class ShellTests
{
    /// <summary>
    /// Show is called before returning so the window's named controls exist when tests look them
    /// up. The cast assumes the composition root sets a MainWindowViewModel as the DataContext.
    /// </summary>
    private static (MainWindow Window, MainWindowViewModel Shell) Open()
    {
        var window = DesktopComposition.CreateMainWindow();
        window.Show();
        return (window, (MainWindowViewModel)window.DataContext!);
    }

    [AvaloniaFact]
    public void NavigationItemOpensPageAndAltLeftGoesBack()
    {
        var (window, shell) = Open();
        var navigation = window.FindControl<FANavigationView>("NavigationView")!;

        // Only the navigation view's SelectedItem is set, with no pointer input, and that alone is
        // expected to move the shell to the "tools" page.
        navigation.SelectedItem = window.FindControl<FANavigationViewItem>("ToolsNavigationItem");
        Assert.Equal("tools", shell.SelectedPage.Key);

        // Alt+Left is sent as a physical key press. It must take the shell back to "devices", and
        // the navigation view's selection must follow the shell.
        window.KeyPressQwerty(PhysicalKey.ArrowLeft, RawInputModifiers.Alt);
        Assert.Equal("devices", shell.SelectedPage.Key);
        Assert.Equal("devices", (navigation.SelectedItem as FANavigationViewItem)?.Tag);
    }

    [AvaloniaFact]
    public void SearchBoxFindsPagesByKeyword()
    {
        var (window, shell) = Open();
        var search = window.FindControl<ShellPageSearchBox>("PageSearchBox")!;

        // Runs the search box's own ItemFilter over every search item, so the filter logic is
        // tested rather than the rendered dropdown. The keyword "csv" must match exactly one page,
        // "receive".
        var found = shell.SearchItems.Where(item => search.ItemFilter!("csv", item)).ToArray();

        Assert.Equal("receive", Assert.Single(found).Key);
    }

    [AvaloniaFact]
    public async Task ClosingWithAConnectedPreviewDeviceAsksFirst()
    {
        var (window, shell) = Open();
        // Pages[0] is taken to be the device page, and the cast fails if it is not.
        var devices = (DevicePageViewModel)shell.Pages[0].ViewModel;
        devices.ManualConnectCommand.Execute(null);
        // Polls up to 100 times at 50 ms, about five seconds, for the connection. The test carries
        // on even if the device never connects.
        for (var i = 0; i < 100 && !devices.IsConnected; i++) await Task.Delay(50);

        // The close is expected to be intercepted: the shell raises its exit confirmation with the
        // session text, and the window stays visible.
        window.Close();

        Assert.True(shell.ShowExitConfirmation);
        Assert.Contains("示例设备会话", shell.ExitDescription);
        Assert.True(window.IsVisible);
    }
}
