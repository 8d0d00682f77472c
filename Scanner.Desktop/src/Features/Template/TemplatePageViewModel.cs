/*
 * Runs the template page. It shows a list of stored templates filtered by type and search text,
 * and a strip of open template tabs in which a tab with no Template is the unsaved new-template
 * draft. It also holds an editor that builds a draft's name, scope and target list, and panels for
 * demo apply, device preview and apply, and setting codes for the selected template.
 * TemplateWorkspace owns the stored templates; its Changed event re-binds open tabs and re-syncs
 * the filtered list, and the active tab decides SelectedTemplate. Actions that would lose edits go
 * through TryEndEditor and RequestDiscard, so a confirmation runs first. Each background load
 * keeps its own CancellationTokenSource and drops its result once that source is cancelled or
 * replaced.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Scanner.Application.Features.Device;
using Scanner.Application.Features.Template;
using Scanner.Application.Shared;
using Scanner.Domain.Device;
using Scanner.Desktop.Features.Device;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using Scanner.Domain.Template;

namespace Scanner.Desktop.Features.Template;

/// <summary>
/// Disposable because it subscribes to workspace and device events and owns a timer and several
/// cancellation sources; Dispose detaches and cancels them all, and the status and error helpers
/// check _disposed afterwards.
/// </summary>
public sealed class TemplatePageViewModel : ObservableObject, IDisposable
{
    private readonly TemplateWorkspace _workspace;
    private readonly WorkspaceActions _actions;
    private readonly Action<string> _navigate;
    /// <summary>
    /// Backing list behind the read-only OpenTemplateTabs; the single tab whose Template is null
    /// (NewTemplateTab) holds the new-template draft.
    /// </summary>
    private readonly ObservableCollection<TemplateTab> _openTemplateTabs = [];
    /// <summary>
    /// ShowStatus restarts this timer, and its tick clears Status, so each status message stays for
    /// three seconds.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Filter index as Refresh reads it: 0 shows all templates, 1 only examples, 2 only local
    /// (non-example) templates.
    /// </summary>
    private int _filterIndex;
    private string _searchQuery = string.Empty;
    private TemplateTab? _activeTemplateTab;
    public ObservableCollection<TemplateDefinition> Templates { get; } = [];
    public ObservableCollection<TemplateTarget> DraftTargets { get; } = [];
    public ObservableCollection<TemplateDifference> Differences { get; } = [];
    public ObservableCollection<TemplateItemResult> ApplyResults { get; } = [];
    /// <summary>
    /// Rebuilt in RefreshLanguage so the filter labels follow the current UI culture.
    /// </summary>
    public IReadOnlyList<string> Filters { get; private set; } = CreateFilters();
    /// <summary>
    /// Kinds offered for custom targets; "Choice" is not listed, so CustomValueKind reports null
    /// while an SDK choice target is loaded.
    /// </summary>
    public IReadOnlyList<string> ValueKinds { get; } = ["Text", "Integer", "Boolean"];
    /// <summary>
    /// Targets collected from example templates, one per EntryKey, offered as quick picks in
    /// non-SDK drafts.
    /// </summary>
    private IReadOnlyList<TemplateTarget> _suggestedTargets = [];
    private string _suggestedTargetQuery = string.Empty;
    private string _draftName = string.Empty, _draftScope = string.Empty, _entryKey = string.Empty, _entryName = string.Empty;
    private TemplateTarget? _selectedTarget;
    private bool _isAddingCustomTarget;
    /// <summary>
    /// Status, validation and apply status hold untranslated text; their public getters translate
    /// it through UiText on every read, so a language change only has to re-raise them.
    /// </summary>
    private string _targetValue = string.Empty, _valueKind = "Text", _status = string.Empty, _validation = string.Empty, _applyStatus = string.Empty;
    private bool _isEditing, _isDirty, _showDiscardConfirmation, _showApplyPreview, _isApplying;
    private TemplateDefinition? _pendingDeleteTemplate;
    /// <summary>
    /// A pending operation error wins over the storage error in FeedbackError.
    /// </summary>
    private WorkspaceMessage? _operationError;
    /// <summary>
    /// Storage error text the user dismissed; FeedbackError hides the storage error while it still
    /// equals this text.
    /// </summary>
    private string? _dismissedStorageError;
    private bool _disposed, _simulateFailure;
    /// <summary>
    /// True while editor fields are filled in code, so setters neither mark the draft dirty nor run
    /// the target-switch guard.
    /// </summary>
    private bool _loadingTarget;
    /// <summary>
    /// Null means Save creates a new template, as for a new draft, an import or a copy of an
    /// example; otherwise it holds the Id of the local template being edited.
    /// </summary>
    private string? _editingId;
    /// <summary>
    /// Set when the draft came from a JSON import; it drives HasDuplicateImportedName and lets Save
    /// accept the imported targets before SDK settings are loaded.
    /// </summary>
    private TemplateImportDraft? _importedDraft;
    /// <summary>
    /// Snapshot of the new-template editor while another tab is active; SelectTemplateTab writes it
    /// and reads it back.
    /// </summary>
    private NewTemplateDraft? _inactiveDraft;
    /// <summary>
    /// Action that ConfirmDiscard runs once the user accepts the discard prompt.
    /// </summary>
    private Action? _pendingDiscard;
    private CancellationTokenSource? _applyCancellation;
    private CancellationTokenSource? _importFileCancellation;
    private string _discardConfirmationTitle = string.Empty;
    private string _discardConfirmationMessage = string.Empty;
    private string _discardConfirmationButtonText = string.Empty;
    private bool _showSdkParameterPicker;
    private readonly ITemplateSdkCatalog? _sdkCatalog;
    private readonly TemplateDeviceApplication? _deviceApplication;
    /// <summary>
    /// Chosen parameter category key, kept apart from the category object so the choice survives a
    /// rebuild of the category list.
    /// </summary>
    private string? _sdkParameterCategoryKey;
    private TemplateParameterCategory? _selectedSdkParameterCategory;
    private TemplateSymbologyFilter _selectedSdkSymbologyFilter = SymbologyFilters[0];
    /// <summary>
    /// Families the user expanded in the picker, keyed by symbology group and the EntryKey of the
    /// family's first entry.
    /// </summary>
    private readonly HashSet<(DeviceSymbologyGroup Group, string FamilyKey)> _expandedSdkParameterFamilies = [];
    private IReadOnlyList<TemplateParameterCategory> _sdkParameterCategories = [];
    private ObservableCollection<TemplateParameterRow> _sdkParameterRows = [];
    /// <summary>
    /// One filter per symbology group; index 0 is the default whenever an SDK draft is configured.
    /// </summary>
    private static readonly IReadOnlyList<TemplateSymbologyFilter> SymbologyFilters = [.. DeviceConfigurationGroups.SymbologyGroups.Select(group => new TemplateSymbologyFilter(group.Group, group.Title))];
    private readonly Func<TemplateSettingCode, Bitmap?>? _renderSettingCode;
    private TemplateModel? _draftModel;
    /// <summary>
    /// Transport taken from a template or imported model; DraftModel is held without a transport,
    /// and DraftCatalogModel adds this one back for catalog reads and saving.
    /// </summary>
    private string? _draftLegacyTransport;
    /// <summary>
    /// Settings per model key, transport and culture name, so switching language fetches localized
    /// entries once and later reads come from here; entries are never removed.
    /// </summary>
    private readonly Dictionary<(string ModelKey, string Transport, string Culture), IReadOnlyList<DeviceConfigurationEntry>> _sdkSettingsCache = [];
    /// <summary>
    /// Two separate loads: one for the draft in the editor, one for the selected template's display
    /// names.
    /// </summary>
    private CancellationTokenSource? _sdkSettingsLoad, _selectedSdkSettingsLoad;
    private IReadOnlyList<TemplateModel> _sdkModels = [];
    private IReadOnlyList<DeviceConfigurationEntry> _sdkSettings = [];
    private IReadOnlyList<DeviceConfigurationEntry> _selectedSdkSettings = [];
    private bool _draftUsesSdk, _sdkSettingsReady, _canRetrySdkCatalog;
    private string _sdkCatalogStatus = string.Empty;
    /// <summary>
    /// State of the picker's value editor for one SDK setting being added; ConfirmAddSdkSetting
    /// turns it into a draft target.
    /// </summary>
    private DeviceConfigurationEntry? _pendingSdkSetting;
    private string _pendingSdkValue = string.Empty;
    private string? _pendingSdkValueError;
    private LiveDevice? _selectedTemplateDevice;
    /// <summary>
    /// Only codes that rendered to an image and have a symbology and payload; the PDF and PNG
    /// exports read from this list.
    /// </summary>
    private IReadOnlyList<SettingCodeExportItem> _settingCodeExportItems = [];
    private TemplateDevicePreview? _devicePreview;
    private CancellationTokenSource? _devicePreviewLoad;
    /// <summary>
    /// True while a device read is running; it disables reading and applying and stops the device
    /// list from being re-raised.
    /// </summary>
    private bool _readingTemplateDevice;
    private CancellationTokenSource? _settingCodesLoad, _settingCodeExport;
    private bool _showSettingCodes;
    /// <summary>
    /// The default value stands for "no status" and is set by CloseSettingCodes.
    /// </summary>
    private WorkspaceMessage _settingCodeStatus;
    private TemplateCodePreviewRow? _selectedSettingCode;

    public ObservableCollection<TemplateCodePreviewRow> SettingCodeRows { get; } = [];

    /// <summary>
    /// sdkCatalog, deviceApplication and renderSettingCode are optional: without the catalog the
    /// SDK paths report that the SDK is not enabled, without the device application the device list
    /// is empty, and without the renderer codes show a no-image message.
    /// </summary>
    public TemplatePageViewModel(
        TemplateWorkspace workspace,
        WorkspaceActions actions,
        Action<string> navigate,
        ITemplateSdkCatalog? sdkCatalog = null,
        TemplateDeviceApplication? deviceApplication = null,
        Func<TemplateSettingCode, Bitmap?>? renderSettingCode = null)
    {
        _workspace = workspace;
        _actions = actions;
        _navigate = navigate;
        _statusTimer.Tick += OnStatusExpired;
        _sdkCatalog = sdkCatalog;
        _deviceApplication = deviceApplication;
        _renderSettingCode = renderSettingCode;
        OpenSdkParameterPickerCommand = new RelayCommand(OpenSdkParameterPicker);
        CloseSdkParameterPickerCommand = new RelayCommand(() => ShowSdkParameterPicker = false);
        ReloadSdkSettingsCommand = new AsyncRelayCommand(() => LoadSdkSettingsAsync());
        GenerateSettingCodesCommand = new AsyncRelayCommand(GenerateSettingCodesAsync);
        CloseSettingCodesCommand = new RelayCommand(CloseSettingCodes);
        // The CanExecute checks keep Previous and Next inside the row bounds;
        // NotifySettingCodeNavigation re-queries them whenever the selection changes.
        PreviousSettingCodeCommand = new RelayCommand(() => MoveSettingCode(-1), () => CanMoveSettingCode(-1));
        NextSettingCodeCommand = new RelayCommand(() => MoveSettingCode(1), () => CanMoveSettingCode(1));
        ExportSettingCodesPdfCommand = new AsyncRelayCommand(
            () => ExportSettingCodesAsync(SettingCodeExportFormat.Pdf),
            CanExportSettingCodes);
        ExportSettingCodesPngCommand = new AsyncRelayCommand(
            () => ExportSettingCodesAsync(SettingCodeExportFormat.Png),
            CanExportSettingCodes);
        ReadTemplateDeviceCommand = new AsyncRelayCommand(ReadTemplateDeviceAsync);
        // Device list changes can arrive from other threads; OnTemplateDevicesChanged moves them
        // to the UI thread. Dispose unsubscribes.
        if (_deviceApplication is not null) _deviceApplication.Changed += OnTemplateDevicesChanged;
        OpenTemplateTabs = new ReadOnlyObservableCollection<TemplateTab>(_openTemplateTabs);
        ClearSearchCommand = new RelayCommand(() => SearchQuery = string.Empty);
        ResetFiltersCommand = new RelayCommand(() => { FilterIndex = 0; SearchQuery = string.Empty; });
        CreateCommand = new RelayCommand(OpenNewTemplateTab);
        // Goes through TryEndEditor so a dirty edit is confirmed first; BeginEdit on an example
        // starts an editable copy instead.
        EditCommand = new RelayCommand(() => { if (SelectedTemplate is { } template) TryEndEditor(() => BeginEdit(template)); });
        DuplicateCommand = new RelayCommand(DuplicateTemplate);
        DeleteCommand = new RelayCommand(() =>
        {
            // The pattern also fails when nothing is selected, so both cases show the read-only
            // message.
            if (SelectedTemplate is not { IsExample: false } template)
            {
                ShowFeedbackError("示例模板为只读，可复制后编辑。");
                return;
            }

            TryRequestDeleteTemplate(template);
        });
        ConfirmDeleteCommand = new RelayCommand(DeleteTemplate);
        CancelDeleteCommand = new RelayCommand(() => PendingDeleteTemplate = null);
        DismissFeedbackErrorCommand = new RelayCommand(DismissFeedbackError);
        // Save is only enabled while editing with the SDK parameter picker closed.
        SaveCommand = new RelayCommand(Save, () => CanSaveTemplate);
        BackCommand = new RelayCommand(() =>
        {
            // On the new-template tab, Back closes the tab, which prompts if it is dirty; on a
            // stored template it only ends editing and the tab stays open.
            if (ActiveTemplateTab is { Template: null } draftTab)
            {
                CloseTemplateTab(draftTab);
                return;
            }

            TryEndEditor();
        });
        ConfirmDiscardCommand = new RelayCommand(ConfirmDiscard);
        CancelDiscardCommand = new RelayCommand(() => { _pendingDiscard = null; ShowDiscardConfirmation = false; });
        AddTargetCommand = new RelayCommand(() => { SaveTarget(); });
        ClearTargetCommand = new RelayCommand(() => { ClearTarget(); Validation = string.Empty; });
        OpenCustomTargetCommand = new RelayCommand(OpenCustomTarget);
        PickImportFileCommand = new AsyncRelayCommand(PickImportFileAsync, () => CanPickImportFile);
        ExportCommand = new AsyncRelayCommand(ExportAsync);
        PreviewApplyCommand = new RelayCommand(PreviewApply);
        StartApplyCommand = new AsyncRelayCommand(ApplyAsync);
        CancelApplyCommand = new RelayCommand(() => _applyCancellation?.Cancel());
        // Ignored during an apply so the running report stays visible; closing also drops any
        // device preview.
        CloseApplyCommand = new RelayCommand(() => { if (!IsApplying) { ClearDevicePreview(); ShowApplyPreview = false; } });
        OfflineCommand = new RelayCommand(() =>
        {
            // The target page reads the selected template from the shared workspace, so the Id is
            // stored before navigating.
            if (SelectedTemplate is { } template) { _workspace.SelectedTemplateId = template.Id; _navigate("offline-delivery"); }
        });
        _workspace.Changed += OnTemplatesChanged;
        // Any draft target change updates the count label, removes the key from the suggestions
        // and refreshes the "added" flags on picker rows.
        DraftTargets.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasDraftTargets));
            OnPropertyChanged(nameof(DraftTargetCountLabel));
            NotifySuggestedTargetsChanged();
            RefreshSdkParameterAddedState();
        };
        // Suggestions and the filtered list are built before the first tab opens; the workspace's
        // last selected template wins, otherwise the first listed one.
        RefreshSuggestedTargets();
        Refresh();
        if ((Templates.FirstOrDefault(template => template.Id == _workspace.SelectedTemplateId) ?? Templates.FirstOrDefault()) is { } selected) OpenTemplate(selected);
    }
    public string? TemplateStorageError => _workspace.LoadError;

    public ReadOnlyObservableCollection<TemplateTab> OpenTemplateTabs { get; }

    public bool HasOpenTemplateTabs => _openTemplateTabs.Count > 0;

    public TemplateTab? ActiveTemplateTab => _activeTemplateTab;

    /// <summary>
    /// The draft tab, found by its null Template; null when no new template is open.
    /// </summary>
    private TemplateTab? NewTemplateTab => _openTemplateTabs.FirstOrDefault(tab => tab.Template is null);

    public bool HasDraftTargets => DraftTargets.Count > 0;
    public string DraftTargetCountLabel => UiText.Format($"{DraftTargets.Count} 个设置项");
    public string SuggestedTargetQuery
    {
        get => _suggestedTargetQuery;
        set
        {
            if (!SetProperty(ref _suggestedTargetQuery, value ?? string.Empty)) return;
            NotifySuggestedTargetsChanged();
            OnPropertyChanged(nameof(IsSdkParameterSearching));
            OnPropertyChanged(nameof(ShowSdkSymbologyFilters));
            RefreshSdkParameterRows();
        }
    }

    /// <summary>
    /// Evaluated on each read: keys already in the draft are excluded, and an empty trimmed query
    /// matches every target because Contains("") is true.
    /// </summary>
    public IEnumerable<TemplateTarget> AvailableSuggestedTargets
    {
        get
        {
            string query = SuggestedTargetQuery.Trim();
            return _suggestedTargets.Where(target =>
                DraftTargets.All(draft => draft.EntryKey != target.EntryKey)
                && (target.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || target.EntryKey.Contains(query, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public bool HasAvailableSuggestedTargets => AvailableSuggestedTargets.Any();
    /// <summary>
    /// The quick picks are hidden for SDK drafts, which add targets through the parameter picker
    /// instead.
    /// </summary>
    public bool ShowSuggestedTargets => !DraftUsesSdk && _suggestedTargets.Count > 0;

    public bool IsAddingCustomTarget
    {
        get => _isAddingCustomTarget;
        private set => SetProperty(ref _isAddingCustomTarget, value);
    }

    private static IReadOnlyList<string> CreateFilters() => [UiText.Get("全部模板"), UiText.Get("示例模板"), UiText.Get("本地模板")];

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (!SetProperty(ref _searchQuery, value ?? string.Empty)) return;
            Refresh();
            OnPropertyChanged(nameof(HasSearchQuery));
            OnPropertyChanged(nameof(HasTemplateFilters));
        }
    }

    public bool HasSearchQuery => !string.IsNullOrWhiteSpace(SearchQuery);

    public int FilterIndex
    {
        get => _filterIndex;
        set
        {
            // Negative values are ignored and the current filter stays; Refresh runs only on a
            // real change.
            if (value < 0 || !SetProperty(ref _filterIndex, value)) return;
            Refresh();
            OnPropertyChanged(nameof(HasTypeFilter));
            OnPropertyChanged(nameof(HasTemplateFilters));
            OnPropertyChanged(nameof(ActiveTypeFilterLabel));
            OnPropertyChanged(nameof(TypeFilterHint));
        }
    }

    /// <summary>
    /// Bounds check against Filters so a stale index yields no type filter rather than an
    /// out-of-range label.
    /// </summary>
    public bool HasTypeFilter => FilterIndex > 0 && FilterIndex < Filters.Count;
    public bool HasTemplateFilters => HasSearchQuery || HasTypeFilter;
    public string ActiveTypeFilterLabel => HasTypeFilter ? Filters[FilterIndex] : string.Empty;
    public string TypeFilterHint => HasTypeFilter
        ? UiText.Format($"模板类型：{ActiveTypeFilterLabel}")
        : UiText.Get("筛选模板类型");
    public bool HasTemplates => Templates.Count > 0;
    /// <summary>
    /// Visible over stored count, for example "3/10" when a search leaves three of ten templates.
    /// </summary>
    public string TemplateCountLabel => $"{Templates.Count}/{_workspace.Templates.Count}";
    public bool IsEmpty => !HasTemplates;
    private bool HasStoredTemplates => _workspace.Templates.Count > 0;

    public string EmptyTitle => HasStoredTemplates
        ? (HasSearchQuery ? UiText.Get("没有匹配的模板") : UiText.Get("当前筛选没有模板"))
        : UiText.Get("暂无模板");

    public string EmptyDescription => HasStoredTemplates
        ? UiText.Get("可更换筛选、清除搜索或创建模板。")
        : UiText.Get("新建或导入模板后会显示在这里。");

    public string UnselectedDetailHint => HasStoredTemplates
        ? UiText.Get("从模板列表打开已有模板。")
        : UiText.Get("新建模板或导入 JSON 后开始编辑。");

    public TemplateDefinition? SelectedTemplate => ActiveTemplateTab?.Template;

    /// <summary>
    /// Null when the active template is hidden by the current filter; IsActiveTemplateFiltered is
    /// true exactly in that case.
    /// </summary>
    public TemplateDefinition? VisibleSelectedTemplate
    {
        get
        {
            TemplateDefinition? template = SelectedTemplate;
            return template is not null && Templates.Contains(template) ? template : null;
        }
    }

    public bool IsActiveTemplateFiltered => SelectedTemplate is not null && VisibleSelectedTemplate is null;
    public bool HasSelection => SelectedTemplate is not null && !IsEditing;
    public string EditLabel => SelectedTemplate?.IsExample ?? false ? UiText.Get("复制后编辑") : UiText.Get("编辑");
    public bool CanDeleteSelection => SelectedTemplate is { IsExample: false };

    public string SelectedSummary => SelectedTemplate is null
        ? string.Empty
        : UiText.Format($"{SelectedTemplate.ModelScope} · {(SelectedTemplate.IsExample ? UiText.Get("只读示例") : UiText.Get("本地模板"))} · {SelectedTemplate.Targets.Count} 个设置项");

    /// <summary>
    /// Entering or leaving edit mode clears the status and re-evaluates every command and flag that
    /// depends on editing.
    /// </summary>
    public bool IsEditing
    {
        get => _isEditing;
        private set
        {
            if (!SetProperty(ref _isEditing, value)) return;
            ClearStatus();
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(CanBrowseTemplates));
            OnPropertyChanged(nameof(CanOpenSdkParameterPicker));
            NotifyCanSaveTemplateChanged();
            PickImportFileCommand.RaiseCanExecuteChanged();
        }
    }
    public bool CanSaveTemplate => IsEditing && !ShowSdkParameterPicker;

    /// <summary>
    /// While a stored template is being edited, browsing is blocked; a new-template tab allows it
    /// because its state is saved into _inactiveDraft on switch.
    /// </summary>
    public bool CanBrowseTemplates =>
        (!IsEditing || ActiveTemplateTab is { Template: null })
        && !IsApplying;

    public bool CanManageTemplateTabs => !IsApplying;
    public bool IsDirty { get => _isDirty; private set => SetProperty(ref _isDirty, value); }
    public string DraftName
    {
        get => _draftName;
        set
        {
            if (!SetProperty(ref _draftName, value ?? string.Empty)) return;
            IsDirty = true;
            OnPropertyChanged(nameof(HasDuplicateImportedName));
        }
    }

    /// <summary>
    /// Only checked for imported drafts, comparing the trimmed name case-insensitively with every
    /// stored template, examples included.
    /// </summary>
    public bool HasDuplicateImportedName => _importedDraft is not null
        && _workspace.Templates.Any(template => string.Equals(template.Name, DraftName.Trim(), StringComparison.OrdinalIgnoreCase));
    public string DraftScope { get => _draftScope; set { if (SetProperty(ref _draftScope, value ?? string.Empty)) IsDirty = true; } }
    public string EntryKey { get => _entryKey; set { if (SetProperty(ref _entryKey, value ?? string.Empty)) MarkTargetDirty(); } }
    public string EntryName { get => _entryName; set { if (SetProperty(ref _entryName, value ?? string.Empty)) MarkTargetDirty(); } }
    public string TargetValue
    {
        get => _targetValue;
        set
        {
            if (!SetProperty(ref _targetValue, value ?? string.Empty)) return;
            MarkTargetDirty();
            OnPropertyChanged(nameof(BooleanTargetValue));
            OnPropertyChanged(nameof(TargetSdkChoice));
        }
    }
    /// <summary>
    /// For a custom target switched to Boolean, text that does not parse as a bool becomes "false"
    /// so the toggle starts in a valid state; for example "abc" becomes "false". Skipped while
    /// fields are loaded in code.
    /// </summary>
    public string ValueKind
    {
        get => _valueKind;
        set
        {
            if (!SetProperty(ref _valueKind, value ?? "Text")) return;
            if (!_loadingTarget && IsAddingCustomTarget && TargetIsBoolean && !bool.TryParse(TargetValue, out _))
                TargetValue = "false";
            MarkTargetDirty();
            OnPropertyChanged(nameof(TargetIsBoolean));
            OnPropertyChanged(nameof(TargetIsChoice));
            OnPropertyChanged(nameof(TargetUsesText));
            OnPropertyChanged(nameof(CustomValueKind));
        }
    }

    /// <summary>
    /// Two-way helper for the custom-kind selector: writes are only accepted while adding a custom
    /// target and only for kinds in ValueKinds.
    /// </summary>
    public string? CustomValueKind
    {
        get => ValueKinds.Contains(ValueKind) ? ValueKind : null;
        set
        {
            if (IsAddingCustomTarget && value is not null && ValueKinds.Contains(value))
                ValueKind = value;
        }
    }

    public bool TargetIsBoolean => ValueKind == "Boolean";
    /// <summary>
    /// Any text that does not parse to true reads as false; writing stores lowercase "true" or
    /// "false".
    /// </summary>
    public bool BooleanTargetValue
    {
        get => bool.TryParse(TargetValue, out bool value) && value;
        set => TargetValue = value ? "true" : "false";
    }

    /// <summary>
    /// With uncommitted field edits the switch is refused and PropertyChanged is raised anyway, so
    /// the bound list snaps back to the old target. The fields are then filled under
    /// _loadingTarget, restoring the earlier flag so nested loaders such as ClearTarget keep it
    /// set.
    /// </summary>
    public TemplateTarget? SelectedTarget
    {
        get => _selectedTarget;
        set
        {
            if (!_loadingTarget && IsEditing && value != _selectedTarget && !CanSwitchTarget())
            {
                OnPropertyChanged(nameof(SelectedTarget));
                return;
            }
            if (!SetProperty(ref _selectedTarget, value)) return;
            if (value is not null)
            {
                IsAddingCustomTarget = false;
                Validation = string.Empty;
            }
            bool wasLoading = _loadingTarget;
            _loadingTarget = true;
            EntryKey = value?.EntryKey ?? string.Empty;
            EntryName = value?.Name ?? string.Empty;
            ValueKind = value?.ValueKind ?? "Text";
            TargetValue = value?.TargetValue ?? string.Empty;
            _loadingTarget = wasLoading;
            OnTargetSdkChoicesChanged();
        }
    }
    public string Status
    {
        get => UiText.Get(_status);
        private set => SetProperty(ref _status, value);
    }

    /// <summary>
    /// Operation errors win; otherwise the storage error shows unless its current text was
    /// dismissed.
    /// </summary>
    public string? FeedbackError => _operationError?.ToString()
        ?? (TemplateStorageError != _dismissedStorageError ? TemplateStorageError : null);

    public string Validation
    {
        get => UiText.Get(_validation);
        private set { if (SetProperty(ref _validation, value)) OnPropertyChanged(nameof(HasValidation)); }
    }

    public bool HasValidation => !string.IsNullOrEmpty(Validation);

    public bool ShowDeleteConfirmation => PendingDeleteTemplate is not null;

    public TemplateDefinition? PendingDeleteTemplate
    {
        get => _pendingDeleteTemplate;
        private set
        {
            if (!SetProperty(ref _pendingDeleteTemplate, value)) return;
            OnPropertyChanged(nameof(ShowDeleteConfirmation));
        }
    }

    public bool ShowDiscardConfirmation
    {
        get => _showDiscardConfirmation;
        private set
        {
            if (!SetProperty(ref _showDiscardConfirmation, value)) return;
            PickImportFileCommand.RaiseCanExecuteChanged();
        }
    }

    public string DiscardConfirmationTitle => UiText.Get(_discardConfirmationTitle);
    public string DiscardConfirmationMessage => UiText.Get(_discardConfirmationMessage);
    public string DiscardConfirmationButtonText => UiText.Get(_discardConfirmationButtonText);
    public bool ShowApplyPreview { get => _showApplyPreview; private set => SetProperty(ref _showApplyPreview, value); }

    public bool IsApplying
    {
        get => _isApplying;
        private set
        {
            if (!SetProperty(ref _isApplying, value)) return;
            OnPropertyChanged(nameof(CanStartApply));
            OnPropertyChanged(nameof(CanBrowseTemplates));
            OnPropertyChanged(nameof(CanManageTemplateTabs));
            PickImportFileCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanStartApply => !IsApplying;

    private bool CanPickImportFile => !_disposed && !IsEditing && !IsApplying && !ShowDiscardConfirmation;

    public bool SimulateFailure { get => _simulateFailure; set => SetProperty(ref _simulateFailure, value); }
    /// <summary>
    /// ApplyStatus also feeds TemplateDeviceApplySummary, which falls back to it during an apply or
    /// when there is no usable preview.
    /// </summary>
    public string ApplyStatus { get => UiText.Get(_applyStatus); private set { if (SetProperty(ref _applyStatus, value)) OnPropertyChanged(nameof(TemplateDeviceApplySummary)); } }
    public ICommand ClearSearchCommand { get; }
    public ICommand ResetFiltersCommand { get; }
    public ICommand CreateCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DuplicateCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand ConfirmDeleteCommand { get; }
    public ICommand CancelDeleteCommand { get; }
    public ICommand DismissFeedbackErrorCommand { get; }
    public RelayCommand SaveCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand ConfirmDiscardCommand { get; }
    public ICommand CancelDiscardCommand { get; }
    public ICommand AddTargetCommand { get; }
    public ICommand ClearTargetCommand { get; }
    public ICommand OpenCustomTargetCommand { get; }
    public AsyncRelayCommand PickImportFileCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand PreviewApplyCommand { get; }
    public ICommand StartApplyCommand { get; }
    public ICommand CancelApplyCommand { get; }
    public ICommand CloseApplyCommand { get; }
    public ICommand OfflineCommand { get; }

    /// <summary>
    /// True while an apply runs, while the active editor is dirty, or while a suspended
    /// new-template draft is dirty.
    /// </summary>
    internal bool RequiresLeaveConfirmation => IsApplying || (IsEditing && IsDirty) || (_inactiveDraft?.IsDirty ?? false);
    /// <summary>
    /// Only when no apply, prompt or pending SDK value edit is open.
    /// </summary>
    internal bool CanSuspendForSettings => !IsApplying && !ShowDiscardConfirmation && !ShowDeleteConfirmation && PendingSdkSetting is null;

    /// <summary>
    /// Re-raises every translated property and re-localizes tabs; SDK settings reload with
    /// refreshLanguage so the current list stays visible while entries for the new culture are
    /// fetched or taken from the per-culture cache.
    /// </summary>
    internal void RefreshLanguage()
    {
        if (_disposed) return;
        Filters = CreateFilters();
        OnPropertyChanged(nameof(Filters));
        OnPropertyChanged(nameof(FilterIndex));
        foreach (TemplateTab tab in _openTemplateTabs) tab.RefreshLanguage();
        foreach (string property in (string[])[
            nameof(ActiveTypeFilterLabel), nameof(TypeFilterHint), nameof(EmptyTitle), nameof(EmptyDescription),
            nameof(UnselectedDetailHint), nameof(SelectedSummary), nameof(EditLabel), nameof(DraftTargetCountLabel),
            nameof(Status), nameof(FeedbackError), nameof(Validation), nameof(SdkCatalogStatus),
            nameof(PendingSdkValueError), nameof(DiscardConfirmationTitle), nameof(DiscardConfirmationMessage),
            nameof(DiscardConfirmationButtonText), nameof(ApplyActionLabel), nameof(ApplyPreviewTitle), nameof(ApplyStatus),
            nameof(TemplateDeviceItems), nameof(TemplateDeviceReadSummary), nameof(TemplateDeviceApplySummary),
            nameof(SettingCodeStatus)])
            OnPropertyChanged(property);
        OnTargetSdkChoicesChanged();
        RefreshSdkParameterCategories();
        if (DraftUsesSdk && (DraftModel is not null || _sdkSettingsLoad is not null)) _ = LoadSdkSettingsAsync(refreshLanguage: true);
        if (HasSdkTemplate) _ = LoadSelectedSdkSettingsAsync(refreshLanguage: true);
    }
    /// <summary>
    /// Nothing happens while a discard prompt is showing. Leave cancels import and apply, closes
    /// the preview and code panels and the editor, and drops the new-template tab before
    /// continuing. During an apply the user is always asked, with the wording extended when edits
    /// would also be lost.
    /// </summary>
    public void TryLeave(Action continuation)
    {
        if (ShowDiscardConfirmation) return;

        PendingDeleteTemplate = null;
        bool hasEditorChanges = (IsEditing && IsDirty) || (_inactiveDraft?.IsDirty ?? false);
        void Leave()
        {
            _importFileCancellation?.Cancel();
            _applyCancellation?.Cancel();
            ClearDevicePreview();
            CloseSettingCodes();
            CloseEditor();
            if (NewTemplateTab is { } draftTab) RemoveNewTemplateTab(draftTab);
            continuation();
        }
        if (IsApplying)
        {
            string message = hasEditorChanges
                ? "应用演示将停止，已完成项不会回滚。未保存的模板修改也将丢弃。"
                : "应用演示将停止，已完成项不会回滚。";
            RequestDiscard("停止应用演示并离开？", message, "停止并离开", Leave);
            return;
        }
        if (hasEditorChanges)
        {
            RequestDiscard("放弃未保存的模板修改？", "离开模板页将丢弃未保存的修改。", "放弃修改", Leave);
            return;
        }
        Leave();
    }

    /// <summary>
    /// Without dirty edits the editor closes and the continuation runs at once; otherwise both wait
    /// for the user's confirmation.
    /// </summary>
    private void TryEndEditor(Action? continuation = null)
    {
        if (ShowDiscardConfirmation) return;
        if (IsEditing && IsDirty)
        {
            RequestDiscard("放弃未保存的模板修改？", "继续操作将丢弃未保存的修改。", "放弃修改", () =>
            {
                CloseEditor();
                continuation?.Invoke();
            });
            return;
        }
        CloseEditor();
        continuation?.Invoke();
    }

    /// <summary>
    /// Stores untranslated text; the DiscardConfirmation properties translate it when read.
    /// </summary>
    private void RequestDiscard(string title, string message, string buttonText, Action discard)
    {
        _discardConfirmationTitle = title;
        _discardConfirmationMessage = message;
        _discardConfirmationButtonText = buttonText;
        _pendingDiscard = discard;
        ShowDiscardConfirmation = true;
    }

    /// <summary>
    /// The pending action is cleared and the prompt hidden before invoking, so the action may
    /// itself open a new prompt.
    /// </summary>
    private void ConfirmDiscard()
    {
        Action? discard = _pendingDiscard;
        _pendingDiscard = null;
        ShowDiscardConfirmation = false;
        discard?.Invoke();
    }

    /// <summary>
    /// Only one new-template tab exists: when it is already open it is just activated.
    /// </summary>
    private void OpenNewTemplateTab()
    {
        if (!CanManageTemplateTabs || ShowDiscardConfirmation) return;

        if (NewTemplateTab is { } draftTab)
        {
            ActivateTemplateTab(draftTab);
            return;
        }

        TryEndEditor(() => BeginCreate());
    }

    /// <summary>
    /// Leaving the new-template tab needs no prompt because SelectTemplateTab suspends its draft;
    /// leaving any other tab goes through TryEndEditor.
    /// </summary>
    private void TrySwitchTemplate(Action select)
    {
        if (ActiveTemplateTab is { Template: null })
        {
            select();
            return;
        }

        TryEndEditor(select);
    }

    /// <summary>
    /// Already open templates are matched by Id and activated. The callback looks the template up
    /// again by Id because it may run later, after a confirmation, when the workspace has changed.
    /// </summary>
    public void OpenTemplate(TemplateDefinition template)
    {
        if (!CanManageTemplateTabs || ShowDiscardConfirmation) return;

        if (_openTemplateTabs.FirstOrDefault(tab => tab.Template?.Id == template.Id) is { } openTab)
        {
            ActivateTemplateTab(openTab);
            return;
        }

        TrySwitchTemplate(() =>
        {
            TemplateDefinition? selected = _workspace.Templates.FirstOrDefault(candidate => candidate.Id == template.Id);
            if (selected is null) return;

            var openedTab = new TemplateTab(selected);
            _openTemplateTabs.Add(openedTab);
            OnPropertyChanged(nameof(HasOpenTemplateTabs));
            SelectTemplateTab(openedTab);
        });
    }

    /// <summary>
    /// The second Contains check covers a tab removed while a discard prompt was pending.
    /// </summary>
    public void ActivateTemplateTab(TemplateTab tab)
    {
        if (!CanManageTemplateTabs || ShowDiscardConfirmation || ReferenceEquals(tab, ActiveTemplateTab) || !_openTemplateTabs.Contains(tab)) return;
        TrySwitchTemplate(() =>
        {
            if (_openTemplateTabs.Contains(tab)) SelectTemplateTab(tab);
        });
    }

    /// <summary>
    /// For the draft tab, the live IsDirty counts when it is active, otherwise the suspended
    /// snapshot's flag. Closing the active stored tab ends editing first.
    /// </summary>
    public void CloseTemplateTab(TemplateTab tab)
    {
        if (!CanManageTemplateTabs || ShowDiscardConfirmation || !_openTemplateTabs.Contains(tab)) return;

        if (tab.Template is null)
        {
            bool draftChanged = ReferenceEquals(tab, ActiveTemplateTab) ? IsDirty : _inactiveDraft?.IsDirty ?? false;
            if (draftChanged)
            {
                RequestDiscard("放弃新建模板的修改？", "关闭「新建模板」标签将丢弃未保存的修改。", "放弃修改", () => RemoveNewTemplateTab(tab));
                return;
            }
            RemoveNewTemplateTab(tab);
            return;
        }

        if (ReferenceEquals(tab, ActiveTemplateTab))
        {
            TryEndEditor(() => RemoveTemplateTab(tab));
            return;
        }

        RemoveTemplateTab(tab);
    }

    /// <summary>
    /// Dropping the snapshot here makes a later new-template tab start fresh.
    /// </summary>
    private void RemoveNewTemplateTab(TemplateTab tab)
    {
        _inactiveDraft = null;
        if (ReferenceEquals(tab, ActiveTemplateTab)) CloseEditor();
        RemoveTemplateTab(tab);
    }

    /// <summary>
    /// The next active tab is chosen before removal so the index stays valid. It prefers the left
    /// neighbour; for a saved tab, or when there is no left one, a right neighbour wins if present.
    /// Closing active B in [A,B,C] selects C; closing the draft N in [A,B,N] selects B; closing A
    /// in [A] selects nothing.
    /// </summary>
    private void RemoveTemplateTab(TemplateTab tab)
    {
        int index = _openTemplateTabs.IndexOf(tab);
        if (index < 0) return;

        if (ReferenceEquals(tab, ActiveTemplateTab))
        {
            TemplateTab? next = index > 0 ? _openTemplateTabs[index - 1] : null;
            if (next is null || tab.Template is not null)
            {
                if (index + 1 < _openTemplateTabs.Count) next = _openTemplateTabs[index + 1];
            }
            SelectTemplateTab(next);
        }

        _openTemplateTabs.RemoveAt(index);
        OnPropertyChanged(nameof(HasOpenTemplateTabs));
    }

    /// <summary>
    /// A draft tab being left while editing is snapshotted before the active tab changes; arriving
    /// on the draft tab restores its snapshot after the selection notifications.
    /// </summary>
    private void SelectTemplateTab(TemplateTab? tab)
    {
        if (ActiveTemplateTab is { Template: null } previousDraft && IsEditing) SuspendNewTemplateDraft();
        _activeTemplateTab = tab;
        _workspace.SelectedTemplateId = tab?.Template?.Id;
        OnPropertyChanged(nameof(ActiveTemplateTab));
        OnPropertyChanged(nameof(CanBrowseTemplates));
        OnSelectedTemplateChanged();
        if (tab is { Template: null } && _inactiveDraft is { } draft) ResumeNewTemplateDraft(draft);
    }

    /// <summary>
    /// Panels tied to the old selection (device preview, setting codes, delete prompt, apply
    /// preview) are closed, and the new template's SDK setting names start loading.
    /// </summary>
    private void OnSelectedTemplateChanged()
    {
        ClearDevicePreview();
        CloseSettingCodes();
        PendingDeleteTemplate = null;
        ShowApplyPreview = false;
        OnPropertyChanged(nameof(SelectedTemplate));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedSummary));
        OnPropertyChanged(nameof(EditLabel));
        OnPropertyChanged(nameof(CanDeleteSelection));
        OnPropertyChanged(nameof(HasSdkTemplate));
        OnPropertyChanged(nameof(HasDemoTemplate));
        OnPropertyChanged(nameof(ApplyActionLabel));
        OnPropertyChanged(nameof(ApplyPreviewTitle));
        _ = LoadSelectedSdkSettingsAsync();
        OnVisibleSelectionChanged();
    }

    private void OnVisibleSelectionChanged()
    {
        OnPropertyChanged(nameof(VisibleSelectedTemplate));
        OnPropertyChanged(nameof(IsActiveTemplateFiltered));
    }

    /// <summary>
    /// The dismissed storage error is forgotten once storage is healthy, so a later error shows
    /// again. Open tabs are re-bound by Id to the fresh instances and tabs of removed templates
    /// close; the loop walks a copy because removal changes the list.
    /// </summary>
    private void OnTemplatesChanged()
    {
        if (TemplateStorageError is null) _dismissedStorageError = null;
        OnPropertyChanged(nameof(TemplateStorageError));
        OnPropertyChanged(nameof(FeedbackError));
        OnPropertyChanged(nameof(HasDuplicateImportedName));

        var currentById = _workspace.Templates.ToDictionary(template => template.Id);
        TemplateTab? activeTab = ActiveTemplateTab;
        TemplateDefinition? previousSelection = SelectedTemplate;
        foreach (TemplateTab tab in _openTemplateTabs.ToArray())
        {
            if (tab.Template is null) continue;
            if (currentById.TryGetValue(tab.Template.Id, out TemplateDefinition? current))
                tab.Template = current;
            else
                RemoveTemplateTab(tab);
        }
        // When the active tab survived but now holds a new instance, the selection-dependent state
        // is refreshed as if it were newly selected.
        if (ReferenceEquals(ActiveTemplateTab, activeTab) && !ReferenceEquals(SelectedTemplate, previousSelection))
            OnSelectedTemplateChanged();

        RefreshSuggestedTargets();
        Refresh();
    }

    /// <summary>
    /// Syncs Templates in place rather than replacing it: missing items are removed from the end,
    /// then each filtered item is inserted or moved to its index, so bound lists keep their
    /// selection and scroll position.
    /// </summary>
    private void Refresh()
    {
        string query = SearchQuery.Trim();
        TemplateDefinition[] filtered = [.. _workspace.Templates
            .Where(t => (FilterIndex != 1 || t.IsExample) && (FilterIndex != 2 || !t.IsExample))
            .Where(t => query.Length == 0
                || t.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || t.ModelScope.Contains(query, StringComparison.OrdinalIgnoreCase)
                || t.Targets.Any(target => target.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || target.EntryKey.Contains(query, StringComparison.OrdinalIgnoreCase)))];

        for (int index = Templates.Count - 1; index >= 0; index--)
            if (!filtered.Contains(Templates[index])) Templates.RemoveAt(index);
        for (int index = 0; index < filtered.Length; index++)
        {
            int currentIndex = Templates.IndexOf(filtered[index]);
            if (currentIndex < 0) Templates.Insert(index, filtered[index]);
            else if (currentIndex != index) Templates.Move(currentIndex, index);
        }

        OnPropertyChanged(nameof(HasTemplates));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyDescription));
        OnPropertyChanged(nameof(UnselectedDetailHint));
        OnPropertyChanged(nameof(TemplateCountLabel));
        OnVisibleSelectionChanged();
    }
    /// <summary>
    /// One entry per EntryKey, taking the first example template's version of each key.
    /// </summary>
    private void RefreshSuggestedTargets()
    {
        _suggestedTargets = [.. _workspace.Templates.Where(template => template.IsExample)
            .SelectMany(template => template.Targets)
            .DistinctBy(target => target.EntryKey)];
        NotifySuggestedTargetsChanged();
    }

    private void NotifySuggestedTargetsChanged()
    {
        OnPropertyChanged(nameof(AvailableSuggestedTargets));
        OnPropertyChanged(nameof(AvailableSdkSettings));
        OnPropertyChanged(nameof(HasAvailableSuggestedTargets));
        OnPropertyChanged(nameof(ShowSuggestedTargets));
        OnPropertyChanged(nameof(CanChangeDraftModel));
    }

    /// <summary>
    /// Clears the type filter and search first so the template is certain to appear in the list,
    /// then opens its tab.
    /// </summary>
    private void Reveal(TemplateDefinition template)
    {
        FilterIndex = 0;
        SearchQuery = string.Empty;
        OpenTemplate(template);
    }

    /// <summary>
    /// Imported drafts start dirty so leaving asks before losing them; a blank draft starts clean
    /// after the setters marked it dirty. The new tab is placed just right of the active tab. A
    /// blank draft uses the SDK when a catalog exists; an import uses it only when it carries a
    /// model.
    /// </summary>
    private void BeginCreate(TemplateImportDraft? imported = null)
    {
        ShowApplyPreview = false;
        _editingId = null;
        _importedDraft = imported;
        DraftName = imported?.Name ?? UiText.Get("新建模板");
        DraftScope = imported?.ModelScope ?? UiText.Get("演示机型 A");
        SuggestedTargetQuery = string.Empty;
        DraftTargets.Clear();
        if (imported is not null) foreach (TemplateTarget target in imported.Targets) DraftTargets.Add(target);
        ClearTarget();
        IsDirty = imported is not null;
        Validation = string.Empty;

        TemplateTab? active = ActiveTemplateTab;
        int insertIndex = active is null ? _openTemplateTabs.Count : _openTemplateTabs.IndexOf(active) + 1;
        var draftTab = new TemplateTab(null);
        _openTemplateTabs.Insert(insertIndex, draftTab);
        OnPropertyChanged(nameof(HasOpenTemplateTabs));
        SelectTemplateTab(draftTab);
        IsEditing = true;
        ConfigureSdkDraft(imported is null ? _sdkCatalog is not null : imported.Model is not null, imported?.Model);
        OnPropertyChanged(nameof(HasDuplicateImportedName));
    }

    /// <summary>
    /// Captures every editor field, including the raw validation text and picker state, before
    /// CloseEditor resets them.
    /// </summary>
    private void SuspendNewTemplateDraft()
    {
        var draft = new NewTemplateDraft(
            DraftName,
            DraftScope,
            [.. DraftTargets],
            SuggestedTargetQuery,
            SelectedTarget,
            EntryKey,
            EntryName,
            ValueKind,
            TargetValue,
            IsAddingCustomTarget,
            IsDirty,
            _validation,
            DraftUsesSdk,
            DraftCatalogModel,
            _sdkParameterCategoryKey,
            SelectedSdkSymbologyFilter,
            [.. _expandedSdkParameterFamilies],
            ShowSdkParameterPicker,
            _importedDraft);
        _inactiveDraft = draft;
        CloseEditor();
    }

    /// <summary>
    /// Restores in an order the setters need: targets before the selected target, target fields
    /// under _loadingTarget so they neither mark dirty nor trip the switch guard, IsDirty after the
    /// name setters dirtied it, and the picker flag last because ConfigureSdkDraft closes the
    /// picker.
    /// </summary>
    private void ResumeNewTemplateDraft(NewTemplateDraft draft)
    {
        _inactiveDraft = null;
        _editingId = null;
        _importedDraft = draft.ImportSource;
        DraftName = draft.Name;
        DraftScope = draft.Scope;
        DraftTargets.Clear();
        foreach (TemplateTarget target in draft.Targets) DraftTargets.Add(target);
        SuggestedTargetQuery = draft.SuggestedTargetQuery;
        _loadingTarget = true;
        SelectedTarget = draft.SelectedTarget;
        EntryKey = draft.EntryKey;
        EntryName = draft.EntryName;
        ValueKind = draft.ValueKind;
        TargetValue = draft.TargetValue;
        _loadingTarget = false;
        IsAddingCustomTarget = draft.IsAddingCustomTarget;
        IsDirty = draft.IsDirty;
        Validation = draft.Validation;
        IsEditing = true;
        ConfigureSdkDraft(draft.UsesSdk, draft.Model, draft.ParameterCategoryKey, draft.SymbologyFilter, draft.ExpandedFamilies);
        ShowSdkParameterPicker = draft.ShowParameterPicker;
        OnPropertyChanged(nameof(HasDuplicateImportedName));
    }

    /// <summary>
    /// Editing an example edits a copy: no Id, and the name is cut to 74 characters before the copy
    /// suffix, so an 80-character name keeps its first 74. IsDirty is reset after the setters
    /// marked it. SDK mode follows the template's SdkModelKey.
    /// </summary>
    private void BeginEdit(TemplateDefinition template)
    {
        ShowApplyPreview = false;
        _editingId = template.IsExample ? null : template.Id;
        DraftName = template.IsExample ? template.Name[..Math.Min(template.Name.Length, 74)] + UiText.Get(" 副本")
            : template.Name;
        DraftScope = template.ModelScope;
        SuggestedTargetQuery = string.Empty;
        DraftTargets.Clear();
        foreach (TemplateTarget target in template.Targets) DraftTargets.Add(target);
        ClearTarget();
        IsEditing = true;
        IsDirty = false;
        Validation = string.Empty;
        ConfigureSdkDraft(template.SdkModelKey is not null, GetTemplateModel(template));
    }

    /// <summary>
    /// Only while editing, only for a suggestion still available, and only when no uncommitted
    /// target edit would be lost.
    /// </summary>
    public void AddSuggestedTarget(TemplateTarget target)
    {
        if (!IsEditing || !AvailableSuggestedTargets.Contains(target) || !CanSwitchTarget()) return;

        DraftTargets.Add(target);
        SelectedTarget = target;
        IsDirty = true;
    }

    /// <summary>
    /// Clearing the fields first keeps them from pointing at a removed target.
    /// </summary>
    public void RemoveDraftTarget(TemplateTarget target)
    {
        if (!IsEditing || !DraftTargets.Contains(target)) return;

        if (SelectedTarget == target)
        {
            ClearTarget();
            Validation = string.Empty;
        }
        DraftTargets.Remove(target);
        IsDirty = true;
    }

    private void OpenCustomTarget()
    {
        if (!IsEditing || IsAddingCustomTarget || !CanSwitchTarget()) return;
        ClearTarget();
        IsAddingCustomTarget = true;
        Validation = string.Empty;
    }

    private void CloseEditor()
    {
        IsEditing = false;
        _importedDraft = null;
        OnPropertyChanged(nameof(HasDuplicateImportedName));
        ConfigureSdkDraft(false, null);
        ClearTarget(); IsDirty = false; Validation = string.Empty;
    }

    private void MarkTargetDirty() { if (IsEditing && !_loadingTarget) IsDirty = true; }

    /// <summary>
    /// With no selected target any non-empty key, name or value counts as pending; ValueKind is not
    /// compared there because ClearTarget resets it to "Text". With a selection all four fields are
    /// compared to it.
    /// </summary>
    private bool HasPendingTargetChanges()
    {
        if (SelectedTarget is not { } target)
            return !string.IsNullOrEmpty(EntryKey) || !string.IsNullOrEmpty(EntryName) || !string.IsNullOrEmpty(TargetValue);

        return EntryKey != target.EntryKey || EntryName != target.Name
            || ValueKind != target.ValueKind || TargetValue != target.TargetValue;
    }

    /// <summary>
    /// The validation message tells the user to commit or cancel the current setting first.
    /// </summary>
    private bool CanSwitchTarget()
    {
        if (!HasPendingTargetChanges()) return true;
        Validation = "请先添加/更新当前设置，或取消本项输入。";
        return false;
    }

    /// <summary>
    /// Runs under _loadingTarget so clearing neither marks the draft dirty nor hits the switch
    /// guard in SelectedTarget.
    /// </summary>
    private void ClearTarget() { IsAddingCustomTarget = false; _loadingTarget = true; SelectedTarget = null; EntryKey = string.Empty; EntryName = string.Empty; ValueKind = "Text"; TargetValue = string.Empty; _loadingTarget = false; }

    /// <summary>
    /// Key and name are trimmed, the value is not. A key already used by another target is
    /// rejected. The index is taken before ClearTarget nulls SelectedTarget, and an edited target
    /// is replaced at the same position so the order is kept.
    /// </summary>
    private bool SaveTarget()
    {
        if (!IsEditing) return false;
        var target = new TemplateTarget(EntryKey.Trim(), EntryName.Trim(), ValueKind, TargetValue);
        string? error = ValidateDraftTarget(target);
        if (error is not null) { Validation = error; return false; }
        if (DraftTargets.Any(x => x != SelectedTarget && x.EntryKey == target.EntryKey)) { Validation = "EntryKey 已存在，请选择该目标编辑。"; return false; }
        int index = SelectedTarget is null ? -1 : DraftTargets.IndexOf(SelectedTarget);
        ClearTarget();
        if (index >= 0) DraftTargets[index] = target; else DraftTargets.Add(target);
        IsDirty = true; Validation = string.Empty;
        return true;
    }

    private void NotifyCanSaveTemplateChanged()
    {
        OnPropertyChanged(nameof(CanSaveTemplate));
        SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Stopping before starting gives each new message the full three seconds.
    /// </summary>
    private void ShowStatus(string message)
    {
        if (_disposed) return;
        _statusTimer.Stop();
        Status = message;
        _statusTimer.Start();
    }

    private void OnStatusExpired(object? sender, EventArgs args) => ClearStatus();

    private void ClearStatus()
    {
        _statusTimer.Stop();
        Status = string.Empty;
    }

    private void ShowFeedbackError(string message) => ShowFeedbackError(WorkspaceText.Message(message));

    /// <summary>
    /// Clears any status so the error is not shown next to a success message.
    /// </summary>
    private void ShowFeedbackError(WorkspaceMessage message)
    {
        if (_disposed) return;
        ClearStatus();
        SetProperty(ref _operationError, message, nameof(FeedbackError));
    }

    /// <summary>
    /// The first dismiss clears an operation error; with none, the current storage error is hidden
    /// until its text changes.
    /// </summary>
    private void DismissFeedbackError()
    {
        if (_operationError is not null)
            _operationError = null;
        else
            _dismissedStorageError = TemplateStorageError;
        OnPropertyChanged(nameof(FeedbackError));
    }

    /// <summary>
    /// A changed existing target is committed first; uncommitted custom fields block the save. SDK
    /// drafts need a model and loaded settings and must pass catalog validation, except targets
    /// taken unchanged from an import of the same model and transport. The scope becomes the
    /// model's display name when a model is chosen.
    /// </summary>
    private void Save()
    {
        if (HasPendingTargetChanges())
        {
            if (SelectedTarget is null)
            {
                Validation = "自定义设置尚未提交。请点击添加目标，或取消本项输入。";
                return;
            }
            if (!SaveTarget()) return;
        }
        try
        {
            TemplateModel? catalogModel = DraftCatalogModel;
            if (DraftUsesSdk)
            {
                HashSet<TemplateTarget>? importedTargets = null;
                if (_importedDraft is { Model: { } importedModel } imported && catalogModel is not null
                    && catalogModel.ModelKey == importedModel.ModelKey && catalogModel.Transport == importedModel.Transport)
                    importedTargets = imported.Targets.ToHashSet();
                // Read as: no model, or settings not loaded and no matching import to fall back
                // on.
                if (catalogModel is null || !SdkSettingsReady && importedTargets is null)
                {
                    Validation = "请选择机型并加载 SDK 设置。";
                    return;
                }
                foreach (TemplateTarget target in DraftTargets)
                {
                    if (importedTargets?.Contains(target) == true) continue;
                    // Only reachable for imports saved before settings loaded: imported targets
                    // are skipped, and any target added since reports that settings must load
                    // first.
                    string? error = SdkSettingsReady ? ValidateDraftTarget(target) : UiText.Get("请先加载 SDK 设置。");
                    if (error is not null)
                    {
                        Validation = TemplateSettingDisplay.Name(target.EntryKey, DraftSdkSettings) + "：" + UiText.Get(error);
                        return;
                    }
                }
            }
            TemplateDefinition template = _workspace.Save(_editingId, DraftName, DraftModel?.DisplayName ?? DraftScope, [.. DraftTargets], catalogModel);
            TemplateTab? active = ActiveTemplateTab;
            // A new draft tab takes over the saved template so it becomes an ordinary tab instead
            // of a second tab opening.
            if (active is { Template: null })
            {
                active.Template = template;
                OnSelectedTemplateChanged();
            }
            CloseEditor();
            Reveal(template);
            ShowStatus("已保存模板。");
        }
        catch (ArgumentException exception) { Validation = exception.Message; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Validation = string.Empty;
            ShowFeedbackError("无法保存模板。请检查本地存储后重试。");
        }
    }

    /// <summary>
    /// The source is published so TryLeave and Dispose can cancel the file pick. After the await,
    /// CanPickImportFile is checked again because editing or applying may have started meanwhile.
    /// An import replaces the current new-template tab and asks first when that draft is dirty.
    /// </summary>
    private async Task PickImportFileAsync()
    {
        using var cancellation = new CancellationTokenSource();
        try
        {
            _importFileCancellation = cancellation;
            string? json;
            try { json = await _actions.PickTemplateJsonAsync(cancellation.Token); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
            catch (Exception exception)
            {
                // Undecodable text gets its own message asking for UTF-8; other read failures get
                // a generic one.
                if (!cancellation.IsCancellationRequested) ShowFeedbackError(exception is System.Text.DecoderFallbackException
                    ? "模板文件编码无效，请选择 UTF-8 编码的 JSON 文件。"
                    : "无法读取模板文件。请检查文件是否可访问后重试。");
                return;
            }
            finally { _importFileCancellation = null; }
            if (cancellation.IsCancellationRequested || json is null || !CanPickImportFile) return;
            TemplateImportDraft imported;
            try { imported = TemplateWorkspace.ParseImportJson(json); }
            catch (ArgumentException exception) { ShowFeedbackError(exception.Message); return; }
            // A successful parse removes an earlier import error.
            if (_operationError is not null) DismissFeedbackError();
            if (NewTemplateTab is not { } draftTab)
            {
                BeginCreate(imported);
                return;
            }

            if (_inactiveDraft?.IsDirty ?? false)
            {
                RequestDiscard("放弃新建模板的修改？", "继续导入将丢弃未保存的新建模板。", "放弃并继续导入", () =>
                {
                    RemoveNewTemplateTab(draftTab);
                    BeginCreate(imported);
                });
                return;
            }
            RemoveNewTemplateTab(draftTab);
            BeginCreate(imported);
        }
        finally { cancellation?.Dispose(); }
    }

    private void DuplicateTemplate()
    {
        if (SelectedTemplate is not { } selected) return;
        try
        {
            Reveal(_workspace.Duplicate(selected));
            ShowStatus("已复制模板。");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { ShowFeedbackError("无法保存模板副本。请检查本地存储后重试。"); }
    }

    /// <summary>
    /// Refused for examples, while browsing is blocked, or while either prompt is already open.
    /// </summary>
    internal bool TryRequestDeleteTemplate(TemplateDefinition template)
    {
        if (template.IsExample || !CanBrowseTemplates || ShowDiscardConfirmation || ShowDeleteConfirmation) return false;
        PendingDeleteTemplate = template;
        return true;
    }

    private void DeleteTemplate()
    {
        TemplateDefinition? template = PendingDeleteTemplate;
        PendingDeleteTemplate = null;
        if (template is null) return;
        try
        {
            // Checked again at confirm time because the template may have been removed or replaced
            // since the request.
            if (!_workspace.Templates.Any(current => current.Id == template.Id && !current.IsExample)) return;
            _workspace.Delete(template.Id);
            ShowStatus("已删除模板。");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { ShowFeedbackError("无法删除本地模板。请检查本地存储后重试。"); }
    }

    private async Task ExportAsync()
    {
        if (SelectedTemplate is not { } selected) return;
        try
        {
            // The base name is built against all stored templates, then given a .json extension.
            string fileName = TemplateExportFileName.CreateBaseName(selected, _workspace.Templates) + ".json";
            bool saved = await _actions.SaveTextAsync(fileName, _workspace.ExportPreviewJson(selected));
            ShowStatus(saved ? "已导出模板。" : "已取消导出。");
        }
        catch (Exception exception) { ShowFeedbackError(WorkspaceText.FormatMessage($"导出模板失败。{exception.Message}")); }
    }

    /// <summary>
    /// SDK templates open the device preview; the others show the workspace's demo diff, with each
    /// row's Name replaced by its EntryKey.
    /// </summary>
    private void PreviewApply()
    {
        if (SelectedTemplate is not { } template || IsApplying) return;
        Validation = string.Empty;
        CloseSettingCodes();
#pragma warning disable CA1416
        if (HasSdkTemplate)
        {
            OpenTemplateDevicePreview();
            return;
        }
#pragma warning restore CA1416
        Differences.Clear();
        foreach (TemplateDifference item in _workspace.BuildPreviewDiff(template))
            Differences.Add(item with { Name = item.EntryKey });
        ApplyResults.Clear();
        ShowApplyPreview = true;
        ApplyStatus = "当前值均为 Unknown；真实设备、固件及 operation support 尚未检查。以下仅为流程演示。";
    }

    /// <summary>
    /// SDK templates go to the device apply path. Otherwise the simulated apply reports progress
    /// through the callback, which rebuilds ApplyResults each time with names shown as keys and
    /// statuses translated.
    /// </summary>
    private async Task ApplyAsync()
    {
        if (IsApplying || SelectedTemplate is not { } template) return;
        if (HasSdkTemplate)
        {
#pragma warning disable CA1416
            await ApplyToTemplateDeviceAsync(template);
#pragma warning restore CA1416
            return;
        }
        IsApplying = true;
        _applyCancellation = new CancellationTokenSource();
        try
        {
            await _workspace.SimulateApplyAsync(template, SimulateFailure, report =>
            {
                ApplyStatus = report.Status;
                ApplyResults.Clear();
                foreach (TemplateItemResult item in report.Items)
                    ApplyResults.Add(item with { Name = item.EntryKey, Status = UiText.Get(item.Status) });
            }, _applyCancellation.Token);
        }
        finally
        {
            IsApplying = false;
            _applyCancellation.Dispose();
            _applyCancellation = null;
        }
    }

    /// <summary>
    /// Guarded against repeat calls; cancels every load that could still post results into this
    /// object.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _statusTimer.Tick -= OnStatusExpired;
        ClearStatus();
        _workspace.Changed -= OnTemplatesChanged;
        if (_deviceApplication is not null) _deviceApplication.Changed -= OnTemplateDevicesChanged;
        _importFileCancellation?.Cancel();
        _applyCancellation?.Cancel();
        _sdkSettingsLoad?.Cancel();
        _selectedSdkSettingsLoad?.Cancel();
        ClearDevicePreview();
        CloseSettingCodes();
    }

    #region SDK template drafts

    public ICommand OpenSdkParameterPickerCommand { get; }
    public ICommand CloseSdkParameterPickerCommand { get; }

    /// <summary>
    /// Closing the picker cancels any pending value edit; Save is disabled while it is open.
    /// </summary>
    public bool ShowSdkParameterPicker
    {
        get => _showSdkParameterPicker;
        private set
        {
            if (!SetProperty(ref _showSdkParameterPicker, value)) return;
            if (!value) CancelAddSdkSetting();
            NotifyCanSaveTemplateChanged();
        }
    }

    /// <summary>
    /// The picker needs an SDK draft with a model and loaded settings.
    /// </summary>
    public bool CanOpenSdkParameterPicker => IsEditing && DraftUsesSdk && SdkSettingsReady && DraftModel is not null;
    public bool IsSdkParameterSearching => !string.IsNullOrWhiteSpace(SuggestedTargetQuery);
    /// <summary>
    /// Symbology filters only apply when browsing the symbology category; search results span all
    /// categories.
    /// </summary>
    public bool ShowSdkSymbologyFilters => !IsSdkParameterSearching && SelectedSdkParameterCategory?.Key == DeviceConfigurationGroups.SymbologyKey;
    public IReadOnlyList<TemplateSymbologyFilter> SdkSymbologyFilters => SymbologyFilters;

    /// <summary>
    /// Only instances from SymbologyFilters are accepted, and rows rebuild only on a real change.
    /// </summary>
    public TemplateSymbologyFilter SelectedSdkSymbologyFilter
    {
        get => _selectedSdkSymbologyFilter;
        set
        {
            if (value is not null && SymbologyFilters.Contains(value) && SetProperty(ref _selectedSdkSymbologyFilter, value))
                RefreshSdkParameterRows();
        }
    }
    public IReadOnlyList<TemplateParameterCategory> SdkParameterCategories { get => _sdkParameterCategories; private set => SetProperty(ref _sdkParameterCategories, value); }
    /// <summary>
    /// Accepts only categories from the current list and remembers the key for later rebuilds.
    /// </summary>
    public TemplateParameterCategory? SelectedSdkParameterCategory
    {
        get => _selectedSdkParameterCategory;
        set
        {
            if (value is null || !SdkParameterCategories.Contains(value) || !SetProperty(ref _selectedSdkParameterCategory, value)) return;
            _sdkParameterCategoryKey = value.Key;
            OnPropertyChanged(nameof(ShowSdkSymbologyFilters));
            RefreshSdkParameterRows();
        }
    }
    public IReadOnlyList<TemplateParameterRow> SdkParameterRows => _sdkParameterRows;
    public bool HasSdkParameterRows => SdkParameterRows.Count > 0;

    private void OpenSdkParameterPicker()
    {
        if (CanOpenSdkParameterPicker) ShowSdkParameterPicker = true;
    }

    /// <summary>
    /// Only categories that have at least one loaded setting are listed. The remembered key is kept
    /// when still present, otherwise the first category. The field is set directly so the setter's
    /// checks and its own row rebuild are skipped, and rows rebuild once at the end.
    /// </summary>
    private void RefreshSdkParameterCategories()
    {
        var domains = _sdkSettings.Select(entry => entry.DomainKey).ToHashSet(StringComparer.Ordinal);
        var categories = DeviceConfigurationGroups.Categories
            .Where(group => domains.Contains(group.Key))
            .Select(group => new TemplateParameterCategory(group.Key, UiText.Get(group.Title)))
            .ToArray();
        SdkParameterCategories = categories;
        var selectedCategory = categories.FirstOrDefault(group => group.Key == _sdkParameterCategoryKey) ?? categories.FirstOrDefault();
        SetProperty(ref _selectedSdkParameterCategory, selectedCategory, nameof(SelectedSdkParameterCategory));
        if (selectedCategory is not null) _sdkParameterCategoryKey = selectedCategory.Key;
        OnPropertyChanged(nameof(ShowSdkSymbologyFilters));
        RefreshSdkParameterRows();
    }

    /// <summary>
    /// Builds a fresh collection and swaps it in. A search lists matches from every category flat,
    /// with the path in the detail. A category groups settings by family title: collapsible
    /// symbology groups get header rows carrying their entries and expansion state, with blank
    /// titles grouped as a general family; otherwise a blank title gets no header.
    /// </summary>
    private void RefreshSdkParameterRows()
    {
        var rows = new ObservableCollection<TemplateParameterRow>();
        HashSet<string> addedKeys = [.. DraftTargets.Select(target => target.EntryKey)];
        void AddRow(DeviceConfigurationEntry entry, string detail) => rows.Add(CreateSdkSettingRow(entry, detail, addedKeys));
        void AddSettings(IEnumerable<DeviceConfigurationEntry> settings, DeviceSymbologyGroup? collapsibleGroup = null)
        {
            foreach (var family in settings.GroupBy(entry =>
            {
                string title = DeviceConfigurationGroups.GetFamilyTitle(entry);
                return collapsibleGroup is null || !string.IsNullOrWhiteSpace(title) ? title : UiText.Get("通用");
            }))
            {
                if (collapsibleGroup is { } group)
                {
                    var entries = family.ToArray();
                    // Expansion is looked up by group and the family's first EntryKey, the same
                    // key ToggleSdkParameterFamily stores.
                    var row = new TemplateParameterRow(family.Key, "") { FamilyGroup = group, FamilyEntries = entries, IsExpanded = _expandedSdkParameterFamilies.Contains((group, entries[0].EntryKey)) };
                    rows.Add(row);
                    if (!row.IsExpanded) continue;
                }
                else if (!string.IsNullOrWhiteSpace(family.Key)) rows.Add(new TemplateParameterRow(family.Key, ""));
                foreach (DeviceConfigurationEntry entry in family) AddRow(entry, entry.EntryKey);
            }
        }
        if (IsSdkParameterSearching)
        {
            string query = SuggestedTargetQuery.Trim();
            foreach (TemplateParameterCategory category in SdkParameterCategories)
                foreach (DeviceConfigurationEntry entry in _sdkSettings.Where(entry => entry.DomainKey == category.Key && MatchesSdkParameter(entry, query)))
                    AddRow(entry, entry.EntryKey + " · " + DeviceConfigurationGroups.GetPath(entry));
        }
        else if (SelectedSdkParameterCategory is { } selected)
        {
            var categoryEntries = _sdkSettings.Where(entry => entry.DomainKey == selected.Key);
            if (selected.Key == DeviceConfigurationGroups.SymbologyKey)
            {
                var group = SelectedSdkSymbologyFilter.Group;
                var groupEntries = categoryEntries.Where(entry => entry.SymbologyGroup.GetValueOrDefault() == group);
                // The Global symbology group is listed flat, with no collapsible family headers,
                // unlike every other symbology group.
                if (group == DeviceSymbologyGroup.Global)
                    // “未知”是真实可写设置的兜底分区：直接列出，保持其它头部不折叠的原有行为。
                    foreach (DeviceConfigurationEntry entry in groupEntries) AddRow(entry, entry.EntryKey);
                else AddSettings(groupEntries, collapsibleGroup: group);
            }
            else AddSettings(categoryEntries);
        }
        SetProperty(ref _sdkParameterRows, rows, nameof(SdkParameterRows));
        OnPropertyChanged(nameof(HasSdkParameterRows));
    }

    /// <summary>
    /// Edits rows in place instead of rebuilding, so the list keeps its position. The children sit
    /// right after the header: a header at index 4 with three entries removes index 5 three times
    /// on collapse and inserts at 5, 6 and 7 on expand.
    /// </summary>
    public void ToggleSdkParameterFamily(TemplateParameterRow row)
    {
        int index = _sdkParameterRows.IndexOf(row);
        if (index < 0 || row.FamilyGroup is not { } group) return;
        var key = (group, row.FamilyEntries[0].EntryKey);
        if (row.IsExpanded)
        {
            _expandedSdkParameterFamilies.Remove(key);
            row.IsExpanded = false;
            for (int childCount = row.FamilyEntries.Count; childCount > 0; childCount--) _sdkParameterRows.RemoveAt(index + 1);
            return;
        }
        _expandedSdkParameterFamilies.Add(key);
        row.IsExpanded = true;
        var addedKeys = DraftTargets.Select(target => target.EntryKey).ToHashSet(StringComparer.Ordinal);
        foreach (DeviceConfigurationEntry entry in row.FamilyEntries)
            _sdkParameterRows.Insert(++index, CreateSdkSettingRow(entry, entry.EntryKey, addedKeys));
    }

    private static TemplateParameterRow CreateSdkSettingRow(DeviceConfigurationEntry entry, string detail, HashSet<string> addedKeys) =>
        new(entry.Name, detail, entry) { IsAdded = addedKeys.Contains(entry.EntryKey) };

    /// <summary>
    /// Updates IsAdded on existing rows without rebuilding them.
    /// </summary>
    private void RefreshSdkParameterAddedState()
    {
        var addedKeys = DraftTargets.Select(target => target.EntryKey).ToHashSet(StringComparer.Ordinal);
        foreach (TemplateParameterRow row in SdkParameterRows)
            if (row.Entry is { } entry) row.IsAdded = addedKeys.Contains(entry.EntryKey);
    }

    private static bool MatchesSdkParameter(DeviceConfigurationEntry entry, string query) =>
        entry.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
        || entry.EntryKey.Contains(query, StringComparison.OrdinalIgnoreCase)
        || DeviceConfigurationGroups.GetPath(entry).Contains(query, StringComparison.OrdinalIgnoreCase);
    public ICommand ReloadSdkSettingsCommand { get; }
    public ICommand GenerateSettingCodesCommand { get; }
    public ICommand CloseSettingCodesCommand { get; }
    public RelayCommand PreviousSettingCodeCommand { get; }
    public RelayCommand NextSettingCodeCommand { get; }
    public AsyncRelayCommand ExportSettingCodesPdfCommand { get; }
    public AsyncRelayCommand ExportSettingCodesPngCommand { get; }
    public ICommand ReadTemplateDeviceCommand { get; }

    public IReadOnlyList<DeviceConfigurationEntry> DraftSdkSettings { get => _sdkSettings; private set => SetProperty(ref _sdkSettings, value); }
    public IReadOnlyList<DeviceConfigurationEntry> SelectedSdkSettings
    {
        get => _selectedSdkSettings;
        private set { if (SetProperty(ref _selectedSdkSettings, value)) OnPropertyChanged(nameof(TemplateDeviceItems)); }
    }
    public bool DraftUsesSdk => _draftUsesSdk;
    public IReadOnlyList<TemplateModel> SdkModels { get => _sdkModels; private set => SetProperty(ref _sdkModels, value); }
    /// <summary>
    /// Only while the draft has no targets, since existing targets belong to the old model. A
    /// change drops the legacy transport, collapses all families, marks the draft dirty and reloads
    /// settings.
    /// </summary>
    public TemplateModel? DraftModel
    {
        get => _draftModel;
        set
        {
            if (!CanChangeDraftModel || value is null || !SdkModels.Contains(value) || !SetProperty(ref _draftModel, value)) return;
            _draftLegacyTransport = null;
            _expandedSdkParameterFamilies.Clear();
            IsDirty = true;
            Validation = string.Empty;
            _ = LoadSdkSettingsAsync();
        }
    }
    /// <summary>
    /// Locks the model once the draft has targets.
    /// </summary>
    public bool CanChangeDraftModel => DraftUsesSdk && !HasDraftTargets;
    /// <summary>
    /// The model with its stored transport re-applied; this is what gets saved and checked against
    /// imports.
    /// </summary>
    private TemplateModel? DraftCatalogModel => _draftModel is { } selected && _draftLegacyTransport is { } transport
        ? selected with { Transport = transport }
        : _draftModel;
    public bool SdkSettingsReady { get => _sdkSettingsReady; private set { if (SetProperty(ref _sdkSettingsReady, value)) OnPropertyChanged(nameof(CanOpenSdkParameterPicker)); } }
    public string SdkCatalogStatus { get => UiText.Get(_sdkCatalogStatus); private set => SetProperty(ref _sdkCatalogStatus, value); }
    public bool CanRetrySdkCatalog { get => _canRetrySdkCatalog; private set => SetProperty(ref _canRetrySdkCatalog, value); }

    /// <summary>
    /// Catalog entries not yet in the draft that match the trimmed query by name, key or path.
    /// </summary>
    public IEnumerable<DeviceConfigurationEntry> AvailableSdkSettings
    {
        get
        {
            string query = SuggestedTargetQuery.Trim();
            HashSet<string> existingKeys = [.. DraftTargets.Select(target => target.EntryKey)];
            return _sdkSettings.Where(entry => !existingKeys.Contains(entry.EntryKey) && MatchesSdkParameter(entry, query));
        }
    }

    public bool TargetIsChoice => ValueKind == "Choice";
    public bool TargetUsesText => !TargetIsBoolean && !TargetIsChoice;
    /// <summary>
    /// Choices come from the loaded draft settings by EntryKey; empty when the key is unknown.
    /// </summary>
    public IReadOnlyList<DeviceConfigurationOption> TargetSdkChoices => FindSdkSetting(EntryKey)?.Choices ?? [];
    public string TargetBooleanOnLabel => TemplateSettingDisplay.Value(EntryKey, "true", DraftSdkSettings, "Boolean");
    public string TargetBooleanOffLabel => TemplateSettingDisplay.Value(EntryKey, "false", DraftSdkSettings, "Boolean");
    /// <summary>
    /// Writes accept only a choice from the current list and store its raw Value.
    /// </summary>
    public DeviceConfigurationOption? TargetSdkChoice
    {
        get => TargetIsChoice ? TargetSdkChoices.FirstOrDefault(choice => choice.Value == TargetValue) : null;
        set { if (TargetIsChoice && value is not null && TargetSdkChoices.Contains(value)) TargetValue = value.Value; }
    }
    public DeviceConfigurationEntry? PendingSdkSetting
    {
        get => _pendingSdkSetting;
        private set
        {
            if (!SetProperty(ref _pendingSdkSetting, value)) return;
            OnPropertyChanged(nameof(PendingSdkValueUsesChoices));
            OnPropertyChanged(nameof(PendingSdkChoice));
        }
    }
    public bool PendingSdkValueUsesChoices => PendingSdkSetting?.ValueKind is DeviceConfigurationValueKind.Choice or DeviceConfigurationValueKind.Boolean;
    public string PendingSdkValue
    {
        get => _pendingSdkValue;
        set
        {
            if (!SetProperty(ref _pendingSdkValue, value ?? string.Empty)) return;
            PendingSdkValueError = null;
            OnPropertyChanged(nameof(PendingSdkChoice));
        }
    }
    /// <summary>
    /// Choices map through SdkChoiceTargetValue, so for Boolean settings the pending value is
    /// "true" or "false", not the choice's own Value.
    /// </summary>
    public DeviceConfigurationOption? PendingSdkChoice
    {
        get => PendingSdkSetting?.Choices.FirstOrDefault(choice => SdkChoiceTargetValue(choice) == PendingSdkValue);
        set { if (value is not null && PendingSdkSetting?.Choices.Contains(value) == true) PendingSdkValue = SdkChoiceTargetValue(value); }
    }
    public string? PendingSdkValueError { get => _pendingSdkValueError is null ? null : UiText.Get(_pendingSdkValueError); private set => SetProperty(ref _pendingSdkValueError, value); }

    /// <summary>
    /// Resets picker state before switching mode. A model that carries a transport is split: the
    /// transport goes to _draftLegacyTransport and DraftModel keeps the model without it. Enabling
    /// starts a settings load; disabling clears all SDK state.
    /// </summary>
    private void ConfigureSdkDraft(bool enabled, TemplateModel? model, string? categoryKey = null, TemplateSymbologyFilter? symbologyFilter = null, IReadOnlyList<(DeviceSymbologyGroup Group, string FamilyKey)>? expandedFamilies = null)
    {
        _sdkSettingsLoad?.Cancel();
        ShowSdkParameterPicker = false;
        _sdkParameterCategoryKey = categoryKey;
        _expandedSdkParameterFamilies.Clear();
        if (expandedFamilies is not null) _expandedSdkParameterFamilies.UnionWith(expandedFamilies);
        SetProperty(ref _selectedSdkSymbologyFilter, symbologyFilter ?? SymbologyFilters[0], nameof(SelectedSdkSymbologyFilter));
        _draftUsesSdk = enabled;
        _draftLegacyTransport = model?.Transport;
        _draftModel = model?.Transport is not null ? model with { Transport = null } : model;
        OnPropertyChanged(nameof(DraftUsesSdk));
        OnPropertyChanged(nameof(DraftModel));
        OnPropertyChanged(nameof(CanOpenSdkParameterPicker));
        if (enabled) _ = LoadSdkSettingsAsync();
        else ResetSdkSettings();
    }

    /// <summary>
    /// A new load cancels the previous one. A normal load clears settings first; a language refresh
    /// keeps the current list and its status until the new entries arrive. Models are fetched once
    /// and reused.
    /// </summary>
    private async Task LoadSdkSettingsAsync(bool refreshLanguage = false)
    {
        if (!DraftUsesSdk) return;
        _sdkSettingsLoad?.Cancel();
        if (!refreshLanguage) ResetSdkSettings();
        if (_sdkCatalog is null)
        {
            SdkCatalogStatus = "当前版本未启用 Scanner SDK。";
            return;
        }
        using var cancellation = new CancellationTokenSource();
        _sdkSettingsLoad = cancellation;
        if (!refreshLanguage || !SdkSettingsReady) SdkCatalogStatus = "正在读取 SDK 设置目录…";
        try
        {
            if (SdkModels.Count == 0)
            {
                IReadOnlyList<TemplateModel> models = await _sdkCatalog.GetModelsAsync(cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                SdkModels = models;
            }
            if (DraftModel is null)
            {
                SdkCatalogStatus = SdkModels.Count == 0 ? "SDK 未返回 USB 支持的机型。" : "选择机型后添加设置。";
                return;
            }
            // Matched by key so the bound selector gets the same instance that SdkModels holds,
            // which the DraftModel setter requires.
            TemplateModel? matched = SdkModels.FirstOrDefault(entry => entry.ModelKey == DraftModel.ModelKey);
            if (matched is null)
            {
                SdkCatalogStatus = "当前 SDK 不支持此模板的机型。";
                return;
            }
            if (!ReferenceEquals(_draftModel, matched)) { _draftModel = matched; OnPropertyChanged(nameof(DraftModel)); }
            // Reads settings for the stored transport when the draft came from a template or
            // import that had one.
            TemplateModel model = _draftLegacyTransport is { } transport ? matched with { Transport = transport } : matched;
            IReadOnlyList<DeviceConfigurationEntry> settings = await ReadSdkSettingsAsync(model, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            DraftSdkSettings = settings;
            // Display refresh must not overwrite or clear a pending value editor.
            DeviceConfigurationEntry? pending = PendingSdkSetting;
            if (pending is not null) PendingSdkSetting = settings.FirstOrDefault(entry => entry.EntryKey == pending.EntryKey) ?? pending;
            NotifySuggestedTargetsChanged();
            RefreshSdkParameterCategories();
            OnTargetSdkChoicesChanged();
            SdkSettingsReady = true;
            CanRetrySdkCatalog = false;
            SdkCatalogStatus = settings.Count == 0 ? "此机型暂无可用于模板的 SDK 设置。" : string.Empty;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception) when (!cancellation.IsCancellationRequested)
        {
            SdkCatalogStatus = "读取 SDK 设置目录失败，请重试。";
            CanRetrySdkCatalog = true;
        }
        finally { if (ReferenceEquals(_sdkSettingsLoad, cancellation)) _sdkSettingsLoad = null; }
    }

    /// <summary>
    /// Loads catalog entries for the selected template so its setting names and values can be
    /// shown; needs a catalog, targets and a model key. Any failure leaves the list empty.
    /// </summary>
    private async Task LoadSelectedSdkSettingsAsync(bool refreshLanguage = false)
    {
        _selectedSdkSettingsLoad?.Cancel();
        if (!refreshLanguage) SelectedSdkSettings = [];
        if (_sdkCatalog is null || SelectedTemplate is not { Targets.Count: > 0 } selected || GetTemplateModel(selected) is not { } model) return;
        using var cancellation = new CancellationTokenSource();
        _selectedSdkSettingsLoad = cancellation;
        try
        {
            IReadOnlyList<DeviceConfigurationEntry> settings = await ReadSdkSettingsAsync(model, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            SelectedSdkSettings = settings;
        }
        catch (Exception) { }
        finally { if (ReferenceEquals(_selectedSdkSettingsLoad, cancellation)) _selectedSdkSettingsLoad = null; }
    }

    /// <summary>
    /// Results are cached per model key, transport and culture, and a cancelled fetch is never
    /// cached.
    /// </summary>
    private async Task<IReadOnlyList<DeviceConfigurationEntry>> ReadSdkSettingsAsync(TemplateModel model, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_sdkCatalog is null) return [];
        var culture = UiText.Culture;
        var cacheKey = (model.ModelKey, model.Transport, culture.Name);
        if (_sdkSettingsCache.TryGetValue(cacheKey, out IReadOnlyList<DeviceConfigurationEntry>? settings)) return settings;
        IReadOnlyList<DeviceConfigurationEntry> fetched = await _sdkCatalog.GetSettingsAsync(model, culture, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        _sdkSettingsCache[cacheKey] = fetched;
        return fetched;
    }
    /// <summary>
    /// Also rebuilds categories and rows, which become empty because no settings remain.
    /// </summary>
    private void ResetSdkSettings()
    {
        DraftSdkSettings = [];
        SdkSettingsReady = false;
        CanRetrySdkCatalog = false;
        SdkCatalogStatus = string.Empty;
        NotifySuggestedTargetsChanged();
        RefreshSdkParameterCategories();
        OnTargetSdkChoicesChanged();
    }
    private void OnTargetSdkChoicesChanged()
    {
        OnPropertyChanged(nameof(TargetSdkChoices));
        OnPropertyChanged(nameof(TargetSdkChoice));
        OnPropertyChanged(nameof(TargetBooleanOnLabel));
        OnPropertyChanged(nameof(TargetBooleanOffLabel));
    }

    /// <summary>
    /// One pending setting at a time. The initial value is set before the setting so
    /// PendingSdkChoice is raised against the new value.
    /// </summary>
    public bool BeginAddSdkSetting(DeviceConfigurationEntry entry)
    {
        if (PendingSdkSetting is not null || !CanAddSdkSettingToDraft(entry)) return false;
        PendingSdkValue = GetInitialSdkValue(entry);
        PendingSdkSetting = entry;
        return true;
    }

    /// <summary>
    /// The ValueKind is the enum name, the same form ValidateDraftTarget compares with the catalog
    /// entry's kind.
    /// </summary>
    public bool ConfirmAddSdkSetting()
    {
        DeviceConfigurationEntry? pending = PendingSdkSetting;
        if (pending is null || !CanAddSdkSettingToDraft(pending)) return false;
        var target = new TemplateTarget(pending.EntryKey, pending.Name, pending.ValueKind.ToString(), PendingSdkValue);
        string? error = ValidateDraftTarget(target);
        if (error is not null)
        {
            PendingSdkValueError = error;
            return false;
        }
        DraftTargets.Add(target);
        IsDirty = true;
        CancelAddSdkSetting();
        return true;
    }

    public void CancelAddSdkSetting() { PendingSdkSetting = null; PendingSdkValue = string.Empty; PendingSdkValueError = null; }
    /// <summary>
    /// Only while the picker is open and usable, for a loaded entry that is not in the draft yet.
    /// </summary>
    private bool CanAddSdkSettingToDraft(DeviceConfigurationEntry entry) => ShowSdkParameterPicker && CanOpenSdkParameterPicker && _sdkSettings.Contains(entry)
        && DraftTargets.All(target => target.EntryKey != entry.EntryKey);
    /// <summary>
    /// A choice with BooleanValue true gives "true", false gives "false", and one with no
    /// BooleanValue gives its raw Value.
    /// </summary>
    private static string SdkChoiceTargetValue(DeviceConfigurationOption choice) => choice.BooleanValue is { } boolean ? boolean ? "true" : "false" : choice.Value;
    /// <summary>
    /// Boolean settings use a default that parses as a bool, or else the BooleanValue of the choice
    /// whose Value equals the default, falling back to "false". Other kinds use the default when
    /// AcceptsTarget allows it, else the first choice, the minimum integer in invariant culture, or
    /// empty text.
    /// </summary>
    private static string GetInitialSdkValue(DeviceConfigurationEntry entry)
    {
        if (entry.ValueKind == DeviceConfigurationValueKind.Boolean)
        {
            if (bool.TryParse(entry.DefaultValue, out bool boolean)) return boolean ? "true" : "false";
            DeviceConfigurationOption? choice = entry.Choices.FirstOrDefault(choice => choice.Value == entry.DefaultValue);
            return choice?.BooleanValue == true ? "true" : "false";
        }
        if (entry.DefaultValue is { } defaultValue && entry.AcceptsTarget(defaultValue)) return defaultValue;
        return entry.ValueKind switch
        {
            DeviceConfigurationValueKind.Choice => entry.Choices.FirstOrDefault()?.Value ?? string.Empty,
            DeviceConfigurationValueKind.Integer => entry.MinimumInteger.ToString(CultureInfo.InvariantCulture),
            _ => string.Empty
        };
    }
    private DeviceConfigurationEntry? FindSdkSetting(string key) => _sdkSettings.FirstOrDefault(entry => entry.EntryKey == key);
    /// <summary>
    /// Shared rules run first; non-SDK drafts stop there. SDK targets need a catalog entry with the
    /// same kind. A Boolean value is mapped back to the device choice with the matching
    /// BooleanValue before AcceptsTarget, and the entry's ValueHint is preferred as the message.
    /// </summary>
    private string? ValidateDraftTarget(TemplateTarget target)
    {
        string? shared = TemplateRules.ValidateTarget(target);
        if (shared is not null) return shared;
        if (!DraftUsesSdk) return null;
        DeviceConfigurationEntry? entry = FindSdkSetting(target.EntryKey);
        if (entry is null || target.ValueKind != entry.ValueKind.ToString()) return "此设置不在所选机型的 SDK 目录中。";
        string value = target.TargetValue;
        if (entry.ValueKind == DeviceConfigurationValueKind.Boolean)
        {
            bool enabled = bool.Parse(value);
            value = entry.Choices.FirstOrDefault(choice => choice.BooleanValue == enabled)?.Value ?? string.Empty;
        }
        return entry.AcceptsTarget(value) ? null : entry.ValueHint ?? "目标值超出 SDK 支持范围。";
    }

    /// <summary>
    /// The display name comes from the loaded models when the key is known, otherwise from the
    /// template's ModelScope; the transport comes from the template.
    /// </summary>
    private TemplateModel? GetTemplateModel(TemplateDefinition template) => template.SdkModelKey is not { } key ? null :
        new TemplateModel(key, SdkModels.FirstOrDefault(model => model.ModelKey == key)?.DisplayName ?? template.ModelScope, template.SdkTransport);

    public bool HasSdkTemplate => SelectedTemplate?.SdkModelKey is not null;
    public bool HasDemoTemplate => SelectedTemplate is not null && !HasSdkTemplate;
    public string ApplyActionLabel => HasSdkTemplate ? UiText.Get("应用到设备") : UiText.Get("差异与应用演示");
    public string ApplyPreviewTitle => HasSdkTemplate ? UiText.Get("应用到设备") : UiText.Get("差异预览 · 演示");
    /// <summary>
    /// Only devices in the Ready state with a session; a new array on each read.
    /// </summary>
    public IReadOnlyList<LiveDevice> TemplateDevices => _deviceApplication?.Devices.Where(device =>
        device.State == LiveDeviceConnectionState.Ready && device.Session is not null).ToArray() ?? [];
    /// <summary>
    /// Locked during an apply. Switching devices drops the preview and results, since a preview
    /// belongs to one device.
    /// </summary>
    public LiveDevice? SelectedTemplateDevice
    {
        get => _selectedTemplateDevice;
        set
        {
            if (IsApplying || !SetProperty(ref _selectedTemplateDevice, value)) return;
            ClearDevicePreview();
            ApplyResults.Clear();
            ApplyStatus = value is null ? "请先在设备页连接扫描枪。" : "读取并预检设备后可应用模板。";
        }
    }
    /// <summary>
    /// Accepts null or a row present in SettingCodeRows by reference; anything else is ignored.
    /// </summary>
    public TemplateCodePreviewRow? SelectedSettingCode
    {
        get => _selectedSettingCode;
        set
        {
            if (ReferenceEquals(_selectedSettingCode, value) || value is not null && GetSettingCodeIndex(value) < 0) return;
            _selectedSettingCode = value;
            OnPropertyChanged(nameof(SelectedSettingCode));
            NotifySettingCodeNavigation();
        }
    }

    /// <summary>
    /// One-based, for example "2 / 5" for the second of five rows; empty with no selection.
    /// </summary>
    public string SettingCodePosition
    {
        get
        {
            int index = GetSettingCodeIndex(SelectedSettingCode);
            return index < 0 ? string.Empty : $"{index + 1} / {SettingCodeRows.Count}";
        }
    }

    public bool IsExportingSettingCodes => _settingCodeExport is not null;
    public bool ShowSettingCodes { get => _showSettingCodes; private set => SetProperty(ref _showSettingCodes, value); }
    public string SettingCodeStatus => _settingCodeStatus.ToString();

    private void SetSettingCodeStatus(WorkspaceMessage message) => SetProperty(ref _settingCodeStatus, message, nameof(SettingCodeStatus));

    private int GetSettingCodeIndex(TemplateCodePreviewRow? row)
    {
        if (row is null) return -1;
        for (int index = 0; index < SettingCodeRows.Count; index++)
            if (ReferenceEquals(SettingCodeRows[index], row)) return index;
        return -1;
    }

    /// <summary>
    /// With five rows at index 4, offset +1 gives 5, which is not below 5, so Next is disabled.
    /// </summary>
    private bool CanMoveSettingCode(int offset)
    {
        int current = GetSettingCodeIndex(SelectedSettingCode);
        int next = current + offset;
        return current >= 0 && next >= 0 && next < SettingCodeRows.Count;
    }

    private void MoveSettingCode(int offset) => SelectedSettingCode = SettingCodeRows[GetSettingCodeIndex(SelectedSettingCode) + offset];

    private void NotifySettingCodeNavigation()
    {
        OnPropertyChanged(nameof(SettingCodePosition));
        PreviousSettingCodeCommand.RaiseCanExecuteChanged();
        NextSettingCodeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Needs the code panel open, generation finished, no export running, at least one renderable
    /// code, and a host that can save codes.
    /// </summary>
    private bool CanExportSettingCodes() =>
        ShowSettingCodes && _settingCodesLoad is null && !IsExportingSettingCodes && _settingCodeExportItems.Count > 0
        && _actions.CanSaveSettingCodes;

    private void NotifySettingCodeExportChanged()
    {
        OnPropertyChanged(nameof(IsExportingSettingCodes));
        ExportSettingCodesPdfCommand.RaiseCanExecuteChanged();
        ExportSettingCodesPngCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A snapshot of the export items goes into the document. While the export runs both export
    /// buttons are disabled; CloseSettingCodes cancels it, and a cancelled export shows neither
    /// success nor error.
    /// </summary>
    private async Task ExportSettingCodesAsync(SettingCodeExportFormat format)
    {
        if (!CanExportSettingCodes() || SelectedTemplate is not { } selected || GetTemplateModel(selected) is not { } model) return;
        var document = new SettingCodeExportDocument(selected.Name, model.DisplayName, DateTimeOffset.Now, _settingCodeExportItems);
        using var cancellation = new CancellationTokenSource();
        _settingCodeExport = cancellation;
        NotifySettingCodeExportChanged();
        try
        {
            string baseName = TemplateExportFileName.CreateBaseName(selected, _workspace.Templates);
            if (await _actions.SaveSettingCodesAsync(baseName, document, format, cancellation.Token) && !cancellation.IsCancellationRequested)
                ShowStatus("已导出设置码预览。");
        }
        catch (Exception)
        {
            if (!cancellation.IsCancellationRequested) ShowFeedbackError("导出设置码预览失败，请重试。");
        }
        finally { _settingCodeExport = null; NotifySettingCodeExportChanged(); }
    }

    /// <summary>
    /// Clears the previous rows and disposes their bitmaps before generating. Each code is rendered
    /// if it has no error. Rows are added one at a time, and the status counts rendered rows
    /// against all codes returned.
    /// </summary>
    private async Task GenerateSettingCodesAsync()
    {
#pragma warning disable CA1416
        if (SelectedTemplate is not { } selected || GetTemplateModel(selected) is not { } model || IsApplying) return;
        CloseSettingCodes();
        ShowSettingCodes = true;
        if (_sdkCatalog is null)
        {
            SetSettingCodeStatus(WorkspaceText.Message("当前版本未启用 Scanner SDK。"));
            return;
        }
        using var cancellation = new CancellationTokenSource();
        _settingCodesLoad = cancellation;
        SetSettingCodeStatus(WorkspaceText.FormatMessage($"{model.DisplayName} · 正在生成设置码…"));
        try
        {
            IReadOnlyList<TemplateSettingCode> codes = await _sdkCatalog.BuildCodesAsync(model, selected.Targets, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            var exportItems = new List<SettingCodeExportItem>();
            foreach (TemplateSettingCode code in codes)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                Bitmap? image = null;
                string? error = code.Error;
                if (error is null)
                {
                    try { image = _renderSettingCode?.Invoke(code); }
                    catch (ArgumentException) { error = UiText.Get("此设置码的码制或内容无法渲染。"); }
                    // After a successful render the error field holds a caption of symbology and
                    // code key; without an image it holds the no-image message.
                    error ??= image is null ? UiText.Get("当前版本无法显示设置码图像。") : $"{code.Symbology} · {code.CodeKey}";
                }
                string settingName = TemplateSettingDisplay.Name(code.Target.EntryKey, SelectedSdkSettings);
                string title = code.Transport is null ? settingName : settingName + " · " + code.Transport;
                string displayValue = TemplateSettingDisplay.Value(code.Target.EntryKey, code.Target.TargetValue, SelectedSdkSettings, code.Target.ValueKind);
                if (image is not null && !string.IsNullOrEmpty(code.Symbology) && !string.IsNullOrEmpty(code.Payload))
                    exportItems.Add(new SettingCodeExportItem(title, displayValue, code.Symbology, code.Payload));
                SettingCodeRows.Add(new TemplateCodePreviewRow(title, code.Target.EntryKey, displayValue, error, image));
            }
            cancellation.Token.ThrowIfCancellationRequested();
            _settingCodeExportItems = [.. exportItems];
            SetSettingCodeStatus(WorkspaceText.FormatMessage($"{model.DisplayName} · 已生成 {SettingCodeRows.Count(row => row.Image is not null)} / {codes.Count} 项"));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception) when (!cancellation.IsCancellationRequested)
        {
            SetSettingCodeStatus(WorkspaceText.Message("SDK 生成设置码失败。"));
        }
        finally
        {
            // Only the load that is still current selects the first row and refreshes navigation
            // and export state.
            if (ReferenceEquals(_settingCodesLoad, cancellation))
            {
                _settingCodesLoad = null;
                TemplateCodePreviewRow? first = SettingCodeRows.FirstOrDefault();
                if (ReferenceEquals(SelectedSettingCode, first)) NotifySettingCodeNavigation();
                else SelectedSettingCode = first;
                NotifySettingCodeExportChanged();
            }
        }
#pragma warning restore CA1416
    }

    /// <summary>
    /// The rows are copied before clearing so their bitmaps are disposed only after the list no
    /// longer holds them.
    /// </summary>
    private void CloseSettingCodes()
    {
        _settingCodesLoad?.Cancel();
        _settingCodesLoad = null;
        _settingCodeExport?.Cancel();
        _settingCodeExportItems = [];
        ShowSettingCodes = false;
        TemplateCodePreviewRow[] rows = [.. SettingCodeRows];
        SettingCodeRows.Clear();
        SelectedSettingCode = null;
        foreach (TemplateCodePreviewRow row in rows) row.Image?.Dispose();
        SetSettingCodeStatus(default);
        NotifySettingCodeExportChanged();
    }

    /// <summary>
    /// A device is preselected only when exactly one ready device matches the template's model.
    /// </summary>
    private void OpenTemplateDevicePreview()
    {
        ClearDevicePreview();
        ApplyResults.Clear();
        ShowApplyPreview = true;
        OnPropertyChanged(nameof(TemplateDevices));
        LiveDevice[] matches = _deviceApplication is { } application && SelectedTemplate is { } template
            ? [.. TemplateDevices.Where(device => application.MatchesModel(template, device))]
            : [];
        SelectedTemplateDevice = matches.Length == 1 ? matches[0] : null;
        ApplyStatus = TemplateDevices.Count == 0 ? "请先在设备页连接扫描枪。" : "选择设备并读取设置，确认变更后再应用。";
    }

    /// <summary>
    /// Runs the refresh on the UI thread. While reading or applying the device list is not
    /// re-raised, so the bound selection stays put, but the preview flags still update.
    /// </summary>
    private void OnTemplateDevicesChanged(object? sender, EventArgs args)
    {
        void RefreshDevices()
        {
            if (!ShowApplyPreview || !HasSdkTemplate) return;
            if (!_readingTemplateDevice && !IsApplying) OnPropertyChanged(nameof(TemplateDevices));
            NotifyDevicePreviewChanged();
        }
        if (Dispatcher.UIThread.CheckAccess())
        {
            RefreshDevices();
            return;
        }
        Dispatcher.UIThread.Post(RefreshDevices);
    }

    /// <summary>
    /// Replaces any earlier preview. _readingTemplateDevice blocks re-reading and applying until
    /// this read finishes or is superseded.
    /// </summary>
    private async Task ReadTemplateDeviceAsync()
    {
        if (!CanReadTemplateDevice || _deviceApplication is null || SelectedTemplate is not { } template
            || SelectedTemplateDevice is not { } device) return;
        ClearDevicePreview();
        ApplyResults.Clear();
        using var cancellation = new CancellationTokenSource();
        _devicePreviewLoad = cancellation;
        _readingTemplateDevice = true;
        NotifyDevicePreviewChanged();
        ApplyStatus = "正在读取设备设置…";
        try
        {
            TemplateDevicePreview preview = await _deviceApplication.PreviewAsync(template, device, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            _devicePreview = preview;
            ApplyStatus = preview.BlockedReason ?? "预检完成。确认后将逐项写入所选设备。";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception) when (!cancellation.IsCancellationRequested)
        {
            ApplyStatus = "读取或预检失败，请检查设备连接后重试。";
        }
        finally
        {
            // The read flag is reset only if this read was not replaced by a newer one or cleared
            // by ClearDevicePreview.
            if (ReferenceEquals(_devicePreviewLoad, cancellation))
            {
                _devicePreviewLoad = null;
                _readingTemplateDevice = false;
                NotifyDevicePreviewChanged();
            }
        }
    }

    /// <summary>
    /// Applies only the preview read for this exact template and device instance. Progress reports
    /// rebuild the result list with display names. Any exception, cancellation included, shows the
    /// stopped message, and the used preview is dropped so the device has to be read again.
    /// </summary>
    private async Task ApplyToTemplateDeviceAsync(TemplateDefinition template)
    {
        if (!CanApplyToTemplateDevice || _deviceApplication is null || _devicePreview is not { } preview
            || !ReferenceEquals(preview.Template, template) || !ReferenceEquals(preview.Device, SelectedTemplateDevice)) return;
        void ShowReport(TemplateApplyReport progress)
        {
            ApplyStatus = progress.Status;
            ApplyResults.Clear();
            foreach (TemplateItemResult item in progress.Items)
                ApplyResults.Add(item with { Name = TemplateSettingDisplay.Name(item.EntryKey, SelectedSdkSettings) });
        }
        using var cancellation = new CancellationTokenSource();
        try
        {
            _applyCancellation = cancellation;
            IsApplying = true;
            NotifyDevicePreviewChanged();
            TemplateApplyReport report = await _deviceApplication.ApplyAsync(
                preview,
                ShowReport,
                cancellation.Token);
            ShowReport(report);
        }
        catch (Exception) { ApplyStatus = "模板应用已停止，请检查逐项结果和设备当前值。"; }
        finally
        {
            _applyCancellation = null;
            IsApplying = false;
            if (ReferenceEquals(_devicePreview, preview)) ClearDevicePreview();
        }
    }

    /// <summary>
    /// Cancels an in-flight read; its finally block then sees the field no longer matches and
    /// leaves the state alone.
    /// </summary>
    private void ClearDevicePreview()
    {
        _devicePreviewLoad?.Cancel();
        _devicePreviewLoad = null;
        _devicePreview = null;
        _readingTemplateDevice = false;
        NotifyDevicePreviewChanged();
    }
    private void NotifyDevicePreviewChanged()
    {
        OnPropertyChanged(nameof(TemplateDeviceItems));
        OnPropertyChanged(nameof(HasTemplateDevicePreview));
        OnPropertyChanged(nameof(TemplateDeviceReadSummary));
        OnPropertyChanged(nameof(TemplateDeviceApplySummary));
        OnPropertyChanged(nameof(HasUnreadTemplateDeviceValues));
        OnPropertyChanged(nameof(CanReadTemplateDevice));
        OnPropertyChanged(nameof(CanApplyToTemplateDevice));
    }
    /// <summary>
    /// A row's blocked reason is shown only when it differs from the preview's overall reason, so
    /// the same text is not repeated on every row.
    /// </summary>
    public IReadOnlyList<TemplateDeviceComparisonRow> TemplateDeviceItems => _devicePreview is null
        ? []
        : [.. _devicePreview.Items.Select(item => new TemplateDeviceComparisonRow(
            TemplateSettingDisplay.Name(item.EntryKey, SelectedSdkSettings),
            item.HasCurrentValue ? TemplateSettingDisplay.Value(item.EntryKey, item.CurrentValue, SelectedSdkSettings) : UiText.Get("未读到"),
            TemplateSettingDisplay.Value(item.EntryKey, item.TargetValue, SelectedSdkSettings),
            item.Source,
            !item.HasCurrentValue,
            item.MatchesTarget,
            item.BlockedReason is not null,
            item.BlockedReason == _devicePreview.BlockedReason ? null : item.BlockedReason))];
    public bool HasTemplateDevicePreview => _devicePreview?.Items.Count > 0;
    private int TemplateDeviceUnreadCount => _devicePreview?.Items.Count(item => !item.HasCurrentValue) ?? 0;
    /// <summary>
    /// For five items with two unread, the summary reads three items read, then two without a
    /// current value.
    /// </summary>
    public string TemplateDeviceReadSummary
    {
        get
        {
            if (_devicePreview is not { } preview) return string.Empty;
            int unread = TemplateDeviceUnreadCount;
            string read = UiText.Format($"已读到 {preview.Items.Count - unread} 项");
            return unread == 0 ? read : UiText.Format($"{read} · {unread} 项未读到当前值");
        }
    }
    public bool HasUnreadTemplateDeviceValues => CanApplyToTemplateDevice && TemplateDeviceUnreadCount > 0;
    /// <summary>
    /// During an apply or without an unblocked preview it falls back to ApplyStatus; otherwise it
    /// counts planned writes and unknown current values.
    /// </summary>
    public string TemplateDeviceApplySummary => IsApplying || _devicePreview is not { BlockedReason: null } preview
        ? ApplyStatus
        : !preview.CanApply
            ? UiText.Get("设备会话当前不可用，请重新预检。")
            : TemplateDeviceUnreadCount switch
            {
                > 0 => UiText.Format($"计划写入 {preview.Items.Count} 项，其中 {TemplateDeviceUnreadCount} 项当前值未知。"),
                _ => UiText.Format($"计划写入 {preview.Items.Count} 项。")
            };
    public bool CanReadTemplateDevice => _deviceApplication is not null && SelectedTemplateDevice is not null && !_readingTemplateDevice && !IsApplying;
    public bool CanApplyToTemplateDevice => !_readingTemplateDevice && !IsApplying && (_devicePreview?.CanApply ?? false);
    #endregion
    #region Value objects
    /// <summary>
    /// Everything needed to rebuild the new-template editor exactly as it was left, including
    /// picker state and the import source.
    /// </summary>
    private sealed record NewTemplateDraft(
        string Name,
        string Scope,
        IReadOnlyList<TemplateTarget> Targets,
        string SuggestedTargetQuery,
        TemplateTarget? SelectedTarget,
        string EntryKey,
        string EntryName,
        string ValueKind,
        string TargetValue,
        bool IsAddingCustomTarget,
        bool IsDirty,
        string Validation,
        bool UsesSdk,
        TemplateModel? Model,
        string? ParameterCategoryKey,
        TemplateSymbologyFilter SymbologyFilter,
        IReadOnlyList<(DeviceSymbologyGroup Group, string FamilyKey)> ExpandedFamilies,
        bool ShowParameterPicker,
        TemplateImportDraft? ImportSource);
    #endregion
}
