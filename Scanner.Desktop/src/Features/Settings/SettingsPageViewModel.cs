/*
 * Backs the settings page. Most preference properties read and write a shared WorkspacePreferences
 * object, and that object's change notifications are relayed so bound controls refresh after any
 * edit, including a reset. Child view models for the discovery filter, local data, support and
 * about sections are opened by string key through OpenSection, which sets the matching expanded
 * flag and then raises SectionRequested. The theme choice is kept locally as an index and pushed
 * into the running Avalonia application. Resetting takes two steps: RequestResetCommand asks for
 * confirmation, then ResetCommand restores preferences and discards unsaved filter edits.
 */
using System.Runtime.CompilerServices;
using Avalonia.Styling;
using FluentAvalonia.Styling;
using Scanner.Application.Shared;
using Scanner.Desktop.Features.Diagnostics;
using Scanner.Desktop.Features.LocalData;
using Scanner.Desktop.Features.Support;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using Scanner.Domain.Device;

namespace Scanner.Desktop.Features.Settings;

public sealed class SettingsPageViewModel : ObservableObject
{
    /// <summary>
    /// Index into ThemeOptions: 0 follows the system, 1 is light and 2 is dark. It is read from the
    /// running application at construction, not from the preferences.
    /// </summary>
    private int _themeIndex;
    private readonly WorkspacePreferences _preferences;
    private readonly OperationJournal _journal;
    /// <summary>
    /// Only changes which history label appears in status messages.
    /// </summary>
    private readonly bool _isLiveReceive;
    private bool _confirmReset;
    private bool _isDeveloperTestingExpanded;
    /// <summary>
    /// Starts as a default WorkspaceMessage; Status renders it through ToString.
    /// </summary>
    private WorkspaceMessage _status;
    private bool _isDiscoveryFilterExpanded;
    private bool _isLocalDataExpanded;
    private bool _isSupportExpanded;
    private bool _isAboutExpanded;
    private bool _isPreviewOptionsExpanded;

