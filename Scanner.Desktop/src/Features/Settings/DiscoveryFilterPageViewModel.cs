/*
 * Keeps an editable draft of the discovery filter, made of an enabled flag and newline-separated
 * keywords, and compares it with the policy saved in WorkspacePreferences. Save parses the draft
 * with DeviceDiscoveryPolicy.FromInput and stores it, and an ArgumentException becomes the status
 * text instead. TryLeave runs its continuation at once when nothing is unsaved. Otherwise it parks
 * the continuation until ConfirmDiscardCommand or CancelDiscardCommand answers the prompt. Every
 * change to the draft or to the saved policy re-raises IsDirty and DraftState and clears the
 * status.
 */
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using Scanner.Domain.Device;

namespace Scanner.Desktop.Features.Settings;

public sealed class DiscoveryFilterPageViewModel : ObservableObject
{
    private readonly WorkspacePreferences _preferences;
    private bool _enabled;
    private string _keywords = "";
    private bool _showDiscardConfirmation;
    private WorkspaceMessage _status;
    /// <summary>
    /// Continuation waiting on the discard prompt; null when nothing is waiting.
    /// </summary>
    private Action? _pendingLeave;

    public DiscoveryFilterPageViewModel(WorkspacePreferences preferences, Action<string> navigate)
    {
        _preferences = preferences;
        SaveCommand = new RelayCommand(() =>
        {
            try
            {
                preferences.DiscoveryFilter = DeviceDiscoveryPolicy.FromInput(Enabled, Keywords);
                // Reloading from the stored policy makes the draft equal to it, so IsDirty reads
                // false after a successful save.
                Refresh();
                // Set after Refresh because Load calls DraftChanged, which clears the status.
                SetStatus(WorkspaceText.Message("筛选已保存。"));
            }
            catch (ArgumentException exception)
            {
                SetStatus(WorkspaceText.Message(exception.Message));
            }
        });
        RestoreDefaultsCommand = new RelayCommand(() => Load(DeviceDiscoveryPolicy.Default));
        CancelCommand = new RelayCommand(() =>
        {
            Refresh();
            navigate("settings");
        });
        ConfirmDiscardCommand = new RelayCommand(() =>
        {
            // The continuation is read and cleared before it runs, and Refresh reverts the draft
            // first, so the next page sees no unsaved state.
            var continuation = _pendingLeave;
            _pendingLeave = null;
            ShowDiscardConfirmation = false;
            Refresh();
            continuation?.Invoke();
        });
        CancelDiscardCommand = new RelayCommand(() =>
        {
            _pendingLeave = null;
            ShowDiscardConfirmation = false;
        });
        OpenDevicesCommand = new RelayCommand(() => navigate("devices"));
        // A change to the saved policy made elsewhere updates only the dirty flags and keeps the
        // user's draft text.
        preferences.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(WorkspacePreferences.DiscoveryFilter))
            {
                DraftChanged();
            }
        };
        Refresh();
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (SetProperty(ref _enabled, value))
            {
                DraftChanged();
            }
        }
    }

    public string Keywords
    {
        get => _keywords;
        set
        {
            // Null is stored as an empty string, so IsDirty never compares against null.
            if (SetProperty(ref _keywords, value ?? ""))
            {
                DraftChanged();
            }
        }
    }

    public string Status => _status.ToString();

    private void SetStatus(WorkspaceMessage value) => SetProperty(ref _status, value, nameof(Status));

    public bool ShowDiscardConfirmation
    {
        get => _showDiscardConfirmation;
        private set => SetProperty(ref _showDiscardConfirmation, value);
    }

    /// <summary>
    /// Keywords are compared as one joined string, so a draft of "a" plus a trailing newline counts
    /// as dirty against a saved list holding only "a".
    /// </summary>
    public bool IsDirty => Enabled != _preferences.DiscoveryFilter.Enabled ||
        Keywords != string.Join(Environment.NewLine, _preferences.DiscoveryFilter.Keywords);

    public string DraftState => IsDirty ? UiText.Get("未保存") : string.Empty;

    public RelayCommand SaveCommand { get; }
    public RelayCommand RestoreDefaultsCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand OpenDevicesCommand { get; }
    public RelayCommand ConfirmDiscardCommand { get; }
    public RelayCommand CancelDiscardCommand { get; }

    public void TryLeave(Action continuation)
    {
        if (!IsDirty)
        {
            continuation();
            return;
        }

        _pendingLeave = continuation;
        ShowDiscardConfirmation = true;
    }

    public void Refresh() => Load(_preferences.DiscoveryFilter);

    internal void RefreshLanguage()
    {
        // Only the text produced by localization lookups is re-raised when the language changes.
        OnPropertyChanged(nameof(DraftState));
        OnPropertyChanged(nameof(Status));
    }

    private void Load(DeviceDiscoveryPolicy policy)
    {
        // Backing fields are set directly, so DraftChanged runs once at the end instead of once
        // per property.
        SetProperty(ref _enabled, policy.Enabled, nameof(Enabled));
        SetProperty(ref _keywords, string.Join(Environment.NewLine, policy.Keywords), nameof(Keywords));
        DraftChanged();
    }

    private void DraftChanged()
    {
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(DraftState));
        SetStatus(default);
    }
}
