/*
 * View-model types for the device screen: a record for quick-action options, a scan-test log row,
 * and an editor for one device setting. The editor writes in two steps. BeginWriteCommand
 * validates and snapshots Value, ConfirmWriteCommand hands that snapshot to the shared
 * DeviceWorkspace, and CancelWriteCommand hides the prompt or cancels a write in progress.
 * Connection, busy flag and per-key results are read live from the workspace, so bound properties
 * only update when the owner calls RefreshOperation after workspace changes and RefreshLanguage
 * after a language switch.
 */
using System.Windows.Input;
using Scanner.Application.Features.Device;
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using Scanner.Domain.Device;
using static Scanner.Desktop.Localization.UiText;

namespace Scanner.Desktop.Features.Device;

public sealed record DeviceActionOption(DeviceQuickAction Action, string Label, string Description);

public sealed class ScanTestItem : ObservableObject
{
    /// <summary>
    /// The message is kept as a WorkspaceMessage rather than a string, so Detail is rebuilt through
    /// ToString each time RefreshLanguage raises a change.
    /// </summary>
    private WorkspaceMessage _detail;

    public ScanTestItem(string time, string content, WorkspaceMessage detail)
    {
        _detail = detail;
        Time = time;
        Content = content;
    }

    public string Time { get; }
    public string Content { get; }
    public string Detail => _detail.ToString();
    internal void RefreshLanguage() => OnPropertyChanged(nameof(Detail));
}

// Device setting editor
public sealed class DeviceSettingEditor : ObservableObject
{
    private readonly DeviceWorkspace _workspace;
    private string _value;
    private bool _showWriteConfirmation;
    private bool _simulateWriteFailure;
    private string _error = "";
    private string _preparedValue = "";

    public DeviceSettingEditor(DeviceSettingDefinition definition, DeviceWorkspace workspace)
    {
        Definition = definition;
        _workspace = workspace;
        _value = definition.SuggestedValue;
        // Copying Value into _preparedValue fixes what will be written at the moment the prompt
        // opens.
        BeginWriteCommand = new RelayCommand(() =>
        {
            if (!CanWrite || !Validate())
            {
                return;
            }
            _preparedValue = Value;
            ShowWriteConfirmation = true;
            OnPropertyChanged(nameof(ConfirmationText));
        });
        // The guard checks ShowWriteConfirmation and CanWrite again, because the command can fire
        // after the prompt was hidden or the workspace became busy. The failure flag is read and
        // cleared before the await, so it applies to exactly one write.
        ConfirmWriteCommand = new AsyncRelayCommand(async () =>
        {
            if (!ShowWriteConfirmation || !CanWrite)
            {
                return;
            }
            ShowWriteConfirmation = false;
            var shouldFail = SimulateWriteFailure;
            SimulateWriteFailure = false;
            await workspace.WriteSettingAsync(
                Definition.EntryKey,
                _preparedValue,
                shouldFail);
        });
        // The workspace is only asked to cancel when this setting's latest attempt is in the
        // Writing state; otherwise only the prompt is closed.
        CancelWriteCommand = new RelayCommand(() =>
        {
            ShowWriteConfirmation = false;
            if (IsWriting)
            {
                workspace.Cancel();
            }
        });
    }

    public DeviceSettingDefinition Definition { get; }
    public string Label => Scanner.Desktop.Localization.UiText.Get(Definition.Label);
    public string Description => Scanner.Desktop.Localization.UiText.Get(Definition.Description);
    public string Group => Scanner.Desktop.Localization.UiText.Get(Definition.Group);
    public bool IsChoice => Definition.Kind == DeviceSettingKind.Choice;
    public bool IsText => !IsChoice;
    public IReadOnlyList<string> Choices => Definition.Choices;
    public string CurrentValueLabel => Scanner.Desktop.Localization.UiText.Format($"当前值：{Definition.CurrentValue ?? Scanner.Desktop.Localization.UiText.Get("未知")} · 来源：{Definition.CurrentValueSource}");

    public string Value
    {
        get => _value;
        set
        {
            // Null is stored as an empty string, so Validate and DisplayValue never receive null.
            // Any real change hides the prompt, so an outdated prepared value cannot be confirmed.
            if (SetProperty(ref _value, value ?? ""))
            {
                ShowWriteConfirmation = false;
                Validate();
            }
        }
    }

