using System.ComponentModel;
using System.Runtime.CompilerServices;
using Scanner.Domain.Device;

namespace Scanner.Application.Shared;

/// <summary>
/// Preferences for the current session only; nothing is stored. Every change raises
/// PropertyChanged and then Changed.
/// </summary>
public sealed class WorkspacePreferences : INotifyPropertyChanged
{
    private bool _saveReceivedRecords;
    private bool _hasChosenSavePreference;
    private DeviceDiscoveryPolicy _discoveryFilter = DeviceDiscoveryPolicy.Default;
    private bool _onlyKnownDevices;
    private bool _autoConnect;
    private int _encodingIndex;
    private int _terminatorIndex;
    private int _retentionIndex;

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? Changed;

    /// <summary>
    /// Setting it also records that a choice was made, even when the value stays the same.
    /// </summary>
    public bool SaveReceivedRecords
    {
        get => _saveReceivedRecords;
        set
        {
            var chose = !_hasChosenSavePreference;
            _hasChosenSavePreference = true;
            if (!Set(ref _saveReceivedRecords, value) && chose) Raise(nameof(HasChosenSavePreference));
        }
    }

    public bool HasChosenSavePreference => _hasChosenSavePreference;

    public DeviceDiscoveryPolicy DiscoveryFilter { get => _discoveryFilter; set => Set(ref _discoveryFilter, value); }

    public bool OnlyKnownDevices { get => _onlyKnownDevices; set => Set(ref _onlyKnownDevices, value); }

    public bool AutoConnect { get => _autoConnect; set => Set(ref _autoConnect, value); }

    public int EncodingIndex { get => _encodingIndex; set => Set(ref _encodingIndex, value); }

    public int TerminatorIndex { get => _terminatorIndex; set => Set(ref _terminatorIndex, value); }

    public int RetentionIndex { get => _retentionIndex; set => Set(ref _retentionIndex, value); }

    /// <summary>
    /// Restores the defaults and forgets the save choice, raising the events for each property.
    /// </summary>
    public void Reset()
    {
        _saveReceivedRecords = false;
        _hasChosenSavePreference = false;
        Raise(nameof(SaveReceivedRecords));
        Raise(nameof(HasChosenSavePreference));
        DiscoveryFilter = DeviceDiscoveryPolicy.Default;
        OnlyKnownDevices = false;
        AutoConnect = false;
        EncodingIndex = 0;
        TerminatorIndex = 0;
        RetentionIndex = 0;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    private void Raise(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
