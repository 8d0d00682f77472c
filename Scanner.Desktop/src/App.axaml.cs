using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Scanner.Desktop.Composition;

namespace Scanner.Desktop;

public partial class App : Avalonia.Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window; any other lifetime starts without
        // one here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = DesktopComposition.CreateMainWindowForDesktop(Program.ShowDeveloperTests);
        base.OnFrameworkInitializationCompleted();
    }
}
