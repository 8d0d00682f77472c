/*
 * View model for a support page that builds a support summary preview from the workspace, lets the
 * user copy or export it, shows help text for a chosen topic, and navigates to other pages.
 * HasPreview is the shared gate: building a preview sets it, changing IncludeOperations clears it,
 * and copy and export are enabled only while it is true. Status always holds the latest message,
 * whether it came from the preview flow or from copy, export or error feedback.
 */
namespace Scanner.Desktop.Features.Support;

using Scanner.Application.Features.Support;
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;

public sealed class SupportPageViewModel : ObservableObject
{
    private readonly SupportWorkspace _workspace;
    private bool _hasPreview;
    private WorkspaceMessage _status;
    private WorkspaceMessage _feedback;
    private int _helpIndex;
    private bool _includeOperations = true;
    private string _preview = string.Empty;
    private WorkspaceMessage _previewStatus = WorkspaceText.Message("生成预览后可复制或导出。");

    public IReadOnlyList<string> HelpTopics { get; } = new[]
    {
        "使用入门", "连接与设置",
        "模板与离线交付", "接收与保存", "隐私与许可"
    };

    public SupportPageViewModel(SupportWorkspace workspace, WorkspaceActions actions, Action<string> navigate)
    {
        _workspace = workspace;
        // Preview is assigned before HasPreview, so copy and export are already backed by the new
        // text when they become enabled.
        BuildPreviewCommand = new RelayCommand(() =>
        {
            Preview = workspace.BuildSummary(IncludeOperations);
            HasPreview = true;
            SetPreviewStatus(WorkspaceText.Message("请核对预览内容。"));
        });
        CopyCommand = new AsyncRelayCommand(async () =>
        {
            // Re-checks HasPreview at run time, in addition to the can-execute predicate.
            if (!HasPreview)
            {
                return;
            }
            // Clears the old feedback before awaiting, so a previous result is not shown while the
            // copy is in progress.
            SetFeedback(default);
            await actions.CopyTextAsync(Preview);
            ShowFeedback(WorkspaceText.Message("支持摘要已复制。"));
        }, () => HasPreview, ShowError);
        ExportCommand = new AsyncRelayCommand(async () =>
        {
            if (!HasPreview)
            {
                return;
            }
            SetFeedback(default);
            // A false result is reported as a cancelled export, not as a failure.
            var saved = await actions.SaveTextAsync("scanner-desktop-support.txt", Preview);
            ShowFeedback(saved
                ? WorkspaceText.Message("支持摘要已导出。")
                : WorkspaceText.Message("已取消导出。"));
        }, () => HasPreview, ShowError);
        OpenDiagnosticsCommand = new RelayCommand(() => navigate("diagnostics"));
        OpenAboutCommand = new RelayCommand(() => navigate("about"));
        BackCommand = new RelayCommand(() => navigate("settings"));
    }

    public bool IncludeOperations
    {
        get => _includeOperations;
        set
        {
            // SetProperty returns false when the value is unchanged, so setting the same value
            // keeps the current preview valid.
            if (!SetProperty(ref _includeOperations, value))
            {
                return;
            }
            // The old Preview text stays, but copy and export are disabled until the preview is
            // rebuilt with the new scope.
            HasPreview = false;
            SetPreviewStatus(WorkspaceText.Message("资料范围已变化，请重新生成预览。"));
        }
    }

    public bool HasPreview
    {
        get => _hasPreview;
        private set
        {
            SetProperty(ref _hasPreview, value);
            // Null-conditional calls allow the setter to run before the commands are assigned;
            // both commands are refreshed even if the value did not change.
            CopyCommand?.RaiseCanExecuteChanged();
            ExportCommand?.RaiseCanExecuteChanged();
        }
    }

