/*
 * Avalonia user control whose content comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;

namespace Scanner.Desktop.Features.OfflineDelivery;

public partial class OfflineDeliveryPage : UserControl
{
    public OfflineDeliveryPage()
    {
        // Builds the control tree declared in the markup.
        InitializeComponent();
    }
}
