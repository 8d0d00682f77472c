/*
 * Passes the draft-target edit and remove button clicks to the page's view model, and ignores them
 * when the DataContext is not a TemplatePageViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Scanner.Desktop.Features.Template;

public partial class TemplatePage : UserControl
{
    private void OnEditDraftTargetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TemplatePageViewModel viewModel)
        {
            viewModel.StartEditingDraftTarget();
        }
    }

    private void OnRemoveDraftTargetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TemplatePageViewModel viewModel)
        {
            // Any pending draft value edit is cancelled before the target is removed.
            viewModel.CancelEditDraftTargetValue();
            viewModel.RemoveTarget();
        }
    }
}
