/*
 * Tests the template page through the fully composed main window. Open builds the window with a
 * chosen template store, import picker and optional SDK gateway, selects the templates navigation
 * item, drains the dispatcher and returns the page's view model. Most tests then drive that view
 * model's commands directly. The SDK value test instead clicks buttons found in the visual tree,
 * so it exercises the page's dialog handling. Tests that persist data use a unique temp file and
 * delete it in a finally block.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using Scanner.Desktop.Composition;
using Scanner.Desktop.Features.Template;
using Scanner.Desktop.Shell;
using Scanner.Infrastructure.Persistence;
using Scanner.Infrastructure.ScannerSdk;

namespace Scanner.Tests.Desktop;

/// <summary>
/// nameof yields "ScannerSdkCollection", the same collection name LiveDevicePageTests uses, so
/// these tests never run in parallel with the other SDK tests.
/// </summary>
[Collection(nameof(Gateway.ScannerSdkCollection))]
public class TemplatePageTests
{
    private static (MainWindow Window, TemplatePageViewModel Templates) Open(
        string? storePath = null, Func<CancellationToken, Task<string?>>? pickTemplateJson = null, bool examples = false,
        bool liveSdk = false)
    {
        // With examples set, the store comes from DesktopComposition.TemplateStore, which the
        // example test expects to list three shipped templates. Otherwise a plain
        // JsonTemplateStore is created, and a null path is passed through unchanged.
        var window = DesktopComposition.CreateMainWindow(
            templateStore: examples ? DesktopComposition.TemplateStore(storePath) : new JsonTemplateStore(storePath),
            pickTemplateJson: pickTemplateJson,
            deviceGateway: liveSdk ? ScannerSdkDeviceGateway.CreateForDesktop(UsbDiscoveryTransport.WindowsSdk) : null);
        window.Show();
        var shell = (MainWindowViewModel)window.DataContext!;
        var navigation = window.FindControl<FANavigationView>("NavigationView")!;
        navigation.SelectedItem = window.FindControl<FANavigationViewItem>("TemplatesNavigationItem");
        // RunJobs lets the navigation change create the page before its view model is looked up by
        // the "templates" key.
        Dispatcher.UIThread.RunJobs();
        return (window, (TemplatePageViewModel)shell.Pages.Single(page => page.Key == "templates").ViewModel);
    }

    private static void AddTarget(TemplatePageViewModel templates, string key, string kind, string value)
    {
        // Adds one custom target the way a user would. The key also serves as the entry name.
        templates.OpenCustomTargetCommand.Execute(null);
        templates.EntryKey = key;
        templates.EntryName = key;
        templates.CustomValueKind = kind;
        templates.TargetValue = value;
        templates.AddTargetCommand.Execute(null);
    }

    [AvaloniaFact]
    public void SavedTemplateIsListedAgainAfterRestart()
    {
        // The "N" Guid format gives a unique file name, so runs never share a store file.
        var path = Path.Combine(Path.GetTempPath(), $"templates-{Guid.NewGuid():N}.json");
        try
        {
            var (window, templates) = Open(path);
            templates.CreateCommand.Execute(null);
            templates.DraftName = "仓库 A";
            AddTarget(templates, "prefix", "Text", "ABC");
            AddTarget(templates, "beep", "Boolean", "true");
            templates.SaveCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            Assert.False(templates.IsEditing);
            // After a save the page leaves editing mode, and exactly one TemplatePage stays in the
            // tree.
            Assert.Single(window.GetVisualDescendants().OfType<TemplatePage>());
            window.Close();

            // A second Open on the same path acts as a restart. The targets must come back in
            // insertion order.
            var (_, reloaded) = Open(path);
            var template = Assert.Single(reloaded.Templates);
            Assert.Equal("仓库 A", template.Name);
            Assert.Equal(["prefix:ABC", "beep:true"], template.Targets.Select(t => $"{t.EntryKey}:{t.TargetValue}"));
        }
        finally { File.Delete(path); }
    }

    [AvaloniaFact]
    public void BrokenImportFileReportsItsErrorAndOpensNoDraft()
    {
        // The picker returns malformed JSON. The import must report an error, start no draft and
        // open no tab.
        var (_, templates) = Open(pickTemplateJson: _ => Task.FromResult<string?>("{\"Format\": broken"));

        templates.PickImportFileCommand.Execute(null);

        Assert.False(string.IsNullOrEmpty(templates.FeedbackError));
        Assert.False(templates.IsEditing);
        Assert.Empty(templates.OpenTemplateTabs);
    }

    [AvaloniaFact]
    public async Task ApplyPreviewListsTheTargetsAndTheSimulatedRunFailsTheSecond()
    {
        var (_, templates) = Open();
        templates.CreateCommand.Execute(null);
        AddTarget(templates, "prefix", "Text", "ABC");
        AddTarget(templates, "volume", "Integer", "3");
        templates.SaveCommand.Execute(null);

        templates.PreviewApplyCommand.Execute(null);
        Assert.True(templates.ShowApplyPreview);
        Assert.Equal(["prefix=ABC", "volume=3"], templates.Differences.Select(d => $"{d.EntryKey}={d.TargetValue}"));

        templates.SimulateFailure = true;
        templates.StartApplyCommand.Execute(null);
        // Waits up to 100 × 50 ms, about five seconds, until applying ends and results exist. With
        // SimulateFailure set, the first target's status reads as a simulated success and the
        // second as a simulated failure.
        for (var i = 0; i < 100 && (templates.IsApplying || templates.ApplyResults.Count == 0); i++) await Task.Delay(50);
        Assert.StartsWith("模拟成功", templates.ApplyResults[0].Status);
        Assert.StartsWith("模拟失败", templates.ApplyResults[1].Status);
    }

    [AvaloniaFact]
    public void ShippedExamplesAreListedSuggestTheirTargetsAndACopyIsTheUsersOwn()
    {
        var path = Path.Combine(Path.GetTempPath(), $"templates-{Guid.NewGuid():N}.json");
        try
        {
            var (_, templates) = Open(path, examples: true);
            templates.FilterIndex = 1;
            Assert.Equal(3, templates.Templates.Count(t => t.IsExample));
            templates.CreateCommand.Execute(null);
            // The suggestions for a new draft are the distinct entry keys of all listed templates,
            // in their listed order.
            Assert.Equal(templates.Templates.SelectMany(t => t.Targets).Select(t => t.EntryKey).Distinct(),
                templates.AvailableSuggestedTargets.Select(t => t.EntryKey));

            templates.OpenTemplate(templates.Templates[0]);
            // Editing a shipped example opens a copy whose name gets the copy suffix. Saving it
            // adds one user template after the three examples.
            templates.EditCommand.Execute(null);
            Assert.EndsWith(" 副本", templates.DraftName);
            templates.SaveCommand.Execute(null);

            var (_, reloaded) = Open(path, examples: true);
            Assert.Equal([true, true, true, false], reloaded.Templates.Select(t => t.IsExample));
        }
        finally { File.Delete(path); }
    }

    [AvaloniaFact]
    public async Task AnSdkValueOutOfRangeKeepsItsDialogOpenUntilTheValueIsMended()
    {
        Environment.SetEnvironmentVariable("SCANNER_SDK_NATIVE_DISCOVERY", "1");
        var (window, templates) = Open(liveSdk: true);
        templates.CreateCommand.Execute(null);
        await LiveDevicePageTests.Until(() => templates.SdkModels.Count > 0);
        templates.DraftModel = templates.SdkModels.First(model => model.DisplayName == "NT-1228BC");
        await LiveDevicePageTests.Until(() => templates.CanOpenSdkParameterPicker);
        templates.OpenSdkParameterPickerCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // The click goes through OnAddSdkSettingClick, which opens the value dialog for the
        // sleep-timeout row.
        window.GetVisualDescendants().OfType<Button>()
            .First(button => button is { Name: "AddTemplateSdkSettingButton", DataContext: TemplateParameterRow { Entry.EntryKey: "setting.SleepTimeout" } })
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // Waits for the dialog's primary button, clicks it, then pumps the dispatcher 20 times 25
        // ms so that the click handler and any closing or focus posts run.
        async Task PressAdd()
        {
            Button? add = null;
            await LiveDevicePageTests.Until(() =>
                (add = window.GetVisualDescendants().OfType<Button>().FirstOrDefault(button => button.Name == "PrimaryButton")) is not null);
            add!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            for (var i = 0; i < 20; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(25); }
        }

        templates.PendingSdkValue = "9999";
        await PressAdd();
        // An out-of-range value keeps the single dialog open, sets a validation error and adds no
        // target.
        Assert.Single(window.GetVisualDescendants().OfType<FAContentDialog>());
        Assert.NotNull(templates.PendingSdkValueError);
        Assert.Empty(templates.DraftTargets);

        templates.PendingSdkValue = "300";
        await PressAdd();
        // Once the value is mended, the same dialog accepts it, and exactly one draft target with
        // value 300 exists.
        Assert.Equal("300", Assert.Single(templates.DraftTargets).TargetValue);
    }
}
