/*
 * Loads the page's XAML first, then passes the built page to LayoutDebugTee under its type name.
 */
using Avalonia.Controls;
using Scanner.Desktop.Features.Shared;

namespace Scanner.Desktop.Features.Template;

public partial class TemplatePage : UserControl
{
    public TemplatePage()
    {
        InitializeComponent();
        LayoutDebugTee.TryAttach(this, nameof(TemplatePage));
    }
}
