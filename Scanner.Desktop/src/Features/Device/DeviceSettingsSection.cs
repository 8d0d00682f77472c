/*
 * Presents device configuration entries as bindable rows grouped into collapsible sections. Each
 * LiveDeviceSettingRow wraps one configuration entry. It shows a toggle, a choice list or a
 * text/integer input, depending on the value kind, write permission and what has been read. User
 * edits become writes through the workspace, with an optional confirmation step for risky entries.
 * After a result arrives, the editor is reset to the last reading and the derived display
 * properties are re-raised. A language refresh swaps only the displayed entry and must not start a
 * write.
 */
using Scanner.Application.Features.Device;
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using Scanner.Domain.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Scanner.Desktop.Features.Device;

public class DeviceSettingsSection : ObservableObject
{
 private bool _isExpanded;

 public DeviceSettingsSection(string title)
 {
  // Sections start expanded.
  _isExpanded=true;
  Title=title;
 }

 public string Title{ get; }

 internal Action? ExpansionChanged{ get; init; }

 public bool IsExpanded
 {
  get=>_isExpanded;
  // ExpansionChanged fires only when the value actually changes, because SetProperty returns false
  // for an equal value.
  set{if(SetProperty(ref _isExpanded,value)) ExpansionChanged?.Invoke();}
 }
}

public sealed class DeviceConfigurationSection:DeviceSettingsSection
{
 public DeviceConfigurationSection(string title,IReadOnlyList<LiveDeviceSettingRow> rows):base(title)=>
  Rows=rows;

 public IReadOnlyList<LiveDeviceSettingRow> Rows{ get; }
}

public sealed class DeviceSymbologySection:DeviceSettingsSection
{
 public DeviceSymbologySection(string title,IReadOnlyList<DeviceConfigurationSection> families):base(title)=>
  Families=families;

 public IReadOnlyList<DeviceConfigurationSection> Families{ get; }
}

public sealed class LiveDeviceSettingRow:ObservableObject
{
 private readonly LiveDeviceWorkspace _workspace;
 private readonly LiveDevice _device;
 private readonly DeviceSession _session;
 /// <summary>
 /// Evaluated on every CanEdit read, so its changes reach bindings only through
 /// RefreshAvailability.
 /// </summary>
 private readonly Func<bool> _canInteract;
 /// <summary>
 /// Receives the entry, a display label and a callback that performs the write once the user
 /// confirms.
 /// </summary>
 private readonly Action<DeviceConfigurationEntry,string,Action> _confirmWrite;
 private DeviceConfigurationOption? _selectedChoice;
 private DeviceConfigurationResult? _result;
 private WorkspaceMessage? _progress;
 private WorkspaceMessage? _validationFeedback;
 private bool _refreshingLanguage;
 private string _valueDraft=string.Empty;

 internal LiveDeviceSettingRow(
  LiveDeviceWorkspace workspace,
  LiveDevice device,
  DeviceSession session,
  DeviceConfigurationEntry entry,
  Func<bool> canInteract,
  Action<DeviceConfigurationEntry,string,Action> confirmWrite)
 {
  _workspace=workspace;
  _device=device;
  _session=session;
  _canInteract=canInteract;
  _confirmWrite=confirmWrite;
  Entry=entry;
  DisplayEntry=entry;
 }

 /// <summary>
 /// Entry stays fixed and drives permissions, value kind, risk and validation. DisplayEntry is
 /// swapped by RefreshLanguage and supplies the visible names, choices, hints and unavailable
 /// reason.
 /// </summary>
 internal DeviceConfigurationEntry Entry{ get; }
 internal DeviceConfigurationEntry DisplayEntry{ get; private set; }

 public string Name
  =>DisplayEntry.Name;

 public IReadOnlyList<DeviceConfigurationOption> Choices
  =>DisplayEntry.Choices;

 internal bool CanRead
  =>_session.HasKnownFirmware&&Entry.CanRead;

 public bool CanWrite
  =>_session.HasKnownFirmware&&Entry.CanWrite;

 /// <summary>
 /// The toggle appears only for on/off settings whose value was read from the device; a value known
 /// only from a confirmed write falls back to the choice list.
 /// </summary>
 public bool ShowToggle
  =>CanWrite&&Entry.ValueKind==DeviceConfigurationValueKind.Boolean
   &&ActualValue is not null;

 public bool ShowChoices
  =>CanWrite&&Choices.Count>0&&!ShowToggle;

 public bool ShowValueInput
  =>CanWrite&&IsValueInput;

