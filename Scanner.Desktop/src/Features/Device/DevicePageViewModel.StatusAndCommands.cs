/*
 * Holds the device page's connection state, its navigation commands and its discovery and cancel
 * state as bindable properties. Settable properties go through SetProperty, so change
 * notifications fire only when a value actually differs. The computed labels and flags are
 * recalculated on each read. The three open commands act only while IsConnected is true; each then
 * chooses a tab, decides whether the settings panel shows, and clears IsBusy. Setting
 * IsDiscovering also copies the new value into IsBusy, and clearing the discovery filter raises
 * notifications for the computed properties it affects.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scanner.Application;
using Scanner.Domain;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using System.Windows.Input;

namespace Scanner.Desktop.Features.Device;

public partial class DevicePageViewModel : ObservableObject
{
    private string _connectionStatus;
    public string ConnectionStatus
    {
        get => _connectionStatus;
        private set => SetProperty(ref _connectionStatus, value);
    }
    private string? _deviceName;
    public string? DeviceName
    {
        get => _deviceName;
        private set => SetProperty(ref _deviceName, value);
    }
    private bool _isConnected;
    public bool IsConnected
    {
        get => _isConnected;
        private set => SetProperty(ref _isConnected, value);
    }
    private string? _deviceDetails;
    public string? DeviceDetails
    {
        get => _deviceDetails;
        private set => SetProperty(ref _deviceDetails, value);
    }
    private ICommand? _openDeviceSettingsCommand;
    /// <summary>
    /// The command is created on first read and then reused, so every binding sees the same command
    /// instance.
    /// </summary>
    public ICommand OpenDeviceSettingsCommand => _openDeviceSettingsCommand ??= new RelayCommand(OpenDeviceSettings);
    /// <summary>
    /// Shows tab 1 with the settings panel visible. The scan test shares tab 1 but hides the panel.
    /// A call while disconnected leaves all state untouched.
    /// </summary>
    private void OpenDeviceSettings()
    {
        if (!IsConnected)
        {
            return;
        }

        ShowDeviceSettings = true;
        SelectedTabIndex = 1;
        IsBusy = false;
    }
    private bool _showDeviceSettings;
    public bool ShowDeviceSettings
    {
        get => _showDeviceSettings;
        private set => SetProperty(ref _showDeviceSettings, value);
    }
    private ICommand? _openScanTestCommand;
    public ICommand OpenScanTestCommand => _openScanTestCommand ??= new RelayCommand(OpenScanTest);
    private void OpenScanTest()
    {
        if (!IsConnected)
        {
            return;
        }

        ShowDeviceSettings = false;
        SelectedTabIndex = 1;
        IsBusy = false;
    }
    private ICommand? _openDiagnosticsCommand;
    public ICommand OpenDiagnosticsCommand => _openDiagnosticsCommand ??= new RelayCommand(OpenDiagnostics);
    /// <summary>
    /// Diagnostics use tab 2 and set ShowDeviceSettings to false, so the settings panel never stays
    /// open over this tab.
    /// </summary>
    private void OpenDiagnostics()
    {
        if (!IsConnected)
        {
            return;
        }

        ShowDeviceSettings = false;
        SelectedTabIndex = 2;
        IsBusy = false;
    }
    /// <summary>
    /// When connected, the device name is appended in parentheses, falling back to
    /// State.DeviceModel if DeviceName is null. For example, a device named X gives the disconnect
    /// text followed by " (X)". When disconnected, only the plain text is returned.
    /// </summary>
    public string DisconnectLabel => IsConnected ? $"{_Text.Get("device.disconnect")} ({DeviceName ?? State.DeviceModel})" : _Text.Get("device.disconnect");
    public ICommand DisconnectCommand { get; private set; }
    private string _cancelLabel = string.Empty;
    public string CancelLabel
    {
        get => _cancelLabel;
        private set => SetProperty(ref _cancelLabel, value);
    }
    public ICommand CancelCommand { get; private set; }
    private bool _canCancel;
    public bool CanCancel
    {
        get => _canCancel;
        private set => SetProperty(ref _canCancel, value);
    }
    private bool _hasOperationFeedback;
    public bool HasOperationFeedback
    {
        get => _hasOperationFeedback;
        private set => SetProperty(ref _hasOperationFeedback, value);
    }
    private string? _statusMessage;
    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }
    private bool _isDiscovering = false;
    public bool IsDiscovering
    {
        get => _isDiscovering;
        private set
        {
            // SetProperty returns true only on a real change, so assigning the same value again
            // does not rewrite IsBusy.
            if (SetProperty(ref _isDiscovering, value))
            {
                OnIsDiscoveringChanged(value);
            }
        }
    }
    private bool _isBusy = false;
    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }
    /// <summary>
    /// The source generator turns this field into the SelectedTabIndex property that the open
    /// commands set.
    /// </summary>
    [ObservableProperty] private int _selectedTabIndex = 0;
    public string DiscoverLabel => IsDiscovering ? _Text.Get("live.discard") : _Text.Get("live.scan");
    private void OnIsDiscoveringChanged(bool value)
    {
        IsBusy = value;
    }
    public ICommand DiscoverCommand { get; private set; }
    /// <summary>
    /// Discovery is offered only when no scan is running and no device is connected.
    /// ClearFilterCommand uses the same rule as its can-execute check.
    /// </summary>
    public bool CanDiscover => !IsDiscovering && !IsConnected;
    private ICommand? _clearFilterCommand;
    public ICommand ClearFilterCommand => _clearFilterCommand ??= new RelayCommand(ClearFilter, () => CanDiscover);
    private void ClearFilter()
    {
        State.ClearDiscoveryFilter();
        // These are computed properties without backing fields, so the filter change has to be
        // announced for each of them here.
        OnPropertyChanged(nameof(DiscoverLabel));
        OnPropertyChanged(nameof(CanDiscover));
        OnPropertyChanged(nameof(LiveTargetSummary));
        QueueDiscoveryFilterAccessibilityUpdate();
    }

    private bool _hasDeviceFilter;
    public bool HasDeviceFilter
    {
        get => _hasDeviceFilter;
        private set => SetProperty(ref _hasDeviceFilter, value);
    }
}
