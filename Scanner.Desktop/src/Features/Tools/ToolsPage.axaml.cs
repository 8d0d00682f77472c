/*
 * Code-behind for an Avalonia user control that only loads its markup.
 */
using Avalonia.Controls;

namespace Scanner.Desktop.Features.Tools;

public partial class ToolsPage : UserControl
{
    public ToolsPage()
    {
        InitializeComponent();
    }
}
