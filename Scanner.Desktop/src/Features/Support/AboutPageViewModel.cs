/*
 * Backs the About page with version and runtime facts, the third-party notice text, and a list of
 * reference documents that can be opened or have their links copied. Each user action is an
 * AsyncRelayCommand built in the constructor over the shared WorkspaceActions. Each command
 * reports its outcome by replacing a WorkspaceMessage field and raising notifications for the text
 * property and its Has flag. Text is resolved through UiText when it is read, so RefreshLanguage
 * only re-raises notifications after a language change.
 */
using Scanner.Application.Features.Support;
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;

namespace Scanner.Desktop.Features.Support;

public sealed record AboutFact(string Label, string Value);

/// <summary>
/// Title and Description are looked up on every read instead of being stored, so a language switch
/// followed by a change notification shows the translated text.
/// </summary>
public sealed record ReferenceDocument(string TitleSource, string DescriptionSource, string Url)
{
    public string Title => UiText.Get(TitleSource);
    public string Description => UiText.Get(DescriptionSource);
}

public sealed class AboutPageViewModel : ObservableObject
{
    private ReferenceDocument _selectedDocument;
    private readonly Func<IReadOnlyList<AboutFact>> _readVersionFacts;
    private WorkspaceMessage _status;
    private WorkspaceMessage _feedback;
    private WorkspaceMessage _noticeCopyStatus;
    private string _noticeCopyButtonLabel = "复制全文";

    /// <summary>
    /// The settings manual must stay first, because the constructor selects index 0.
    /// OpenDocumentLabel and OpenDocumentCommand single it out and send it to the openManual
    /// callback instead of a browser.
    /// </summary>
    public IReadOnlyList<ReferenceDocument> Documents { get; } =
    [
        ReferenceDocuments.ScannerSettingsManual,
        new("帮助与售后支持", "产品支持与售后服务说明。", "https://www.docs-portal.example/zh-cn/legal/product/support/"),
        new("用户协议（参考文档）", "产品参考协议；桌面端正式条款待发布确认。", "https://www.docs-portal.example/zh-cn/legal/product/user-agreement/"),
        new("隐私政策（参考文档）", "产品参考隐私说明。", "https://www.docs-portal.example/zh-cn/legal/product/privacy-policy/")
    ];

    public AboutPageViewModel(
        RuntimeSnapshot runtime,
        string avaloniaVersion,
        string fluentAvaloniaVersion,
        string thirdPartyNotices,
        WorkspaceActions actions,
        Action? openManual = null,
        bool localSdk = false)
    {
        _selectedDocument = Documents[0];
        // The facts are rebuilt by this closure on every read of VersionFacts, so labels follow
        // the current language. The closure also sees SdkPackageVersion, which an object
        // initializer sets only after this constructor returns.
        _readVersionFacts = () =>
        [
            new AboutFact(UiText.Get("应用版本"), runtime.AppVersion),
            new AboutFact(UiText.Get("系统"), runtime.OperatingSystem),
            new AboutFact(UiText.Get("进程架构"), runtime.Architecture),
            new AboutFact(UiText.Get("运行时"), runtime.Framework),
            new AboutFact("Avalonia", avaloniaVersion),
            new AboutFact("FluentAvalonia", fluentAvaloniaVersion),
            new AboutFact("ScannerSdk", SdkPackageVersion is { } package ? $"NuGet {package}" : UiText.Get(localSdk ? "本地源码" : "未接入")),
            new AboutFact(UiText.Get("设备能力与设置码版本"), UiText.Get(localSdk || SdkPackageVersion is not null ? "尚未读取" : "尚未读取，待 SDK 接入后核验"))
        ];
        ThirdPartyNotices = thirdPartyNotices;
        NoticeSections = ThirdPartyNoticeSection.Parse(thirdPartyNotices);
        // The old status is cleared first so an earlier result does not linger during the copy. On
        // success the status and button label move from in-progress to copied; the error handler
        // sets the retry label instead.
        CopyNoticesCommand = new(async () =>
        {
            SetNoticeCopyStatus(default);
            SetNoticeCopyButtonLabel("复制中…");
            await actions.CopyTextAsync(ThirdPartyNotices);
            SetNoticeCopyStatus(WorkspaceText.Message("完整许可原文已复制。"));
            SetNoticeCopyButtonLabel("已复制全文");
        }, null, error =>
        {
            SetNoticeCopyStatus(WorkspaceText.FormatMessage($"复制失败：{error.Message}"));
            SetNoticeCopyButtonLabel("重试复制全文");
        });
        OpenDocumentCommand = new(async () =>
        {
            var document = SelectedDocument;
            // Record equality compares all three strings, so any entry carrying the manual's
            // values goes to openManual and is never turned into a Uri.
            if (document == ReferenceDocuments.ScannerSettingsManual)
            {
                if (openManual is not null)
                {
                    openManual();
                    SetStatus(WorkspaceText.Message("已请求打开手册型号目录。"));
                }
                else
                {
                    SetStatus(WorkspaceText.Message("当前无法打开设置手册。"));
                }
                return;
            }

            var opened = await actions.OpenLinkAsync(new Uri(document.Url));
            // A false result from OpenLinkAsync produces a hint to retry or to copy the link by
            // hand.
            SetStatus(opened
                 ? WorkspaceText.FormatMessage($"已请求系统浏览器打开“{WorkspaceText.Message(document.TitleSource)}”。网络或页面错误请在浏览器中检查。")
                 : WorkspaceText.Message("无法打开系统浏览器。可重试，或复制链接后自行访问。"));
        }, null, error => SetStatus(WorkspaceText.FormatMessage($"打开失败：{error.Message}")));
        CopyLinkCommand = new(async () =>
        {
            await actions.CopyTextAsync(SelectedDocument.Url);
            SetStatus(WorkspaceText.Message("参考文档链接已复制。"));
        }, null, error => SetStatus(WorkspaceText.FormatMessage($"复制失败：{error.Message}")));
        CopyVersionCommand = new(async () =>
        {
            // Clearing the feedback first makes the later message count as a change even when it
            // equals the previous one, so Feedback is raised again on every copy.
            SetFeedback(default);
            await actions.CopyTextAsync(
                UiText.Get("Scanner Studio · 版本与运行环境\n") +
                string.Join("\n", VersionFacts.Select(fact => fact.Label + "：" + fact.Value)));
            ShowFeedback(WorkspaceText.Message("版本与运行环境已复制，不包含设备或接收数据。"));
        }, null, error => ShowFeedback(WorkspaceText.FormatMessage($"复制失败：{error.Message}")));
    }

