/*
 * Avalonia user control code-behind; its constructor only loads the control's XAML-defined layout.
 */
using Avalonia.Controls;

namespace Scanner.Desktop.Features.Settings;

public partial class DiscoveryFilterPage : UserControl
{
    public DiscoveryFilterPage()
    {
        InitializeComponent();
    }
}