    public string Error
    {
        get => _error;
        private set { if (SetProperty(ref _error, value)) { OnPropertyChanged(nameof(HasError)); } }
    }
    public bool HasError => Error.Length > 0;
    /// <summary>
    /// This value is computed from the workspace on each read and raises no change of its own;
    /// RefreshOperation notifies it.
    /// </summary>
    public bool CanWrite => _workspace.IsConnected && !_workspace.IsBusy;
    /// <summary>
    /// This is true only when an attempt is recorded for this EntryKey and its State is Writing. A
    /// missing entry gives null and therefore false.
    /// </summary>
    public bool IsWriting =>
        _workspace.SettingResults.GetValueOrDefault(Definition.EntryKey) is { State: DeviceSettingAttemptState.Writing };
    public bool ShowWriteConfirmation
    {
        get => _showWriteConfirmation;
        private set => SetProperty(ref _showWriteConfirmation, value);
    }
    public bool SimulateWriteFailure
    {
        get => _simulateWriteFailure;
        set => SetProperty(ref _simulateWriteFailure, value);
    }
    public string ConfirmationText =>
        Scanner.Desktop.Localization.UiText.Format($"确认将“{Label}”模拟写入为“{DisplayValue(_preparedValue)}”？此操作不会发送硬件命令。");
    public string WriteResult
    {
        get
        {
            var attempt = _workspace.SettingResults.GetValueOrDefault(Definition.EntryKey);
            return attempt is null
                ? Scanner.Desktop.Localization.UiText.Get("未模拟写入；真实当前值未知。")
                : Scanner.Desktop.Localization.UiText.Format($"{attempt.Timestamp.ToLocalTime():HH:mm:ss} · {StateLabel(attempt.State)}\n演示目标：{DisplayValue(attempt.TargetValue)}\n{attempt.Message}");
        }
    }

    public ICommand BeginWriteCommand { get; }
    public ICommand ConfirmWriteCommand { get; }
    public ICommand CancelWriteCommand { get; }

    /// <summary>
    /// Definition.Validate returns an error message or null. Null becomes "", so HasError is false
    /// and the method returns true.
    /// </summary>
    public bool Validate()
    {
        Error = Definition.Validate(Value, Scanner.Desktop.Localization.UiText.Format) ?? "";
        return !HasError;
    }

    /// <summary>
    /// An empty value is shown as a placeholder. Choice values go through the localization lookup,
    /// while free text is shown as typed.
    /// </summary>
    internal string DisplayValue(string value) => value.Length == 0
        ? Scanner.Desktop.Localization.UiText.Get("（空）")
        : IsChoice ? Scanner.Desktop.Localization.UiText.Get(value) : value;

    /// <summary>
    /// Hiding the prompt on disconnect keeps it from offering a write that CanWrite would reject.
    /// </summary>
    public void RefreshOperation()
    {
        if (!_workspace.IsConnected)
        {
            ShowWriteConfirmation = false;
        }
        OnPropertyChanged(nameof(CanWrite));
        OnPropertyChanged(nameof(IsWriting));
        OnPropertyChanged(nameof(WriteResult));
    }

    /// <summary>
    /// Validation reruns only while an error is shown, so the message is rebuilt in the new
    /// language. Passing an empty property name notifies every binding on this object.
    /// </summary>
    internal void RefreshLanguage()
    {
        if (HasError)
        {
            Validate();
        }
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Any state not listed here, including ones added later, falls through to the last label.
    /// </summary>
    private static string StateLabel(DeviceSettingAttemptState state) => state switch
    {
        DeviceSettingAttemptState.Validating => Scanner.Desktop.Localization.UiText.Get("校验演示目标"),
        DeviceSettingAttemptState.Writing => Scanner.Desktop.Localization.UiText.Get("演示写入中"),
        DeviceSettingAttemptState.Confirmed => Scanner.Desktop.Localization.UiText.Get("已确认（演示）"),
        DeviceSettingAttemptState.Cancelled => Scanner.Desktop.Localization.UiText.Get("已取消（演示）"),
        DeviceSettingAttemptState.Failed => Scanner.Desktop.Localization.UiText.Get("失败（演示）"),
        _ => Scanner.Desktop.Localization.UiText.Get("校验未通过")
    };
}
