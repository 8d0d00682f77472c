/*
 * Loads the page's markup, binds the given view model as its data context, then passes it the
 * application shell.
 */
using Avalonia.Controls;
using Scanner.Desktop.Navigation;

namespace Scanner.Desktop.Features.Device;

public partial class DevicePage : UserControl
{
    public DevicePage(DeviceWriteSurfaceViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // App.Shell is read once, when the page is constructed.
        viewModel.SetHost(App.Shell);
    }
}
