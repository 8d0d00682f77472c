/*
 * Registers the builder that the xUnit Avalonia runner uses to start the app's App class on the
 * headless platform with default options.
 */
using Avalonia;
using Avalonia.Headless;
using Scanner.Desktop;

[assembly: AvaloniaTestApplication(typeof(Scanner.Tests.Desktop.TestAppBuilder))]

namespace Scanner.Tests.Desktop;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
