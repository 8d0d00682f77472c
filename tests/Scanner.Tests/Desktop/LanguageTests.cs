/*
 * Checks language switching. Choosing the second language through settings relabels page titles
 * and re-renders a workspace message built earlier. A save that throws puts both the selector and
 * the active language back.
 */
using Avalonia.Headless.XUnit;
using Scanner.Application.Shared;
using Scanner.Desktop.Composition;
using Scanner.Desktop.Features.Settings;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shell;

namespace Scanner.Tests.Desktop;

public class LanguageTests
{
    [AvaloniaFact]
    public async Task EnglishRelabelsPagesAndWorkspaceMessages()
    {
        UiText.ApplyAtStartup("zh-CN");
        var shell = (MainWindowViewModel)DesktopComposition.CreateMainWindow().DataContext!;
        var settings = (SettingsPageViewModel)shell.Pages.Single(page => page.Key == "settings").ViewModel;
        // The message is built before the switch, so its English text shows that translation
        // happens on read.
        var message = WorkspaceText.FormatMessage($"发现 {3} 台示例设备，请选择一台。");
        try
        {
            settings.LanguagePreference.SelectedLanguage = UiText.Languages[1];
            await settings.LanguagePreference.WaitForSaveAsync();

            Assert.Equal("Devices", shell.Pages[0].Title);
            Assert.Equal("Tools", shell.Pages.Single(page => page.Key == "tools").Title);
            Assert.Equal("Found 3 sample devices. Select one.", message.ToString());
        }
        finally
        {
            UiText.ApplyLanguage(UiText.Languages[0]);
        }
        // Checked after the finally block, this shows the titles follow the language back to
        // Languages[0].
        Assert.Equal("设备", shell.Pages[0].Title);
    }

    [AvaloniaFact]
    public async Task AFailedSavePutsTheSelectorBack()
    {
        UiText.ApplyAtStartup("zh-CN");
        // The save delegate always throws, forcing the rollback path.
        var preference = new LanguagePreference(_ => throw new IOException("read-only"));
        var changes = new List<string?>();
        preference.PropertyChanged += (_, e) => changes.Add(e.PropertyName);

        preference.SelectedLanguage = UiText.Languages[1];
        await preference.WaitForSaveAsync();

        Assert.Equal(UiText.Languages[0], preference.SelectedLanguage);
        // Two SelectedLanguage notices are expected: one for the change and one for the rollback.
        Assert.Equal(2, changes.Count(name => name == nameof(LanguagePreference.SelectedLanguage)));
        Assert.Equal(UiText.Languages[0], UiText.Language);
    }
}
