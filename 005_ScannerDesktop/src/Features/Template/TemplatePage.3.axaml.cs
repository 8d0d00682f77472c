using Avalonia.Controls;

namespace Scanner.Desktop.Features.Template;

public partial class TemplatePage : UserControl
{
    /// <summary>
    /// Editors and their bindings live in the AXAML data template.
    /// </summary>
    public TemplatePage()
    {
        InitializeComponent();
    }
}
