/*
 * Supplies the bindable state for a guided connection flow on the live device page. This covers
 * found devices and models, a model search with its feedback, per-transport hints, and the setup,
 * search, connect and cancel actions. Stored values notify through SetProperty or generated
 * properties, while most flags are computed on read from them, from State and from the current
 * guide step. GuideModelQuery narrows the model list, and the selected model drives GuideModelText
 * and LiveTargetSummary. LiveDeviceRow is the immutable row shape for found devices.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scanner.Application;
using Scanner.Application.Abstractions;
using Scanner.Application.Features.Device;
using System.Windows.Input;

namespace Scanner.Desktop.Features.Device;

public partial class LiveDevicePageViewModel : ObservableObject
{
    [ObservableProperty] private IReadOnlyList<LiveDeviceRow> _filteredDevices = [];
    private bool _showGuideUsbTroubleshooting;
    public bool ShowGuideUsbTroubleshooting
    {
        get => _showGuideUsbTroubleshooting;
        private set => SetProperty(ref _showGuideUsbTroubleshooting, value);
    }
    private bool _showGuideFilterSummary;
    public bool ShowGuideFilterSummary
    {
        get => _showGuideFilterSummary;
        private set => SetProperty(ref _showGuideFilterSummary, value);
    }
    /// <summary>
    /// True only on the USB troubleshooting path, when nothing has been discovered and the feedback
    /// shows the network-search text.
    /// </summary>
    public bool ShowGuideUsbIdentifyHint => State.ShowUsbSpecificTroubleshooting
        && Discoveries.Count == 0
        && Discoveries.All(d => !d.IsSelectable)
        && GuideModelFeedback == _Text.Get("live.guide.model.searchNetwork");
    public bool GuideHasDevices => GuideDevices.Count > 0;
    /// <summary>
    /// The picker needs no pending connection, at least one found device, and the guide on step 3
    /// or 4. The `or` pattern tests GuideManualFlow against both steps.
    /// </summary>
    public bool ShowGuideModelPicker => ConnectionPendingGuide is null
        && GuideCanChooseModel
        && GuideDevices.Count > 0
        && GuideManualFlow is GuidedManualStep.GuideStep3 or GuidedManualStep.GuideStep4;
    [ObservableProperty] private DeviceDiscoveryModel? _selectedGuideModel;
    private IReadOnlyList<LiveDeviceRow> _guideDevices = [];
    public IReadOnlyList<LiveDeviceRow> GuideDevices
    {
        get => _guideDevices;
        private set => SetProperty(ref _guideDevices, value);
    }
    [ObservableProperty] private LiveDeviceRow? _selectedGuideDevice;
    public bool GuideHasAlternateModels => FilteredGuideModels.Count > 1;
    /// <summary>
    /// The model can be changed when devices were found, or without them when both setup and search
    /// are available. GuideCanChooseModel combines this with its own devices check.
    /// </summary>
    public bool GuideCanChangeModel => GuideHasDevices || (GuideCanShowSetup && GuideCanSearch);
    [ObservableProperty] private string _guideModelQuery = string.Empty;
    public bool GuideCanChooseModel => GuideHasDevices || GuideCanChangeModel;
    /// <summary>
    /// Requires found devices, more than one model in the filtered list, and feedback that is set
    /// but differs from the confirm-change text.
    /// </summary>
    public bool GuideIsChangingModel => GuideHasDevices && GuideHasAlternateModels && GuideModelFeedback is not null && GuideModelFeedback != App.Text.Get("live.model.confirmChange");
    /// <summary>
    /// A blank or whitespace query returns GuideModels itself. Otherwise a new array of models that
    /// pass IsMatchingGuideModel is built on each read.
    /// </summary>
    public IReadOnlyList<DeviceDiscoveryModel> FilteredGuideModels => string.IsNullOrWhiteSpace(GuideModelQuery)
        ? GuideModels
        : GuideModels.Where(IsMatchingGuideModel).ToArray();
    /// <summary>
    /// Under search-match feedback, any filtered model counts. Otherwise a filtered model must
    /// share GuideModelText's display name. For example, the selected model must still pass the
    /// query to count.
    /// </summary>
    public bool GuideHasMatchingModels => GuideModelFeedback == _Text.Get("live.guide.model.searchMatch")
        ? FilteredGuideModels.Count > 0
        : FilteredGuideModels.Any(m => DisplayName(m) == GuideModelText);
    private string? _guideModelFeedback;
    public string? GuideModelFeedback
    {
        get => _guideModelFeedback;
        private set => SetProperty(ref _guideModelFeedback, value);
    }
    public string GuideModelText => SelectedGuideModel is { } model ? DisplayName(model) : _Text.Get("live.guide.model.notSupported");
    /// <summary>
    /// Once the model is confirmed, the connect label is joined with a middle dot, as in "model ·
    /// connect label". Before that, only the model text appears.
    /// </summary>
    public string LiveTargetSummary => State.GuideModelConfirmed
        ? $"{GuideModelText} · {GuideConnectLabel}"
        : GuideModelText;
    public bool IsUsbGuide => State.ConnectionMethod == ConnectionMethod.Usb;
    private ICommand? _openManualCommand;
    public ICommand OpenManualCommand => _openManualCommand ??= new RelayCommand(OpenManual);
    private void OpenManual() => LiveDeviceViewModel.OpenOfficialManual(SelectedGuideDevice, Status, IsGuidedWorkflow);
    private ICommand? _openDiscoveryFilterCommand;
    public ICommand OpenDiscoveryFilterCommand => _openDiscoveryFilterCommand ??= new RelayCommand(OpenDiscoveryFilter);
    private void OpenDiscoveryFilter()
    {
        ShowDiscoveryFilterDialog = true;
        Status = _Text.Get("live.device.filteringChoose");
    }
    public bool IsBluetoothGuide => State.ConnectionMethod == ConnectionMethod.Bluetooth;
    private string? _guideCodeFeedback;
    public string? GuideCodeFeedback
    {
        get => _guideCodeFeedback;
        private set => SetProperty(ref _guideCodeFeedback, value);
    }
    /// <summary>
    /// True only for USB. For a transport that is neither USB nor Bluetooth, both this and
    /// GuideBluetoothCodesAvailable are false.
    /// </summary>
    public bool GuideBluetoothCodesUnavailable => State.ConnectionMethod == ConnectionMethod.Usb;
    public bool GuideBluetoothCodesAvailable => IsBluetoothGuide;
    [ObservableProperty] private Bitmap? _bluetoothModeCode;
    [ObservableProperty] private Bitmap? _bluetoothConfigurationCode;
    private bool _guideCanChooseDevice;
    public bool GuideCanChooseDevice
    {
        get => _guideCanChooseDevice;
        private set => SetProperty(ref _guideCanChooseDevice, value);
    }
    public ICommand GuideShowSetupCommand { get; private set; }
    private bool _guideCanShowSetup;
    public bool GuideCanShowSetup
    {
        get => _guideCanShowSetup;
        private set => SetProperty(ref _guideCanShowSetup, value);
    }
    private string _guideSearchLabel = string.Empty;
    public string GuideSearchLabel
    {
        get => _guideSearchLabel;
        private set => SetProperty(ref _guideSearchLabel, value);
    }
    public ICommand GuideSearchCommand { get; private set; }
    private bool _guideCanSearch;
    public bool GuideCanSearch
    {
        get => _guideCanSearch;
        private set => SetProperty(ref _guideCanSearch, value);
    }
    private string _guideConnectLabel = string.Empty;
    public string GuideConnectLabel
    {
        get => _guideConnectLabel;
        private set => SetProperty(ref _guideConnectLabel, value);
    }
    public ICommand GuideConnectCommand { get; private set; }
    private bool _guideCanConnect;
    public bool GuideCanConnect
    {
        get => _guideCanConnect;
        private set => SetProperty(ref _guideCanConnect, value);
    }
    public ICommand GuideCancelConnectionCommand { get; private set; }
    /// <summary>
    /// The generator exposes this method as GuideSwitchModelCommand. A null model or a pending
    /// connection leaves the selection unchanged.
    /// </summary>
    [RelayCommand]
    private void GuideSwitchModel(DeviceDiscoveryModel? model)
    {
        if (ConnectionPendingGuide is not null || model is null) { return; }
        SelectedGuideModel = model;
    }
}
/// <summary>
/// The row is immutable once built. The constructor's source argument is stored as Transport, while
/// transportLabel is kept separately as TransportLabel.
/// </summary>
public class LiveDeviceRow(string name, string status, string source, string transportLabel)
{
    public string Name { get; } = name;
    public string Status { get; } = status;
    public string TransportLabel { get; } = transportLabel;
    public string Transport { get; } = source;
}
