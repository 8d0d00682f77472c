using Avalonia.Controls;

namespace Scanner.Desktop.Features.Diagnostics;

/// <summary>
/// 本地操作日志页面，仅保留脱敏摘要且不展示扫码正文。
/// </summary>
public partial class DiagnosticsPage : UserControl
{
    /// <summary>
    /// View only; state and commands come from the bound DiagnosticsPageViewModel.
    /// </summary>
    public DiagnosticsPage()
    {
        InitializeComponent();
    }
}
