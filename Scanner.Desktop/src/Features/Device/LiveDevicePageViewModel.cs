/*
 * Drives a device page that combines a filtered roster of devices, shown as tabs, with a guide tab
 * for finding and connecting USB or Bluetooth devices. One LiveDeviceRow is kept per workspace
 * device. Refresh rebuilds these rows whenever the workspace raises Changed, moving the work onto
 * the UI thread, and both the visible roster and the guide's result list are derived from them.
 * Risky actions pass through a single pending confirmation, which is dropped if the selected
 * device or its session changes. The guide keeps its own state: method, model choice, search and
 * connection progress, and rendered Bluetooth setup codes. A revision counter lets awaited
 * searches and connections ignore their results after the guide has been reset.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Scanner.Application.Features.Device;
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using Scanner.Domain.Device;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

namespace Scanner.Desktop.Features.Device;

public sealed partial class LiveDevicePageViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Transport filters are stored as these untranslated keys and passed through UiText.Get only
    /// for display, so a change of language does not change the stored filter.
    /// </summary>
    private const string AllTransports = "全部连接方式";
    internal const string UsbSerialTransport = "USB 串口";
    private static readonly string[] UsbTransports =
    [
        AllTransports,
        UsbSerialTransport
    ];

    /// <summary>
    /// This list is used only when the workspace supports Bluetooth discovery (see TransportKeys);
    /// otherwise the filter offers only the USB entries.
    /// </summary>
    private static readonly string[] UsbAndBluetoothTransports =
    [
        .. UsbTransports,
        LiveDeviceWorkspace.BluetoothTransport
    ];

    private readonly LiveDeviceWorkspace _workspace;
    private readonly WorkspacePreferences _preferences;
    /// <summary>
    /// Rows are kept across refreshes, so tabs, the selection and VisibleDevices keep the same row
    /// instances; a row is removed only when its device leaves the workspace.
    /// </summary>
    private readonly Dictionary<LiveDevice, LiveDeviceRow> _rows = [];
    /// <summary>
    /// Holds device rows and at most one instance of _guideTab; OpenTabs exposes it read-only.
    /// </summary>
    private readonly ObservableCollection<LiveDeviceTab> _openTabs = [];
    private LiveDeviceTab? _activeTab;
    private bool _isDetailOpen;

    private string _query = "";
    private string _transportFilter = AllTransports;
    private string _confirmationText = "";
    private string _confirmLabel = "";
    /// <summary>
    /// The pending confirmation: HasConfirmation is true exactly while this is non-null. The device
    /// and session captured beside it let ConfirmAsync and Refresh discard the action once that
    /// session has changed.
    /// </summary>
    private Func<Task>? _confirmedAction;
    private LiveDeviceRow? _confirmationDevice;
    private DeviceSession? _confirmationSession;

    /// <summary>
    /// While set, the TransportFilter setter ignores writes, so re-raising TransportOptions and
    /// TransportFilter during a language change cannot overwrite the stored key.
    /// </summary>
    private bool _refreshingLanguage;
    private bool _disposed;
    private readonly Func<string, string, Bitmap> _renderSettingCode;
    private readonly AsyncRelayCommand _searchGuideCommand;
    private ConnectionMethod? _guideMethod;
    /// <summary>
    /// Incremented by ResetGuide. SearchGuideAsync and ConnectGuideDeviceAsync capture it before
    /// awaiting and drop their results if it has changed.
    /// </summary>
    private int _guideRevision;
    private bool _showGuideResults;
    private bool _guideSearchSucceeded;
    /// <summary>
    /// Number of discovered rows of the guide's transport that the discovery preferences hid from
    /// GuideDevices.
    /// </summary>
    private int _guideHiddenCount;
    private WorkspaceMessage _guideFeedback;
    private LiveDeviceRow? _selectedGuideDevice;
    /// <summary>
    /// Non-null only while a connection started from the guide is running; it blocks searching,
    /// choosing another device and going back to setup.
    /// </summary>
    private LiveDeviceRow? _guideConnectingDevice;
    private DeviceDiscoveryModel? _selectedGuideModel;
    /// <summary>
    /// A pseudo-model with an empty key that stands for automatic USB identification. It is placed
    /// first in the USB model list, and RefreshGuideLanguage replaces it with a copy under the
    /// translated name.
    /// </summary>
    private DeviceDiscoveryModel _automaticUsbModel = new("", UiText.Get("自动识别"), "", "");
    private readonly LiveDeviceGuideTab _guideTab = new();
    private IReadOnlyList<LiveDeviceRow> _guideDevices = [];
    /// <summary>
    /// Models as returned by the workspace; _guideModels holds them formatted and sorted, and
    /// _filteredGuideModels holds the part of that list matching GuideModelQuery.
    /// </summary>
    private IReadOnlyList<DeviceDiscoveryModel> _guideSourceModels = [];
    private IReadOnlyList<DeviceDiscoveryModel> _guideModels = [];
    private IReadOnlyList<DeviceDiscoveryModel> _filteredGuideModels = [];
    private string _guideModelQuery = "";
    private bool _isChangingGuideModel;
    private WorkspaceMessage _guideModelFeedback;
    private WorkspaceMessage _bluetoothCodeFeedback;
    /// <summary>
    /// Cancellation source of the Bluetooth setup-code load in flight, or null when none is
    /// running; while it is set, a Bluetooth search cannot start.
    /// </summary>
    private CancellationTokenSource? _bluetoothCodeRequest;

    public ObservableCollection<LiveDeviceRow> VisibleDevices { get; } = [];
    public ReadOnlyObservableCollection<LiveDeviceTab> OpenTabs { get; }
    public bool HasOpenTabs => _openTabs.Count > 0;

    public LiveDeviceTab? ActiveTab
    {
        get => _activeTab;
        private set
        {
            // Re-assigning the current tab does nothing, so it neither dismisses a pending
            // confirmation nor raises notifications.
            if (ReferenceEquals(_activeTab, value))
            {
                return;
            }

            // SelectedDevice is derived from ActiveTab, so the old row has to be unmarked before
            // the field changes and the new one marked after.
            if (SelectedDevice is { } previous)
            {
                previous.IsSelected = false;
            }

            // A pending confirmation belongs to the tab being left, so it is dropped before the
            // switch.
            DismissConfirmation();
            SetProperty(ref _activeTab, value);
            if (SelectedDevice is { } current)
            {
                current.IsSelected = true;
            }

            // With no active tab left there is nothing to show in the detail pane, so it closes.
            if (value is null)
            {
                IsDetailOpen = false;
            }

            OnPropertyChanged(nameof(SelectedDevice));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(IsSelectionFiltered));
            OnPropertyChanged(nameof(IsGuideActive));
            // ConnectCommand forwards to the active row's own command, so bindings must re-read it
            // after each tab change.
            OnPropertyChanged(nameof(ConnectCommand));
        }
    }

    private string[] TransportKeys
        => SupportsBluetoothDiscovery ? UsbAndBluetoothTransports : UsbTransports;
    /// <summary>
    /// Rebuilt on every read, so each language change yields freshly translated labels in the same
    /// order as TransportKeys.
    /// </summary>
    public IReadOnlyList<string> TransportOptions => TransportKeys.Select(UiText.Get).ToArray();
    public bool SupportsBluetoothDiscovery => _workspace.SupportsBluetoothDiscovery;
    public LiveDeviceRow? SelectedDevice => ActiveTab as LiveDeviceRow;
    public bool HasSelection => SelectedDevice is not null;

    /// <summary>
    /// True when the selected roster row is hidden by the current query or transport filter. Rows
    /// found only by the guide are not roster rows, so they never count as filtered.
    /// </summary>
    public bool IsSelectionFiltered
        => SelectedDevice is LiveDeviceRow row
           && IsRosterDevice(row)
           && !VisibleDevices.Contains(row);

    /// <summary>
    /// The roster lists devices with a session, a connection in progress or a recent record;
    /// devices only found by the guide stay out of it.
    /// </summary>
    private static bool IsRosterDevice(LiveDeviceRow row)
        => row.Device.Session is not null || row.Device.IsChangingConnection || row.Device.LastConnectedAt is not null;

    /// <summary>
    /// Applies the discovery name filter to the device's display name and, when OnlyKnownDevices is
    /// on, also requires a last-connected record. Only the guide list uses this; the roster ignores
    /// these preferences.
    /// </summary>
    private bool PassesDiscoveryPreferences(LiveDeviceRow row)
        => _preferences.DiscoveryFilter.Allows(row.Device.Device.DisplayName)
           && (!_preferences.OnlyKnownDevices || row.Device.LastConnectedAt is not null);

    public bool IsDetailOpen
    {
        get => _isDetailOpen;
        private set => SetProperty(ref _isDetailOpen, value);
    }

    public string Query
    {
        get => _query;
        set
        {
            // Null is stored as an empty string, and the roster is filtered again only when the
            // value actually changes.
            if (SetProperty(ref _query, value ?? ""))
            {
                RefreshVisibleDevices();
            }
        }
    }

    public string TransportFilter
    {
        // The getter translates the stored key. The setter accepts either a key or its translated
        // label and maps it back to the key. For example, a combo box writing back the translated
        // USB label stores UsbSerialTransport. An unknown value falls back to AllTransports.
        get => UiText.Get(_transportFilter);
        set
        {
            if (_refreshingLanguage)
            {
                return;
            }

            var transport = TransportKeys.FirstOrDefault(
                item => item == value || UiText.Get(item) == value);
            if (SetProperty(ref _transportFilter, transport ?? AllTransports))
            {
                RefreshVisibleDevices();
            }
        }
    }

    /// <summary>
    /// Compares the stored key rather than the displayed text, so the result is the same in every
    /// language.
    /// </summary>
    public bool HasFilter
        => !string.IsNullOrWhiteSpace(Query) || _transportFilter != AllTransports;

    public bool HasVisibleDevices => VisibleDevices.Count > 0;

    public bool IsDiscovering => _workspace.IsDiscovering;

    /// <summary>
    /// Tells "the filter matches nothing" apart from an empty roster with no filter set.
    /// </summary>
    public bool HasNoFilterMatches => HasFilter && !HasVisibleDevices;
    public string RecentDeviceStorageError => _workspace.RecentDeviceStorageError;

    public bool HasConfirmation => _confirmedAction is not null;

    public string ConfirmationText
    {
        get => _confirmationText;
        private set => SetProperty(ref _confirmationText, value);
    }

    public string ConfirmLabel
    {
        get => _confirmLabel;
        private set => SetProperty(ref _confirmLabel, value);
    }

    public ICommand SelectDeviceCommand { get; }
    public ICommand BackToListCommand { get; }
    public ICommand ClearFiltersCommand { get; }
    public ICommand OpenDiscoveryFilterCommand { get; }
    public ICommand OpenManualCommand { get; }
    /// <summary>
    /// Null whenever the active tab is the guide or no tab is open.
    /// </summary>
    public ICommand ConnectCommand => SelectedDevice?.ConnectCommand;
    public ICommand DisconnectCommand { get; }
    public ICommand ImmediateSleepCommand { get; }
    public ICommand CancelConnectionCommand { get; }
    public ICommand RemoveRecentCommand { get; }
    public ICommand ConfirmCommand { get; }
    public ICommand CancelConfirmationCommand { get; }

    public LiveDevicePageViewModel(
        LiveDeviceWorkspace workspace,
        WorkspacePreferences preferences,
        Action<string> navigate,
        Func<string, string, Bitmap> renderSettingCode)
    {
        _workspace = workspace;
        _preferences = preferences;
        _renderSettingCode = renderSettingCode;
        OpenTabs = new(_openTabs);

        SelectDeviceCommand = new SelectRowCommand(SelectDevice);
        BackToListCommand = new RelayCommand(() =>
        {
            DismissConfirmation();
            IsDetailOpen = false;
        });
        // The guide commands are assigned here, although their properties are declared further
        // down with the rest of the guide members.
        OpenUsbGuideCommand = new RelayCommand(() => OpenGuide(ConnectionMethod.Usb));
        OpenBluetoothGuideCommand = new RelayCommand(() => OpenGuide(ConnectionMethod.Bluetooth));
        RediscoverCommand = new RelayCommand(RediscoverSelectedDevice);

        _searchGuideCommand = new AsyncRelayCommand(SearchGuideAsync);
        // GuideCanSearch and GuideCanChangeModel read IsRunning, so every change in the search
        // command's state has to re-raise the guide notifications.
        _searchGuideCommand.CanExecuteChanged += (_, _) => RefreshGuideActions();
        // Bound to a single button that either cancels a running discovery or starts a new search
        // (see ToggleGuideSearch).
        GuideSearchCommand = new RelayCommand(ToggleGuideSearch);
        GuideShowSetupCommand = new RelayCommand(() =>
        {
            if (GuideCanShowSetup)
            {
                ShowGuideSetupPage();
            }
        });
        GuideConnectCommand = new AsyncRelayCommand(ConnectGuideDeviceAsync);
        // Cancels only the connection the guide itself started, never one started from a device
        // tab.
        GuideCancelConnectionCommand = new RelayCommand(() =>
        {
            if (_guideConnectingDevice is { } row)
            {
                workspace.CancelConnection(row.Device);
            }
        });

        ClearFiltersCommand = new RelayCommand(() =>
        {
            Query = "";
            // Passing the key itself goes through the setter's lookup and stores AllTransports.
            TransportFilter = AllTransports;
        });
        OpenDiscoveryFilterCommand = new RelayCommand(() => navigate("discovery-filter"));
        OpenManualCommand = new RelayCommand(() => navigate("manual"));
        DisconnectCommand = new RelayCommand(RequestDisconnect);
        ImmediateSleepCommand = new RelayCommand(RequestImmediateSleep);
        CancelConnectionCommand = new RelayCommand(() =>
        {
            if (SelectedDevice is { CanCancelConnection: true } row)
            {
                workspace.CancelConnection(row.Device);
            }
        });
        RemoveRecentCommand = new RelayCommand(RequestRemoveRecent);
        ConfirmCommand = new AsyncRelayCommand(ConfirmAsync);
        CancelConfirmationCommand = new RelayCommand(DismissConfirmation);

        // Refresh runs last, so the initial rows and lists are built only once every command
        // exists.
        workspace.Changed += OnWorkspaceChanged;
        preferences.PropertyChanged += OnPreferencesChanged;
        Refresh();
    }

    /// <summary>
    /// Only rows in the filtered roster can be opened; a click that arrives after a filter change
    /// hid the row is ignored.
    /// </summary>
    private void SelectDevice(LiveDeviceRow row)
    {
        if (!VisibleDevices.Contains(row))
        {
            return;
        }
        AddTab(row);
        ActivateTab(row);
    }

    /// <summary>
    /// Adding an already open tab is a no-op, so selecting the same row again only re-activates its
    /// tab.
    /// </summary>
    private void AddTab(LiveDeviceTab tab)
    {
        if (_openTabs.Contains(tab))
        {
            return;
        }
        _openTabs.Add(tab);
        OnPropertyChanged(nameof(HasOpenTabs));
    }

    /// <summary>
    /// Tabs that are not open are ignored. Otherwise the tab becomes active and the detail pane
    /// opens, even if that tab was already active.
    /// </summary>
    public void ActivateTab(LiveDeviceTab tab)
    {
        if (!_openTabs.Contains(tab))
        {
            return;
        }
        ActiveTab = tab;
        IsDetailOpen = true;
    }

    /// <summary>
    /// Closing the guide tab also resets the guide, which cancels its search and connection,
    /// instead of only removing the tab.
    /// </summary>
    public void CloseTab(LiveDeviceTab tab)
    {
        if (ReferenceEquals(tab, _guideTab))
        {
            CloseGuide();
            return;
        }
        RemoveTab(tab);
    }

    private void RemoveTab(LiveDeviceTab tab)
    {
        var index = _openTabs.IndexOf(tab);
        if (index < 0)
        {
            return;
        }

        // An active tab hands focus to its right neighbour, or else to its left one. For example,
        // in [A, B, C], closing active B activates C, closing active C activates B, and closing a
        // lone tab leaves none. The assignment comes before RemoveAt, so the indexes still include
        // the closed tab.
        if (ReferenceEquals(ActiveTab, tab))
        {
            ActiveTab = index + 1 < _openTabs.Count
                ? _openTabs[index + 1]
                : index > 0 ? _openTabs[index - 1] : null;
        }

        _openTabs.RemoveAt(index);
        OnPropertyChanged(nameof(HasOpenTabs));
    }

    private void RequestDisconnect()
    {
        if (SelectedDevice is not { CanDisconnect: true } row)
        {
            return;
        }

        // When no scan wait is running and no scan records exist, nothing would be lost, so the
        // disconnect runs without asking.
        if (!row.IsWaiting && row.ScanRecords.Count == 0)
        {
            row.DisconnectCommand.Execute(null);
            return;
        }

        // Picks one of three impact texts: both effects when the device is waiting and has
        // records, otherwise the single effect that applies.
        var impacts = row.IsWaiting && row.ScanRecords.Count > 0
            ? UiText.Get("结束扫码等待并清除本次连接的扫码记录")
            : row.IsWaiting
                ? UiText.Get("结束扫码等待")
                : UiText.Get("清除本次连接的扫码记录");
        RequestConfirmation(
            row,
            UiText.Format($"断开「{row.Name}」将{impacts}。"),
            UiText.Get("确认断开"),
            () =>
            {
                // State is checked again at confirm time, because the row may have changed while
                // the dialog was open.
                if (row.CanDisconnect)
                {
                    row.DisconnectCommand.Execute(null);
                }

                return Task.CompletedTask;
            });
    }

    private void RequestRemoveRecent()
    {
        if (SelectedDevice is not { CanRemoveRecent: true } row)
        {
            return;
        }

        // The confirmed action is the workspace's asynchronous removal, and ConfirmAsync awaits
        // it.
        RequestConfirmation(
            row,
            UiText.Format($"删除「{row.Name}」的最近连接记录？"),
            UiText.Get("确认删除"),
            () => _workspace.RemoveInactiveRecentDeviceAsync(row.Device));
    }

    private void RequestImmediateSleep()
    {
        if (SelectedDevice is not { CanSleepImmediately: true } row)
        {
            return;
        }

        // The stronger warning applies whenever a disconnect would end a scan wait or clear scan
        // records.
        var impact = row.IsWaiting || row.ScanRecords.Count > 0
            ? UiText.Get("若连接断开，本次扫码测试会结束，测试记录会清除。")
            : UiText.Get("继续使用时可能需要唤醒设备并重新连接。");
        RequestConfirmation(
            row,
            UiText.Format($"让「{row.DeviceName}」立即休眠？设备可能断开连接。{impact}"),
            UiText.Get("确认休眠"),
            () =>
            {
                // Checked again at confirm time for the same reason as the disconnect action.
                if (row.CanSleepImmediately)
                {
                    row.ImmediateSleepCommand.Execute(null);
                }

                return Task.CompletedTask;
            });
    }

    /// <summary>
    /// Replaces any pending confirmation. The row's session is captured here so that a later change
    /// of session invalidates the request.
    /// </summary>
    private void RequestConfirmation(
        LiveDeviceRow row,
        string text,
        string label,
        Func<Task> action)
    {
        _confirmationDevice = row;
        _confirmationSession = row.Device.Session;
        _confirmedAction = action;
        ConfirmationText = text;
        ConfirmLabel = label;
        OnPropertyChanged(nameof(HasConfirmation));
    }

    /// <summary>
    /// Passed to each row as its configuration-write callback. A request from a row that is not the
    /// selected one is ignored, so a dialog only ever concerns the visible device.
    /// </summary>
    private void RequestConfigurationWrite(
        LiveDeviceRow row,
        DeviceConfigurationEntry entry,
        string targetLabel,
        Action apply)
    {
        if (!ReferenceEquals(SelectedDevice, row))
        {
            return;
        }

        // Connectivity and destructive risks get their own warnings; any other risk value gets the
        // generic overwrite warning.
        var impact = entry.Risk switch
        {
            DeviceConfigurationRisk.Connectivity => UiText.Get("此设置可能中断设备连接。"),
            DeviceConfigurationRisk.Destructive => UiText.Get("此设置可能清除设备存储的数据。"),
            _ => UiText.Get("此设置可能覆盖设备上的现有配置。")
        };
        RequestConfirmation(
            row,
            UiText.Format($"将「{row.DeviceName}」的「{entry.Name}」设为「{targetLabel}」？{impact}"),
            UiText.Get("确认写入"),
            () =>
            {
                apply();
                return Task.CompletedTask;
            });
    }

    private async Task ConfirmAsync()
    {
        // The action runs only if the same row is still selected and its session is the same
        // reference as when the request was made. For example, if the device disconnected and
        // reconnected in between, the new session differs and the click does nothing.
        var action = _confirmationDevice == SelectedDevice
            && _confirmationSession == SelectedDevice?.Device.Session
                ? _confirmedAction
                : null;
        // Cleared before the await, so a second Confirm during a slow action finds nothing to run.
        DismissConfirmation();
        if (action is not null)
        {
            await action();
        }
    }

    /// <summary>
    /// A no-op when nothing is pending, which avoids a redundant HasConfirmation notification.
    /// </summary>
    private void DismissConfirmation()
    {
        if (_confirmedAction is null)
        {
            return;
        }
        _confirmedAction = null;
        _confirmationDevice = null;
        _confirmationSession = null;
        OnPropertyChanged(nameof(HasConfirmation));
    }

    /// <summary>
    /// Changed may be raised off the UI thread, and the collections refreshed here are bound to the
    /// view, so the refresh runs on or is posted to the UI thread.
    /// </summary>
    private void OnWorkspaceChanged(object? sender, EventArgs args)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            Refresh();
            return;
        }
        Dispatcher.UIThread.Post(Refresh);
    }

    private void OnPreferencesChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only these two preferences shape the guide's result list; other preference changes, and
        // the roster, are not affected.
        if (args.PropertyName is nameof(WorkspacePreferences.DiscoveryFilter)
            or nameof(WorkspacePreferences.OnlyKnownDevices))
        {
            RefreshGuideDevices();
            OnPropertyChanged(nameof(GuideStatus));
        }
    }

    /// <summary>
    /// Brings _rows in line with the workspace's devices, then rebuilds the derived lists. Both
    /// list builders look up _rows by device, so the rows must be in sync before either runs.
    /// </summary>
    private void Refresh()
    {
        if (_disposed)
        {
            return;
        }

        var devices = _workspace.Devices;
        // The keys are copied with ToArray because _rows is modified inside the loop. The tab is
        // closed before its row is dropped, so an active tab hands focus to a neighbour.
        foreach (var device in _rows.Keys.Where(device => !devices.Contains(device)).ToArray())
        {
            RemoveTab(_rows[device]);
            _rows.Remove(device);
        }

        foreach (var device in devices)
        {
            if (_rows.TryGetValue(device, out var row))
            {
                // Existing rows are refreshed in place rather than recreated, so tabs and
                // selections that point at them stay valid.
                row.Refresh();
            }
            else
            {
                _rows[device] = new(_workspace, device, RequestConfigurationWrite);
            }
        }

        // A session that changed since the request, for example after a disconnect, invalidates
        // the pending dialog.
        if (_confirmationDevice is not null && _confirmationSession != _confirmationDevice.Device.Session)
        {
            DismissConfirmation();
        }

        RefreshVisibleDevices();
        RefreshGuideDevices();
        OnPropertyChanged(nameof(IsDiscovering));
        OnPropertyChanged(nameof(RecentDeviceStorageError));
        RefreshGuideActions();
    }

    /// <summary>
    /// Re-raises every displayed text after a change of UI language; ignored after Dispose.
    /// </summary>
    internal void RefreshLanguage()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is cleared in finally, so the TransportFilter setter cannot stay blocked if a
        // handler throws.
        _refreshingLanguage = true;
        try
        {
            OnPropertyChanged(nameof(TransportOptions));
            OnPropertyChanged(nameof(TransportFilter));
            _guideTab.RefreshLanguage();
            foreach (var row in _rows.Values)
            {
                row.RefreshLanguage();
            }

            // The roster is filtered again because the row texts matched against the query were
            // just re-translated.
            RefreshVisibleDevices();
            RefreshGuideLanguage();
            OnPropertyChanged(nameof(RecentDeviceStorageError));
        }
        finally
        {
            _refreshingLanguage = false;
        }
    }

    /// <summary>
    /// Builds the roster in workspace order: roster devices only, matching the transport key and
    /// containing the trimmed query in the name, display name, roster name or model. An empty query
    /// is contained in every string, so it matches all.
    /// </summary>
    private void RefreshVisibleDevices()
    {
        var query = Query.Trim();
        var rows = _workspace.Devices
            .Select(device => _rows[device])
            .Where(row => IsRosterDevice(row)
                && (_transportFilter == AllTransports || row.Transport == _transportFilter)
                && (row.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || row.Device.Device.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || row.RosterName.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || row.Model.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        // Rows that no longer match are removed from the end backwards, so the remaining indexes
        // stay valid.
        for (var index = VisibleDevices.Count - 1; index >= 0; index--)
        {
            if (!rows.Contains(VisibleDevices[index]))
            {
                VisibleDevices.RemoveAt(index);
            }
        }

        // Existing items are moved or inserted in place rather than the list being rebuilt, so
        // bound views keep their items. For example, visible [A, C] with result [A, B, C] inserts
        // B at index 1 and leaves C at index 2.
        for (var index = 0; index < rows.Length; index++)
        {
            var current = VisibleDevices.IndexOf(rows[index]);
            if (current < 0)
            {
                VisibleDevices.Insert(index, rows[index]);
            }
            else if (current != index)
            {
                VisibleDevices.Move(current, index);
            }
        }

        OnPropertyChanged(nameof(HasVisibleDevices));
        OnPropertyChanged(nameof(HasFilter));
        OnPropertyChanged(nameof(IsSelectionFiltered));
        OnPropertyChanged(nameof(HasNoFilterMatches));
    }

    /// <summary>
    /// _disposed is set first, so a Refresh already posted to the UI thread returns early.
    /// ResetGuide cancels any guide search, connection and code load and releases the code bitmaps.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        ResetGuide();
        _workspace.Changed -= OnWorkspaceChanged;
        _preferences.PropertyChanged -= OnPreferencesChanged;
    }

    public bool IsGuideActive => ReferenceEquals(ActiveTab, _guideTab);
    public bool IsUsbGuide => _guideMethod == ConnectionMethod.Usb;
    public bool IsBluetoothGuide => _guideMethod == ConnectionMethod.Bluetooth;
    /// <summary>
    /// With a method chosen, the guide shows either its setup page or its results page, never both.
    /// </summary>
    public bool ShowGuideSetup => _guideMethod is not null && !_showGuideResults;
    public bool ShowGuideResults => _guideMethod is not null && _showGuideResults;
    public bool GuideHasDevices => GuideDevices.Count > 0;
    public IReadOnlyList<LiveDeviceRow> GuideDevices => _guideDevices;
    public bool GuideConnectionInProgress => _guideConnectingDevice is not null;
    public bool GuideCanChooseDevice => !IsDiscovering && !GuideConnectionInProgress;
    /// <summary>
    /// Ready rows are allowed as well as connectable ones; for those, the command opens the device
    /// instead of connecting. The row must still be in the current result list.
    /// </summary>
    public bool GuideCanConnect =>
        ShowGuideResults
        && GuideCanChooseDevice
        && SelectedGuideDevice is { } row
        && (row.CanConnect || row.IsReady)
        && GuideDevices.Contains(row);

    /// <summary>
    /// Returns the row's conflict text only when it can connect; otherwise an empty string.
    /// </summary>
    public string GuideModelConflict
        => SelectedGuideDevice is { CanConnect: true } row
            ? row.ConnectModelConflict
            : "";

    /// <summary>
    /// Cases are checked in order. A ready device always opens, and a model conflict takes
    /// precedence over a failed state. Because GuideModelConflict is non-empty only for connectable
    /// rows, the conflict case never applies to other rows.
    /// </summary>
    public string GuideConnectLabel
        => SelectedGuideDevice switch
        {
            { IsReady: true } => UiText.Get("打开设备"),
            null => UiText.Get("连接设备"),
            _ when GuideModelConflict.Length > 0 => UiText.Get("仍然连接"),
            { IsFailed: true } => UiText.Get("重试连接"),
            _ => UiText.Get("连接设备")
        };

    public bool GuideCanShowSetup
        => ShowGuideResults && !IsDiscovering && !GuideConnectionInProgress;

    /// <summary>
    /// Models can change only on the setup page, while no discovery, guide connection or guide
    /// search is running.
    /// </summary>
    public bool GuideCanChangeModel
        => ShowGuideSetup
            && GuideCanChooseDevice
            && !_searchGuideCommand.IsRunning;
    /// <summary>
    /// The picker shows while no model is chosen or while the user is changing one. With a null
    /// model selected, both code flags below are false.
    /// </summary>
    public bool ShowGuideModelPicker
        => SelectedGuideModel is null || _isChangingGuideModel;
    public bool GuideCanChooseModel => GuideCanChangeModel && GuideModels.Count > 0;
    public bool GuideHasAlternateModels => GuideModels.Count > 1;
    public bool GuideIsChangingModel => _isChangingGuideModel;
    public bool GuideBluetoothCodesAvailable
        => !ShowGuideModelPicker
           && BluetoothModeCode is not null
           && BluetoothConfigurationCode is not null;
    /// <summary>
    /// True only when a Bluetooth model is chosen, no code load is in flight and the codes are
    /// still missing, which means the last load ended without both codes.
    /// </summary>
    public bool GuideBluetoothCodesUnavailable
        => IsBluetoothGuide
           && !ShowGuideModelPicker
           && _bluetoothCodeRequest is null
           && !GuideBluetoothCodesAvailable;
    /// <summary>
    /// While discovering, the command can only cancel, and only from the results page. Otherwise a
    /// model must be chosen, no guide search may be running, and a Bluetooth guide must not be
    /// loading codes. On USB, the automatic entry counts as a chosen model.
    /// </summary>
    public bool GuideCanSearch
        => !GuideConnectionInProgress
           && (IsDiscovering
               ? ShowGuideResults
               : (!_searchGuideCommand.IsRunning
                   && !ShowGuideModelPicker
                   && (IsUsbGuide
                       || (IsBluetoothGuide && _bluetoothCodeRequest is null))));
    public bool ShowGuideFilterSummary => _guideHiddenCount > 0;
    public bool ShowGuideDiscoverySettings
        => IsBluetoothGuide || _preferences.DiscoveryFilter.Enabled || _preferences.OnlyKnownDevices;
    /// <summary>
    /// USB troubleshooting appears only after a successful search that found nothing and hid
    /// nothing.
    /// </summary>
    public bool ShowGuideUsbTroubleshooting
        => IsUsbGuide && ShowGuideResults && _guideSearchSucceeded
           && !GuideHasDevices && !ShowGuideFilterSummary;
    public bool ShowGuideUsbIdentifyHint
        => IsUsbGuide && GuideDevices.Any(row => !DeviceModelName.IsKnown(row.Model));
    public string GuideFilterSummary
    {
        get
        {
            var parts = new List<string>();
            // Counts are shown only after a successful search; the filter states are always
            // listed, joined by a middle dot.
            if (_guideSearchSucceeded)
            {
                parts.Add(UiText.Format($"显示 {GuideDevices.Count} 台 · 隐藏 {_guideHiddenCount} 台"));
            }

            parts.Add(_preferences.DiscoveryFilter.Enabled ? UiText.Get("名称筛选已开启") : UiText.Get("名称筛选已关闭"));
            if (_preferences.OnlyKnownDevices)
            {
                parts.Add(UiText.Get("仅显示已知设备"));
            }

            return string.Join(" · ", parts);
        }
    }

    public string GuideSetupTitle => IsUsbGuide ? UiText.Get("添加 USB 设备") : UiText.Get("添加蓝牙设备");
    /// <summary>
    /// On USB, a non-empty model key means a model was chosen by hand; the automatic entry has an
    /// empty key.
    /// </summary>
    public string GuideResultSummary
        => IsBluetoothGuide
            ? UiText.Format($"设置码型号：{SelectedGuideModel?.Name}")
            : SelectedGuideModel?.Key is string { Length: > 0 } key
                ? UiText.Format($"USB · 手动指定 {SelectedGuideModel?.Name}")
                : UiText.Get("USB · 自动识别");

    public string GuideSearchLabel
        => IsDiscovering
            ? UiText.Get("取消搜索")
            : ShowGuideResults
                ? UiText.Get("重新搜索")
                : IsUsbGuide
                    ? UiText.Get("搜索 USB 设备")
                    : UiText.Get("搜索蓝牙设备");

    /// <summary>
    /// A running guide connection shows that row's feedback first. Next comes the notice that every
    /// found device is hidden, and only then the last guide message.
    /// </summary>
    public string GuideStatus
        => GuideConnectionInProgress
            ? _guideConnectingDevice!.Feedback
            : !GuideHasDevices && _guideHiddenCount > 0
                ? UiText.Get("找到的设备均已被发现规则隐藏。")
                : _guideFeedback.ToString();

    public LiveDeviceRow? SelectedGuideDevice
    {
        get => _selectedGuideDevice;
        set
        {
            // Connect availability, conflict text and label all depend on the selection, so they
            // are re-raised with it.
            if (SetProperty(ref _selectedGuideDevice, value))
            {
                OnPropertyChanged(nameof(GuideCanConnect));
                OnPropertyChanged(nameof(GuideModelConflict));
                OnPropertyChanged(nameof(GuideConnectLabel));
            }
        }
    }

    public IReadOnlyList<DeviceDiscoveryModel> GuideModels => _guideModels;

    public IReadOnlyList<DeviceDiscoveryModel> FilteredGuideModels => _filteredGuideModels;

    public bool GuideHasMatchingModels => FilteredGuideModels.Count > 0;

    public string GuideModelQuery
    {
        get => _guideModelQuery;
        set
        {
            if (SetProperty(ref _guideModelQuery, value ?? ""))
            {
                RefreshGuideModelMatches();
            }
        }
    }

    /// <summary>
    /// A model-loading message wins. Otherwise a no-match notice appears only while the picker is
    /// open, models exist and the query filters them all out.
    /// </summary>
    public string GuideModelFeedback => _guideModelFeedback.ToString() is { Length: > 0 } text
        ? text
        : ShowGuideModelPicker && GuideModels.Count > 0 && !GuideHasMatchingModels
            ? UiText.Get("没有匹配的型号。")
            : "";

    /// <summary>
    /// While the picker is open, the code area shows a hint if models exist and nothing otherwise;
    /// after a choice, it shows the code-loading feedback.
    /// </summary>
    public string GuideCodeFeedback => ShowGuideModelPicker
        ? GuideModels.Count > 0 ? UiText.Get("选择型号后显示对应设置码。") : ""
        : _bluetoothCodeFeedback.ToString();

    /// <summary>
    /// The view model owns these bitmaps; ReplaceBluetoothCodes disposes the previous pair after
    /// publishing a new one.
    /// </summary>
    public Bitmap? BluetoothModeCode { get; private set; }
    public Bitmap? BluetoothConfigurationCode { get; private set; }

    public DeviceDiscoveryModel? SelectedGuideModel
    {
        get => _selectedGuideModel;
        set
        {
            // Ignored outside the setup page or while busy. Null is accepted only on Bluetooth,
            // where it clears the codes, and any other value must come from GuideModels.
            if (!GuideCanChangeModel
                || (value is null
                    ? !IsBluetoothGuide
                    : !GuideModels.Contains(value)))
            {
                return;
            }

            _isChangingGuideModel = false;
            if (SetProperty(ref _selectedGuideModel, value) && IsBluetoothGuide)
            {
                // Loading codes only on an actual change on Bluetooth. The task is not awaited; it
                // reports through fields and notifications.
                LoadBluetoothCodesAsync(value);
            }

            // Choosing a model, even the same one, closes the picker and clears its search text.
            GuideModelQuery = "";
            RefreshGuideModelSelection();
        }
    }

    internal void BeginGuideModelChange()
    {
        // Starting a change needs more than one model and a picker that is not already open.
        if (!GuideCanChangeModel || !GuideHasAlternateModels || ShowGuideModelPicker)
        {
            return;
        }

        _isChangingGuideModel = true;
        RefreshGuideModelSelection();
    }

    internal void CancelGuideModelChange()
    {
        if (!_isChangingGuideModel)
        {
            return;
        }

        _isChangingGuideModel = false;
        GuideModelQuery = "";
        RefreshGuideModelSelection();
    }
    public ICommand OpenUsbGuideCommand { get; }
    public ICommand OpenBluetoothGuideCommand { get; }
    public ICommand RediscoverCommand { get; }
    public ICommand GuideSearchCommand { get; }
    public ICommand GuideShowSetupCommand { get; }
    public ICommand GuideConnectCommand { get; }
    public ICommand GuideCancelConnectionCommand { get; }

    /// <summary>
    /// Switching method resets all guide state; reopening the guide with the current method keeps
    /// its page, selection and results. Bluetooth is refused when the workspace cannot discover it.
    /// </summary>
    private void OpenGuide(ConnectionMethod method)
    {
        if (_disposed || (method == ConnectionMethod.Bluetooth && !SupportsBluetoothDiscovery))
        {
            return;
        }

        if (_guideMethod != method)
        {
            ResetGuide();
            _guideMethod = method;
            LoadGuideModels();
            RefreshGuidePage();
        }

        AddTab(_guideTab);
        ActivateTab(_guideTab);
    }

    private void LoadGuideModels()
    {
        // If the catalogue cannot be read, the list stays empty. USB still offers the automatic
        // entry, while Bluetooth then has nothing to pick.
        IReadOnlyList<DeviceDiscoveryModel> models = Array.Empty<DeviceDiscoveryModel>();
        try
        {
            models = IsUsbGuide
                ? _workspace.GetUsbDiscoveryModels()
                : _workspace.GetBluetoothDiscoveryModels();
            // An empty Bluetooth catalogue gets a message; an empty USB catalogue does not, since
            // automatic identification remains.
            _guideModelFeedback = IsUsbGuide || models.Count > 0
                ? default
                : WorkspaceText.Message("SDK 没有可选的蓝牙型号。");
        }
        catch (Exception)
        {
            _guideModelFeedback = WorkspaceText.Message(
                IsUsbGuide
                    ? "无法读取 USB 型号目录，可以继续使用自动识别。"
                    : "无法读取蓝牙型号，请检查 Scanner SDK 运行库后重试。");
        }

        _guideSourceModels = models;
        // USB starts on automatic identification, while Bluetooth starts with no selection, so its
        // picker opens.
        SetGuideModels(IsUsbGuide ? _automaticUsbModel.Key : null);
    }

    private void SetGuideModels(string? selectedKey)
    {
        var vendor = _guideSourceModels
            .Select(FormatGuideModel)
            .OrderBy(model => model.Name, StringComparer.OrdinalIgnoreCase);
        // Models are formatted, then sorted by name ignoring case; USB puts the automatic entry
        // first.
        _guideModels = IsUsbGuide
            ? new[] { _automaticUsbModel }.Concat(vendor).ToArray()
            : [.. vendor];
        // Written through SetProperty rather than the public setter, so its guards are bypassed
        // and no code load starts. A key with no match leaves the selection null.
        SetProperty(
            ref _selectedGuideModel,
            GuideModels.FirstOrDefault(model => model.Key == selectedKey),
            nameof(SelectedGuideModel));
        RefreshGuideModels();
    }

    private void RefreshGuideLanguage()
    {
        // Replaced by a copy with the translated name; SetGuideModels then rebuilds the list,
        // which re-translates series names and keeps the selection by key.
        _automaticUsbModel = _automaticUsbModel with { Name = UiText.Get("自动识别") };
        if (_guideMethod is not null)
        {
            SetGuideModels(SelectedGuideModel?.Key);
        }
        RefreshGuidePage();
        OnPropertyChanged(nameof(GuideFilterSummary));
    }

    private void RefreshGuideModels()
    {
        OnPropertyChanged(nameof(GuideModels));
        OnPropertyChanged(nameof(GuideHasAlternateModels));
        RefreshGuideModelMatches();
        RefreshGuideModelSelection();
    }

    private void RefreshGuideModelMatches()
    {
        // Both the query and the model fields are normalized the same way before comparing.
        var query = NormalizeModelQuery(GuideModelQuery);
        _filteredGuideModels = query.Length == 0
            ? GuideModels
            : GuideModels
                .Where(model => MatchesGuideModelQuery(query, model))
                .ToArray();
        OnPropertyChanged(nameof(FilteredGuideModels));
        OnPropertyChanged(nameof(GuideHasMatchingModels));
        OnPropertyChanged(nameof(GuideModelFeedback));
    }

    private void RefreshGuideModelSelection()
    {
        OnPropertyChanged(nameof(GuideIsChangingModel));
        OnPropertyChanged(nameof(ShowGuideModelPicker));
        OnPropertyChanged(nameof(GuideModelFeedback));
        OnPropertyChanged(nameof(GuideResultSummary));
        RefreshGuideActions();
    }

    /// <summary>
    /// A match in any of name, key, series name or series key counts. For example, the query "ab-1
    /// 2" becomes "ab12" and matches a model named "AB 12", which normalizes to "AB12", ignoring
    /// case.
    /// </summary>
    private static bool MatchesGuideModelQuery(string query, DeviceDiscoveryModel model)
        => NormalizeModelQuery(model.Name).Contains(query, StringComparison.OrdinalIgnoreCase)
           || NormalizeModelQuery(model.Key).Contains(query, StringComparison.OrdinalIgnoreCase)
           || NormalizeModelQuery(model.SeriesName).Contains(query, StringComparison.OrdinalIgnoreCase)
           || NormalizeModelQuery(model.SeriesKey).Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes whitespace, hyphens and underscores; null becomes an empty string.
    /// </summary>
    private static string NormalizeModelQuery(string? text)
        => new((text ?? "")
            .Where(character => !char.IsWhiteSpace(character)
                && character is not '-' and not '_')
            .ToArray());

    private static DeviceDiscoveryModel FormatGuideModel(DeviceDiscoveryModel model)
    {
        var seriesKey = model.SeriesKey.Trim();
        var seriesName = model.SeriesName.Trim();
        // Four known series keys, compared case-insensitively, get fixed labels. Otherwise a name
        // ending in " series" has that suffix swapped for the translated one, so "Pro series"
        // becomes "Pro" plus that suffix; failing that, the trimmed name, or the key when the name
        // is empty.
        var series = seriesKey.ToLowerInvariant() switch
        {
            "radar" => UiText.Get("镭达系列"),
            "legacy_z" => UiText.Get("老款 Z 系列"),
            "industrial" => UiText.Get("工业扫描枪"),
            "wx" => UiText.Get("通用无线扫描枪"),
            _ when seriesName.EndsWith(" series", StringComparison.OrdinalIgnoreCase)
                => seriesName[..^" series".Length] + UiText.Get(" 系列"),
            _ => seriesName.Length > 0 ? seriesName : seriesKey
        };
        // The original instance is returned when the label equals the untrimmed series name, and a
        // changed copy otherwise.
        return series == model.SeriesName
            ? model
            : model with { SeriesName = series };
    }

    /// <summary>
    /// Reopens the guide for the row's transport and returns it to the setup page. On Bluetooth, it
    /// preselects the model recorded at the last connection, matching the key case-insensitively;
    /// if none matches, the assignment of null clears the selection.
    /// </summary>
    private void RediscoverSelectedDevice()
    {
        if (SelectedDevice is not { CanChangeConnectionSetup: true } row)
        {
            return;
        }

        OpenGuide(row.Transport == LiveDeviceWorkspace.BluetoothTransport
            ? ConnectionMethod.Bluetooth
            : ConnectionMethod.Usb);
        if (GuideCanShowSetup)
        {
            ShowGuideSetupPage();
        }

        if (!IsBluetoothGuide || !GuideCanChangeModel)
        {
            return;
        }

        var recordedModel = row.Device.LastConnectedDevice?.Model;
        SelectedGuideModel = GuideModels.FirstOrDefault(
            model => string.Equals(model.Key, recordedModel, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Does nothing when no guide is open; otherwise it resets the guide state, removes the tab and
    /// re-raises the page flags.
    /// </summary>
    private void CloseGuide()
    {
        if (_guideMethod is null)
        {
            return;
        }

        ResetGuide();
        RemoveTab(_guideTab);
        RefreshGuidePage();
    }

    private void ResetGuide()
    {
        // Bumped first, so any awaited search or connection sees the reset and drops its results.
        _guideRevision++;
        _guideMethod = null;
        _showGuideResults = false;
        _guideSearchSucceeded = false;
        _guideFeedback = default;
        // Discovery is cancelled only when it was started by the guide's own search command.
        if (_searchGuideCommand.IsRunning)
        {
            _workspace.CancelDiscovery();
        }

        if (_guideConnectingDevice is { } row)
        {
            // The field is cleared before cancelling, so the guide no longer counts as connecting.
            _guideConnectingDevice = null;
            _workspace.CancelConnection(row.Device);
        }

        CancelBluetoothCodeRequest();
        _bluetoothCodeFeedback = default;
        _guideModelFeedback = default;
        _isChangingGuideModel = false;
        _guideSourceModels = [];
        _guideModels = [];
        GuideModelQuery = "";
        SetProperty(ref _selectedGuideModel, null, nameof(SelectedGuideModel));
        RefreshGuideModels();
        // Publishes null codes and disposes the previous bitmaps.
        ReplaceBluetoothCodes(null, null);
        RefreshGuideDevices();
    }

    private void ShowGuideSetupPage()
    {
        _showGuideResults = false;
        // Clearing the success flag also empties the result list, because RefreshGuideDevices
        // shows rows only after a successful search.
        _guideSearchSucceeded = false;
        RefreshGuideDevices();
        RefreshGuidePage();
    }

    private void ToggleGuideSearch()
    {
        // Re-checks GuideCanSearch, because the command itself does not disable the button.
        if (!GuideCanSearch)
        {
            return;
        }

        if (IsDiscovering)
        {
            _workspace.CancelDiscovery();
        }
        else
        {
            _searchGuideCommand.Execute(null);
        }
    }

    private async Task SearchGuideAsync()
    {
        // The revision and model are captured before awaiting, so a later change of model does not
        // redirect this search.
        var revision = _guideRevision;
        var selectedModel = SelectedGuideModel;
        _showGuideResults = true;
        _guideSearchSucceeded = false;
        _guideFeedback = WorkspaceText.Message(
            IsBluetoothGuide
                ? "正在搜索蓝牙设备，通常约 10 秒。"
                : "正在搜索 USB 设备…");
        RefreshGuideDevices();
        RefreshGuidePage();

        // Bluetooth searches only with a chosen model. USB with a real key runs a targeted search,
        // and the automatic entry, whose key is empty, runs a general discovery.
        if (IsBluetoothGuide && selectedModel is not null)
        {
            await _workspace.DiscoverBluetoothAsync(selectedModel.Key);
        }
        else if (IsUsbGuide && selectedModel?.Key is { Length: > 0 })
        {
            await _workspace.DiscoverUsbAsync(selectedModel.Key);
        }
        else if (IsUsbGuide)
        {
            await _workspace.DiscoverAsync();
        }

        // The guide was reset or switched during the search, so these results belong to a guide
        // that no longer exists.
        if (revision != _guideRevision)
        {
            return;
        }

        // Success and the workspace's feedback are read only after discovery finishes.
        _guideSearchSucceeded = _workspace.DiscoverySucceeded;
        _guideFeedback = _workspace.DiscoveryFeedbackMessage;
        RefreshGuideDevices();
        RefreshGuideActions();
    }

    /// <summary>
    /// Before a successful search the list is empty. After one, it takes discovered rows of the
    /// guide's transport and applies the discovery preferences, counting what they hide. For
    /// example, with 5 Bluetooth devices found and 2 failing the name filter, 3 are shown and 2 are
    /// hidden.
    /// </summary>
    private void RefreshGuideDevices()
    {
        var discovered = _guideSearchSucceeded
            ? _rows.Values
                .Where(row => row.Device.IsDiscovered
                              && (row.Transport == LiveDeviceWorkspace.BluetoothTransport) == IsBluetoothGuide)
                .ToArray()
            : [];
        var rows = discovered.Where(PassesDiscoveryPreferences).ToArray();
        _guideHiddenCount = discovered.Length - rows.Length;
        // The list is replaced only when its contents differ, so bound views are not reset on
        // every refresh.
        if (!_guideDevices.SequenceEqual(rows))
        {
            SetProperty(ref _guideDevices, rows, nameof(GuideDevices));
            OnPropertyChanged(nameof(GuideHasDevices));
        }

        // A selection that is no longer listed is cleared, which also disables connecting.
        if (SelectedGuideDevice is { } selectedDevice && !rows.Contains(selectedDevice))
        {
            SelectedGuideDevice = null;
        }

        OnPropertyChanged(nameof(GuideFilterSummary));
        OnPropertyChanged(nameof(ShowGuideFilterSummary));
        OnPropertyChanged(nameof(ShowGuideDiscoverySettings));
        OnPropertyChanged(nameof(ShowGuideUsbTroubleshooting));
        OnPropertyChanged(nameof(ShowGuideUsbIdentifyHint));
    }

    private async Task ConnectGuideDeviceAsync()
    {
        if (!GuideCanConnect || SelectedGuideDevice is not { } row)
        {
            return;
        }
        // An already ready device opens as a tab at once, and the guide closes.
        if (row.IsReady)
        {
            AddTab(row);
            ActivateTab(row);
            CloseGuide();
            return;
        }

        // The revision is captured so that a guide closed during the await ignores the outcome.
        var revision = _guideRevision;
        _guideConnectingDevice = row;
        RefreshGuideActions();
        await _workspace.ConnectAsync(row.Device);
        if (revision != _guideRevision)
        {
            return;
        }

        _guideConnectingDevice = null;
        if (row.IsReady)
        {
            AddTab(row);
            // The device tab is activated only if the user is still viewing the guide. Otherwise
            // the tab is added without taking focus, and closing the guide lets RemoveTab pick a
            // neighbour if needed.
            if (IsGuideActive && IsDetailOpen)
            {
                ActivateTab(row);
            }
            CloseGuide();
        }
        else
        {
            // On failure, the guide stays open with the device's feedback, so the user can retry.
            _guideFeedback = row.Device.FeedbackMessage;
            RefreshGuideActions();
        }
    }
    private async Task LoadBluetoothCodesAsync(DeviceDiscoveryModel? model)
    {
        // A newer load cancels the earlier one, so that load's results are ignored.
        CancelBluetoothCodeRequest();
        if (model is null)
        {
            _bluetoothCodeFeedback = default;
            ReplaceBluetoothCodes(null, null);
            return;
        }

        _bluetoothCodeFeedback = WorkspaceText.Message("正在加载设置码…");
        var request = new CancellationTokenSource();
        try
        {
            // Assigned inside the outer try, so the inner finally can clear it again.
            _bluetoothCodeRequest = request;
            ReplaceBluetoothCodes(null, null);
            Bitmap? mode = null;
            Bitmap? configuration = null;
            try
            {
                var codes = await _workspace.BuildBluetoothSetupCodesAsync(
                    model.Key,
                    request.Token);
                // A newer load or a reset cancelled this request during the await, so it leaves
                // the current state alone.
                if (request.IsCancellationRequested)
                {
                    return;
                }

                // Exactly two codes are required, mode first and configuration second, each with
                // no error and with both symbology and payload.
                if (codes is
                    [
                        { Error: null, Symbology: { } modeSymbology, Payload: { } modePayload },
                        { Error: null, Symbology: { } configurationSymbology, Payload: { } configurationPayload }
                    ])
                {
                    mode = _renderSettingCode(modeSymbology, modePayload);
                    configuration = _renderSettingCode(configurationSymbology, configurationPayload);
                    ReplaceBluetoothCodes(mode, configuration);
                    // Ownership has passed to the properties; nulling the locals keeps finally
                    // from disposing them. If the second render throws, finally disposes the
                    // first.
                    mode = null;
                    configuration = null;
                    _bluetoothCodeFeedback = default;
                }
                else
                {
                    // Otherwise, the first code carrying an error is reported with its title; if
                    // none carries one, the set is reported as incomplete.
                    var failure = codes.FirstOrDefault(code => !string.IsNullOrEmpty(code.Error));
                    _bluetoothCodeFeedback = failure is null
                        ? WorkspaceText.Message("此型号暂无完整的蓝牙连接设置码。")
                        : WorkspaceText.FormatMessage($"{WorkspaceText.Message(failure.Title)}：{WorkspaceText.Message(failure.Error)}");
                }
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // Errors after cancellation are dropped, so a superseded request cannot overwrite
                // newer feedback.
                if (!request.IsCancellationRequested)
                {
                    _bluetoothCodeFeedback = WorkspaceText.Message("无法生成此型号的蓝牙连接设置码。");
                }
            }
            finally
            {
                mode?.Dispose();
                configuration?.Dispose();
                // The field is cleared only while it still refers to this request, since a newer
                // load may already have replaced it.
                if (ReferenceEquals(_bluetoothCodeRequest, request))
                {
                    _bluetoothCodeRequest = null;
                    RefreshGuideActions();
                }
            }
        }
        finally
        {
            // The cancellation source is disposed last, after the inner finally has dropped the
            // field's reference to it.
            request.Dispose();
        }
    }

    private void CancelBluetoothCodeRequest()
    {
        // Cancels and forgets the current request. Its own finally then sees that the field no
        // longer matches and leaves the field alone.
        _bluetoothCodeRequest?.Cancel();
        _bluetoothCodeRequest = null;
    }

    private void ReplaceBluetoothCodes(Bitmap? mode, Bitmap? configuration)
    {
        // The new pair is published before the old one is disposed, so bindings never point at a
        // disposed bitmap.
        var previousMode = BluetoothModeCode;
        var previousConfiguration = BluetoothConfigurationCode;
        BluetoothModeCode = mode;
        BluetoothConfigurationCode = configuration;
        OnPropertyChanged(nameof(BluetoothModeCode));
        OnPropertyChanged(nameof(BluetoothConfigurationCode));
        previousMode?.Dispose();
        previousConfiguration?.Dispose();
        RefreshGuideActions();
    }

    private void RefreshGuidePage()
    {
        OnPropertyChanged(nameof(IsUsbGuide));
        OnPropertyChanged(nameof(IsBluetoothGuide));
        OnPropertyChanged(nameof(ShowGuideSetup));
        OnPropertyChanged(nameof(ShowGuideResults));
        OnPropertyChanged(nameof(GuideSetupTitle));
        OnPropertyChanged(nameof(GuideResultSummary));
        OnPropertyChanged(nameof(ShowGuideDiscoverySettings));
        OnPropertyChanged(nameof(ShowGuideUsbTroubleshooting));
        RefreshGuideActions();
    }

    /// <summary>
    /// Re-raises every derived flag and label of the guide's actions. Callers use it after any
    /// state change that touches them, instead of tracking which flags changed.
    /// </summary>
    private void RefreshGuideActions()
    {
        OnPropertyChanged(nameof(GuideStatus));
        OnPropertyChanged(nameof(GuideCodeFeedback));
        OnPropertyChanged(nameof(GuideBluetoothCodesAvailable));
        OnPropertyChanged(nameof(GuideBluetoothCodesUnavailable));
        OnPropertyChanged(nameof(GuideSearchLabel));
        OnPropertyChanged(nameof(GuideCanSearch));
        OnPropertyChanged(nameof(GuideCanShowSetup));
        OnPropertyChanged(nameof(GuideCanChangeModel));
        OnPropertyChanged(nameof(GuideCanChooseModel));
        OnPropertyChanged(nameof(GuideCanChooseDevice));
        OnPropertyChanged(nameof(GuideCanConnect));
        OnPropertyChanged(nameof(GuideModelConflict));
        OnPropertyChanged(nameof(GuideConnectLabel));
        OnPropertyChanged(nameof(GuideConnectionInProgress));
    }

    /// <summary>
    /// Can run for any LiveDeviceRow parameter and never raises CanExecuteChanged, because the
    /// answer depends only on the parameter.
    /// </summary>
    private sealed class SelectRowCommand(Action<LiveDeviceRow> select) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => parameter is LiveDeviceRow;
        public void Execute(object? parameter)
        {
            if (parameter is LiveDeviceRow row)
            {
                select(row);
            }
        }
    }

    /// <summary>
    /// The guide's connection method; while the guide is closed, _guideMethod is null.
    /// </summary>
    private enum ConnectionMethod
    {
        Usb,
        Bluetooth
    }
}