    public IReadOnlyList<AboutFact> VersionFacts => _readVersionFacts();

    public string? SdkPackageVersion { get; init; }

    public string InterfaceLanguage => UiText.Language.Name;

    public string ThirdPartyNotices { get; }

    public IReadOnlyList<ThirdPartyNoticeSection> NoticeSections { get; }

    public string NoticeCopyStatus => _noticeCopyStatus.ToString();

    public bool HasNoticeCopyStatus => !string.IsNullOrWhiteSpace(NoticeCopyStatus);

    public string NoticeCopyButtonText => UiText.Get(_noticeCopyButtonLabel);

    public AsyncRelayCommand CopyNoticesCommand { get; }

    public void ResetNoticeCopyFeedback()
    {
        SetNoticeCopyStatus(default);
        // Keeps the in-progress label while a copy is still running, so a reset in the middle of a
        // copy does not show the idle label.
        SetNoticeCopyButtonLabel(CopyNoticesCommand.IsRunning ? "复制中…" : "复制全文");
    }

    internal void ReportNoticeDialogError()
    {
        SetFeedback(default);
        ShowFeedback(WorkspaceText.Message("暂时无法打开许可窗口，请关闭其他弹窗后重试。"));
    }

    public ReferenceDocument SelectedDocument
    {
        get => _selectedDocument;
        set
        {
            // A null assignment is ignored. The label and the status are updated only when the
            // selection actually changes.
            if (value is not null && SetProperty(ref _selectedDocument, value))
            {
                OnPropertyChanged(nameof(OpenDocumentLabel));
                SetStatus(WorkspaceText.Message("可打开参考文档，或复制链接。"));
            }
        }
    }

    public string OpenDocumentLabel => SelectedDocument == ReferenceDocuments.ScannerSettingsManual
        ? UiText.Get("选择手册型号")
        : UiText.Get("在浏览器打开");
    public string Status => _status.ToString();
    public bool HasStatus => !string.IsNullOrWhiteSpace(Status);
    public string Feedback => _feedback.ToString();
    public AsyncRelayCommand OpenDocumentCommand { get; }
    public AsyncRelayCommand CopyLinkCommand { get; }
    public AsyncRelayCommand CopyVersionCommand { get; }

    internal void RefreshLanguage()
    {
        // The properties listed below read UiText when they are evaluated, so raising their names
        // is enough to retranslate the bound view without rebuilding any state.
        OnPropertyChanged(nameof(VersionFacts));
        OnPropertyChanged(nameof(InterfaceLanguage));
        OnPropertyChanged(nameof(OpenDocumentLabel));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Feedback));
        OnPropertyChanged(nameof(NoticeCopyStatus));
        OnPropertyChanged(nameof(NoticeCopyButtonText));
    }

    private void SetNoticeCopyStatus(WorkspaceMessage message)
    {
        if (SetProperty(ref _noticeCopyStatus, message, nameof(NoticeCopyStatus)))
        {
            // HasNoticeCopyStatus derives from NoticeCopyStatus, so it is raised only when the
            // message changes.
            OnPropertyChanged(nameof(HasNoticeCopyStatus));
        }
    }

    private void SetNoticeCopyButtonLabel(string label)
    {
        SetProperty(ref _noticeCopyButtonLabel, label, nameof(NoticeCopyButtonText));
    }

    private void SetStatus(WorkspaceMessage message)
    {
        if (SetProperty(ref _status, message, nameof(Status)))
        {
            OnPropertyChanged(nameof(HasStatus));
        }
    }

    private void SetFeedback(WorkspaceMessage message)
    {
        SetProperty(ref _feedback, message, nameof(Feedback));
    }

    private void ShowFeedback(WorkspaceMessage message)
    {
        // Feedback also goes to the shared status line, so it appears wherever Status is shown.
        SetStatus(message);
        SetFeedback(message);
    }
}
