/*
 * Builds the page from its markup, hooks size, attach and data-context handlers, and has the
 * comparison table build each row with BuildDeviceComparisonRow.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Scanner.Desktop.Features.Template;

public partial class TemplatePage : UserControl
{
    public TemplatePage()
    {
        InitializeComponent();
        SizeChanged += OnSizeChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        // A new data context reruns the same handler used on attach.
        DataContextChanged += OnAttachedToVisualTree;
        TemplateDeviceComparisonTable.ItemTemplate =
            new FuncDataTemplate<TemplateDeviceComparisonRow>((_, _) => BuildDeviceComparisonRow());
    }
}