 /// <summary>
 /// False while a write is in flight, because _progress is set for its duration.
 /// </summary>
 public bool CanEdit
  =>_progress is null
   &&_canInteract()
   &&_workspace.CanConfigure(_device,_session,Entry,true);

 public string ValueInputHint
  =>UiText.Format($"{(string.IsNullOrWhiteSpace(DisplayEntry.ValueHint)?ValueRequirement.ToString():DisplayEntry.ValueHint)} 按 Enter 写入。");

 /// <summary>
 /// Only a reading refreshed from the device counts. A value known from a confirmed write yields
 /// null.
 /// </summary>
 private string? ActualValue
  =>_result?.Reading is{Source:DeviceConfigurationValueSource.SdkTypedRefresh} reading?
   reading.Value:null;

 private bool IsValueInput
  =>Entry.ValueKind is DeviceConfigurationValueKind.Text
   or DeviceConfigurationValueKind.Integer;

 private WorkspaceMessage ValueRequirement=>Entry.ValueKind!=
  DeviceConfigurationValueKind.Integer
  ?WorkspaceText.Message("请输入非空的可打印 ASCII 文本。")
  :WorkspaceText.FormatMessage(
   $"请输入 {Entry.MinimumInteger} 到 {Entry.MaximumInteger} 之间的整数。");

 public DeviceConfigurationOption? SelectedChoice
  =>_selectedChoice;

 /// <summary>
 /// A null selection or a non-true BooleanValue gives false.
 /// </summary>
 public bool BooleanTarget
  =>SelectedChoice?.BooleanValue==true;

 public string ValueDraft
 {
  get=>_valueDraft;
  set
  {
   // Editing the draft clears stale validation feedback, but only when the text actually changed.
   if(SetProperty(ref _valueDraft,value??string.Empty)&&
    _validationFeedback is not null)
   {
    _validationFeedback=null;
    OnPropertyChanged(nameof(Description));
   }
  }
 }

 public string Description
 {
  get
  {
   // The description joins up to three lines: the value state, the write-unavailable reason and
   // feedback. Null or empty parts are dropped.
   string? settingState=_result?.Reading is{} reading
    ?reading.Source
      ==DeviceConfigurationValueSource.SdkTypedRefresh
     ?UiText.Format(
      $"当前值：{DisplayValue(reading.Value)}（设备读取于 {reading.Timestamp.ToLocalTime():HH:mm:ss}）")
     :UiText.Format(
      $"当前值未知 · 上次确认写入：{DisplayValue(reading.Value)}（{reading.Timestamp.ToLocalTime():HH:mm:ss}）")
    :!_session.HasKnownFirmware
     ?UiText.Get("未能读取固件版本，请重新连接后再试。")
     :CanRead
      ?UiText.Get("当前值未知")
      :null;
   // Feedback priority: an in-flight write message, then a validation error, then the last
   // result's message.
   string? feedback=_progress?.ToString()??_validationFeedback?.ToString()
    ??_result?.Message;
   return string.Join("\n",
    new[] { settingState,DisplayEntry.WriteUnavailableReason,feedback }
     .Where(part=>!string.IsNullOrEmpty(part)));
  }
 }

 private string DisplayValue(string value)
 {
  // An empty value gets a visible label instead of a blank. Other values show a matching choice
  // label, or the raw value if none matches.
  if (value.Length == 0)
   return UiText.Get("空文本");
  return Choices.FirstOrDefault(choice => choice.Value == value)?.Label
   ?? value;
 }

 internal void RefreshLanguage(DeviceConfigurationEntry entry)
 {
  // While set, SelectChoice ignores the selection changes the UI raises as Choices is replaced, so
  // a language switch cannot trigger a write.
  _refreshingLanguage=true;
  try
  {
   var selectedValue=_selectedChoice?.Value;
   DisplayEntry=entry;
   // The new entry's options are different objects, so the selection is matched by Value. With no
   // match it becomes null.
   _selectedChoice=Choices.FirstOrDefault(choice=>choice.Value==selectedValue);
   OnPropertyChanged(nameof(Name));
   OnPropertyChanged(nameof(Choices));
   OnPropertyChanged(nameof(SelectedChoice));
   OnPropertyChanged(nameof(ValueInputHint));
   OnPropertyChanged(nameof(Description));
  }finally
  {
   _refreshingLanguage=false;
  }
 }

 internal void ApplyResult(DeviceConfigurationResult result)
 {
  _validationFeedback=null;
  _result=result;
  RefreshValue();
 }

