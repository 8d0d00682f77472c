/*
 * Checks that the offline-delivery page builds manifest steps only from selected items, in their
 * chosen order, using a store that holds one template with three settings.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Scanner.Desktop.Composition;
using Scanner.Desktop.Features.OfflineDelivery;
using Scanner.Desktop.Shell;
using Scanner.Domain.Template;
using Scanner.Infrastructure.Preview.Templates;

namespace Scanner.Tests.Desktop;

public class OfflineDeliveryPageTests
{
    [AvaloniaFact]
    public void SelectionAndOrderMakeTheManifestSteps()
    {
        var store = new InMemoryTemplateStore();
        store.Save(new TemplateDefinition("t1", "仓库", "NT-1228BC",
        [
            new("beep.volume", "蜂鸣音量", "Integer", "3"),
            new("suffix.enter", "回车后缀", "Boolean", "true"),
            new("prefix.text", "前缀文本", "Text", "AB")
        ], false, DateTimeOffset.UtcNow));
        var window = DesktopComposition.CreateMainWindow(templateStore: store);
        window.Show();
        var shell = (MainWindowViewModel)window.DataContext!;
        shell.Navigate("offline-delivery");
        var page = (OfflineDeliveryPageViewModel)shell.SelectedPage.ViewModel;
        // Runs queued UI jobs so the page view is in the visual tree.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.NotNull(window.GetVisualDescendants().OfType<OfflineDeliveryPage>().FirstOrDefault());

        // Unselects the second item, then moves the third item up twice to the top, so the steps
        // run prefix.text and then beep.volume.
        page.Items[1].IsSelected = false;
        page.SelectedItem = page.Items[2];
        page.MoveUpCommand.Execute(null);
        page.MoveUpCommand.Execute(null);
        page.PreviewCommand.Execute(null);

        Assert.Equal(["prefix.text", "beep.volume"], page.Steps.Select(step => step.Target.EntryKey));
        Assert.True(page.Manifest.IndexOf("步骤 1：前缀文本") < page.Manifest.IndexOf("步骤 2：蜂鸣音量"));
        Assert.DoesNotContain("回车后缀", page.Manifest);
        // Previewing records exactly one history entry, with the result PreviewOnly.
        Assert.Equal("PreviewOnly", Assert.Single(page.History).Result);
    }
}
