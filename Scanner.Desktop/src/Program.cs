using System.Text;
using Avalonia;
using Scanner.Desktop.Composition;

namespace Scanner.Desktop;

internal static class Program
{
    internal static bool ShowDeveloperTests { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // --check-sdk runs a console check and returns its exit code without starting the UI.
        if (args.Contains("--check-sdk"))
        {
            Console.OutputEncoding = Encoding.UTF8;
            return ScannerSdkCheckCommand.RunAsync().GetAwaiter().GetResult();
        }

        ShowDeveloperTests = args.Contains("--developer-tests");
        // The language is set before Avalonia starts.
        DesktopComposition.InitializeLanguage();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