 internal void SelectBoolean(bool value)
 {
  if(ShowToggle)
  {
   // Maps the toggle state to the first choice whose BooleanValue matches. If none matches,
   // nothing happens.
   var choice=Choices.FirstOrDefault(candidate=>
    candidate.BooleanValue==value);
   if(choice is not null)
    SelectChoice(choice);
  }
 }

 internal void SelectChoice(DeviceConfigurationOption choice)
 {
  if(_refreshingLanguage||ReferenceEquals(SelectedChoice,choice))
   return;
  // The choice must be one of the current option instances. Rejected selections are reverted
  // through a posted call so the revert runs after the UI finishes its own selection update.
  if(!CanEdit||!Choices.Any(candidate=>ReferenceEquals(candidate,choice)))
  {
   global::Avalonia.Threading.Dispatcher.UIThread.Post(RestoreEditorValue);
   return;
  }

  SubmitValue(choice.Value,choice.Label);
 }

 internal void CommitValue()
 {
  if(!ShowValueInput||!CanEdit)
   return;
  string submitted=ValueDraft;
  // Normalization example: " 007 " trims to "007", parses with NumberStyles.None and becomes "7".
  // Signed input such as "-5" fails to parse and reaches AcceptsTarget unchanged.
  if(Entry.ValueKind==DeviceConfigurationValueKind.Integer&&
   int.TryParse(submitted.Trim(),System.Globalization.NumberStyles.None,
    System.Globalization.CultureInfo.InvariantCulture,
    out int normalized))
   submitted=normalized.ToString(
    System.Globalization.CultureInfo.InvariantCulture);

  if(!Entry.AcceptsTarget(submitted))
  {
   _validationFeedback=ValueRequirement;
   OnPropertyChanged(nameof(Description));
   return;
  }

  // Submitting the value already held by the result skips the write and only resets the editor.
  if(submitted==_result?.Reading?.Value)
  {
   RestoreEditorValue();
   return;
  }

  SubmitValue(submitted,submitted);
 }

 private void SubmitValue(string value,string label)
 {
  // Only Normal-risk entries write immediately. Every other risk level needs confirmation first.
  if(Entry.Risk==DeviceConfigurationRisk.Normal)
  {
   // The task is not awaited here. Progress and outcome are reported through property
   // notifications.
   WriteAsync(value);
   return;
  }

  // The editor reverts at once, so it shows the current value until the user confirms. The
  // callback rechecks CanEdit because state can change while confirmation is pending.
  global::Avalonia.Threading.Dispatcher.UIThread.Post(RestoreEditorValue);
  _confirmWrite(Entry,label,()=>
  {
   if(CanEdit)
    WriteAsync(value);
  });
 }

 private async Task WriteAsync(string target)
 {
  if(!_workspace.CanConfigure(_device,_session,Entry,true))
   return;

  _validationFeedback=null;
  _progress=WorkspaceText.Message("正在写入…");
  // While the write runs, the editor shows the target value. The finally block resets it to
  // whatever the result then holds.
  SetEditorValue(target);
  OnPropertyChanged(nameof(Description));
  try
  {
   var result=await _workspace.WriteConfigurationAsync(
    _device,_session,Entry,target);
   // A null result keeps the previous result.
   if(result is not null)
    _result=result;
  }finally
  {
   // Progress is cleared even if the write throws, so CanEdit can become true again.
   _progress=null;
   RefreshValue();
  }
 }

 private void RefreshValue()
 {
  RestoreEditorValue();
  OnPropertyChanged(nameof(Description));
  OnPropertyChanged(nameof(ShowToggle));
  OnPropertyChanged(nameof(ShowChoices));
  RefreshAvailability();
 }

 private void RestoreEditorValue()
  =>SetEditorValue(_result?.Reading?.Value);

 private void SetEditorValue(string? value)
 {
  // Text and integer rows edit through ValueDraft. Assigning it also clears validation feedback
  // when the text changes.
  if(IsValueInput)
  {
   ValueDraft=value??"";
   return;
  }

  // A null value or one with no matching choice clears the selection.
  _selectedChoice=Choices.FirstOrDefault(choice=>choice.Value==value);
  OnPropertyChanged(nameof(SelectedChoice));
  OnPropertyChanged(nameof(BooleanTarget));
 }

 /// <summary>
 /// Re-raises CanEdit so bindings re-evaluate the interaction and workspace checks, which raise no
 /// notifications of their own.
 /// </summary>
 internal void RefreshAvailability()
  =>OnPropertyChanged(nameof(CanEdit));
}
