using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Scanner.Desktop.Features.Support;

public partial class ManualPage : UserControl
{
    public ManualPage()
    {
        InitializeComponent();
    }

    private async void OnModelClick(object? sender, RoutedEventArgs e)
    {
        // OpenManualAsync reports its own failures in Status, so nothing is thrown here.
        if (sender is Button { DataContext: ManualCatalogEntry entry } && DataContext is ManualPageViewModel viewModel)
            await viewModel.OpenManualAsync(entry);
    }
}