    public string Preview { get => _preview; private set => SetProperty(ref _preview, value); }
    /// <summary>
    /// Messages are stored as WorkspaceMessage and formatted on every read, so RefreshLanguage only
    /// needs to raise change notifications.
    /// </summary>
    public string Status => _status.ToString();
    public string PreviewStatus => _previewStatus.ToString();
    public string Feedback => _feedback.ToString();
    public int HelpIndex
    {
        get => _helpIndex;
        // HelpText is computed from HelpIndex, so it gets its own change notification.
        set { if (SetProperty(ref _helpIndex, value)) OnPropertyChanged(nameof(HelpText)); }
    }
    /// <summary>
    /// Indexes 1 to 3 choose text based on IsSdkEnabled, and index 4 has one fixed text. Index 0
    /// and any out-of-range value, such as -1 or 5, fall through to the first topic's text.
    /// </summary>
    public string HelpText => HelpIndex switch
    {
        1 => _workspace.IsSdkEnabled
            ? UiText.Get("按设备页的向导连接 USB CDC 或蓝牙 BLE 扫描枪。连接后可读写当前会话支持的设置。")
            : UiText.Get("在设备页发现示例设备并模拟连接。设备设置展示目标值与当前值来源，可切换失败场景体验重试与取消。"),
        2 => _workspace.IsSdkEnabled
            ? UiText.Get("为模板选择 SDK 机型和目标设置。可以应用到兼容设备，也可以为支持的设置生成离线设置码。")
            : UiText.Get("模板保存目标设置，不会隐式写入设备。编辑后先保存，再查看差异或模拟逐项应用。离线交付提供顺序与参数预览，不生成可扫描的真实设备设置码。"),
        3 => _workspace.IsSdkEnabled
            ? UiText.Get("在设备页连接扫描枪，再到「工具 → 数据接收」选择设备并开始接收。保存选择影响后续记录，历史保留到本次运行结束。导出前请核对筛选范围。")
            : UiText.Get("数据接收用于演示扫码接收、设备储存与导出。保存选项只影响后续记录。清空示例设备储存与清空本机历史是独立操作。导出前请核对筛选范围。"),
        4 => UiText.Get("主动导出的文件由你自行保管。支持摘要省略扫码正文、网络凭据和设备唯一标识。界面采用 FluentAvalonia，Gallery 改编部分的 MIT 许可随程序 THIRD-PARTY-NOTICES.md 提供。"),
        _ => UiText.Get("从设备、模板、工具和设置进入各功能，也可按页面名称搜索。Ctrl+F / ⌘F 聚焦页面搜索，Alt+← 返回上一级。")
    };
    public RelayCommand BuildPreviewCommand { get; }
    public AsyncRelayCommand CopyCommand { get; }
    public AsyncRelayCommand ExportCommand { get; }
    public RelayCommand OpenDiagnosticsCommand { get; }
    public RelayCommand OpenAboutCommand { get; }
    public RelayCommand BackCommand { get; }

    internal void RefreshLanguage() { OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(PreviewStatus)); OnPropertyChanged(nameof(Feedback)); OnPropertyChanged(nameof(HelpText)); }

    private void SetFeedback(WorkspaceMessage message) => SetProperty(ref _feedback, message, nameof(Feedback));

    /// <summary>
    /// The same message goes to both Status and PreviewStatus, and any earlier feedback is cleared.
    /// </summary>
    private void SetPreviewStatus(WorkspaceMessage message)
    {
        SetFeedback(default);
        SetProperty(ref _status, message, nameof(Status));
        SetProperty(ref _previewStatus, message, nameof(PreviewStatus));
    }

    /// <summary>
    /// Unlike SetPreviewStatus, this leaves PreviewStatus unchanged.
    /// </summary>
    private void ShowFeedback(WorkspaceMessage message)
    {
        SetProperty(ref _status, message, nameof(Status));
        SetFeedback(message);
    }

    private void ShowError(Exception error)
        => ShowFeedback(WorkspaceText.FormatMessage($"操作未完成：{error.Message}"));
}