    /// <summary>
    /// When languagePreference is null, a new instance is created. When developerDiagnostics is
    /// null, the developer tests section is hidden and the "preview-options" key is refused.
    /// </summary>
    public SettingsPageViewModel(
        WorkspacePreferences preferences,
        OperationJournal journal,
        Action<string> navigate,
        DiscoveryFilterPageViewModel discoveryFilter,
        LocalDataPageViewModel localData,
        SupportPageViewModel support,
        AboutPageViewModel about,
        bool isLiveReceive = false,
        LanguagePreference? languagePreference = null,
        DiagnosticsPageViewModel? developerDiagnostics = null)
    {
        _preferences = preferences;
        _journal = journal;
        _isLiveReceive = isLiveReceive;
        DiscoveryFilter = discoveryFilter;
        LocalData = localData;
        Support = support;
        About = about;
        DeveloperDiagnostics = developerDiagnostics;
        LanguagePreference = languagePreference ?? new LanguagePreference();
        OpenLocalDataCommand = new RelayCommand(() => OpenSection("local-data"));
        OpenSupportCommand = new RelayCommand(() => OpenSection("support"));
        // Diagnostics is not a section of this page, so this command leaves the page through the
        // navigate callback.
        OpenDiagnosticsCommand = new RelayCommand(() => navigate("diagnostics"));
        OpenAboutCommand = new RelayCommand(() => OpenSection("about"));
        OpenDiscoveryFilterCommand = new RelayCommand(() => OpenSection("discovery-filter"));
        RequestResetCommand = new RelayCommand(() => ConfirmReset = true);
        CancelResetCommand = new RelayCommand(() => ConfirmReset = false);
        // The status is cleared before preferences are reset, so the closing message is set
        // against an empty value rather than against an identical message from an earlier reset.
        ResetCommand = new RelayCommand(() =>
        {
            SetStatus(default(WorkspaceMessage));
            preferences.Reset();
            // Runs the filter page's cancel-discard command and then Refresh, so the filter editor
            // shows the policy that was just reset.
            DiscoveryFilter.CancelDiscardCommand.Execute(null);
            DiscoveryFilter.Refresh();
            // Goes through the ThemeIndex setter, so the application switches back to following
            // the system theme. If the index is already 0, nothing is applied.
            ThemeIndex = 0;
            ConfirmReset = false;
            SetStatus(WorkspaceText.Message("已恢复当前会话偏好；已有接收历史和模板未被清空。"));
            journal.Add("软件设置", "恢复默认", "已恢复当前会话偏好", "演示");
        });
        // The property name is ignored, so any preference change re-raises every wrapped property.
        // This handler is how bindings update after Reset and after the plain write-through
        // setters below.
        preferences.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(SaveReceivedRecords));
            OnPropertyChanged(nameof(SavePreferenceIndex));
            OnPropertyChanged(nameof(AutoConnect));
            OnPropertyChanged(nameof(OnlyKnownDevices));
            OnPropertyChanged(nameof(EncodingIndex));
            OnPropertyChanged(nameof(TerminatorIndex));
            OnPropertyChanged(nameof(RetentionIndex));
            OnPropertyChanged(nameof(DiscoveryFilterSummary));
        };
        // Only IsDirty changes on the filter page affect the summary, because they toggle its
        // unsaved suffix.
        DiscoveryFilter.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(DiscoveryFilterPageViewModel.IsDirty))
            {
                OnPropertyChanged(nameof(DiscoveryFilterSummary));
            }
        };
        // With the FluentAvalonia theme preferring the system theme the index is 0; otherwise
        // Light maps to 1, Dark to 2, and anything else (including no running application) to 0.
        // The field is assigned directly, so nothing is applied to the application during
        // construction.
        var theme = Avalonia.Application.Current?.Styles.OfType<FluentAvaloniaTheme>().FirstOrDefault();
        var current = Avalonia.Application.Current?.RequestedThemeVariant;
        _themeIndex = theme?.PreferSystemTheme == true
            ? 0
            : (current == ThemeVariant.Light ? 1 : current == ThemeVariant.Dark ? 2 : 0);
        AppVersion = typeof(App).Assembly.GetName().Version?.ToString(3) ?? UiText.Get("不可用");
    }

    public IReadOnlyList<string> ThemeOptions { get; } = System.Array.AsReadOnly(new[]
    {
        "跟随系统",
        "浅色",
        "深色"
    });

    /// <summary>
    /// The option lists are positional: EncodingIndex, TerminatorIndex, RetentionIndex and
    /// SavePreferenceIndex select entries by position, so reordering a list changes which entry a
    /// stored index selects.
    /// </summary>
    public IReadOnlyList<string> EncodingOptions { get; } =
        new[] { "UTF-8", "GBK", "US-ASCII", "ISO-8859-1" };

    public IReadOnlyList<string> TerminatorOptions { get; } = new[]
    {
        "保留原始结束符",
        "CR",
        "LF",
        "CRLF",
        "Tab"
    };

    public IReadOnlyList<string> RetentionOptions { get; } = new[]
    {
        "1 天",
        "7 天",
        "30 天"
    };

    public IReadOnlyList<string> SavePreferenceOptions { get; } = new[]
    {
        "仅当前列表",
        "同时加入历史"
    };

    /// <summary>
    /// Returns -1 until a save choice has been made, so a bound selector shows no selection; after
    /// choosing to save it returns 1. The setter ignores every value except 0 and 1, so a cleared
    /// selection writes nothing.
    /// </summary>
    public int SavePreferenceIndex
    {
        get => _preferences.HasChosenSavePreference
            ? SaveReceivedRecords ? 1 : 0
            : -1;
        set
        {
            if (value is 0 or 1) SaveReceivedRecords = value == 1;
        }
    }

    private WorkspaceMessage ReceiveHistoryLabel => WorkspaceText.Message(_isLiveReceive ? "本次运行历史" : "演示历史");

    /// <summary>
    /// The summary is either the enabled state with the keyword count, or the disabled text. The
    /// unsaved suffix is appended while the filter page has pending edits; for example, enabled
    /// with 3 keywords and pending edits gives the count text followed by the unsaved marker.
    /// </summary>
    public string DiscoveryFilterSummary
    {
        get
        {
            var policy = _preferences.DiscoveryFilter;
            var baseSummary = policy.Enabled
                ? UiText.Format($"已开启 · {policy.Keywords.Count} 个关键词")
                : UiText.Get("已关闭");
            return DiscoveryFilter.IsDirty ? baseSummary + UiText.Get(" · 未保存") : baseSummary;
        }
    }

    public bool SaveReceivedRecords
    {
        get => _preferences.SaveReceivedRecords;
        set
        {
            // Returns early only when a choice already exists and is unchanged. A first explicit
            // choice is always applied, with a status message and a journal entry, even if it
            // equals the current value.
            if (_preferences.HasChosenSavePreference && _preferences.SaveReceivedRecords == value) return;
            _preferences.SaveReceivedRecords = value;
            SetStatus(value
                ? WorkspaceText.FormatMessage($"已开启{ReceiveHistoryLabel}，保存后续接收记录。")
                : WorkspaceText.FormatMessage($"后续记录仅留在接收列表，已有{ReceiveHistoryLabel}保留。"));
            _journal.Add("软件设置", "接收保存选择", value ? "开启后续接收记录保存" : "关闭后续接收记录保存", "演示");
        }
    }
    /// <summary>
    /// A plain write-through; the change notification arrives through the preferences handler in
    /// the constructor.
    /// </summary>
    public bool AutoConnect
    {
        get => _preferences.AutoConnect;
        set => _preferences.AutoConnect = value;
    }

    public bool OnlyKnownDevices
    {
        get => _preferences.OnlyKnownDevices;
        set => _preferences.OnlyKnownDevices = value;
    }

    public int EncodingIndex
    {
        get => _preferences.EncodingIndex;
        set => _preferences.EncodingIndex = value;
    }

    public int TerminatorIndex
    {
        get => _preferences.TerminatorIndex;
        set => _preferences.TerminatorIndex = value;
    }

    public int RetentionIndex
    {
        get => _preferences.RetentionIndex;
        set => _preferences.RetentionIndex = value;
    }

    /// <summary>
    /// Changed only by the request, cancel and reset commands.
    /// </summary>
    public bool ConfirmReset { get => _confirmReset; private set => SetProperty(ref _confirmReset, value); }
    public string Status => _status.ToString();
    /// <summary>
    /// Passes the Status name so the computed string property notifies, rather than the private
    /// field's name.
    /// </summary>
    private void SetStatus(WorkspaceMessage value) => SetProperty(ref _status, value, nameof(Status));
    public RelayCommand OpenLocalDataCommand { get; }
    public RelayCommand OpenSupportCommand { get; }
    public RelayCommand OpenDiagnosticsCommand { get; }
    public RelayCommand OpenAboutCommand { get; }
    public RelayCommand OpenDiscoveryFilterCommand { get; }
    public RelayCommand RequestResetCommand { get; }
    public RelayCommand CancelResetCommand { get; }
    public RelayCommand ResetCommand { get; }

    public int ThemeIndex
    {
        get => _themeIndex;
        set
        {
            // Values outside 0–2 are ignored. An unchanged value returns before the application is
            // touched.
            if (value is < 0 or > 2 || !SetProperty(ref _themeIndex, value))
                return;

            var app = Avalonia.Application.Current;
            if (app is null) return;

            var theme = app.Styles.OfType<FluentAvaloniaTheme>().FirstOrDefault();
            if (theme is not null)
            {
                // Only index 0 prefers the system theme; it is paired with ThemeVariant.Default
                // below.
                theme.PreferSystemTheme = value == 0;
            }

            app.RequestedThemeVariant = value switch
            {
                1 => ThemeVariant.Light,
                2 => ThemeVariant.Dark,
                _ => ThemeVariant.Default
            };
        }
    }

    public string AppVersion { get; }
    public DiscoveryFilterPageViewModel DiscoveryFilter { get; }
    public LocalDataPageViewModel LocalData { get; }
    public SupportPageViewModel Support { get; }
    public AboutPageViewModel About { get; }
    public DiagnosticsPageViewModel? DeveloperDiagnostics { get; }
    public bool ShowDeveloperTests => DeveloperDiagnostics is not null;

    public bool IsDeveloperTestingExpanded
    {
        get => _isDeveloperTestingExpanded;
        set => SetProperty(ref _isDeveloperTestingExpanded, value);
    }

    public LanguagePreference LanguagePreference { get; }
    public bool IsDiscoveryFilterExpanded
    {
        get => _isDiscoveryFilterExpanded;
        set => SetProperty(ref _isDiscoveryFilterExpanded, value);
    }

    public bool IsLocalDataExpanded
    {
        get => _isLocalDataExpanded;
        set => SetProperty(ref _isLocalDataExpanded, value);
    }

    public bool IsSupportExpanded
    {
        get => _isSupportExpanded;
        set => SetProperty(ref _isSupportExpanded, value);
    }

    public bool IsAboutExpanded
    {
        get => _isAboutExpanded;
        set => SetProperty(ref _isAboutExpanded, value);
    }

    public bool IsPreviewOptionsExpanded
    {
        get => _isPreviewOptionsExpanded;
        set => SetProperty(ref _isPreviewOptionsExpanded, value);
    }

    /// <summary>
    /// Raised after the section's flags are set. RequestedSection keeps the last key until Activate
    /// clears it.
    /// </summary>
    public event Action<string>? SectionRequested;
    public string? RequestedSection { get; private set; }

    /// <summary>
    /// Local data is reloaded on every activation. The filter is refreshed only when it has no
    /// unsaved edits, so edits in progress survive leaving and returning.
    /// </summary>
    public void Activate()
    {
        RequestedSection = null;
        LocalData.Refresh();
        if (!DiscoveryFilter.IsDirty) DiscoveryFilter.Refresh();
    }

    /// <summary>
    /// Recomputes this page's localized text and cascades the refresh to the four child pages;
    /// DeveloperDiagnostics is not included.
    /// </summary>
    internal void RefreshLanguage()
    {
        OnPropertyChanged(nameof(DiscoveryFilterSummary));
        OnPropertyChanged(nameof(Status));
        DiscoveryFilter.RefreshLanguage();
        LocalData.RefreshLanguage();
        Support.RefreshLanguage();
        About.RefreshLanguage();
    }

    /// <summary>
    /// Unknown keys, and "preview-options" without developer diagnostics, return without setting
    /// RequestedSection or raising the event. "receive-save" expands nothing but is still recorded
    /// and raised. "manual" selects the first entry of About.Documents, so it needs that list to be
    /// non-empty.
    /// </summary>
    public void OpenSection(string key)
    {
        switch (key)
        {
            case "discovery-filter":
                IsDiscoveryFilterExpanded = true;
                break;
            case "local-data":
                LocalData.Refresh();
                IsLocalDataExpanded = true;
                break;
            case "support":
                IsSupportExpanded = true;
                break;
            case "preview-options":
                if (!ShowDeveloperTests) return;
                IsPreviewOptionsExpanded = true;
                break;
            case "manual":
                About.SelectedDocument = About.Documents[0];
                IsAboutExpanded = true;
                break;
            case "about":
                IsAboutExpanded = true;
                break;
            case "receive-save":
                break;
            default:
                return;
        }

        RequestedSection = key;
        SectionRequested?.Invoke(key);
    }

    /// <summary>
    /// Whether and when the continuation runs is decided by the discovery filter page.
    /// </summary>
    public void TryLeave(Action continuation)
    {
        DiscoveryFilter.TryLeave(continuation);
    }
}
