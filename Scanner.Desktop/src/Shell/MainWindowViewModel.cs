/*
 * Runs the desktop shell: it keeps the caller-built page list, tracks the selected page with back
 * and forward history, and sends every page change through the leave checks of template and
 * settings pages. Navigate, GoBack and GoForward call NavigateFromCurrent, which either suspends a
 * template or goes through GuardLeave, and then runs a continuation that updates history and calls
 * ShowPage. The SelectedPage setter then raises change notices for every derived view property.
 * RequestClose goes through the same checks and then may show an exit confirmation. With a live
 * device workspace, scans from current sessions show a toast that a timer clears, and Dispose
 * unhooks events, stops the workspace and disposes the page view models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scanner.Desktop.Features.DataReceive;
using Scanner.Desktop.Features.Device;
using Scanner.Desktop.Features.Diagnostics;
using Scanner.Desktop.Features.OfflineDelivery;
using Scanner.Desktop.Features.Settings;
using Scanner.Desktop.Features.Support;
using Scanner.Desktop.Features.Template;
using Scanner.Desktop.Localization;
using Scanner.Application.Features.Device;
using Scanner.Desktop.Shared;
using Scanner.Domain.Device;
using Avalonia.Threading;

namespace Scanner.Desktop.Shell;

public sealed class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Starts as Pages[0], so createPages must return at least one page; the first page is never
    /// pushed onto history.
    /// </summary>
    private ShellPage _selectedPage;
    /// <summary>
    /// Template page left open while settings is visited through CanSuspendForSettings; ShowPage
    /// clears it on return, and RequestClose shows it again if it still needs leave confirmation.
    /// </summary>
    private ShellPage? _suspendedTemplate;
    /// <summary>
    /// Back and forward stacks work like a browser: a new Navigate pushes the current page and
    /// clears the forward stack.
    /// </summary>
    private readonly Stack<ShellPage> _backHistory = new();
    private readonly Stack<ShellPage> _forwardHistory = new();
    private readonly Action _stopWorkspace;
    private readonly LiveDeviceWorkspace? _liveDevices;
    private readonly DispatcherTimer? _scanToastTimer;
    /// <summary>
    /// Session whose scan produced the visible toast; OnLiveDevicesChanged uses it to drop the
    /// toast once that session is gone.
    /// </summary>
    private DeviceSession? _scanToastSession;
    private ScanToast? _activeScanToast;
    private bool _disposed;
    /// <summary>
    /// Returns text describing what exiting would affect; null or empty means exit runs without
    /// confirmation.
    /// </summary>
    private readonly Func<string?> _exitImpact;
    private bool _showExitConfirmation;
    private string _exitDescription = "";
    /// <summary>
    /// Close action held while the confirmation is shown, run by ConfirmExitCommand and cleared by
    /// CancelExit.
    /// </summary>
    private Action? _approvedExit;

    public MainWindowViewModel(
        Func<Action<string>, IReadOnlyList<ShellPage>> createPages,
        Action stopWorkspace,
        Func<string?>? exitImpact = null,
        LiveDeviceWorkspace? liveDevices = null)
    {
        _stopWorkspace = stopWorkspace;
        _liveDevices = liveDevices;
        _exitImpact = exitImpact ?? (() => null);
        // Pages receive Navigate as a callback, so they can request navigation by key.
        Pages = createPages(Navigate);
        SearchItems = ShellPageSearchItem.Create(Pages);
        UiText.LanguageChanged += OnLanguageChanged;
        _selectedPage = Pages[0];
        // Back is enabled when history has an entry or when the page's ParentKey matches a page in
        // Pages.
        BackCommand = new RelayCommand(GoBack, () => BackTarget is not null);
        ForwardCommand = new RelayCommand(GoForward, () => _forwardHistory.Count > 0);
        ConfirmExitCommand = new RelayCommand(() =>
        {
            // Copied first because CancelExit sets _approvedExit to null before the action runs.
            var approved = _approvedExit;
            CancelExit();
            approved?.Invoke();
        });
        CancelExitCommand = new RelayCommand(CancelExit);
        if (_liveDevices is not null)
        {
            // Each scan stops and restarts this timer, so a toast disappears 2200 ms after the
            // latest scan.
            _scanToastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2200) };
            _scanToastTimer.Tick += OnScanToastExpired;
            _liveDevices.ScanReceived += OnScanReceived;
            _liveDevices.Changed += OnLiveDevicesChanged;
        }
    }

    public IReadOnlyList<ShellPage> Pages { get; }
    public IReadOnlyList<ShellPageSearchItem> SearchItems { get; private set; }
    public RelayCommand BackCommand { get; }
    public RelayCommand ForwardCommand { get; }
    public RelayCommand ConfirmExitCommand { get; }
    public RelayCommand CancelExitCommand { get; }

    public ScanToast? ActiveScanToast
    {
        get => _activeScanToast;
        private set
        {
            // HasScanToast is derived from this value, so it is notified here as well.
            if (SetProperty(ref _activeScanToast, value))
            {
                OnPropertyChanged(nameof(HasScanToast));
            }
        }
    }

    public bool HasScanToast => ActiveScanToast is not null;

    public bool ShowExitConfirmation
    {
        get => _showExitConfirmation;
        private set => SetProperty(ref _showExitConfirmation, value);
    }

    public string ExitDescription
    {
        get => _exitDescription;
        private set => SetProperty(ref _exitDescription, value);
    }

    /// <summary>
    /// Label depends only on whether a live device workspace was passed to the constructor.
    /// </summary>
    public string WorkspaceLabel => _liveDevices is null ? UiText.Get("ScannerSdk 未启用 · 设备发现使用示例数据") : UiText.Get("ScannerSdk 已启用");
    public bool IsSettingsPage => SelectedPage.Key == "settings";
    public bool IsManualPage => SelectedPage.Key == "manual";
    public bool IsLiveDevicePage => LiveDeviceContent is not null;
    public bool IsTemplatePage => TemplateContent is not null;
    public bool IsDataReceivePage => DataReceiveContent is not null;
    public bool IsSplitWorkspace => IsLiveDevicePage || IsTemplatePage;
    internal bool IsWorkspaceOverview => SelectedPage.Key is "devices" or "tools";
    public bool ShowOverviewWorkspaceNotice => SelectedPage.Key == "devices" && !IsLiveDevicePage;
    public bool ShowManualContent => IsManualPage;
    /// <summary>
    /// Pages that are not manual, split workspace or data receive are shown through the generic
    /// scrolled PageContent.
    /// </summary>
    public bool ShowScrolledPage => !IsManualPage && !IsSplitWorkspace && !IsDataReceivePage;
    public object? PageContent => ShowScrolledPage ? SelectedPage.ViewModel : null;
    public LiveDevicePageViewModel? LiveDeviceContent => SelectedPage.ViewModel as LiveDevicePageViewModel;
    public TemplatePageViewModel? TemplateContent => SelectedPage.ViewModel as TemplatePageViewModel;
    public DataReceivePageViewModel? DataReceiveContent => SelectedPage.ViewModel as DataReceivePageViewModel;
    public ManualPageViewModel? ManualContent => SelectedPage.ViewModel as ManualPageViewModel;
    public bool ShowBackButton => SelectedPage.ParentKey is not null;
    public string PageTitle => SelectedPage.Title;
    public string PageDescription => SelectedPage.Description;

    public string Breadcrumb
    {
        get
        {
            var parent = SelectedPage.ParentKey;
            // A page with a ParentKey shows "parent title / own title"; First throws if no page
            // has that parent key.
            return parent is null
                ? SelectedPage.Title
                : $"{Pages.First(page => page.Key == parent).Title} / {SelectedPage.Title}";
        }
    }

    public ShellPage SelectedPage
    {
        get => _selectedPage;
        private set
        {
            // Selecting the same page returns early, so nothing is re-notified and the toast is
            // kept.
            if (!SetProperty(ref _selectedPage, value))
            {
                return;
            }
            // OnScanReceived ignores scans while the data receive page is shown, so any toast
            // already visible is removed when that page opens.
            if (IsDataReceivePage)
            {
                ClearScanToast();
            }

            OnPropertyChanged(nameof(PageTitle));
            OnPropertyChanged(nameof(PageDescription));
            OnPropertyChanged(nameof(ShowBackButton));
            OnPropertyChanged(nameof(Breadcrumb));
            OnPropertyChanged(nameof(IsSettingsPage));
            OnPropertyChanged(nameof(IsManualPage));
            OnPropertyChanged(nameof(IsLiveDevicePage));
            OnPropertyChanged(nameof(IsTemplatePage));
            OnPropertyChanged(nameof(IsDataReceivePage));
            OnPropertyChanged(nameof(IsSplitWorkspace));
            OnPropertyChanged(nameof(ShowOverviewWorkspaceNotice));
            OnPropertyChanged(nameof(ShowManualContent));
            OnPropertyChanged(nameof(ShowScrolledPage));
            OnPropertyChanged(nameof(PageContent));
            OnPropertyChanged(nameof(LiveDeviceContent));
            OnPropertyChanged(nameof(TemplateContent));
            OnPropertyChanged(nameof(DataReceiveContent));
            OnPropertyChanged(nameof(ManualContent));
            // Both CanExecute checks depend on history and the selected page's ParentKey.
            BackCommand.RaiseCanExecuteChanged();
            ForwardCommand.RaiseCanExecuteChanged();
        }
    }

    public void Navigate(string key)
    {
        // These keys are settings sections. For example, Navigate("support") targets the
        // "settings" page and then opens the "support" section.
        var sectionKey = key is "local-data" or "support" or "discovery-filter" or "about"
            or "preview-options" or "receive-save"
            ? key
            : null;
        if (sectionKey is not null) key = "settings";
        var page = Pages.FirstOrDefault(candidate => candidate.Key == key);
        // Unknown keys are ignored.
        if (page is null)
        {
            return;
        }
        // The preview-options section is reachable only when the settings view model has
        // ShowDeveloperTests set; otherwise the request is dropped.
        if (sectionKey == "preview-options"
            && page.ViewModel is not SettingsPageViewModel { ShowDeveloperTests: true })
        {
            return;
        }

        // When settings is already shown, only the section is opened, and history is left
        // unchanged.
        if (page == SelectedPage)
        {
            if (sectionKey is not null
                && page.ViewModel is SettingsPageViewModel settings)
            {
                settings.OpenSection(sectionKey);
            }
            return;
        }
        // Only a plain "settings" request may suspend a template; section deep links go through
        // the normal leave check.
        NavigateFromCurrent(page, allowSettingsVisit: sectionKey is null && key == "settings", () =>
        {
            // The current page must be pushed before ShowPage replaces SelectedPage.
            _backHistory.Push(SelectedPage);
            _forwardHistory.Clear();
            ShowPage(page);
            if (sectionKey is not null && page.ViewModel is SettingsPageViewModel settings)
            {
                settings.OpenSection(sectionKey);
            }
        });
    }

    public void RequestClose(Action approved)
    {
        // The current page's leave check runs first; a suspended template that still requires
        // confirmation is then shown and asked before the exit check.
        GuardLeave(() =>
        {
            if (_suspendedTemplate?.ViewModel is TemplatePageViewModel { RequiresLeaveConfirmation: true } template)
            {
                ShowPage(_suspendedTemplate);
                template.TryLeave(() => ConfirmWorkspaceExit(approved));
                return;
            }

            ConfirmWorkspaceExit(approved);
        });
    }

    private void ConfirmWorkspaceExit(Action approved)
    {
        var impact = _exitImpact();
        // No impact text means the close proceeds immediately, without a dialog.
        if (string.IsNullOrEmpty(impact))
        {
            approved();
            return;
        }

        // The toast is removed, and OnScanReceived ignores scans while the confirmation is
        // visible.
        ClearScanToast();
        ExitDescription = impact + UiText.Get("。退出将关闭活动会话、停止任务并释放会话数据。已导出的文件保留在原位置。");
        _approvedExit = approved;
        ShowExitConfirmation = true;
    }

    private void CancelExit()
    {
        _approvedExit = null;
        ShowExitConfirmation = false;
    }

    private void GuardLeave(Action continuation)
    {
        // Template and settings view models get the continuation through TryLeave and decide when
        // to run it; other pages continue at once.
        if (SelectedPage.ViewModel is TemplatePageViewModel template)
        {
            template.TryLeave(continuation);
        }
        else if (SelectedPage.ViewModel is SettingsPageViewModel settings)
        {
            settings.TryLeave(continuation);
        }
        else
        {
            continuation();
        }
    }

    private void NavigateFromCurrent(
        ShellPage target,
        bool allowSettingsVisit,
        Action navigate)
    {
        // A suspendable template moving to plain settings skips its leave check and is remembered
        // in _suspendedTemplate, so its state stays open.
        if (allowSettingsVisit
            && target.Key == "settings"
            && SelectedPage.ViewModel is TemplatePageViewModel { CanSuspendForSettings: true })
        {
            _suspendedTemplate = SelectedPage;
            navigate();
            return;
        }

        GuardLeave(navigate);
    }

    private void ShowPage(ShellPage page)
    {
        // Returning to the suspended template ends the suspension.
        if (page == _suspendedTemplate) _suspendedTemplate = null;
        if (page.ViewModel is OfflineDeliveryPageViewModel offline) offline.Refresh();
        // Offline delivery is refreshed and settings is activated before SelectedPage changes, so
        // bindings read the updated state.
        if (page.ViewModel is SettingsPageViewModel settings) settings.Activate();
        SelectedPage = page;
    }

    /// <summary>
    /// Uses the top of the back stack if there is one, otherwise the parent page; for example, a
    /// child page opened with empty history goes back to its parent.
    /// </summary>
    private ShellPage? BackTarget =>
        _backHistory.TryPeek(out var page)
            ? page
            : Pages.FirstOrDefault(candidate => candidate.Key == SelectedPage.ParentKey);

    private void GoBack()
    {
        if (BackTarget is not { } previous)
        {
            return;
        }
        NavigateFromCurrent(previous, allowSettingsVisit: true, () =>
        {
            // TryPop allows for a back target that came from ParentKey while the stack was empty.
            _backHistory.TryPop(out _);
            _forwardHistory.Push(SelectedPage);
            ShowPage(previous);
        });
    }

    private void GoForward()
    {
        if (!_forwardHistory.TryPeek(out var next))
        {
            return;
        }
        NavigateFromCurrent(next, allowSettingsVisit: true, () =>
        {
            _forwardHistory.Pop();
            _backHistory.Push(SelectedPage);
            ShowPage(next);
        });
    }

    private void OnLanguageChanged(object? sender, EventArgs args)
    {
        // Search items are rebuilt because page titles are resolved through UiText and change with
        // the language.
        SearchItems = ShellPageSearchItem.Create(Pages);
        OnPropertyChanged(nameof(SearchItems));
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageDescription));
        OnPropertyChanged(nameof(Breadcrumb));
        OnPropertyChanged(nameof(WorkspaceLabel));
        foreach (var page in Pages)
        {
            // Only the page types listed here are told to refresh their text.
            switch (page.ViewModel)
            {
                case LiveDevicePageViewModel view: view.RefreshLanguage(); break;
                case DevicePageViewModel view: view.RefreshLanguage(); break;
                case TemplatePageViewModel view: view.RefreshLanguage(); break;
                case DataReceivePageViewModel view: view.RefreshLanguage(); break;
                case SettingsPageViewModel view: view.RefreshLanguage(); break;
                case ManualPageViewModel view: view.RefreshLanguage(); break;
                case DiagnosticsPageViewModel view: view.RefreshLanguage(); break;
                case OfflineDeliveryPageViewModel view: view.RefreshLanguage(); break;
            }
        }
    }

    private void OnScanReceived(object? sender, LiveDeviceScanNotification scan) =>
        RunOnUiThread(() =>
        {
            // The action may be posted and run later, so disposal, the current page, the exit
            // dialog and whether the session is still live are checked again at run time.
            if (_disposed || IsDataReceivePage || ShowExitConfirmation
                || _scanToastTimer is null || !IsCurrentSession(scan.Session)) return;
            var text = scan.Text.Trim();
            // A non-empty Bluetooth name is preferred; otherwise the device display name is used.
            var name = scan.Session.BluetoothName is { Length: > 0 } bluetoothName
                ? bluetoothName
                : scan.Session.Device.DisplayName;
            _scanToastTimer.Stop();
            _scanToastSession = scan.Session;
            // Blank scan text is replaced by a localized placeholder.
            ActiveScanToast = new ScanToast(name, text.Length == 0 ? UiText.Get("收到扫码") : text);
            _scanToastTimer.Start();
        });

    private void OnLiveDevicesChanged(object? sender, EventArgs args) =>
        RunOnUiThread(() =>
        {
            if (_scanToastSession is { } session && !IsCurrentSession(session))
            {
                ClearScanToast();
            }
        });

    private bool IsCurrentSession(DeviceSession session) =>
        _liveDevices?.Devices.Any(device => ReferenceEquals(device.Session, session)) == true;

    private static void RunOnUiThread(Action action)
    {
        // Runs inline on the UI thread; from any other thread the action is posted asynchronously
        // to the UI dispatcher.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.UIThread.Post(action);
        }
    }

    private void OnScanToastExpired(object? sender, EventArgs args) =>
        ClearScanToast();

    private void ClearScanToast()
    {
        // The null-conditional call lets this run when no timer was created.
        _scanToastTimer?.Stop();
        _scanToastSession = null;
        ActiveScanToast = null;
    }

    public void Dispose()
    {
        // A second call does nothing; events are unhooked and the toast is cleared before the
        // workspace is stopped and the pages are disposed.
        if (_disposed) return;
        _disposed = true;
        UiText.LanguageChanged -= OnLanguageChanged;
        if (_liveDevices is not null)
        {
            _liveDevices.ScanReceived -= OnScanReceived;
            _liveDevices.Changed -= OnLiveDevicesChanged;
        }

        if (_scanToastTimer is not null)
        {
            _scanToastTimer.Tick -= OnScanToastExpired;
        }
        ClearScanToast();

        _stopWorkspace();
        foreach (var page in Pages)
        {
            (page.ViewModel as IDisposable)?.Dispose();
        }
    }
}
