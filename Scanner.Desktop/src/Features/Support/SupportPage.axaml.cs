/*
 * Avalonia code-behind whose constructor only loads the paired markup layout.
 */
using Avalonia.Controls;

namespace Scanner.Desktop.Features.Support;

/// <summary>支持、帮助和日志操作界面。</summary>
public partial class SupportPage : UserControl
{
    public SupportPage()
    {
        // Builds the control tree from the paired AXAML markup.
        InitializeComponent();
    }
}
