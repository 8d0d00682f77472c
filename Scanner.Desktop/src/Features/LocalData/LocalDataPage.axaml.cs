/*
 * Avalonia user control whose constructor only loads its generated XAML layout.
 */
using Scanner.Desktop.Controls;
using Avalonia.Controls;

namespace Scanner.Desktop.Features.LocalData;

public partial class LocalDataPage : UserControl
{
    public LocalDataPage()
    {
        InitializeComponent();
    }
}
