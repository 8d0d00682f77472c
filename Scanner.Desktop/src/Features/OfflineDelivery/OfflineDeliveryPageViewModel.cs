/*
 * Backs a page that turns a template's targets into a checked, text-only offline delivery preview.
 * Templates come from a shared TemplateWorkspace, and each target becomes an editable row. Any
 * edit to a row, the title, the scope or the copies clears the current preview. The preview
 * command parses the input, builds a plan through OfflineDeliveryRules and renders a manifest, and
 * export and copy only pass on that manifest. Each preview, save and copy is recorded in the
 * workspace history. The constructor subscribes to workspace events, so Dispose must be called to
 * release them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Scanner.Application.Features.OfflineDelivery;
using Scanner.Application.Features.Template;
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using Scanner.Domain.OfflineDelivery;
using Scanner.Domain.Template;

namespace Scanner.Desktop.Features.OfflineDelivery;

/// <summary>
/// One editable row per template target. TargetValue is a separate editable copy, so Target itself
/// keeps its original value; the edited value is applied only when BuildPreview creates a changed
/// copy of the target.
/// </summary>
public sealed class OfflineDeliveryItemViewModel : ObservableObject
{
    private bool _isSelected;
    private string _orderText;
    private string _targetValue;

    public OfflineDeliveryItemViewModel(TemplateTarget target, int order)
    {
        // New rows start selected, so a fresh preview includes every target.
        _isSelected = true;
        _orderText = order.ToString();
        _targetValue = target.TargetValue;
        Target = target;
    }

    public TemplateTarget Target { get; }
    public string Name => Target.Name;
    public string EntryKey => Target.EntryKey;
    public string ValueKind => Target.ValueKind;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    /// <summary>
    /// A null value becomes an empty string, so blank input later fails the integer check in
    /// BuildPreview instead of throwing.
    /// </summary>
    public string OrderText { get => _orderText; set => SetProperty(ref _orderText, value ?? string.Empty); }
    public string TargetValue { get => _targetValue; set => SetProperty(ref _targetValue, value ?? string.Empty); }
}

public sealed class OfflineDeliveryPageViewModel : ObservableObject, IDisposable
{
    private readonly TemplateWorkspace _workspace;
    private readonly WorkspaceActions _actions;
    private TemplateDefinition? _selectedTemplate;
    private OfflineDeliveryItemViewModel? _selectedItem;
    private bool _hasPreview;
    private OfflineDeliveryPlan? _plan;
    private string _title = string.Empty;
    private string _scope = string.Empty;
    /// <summary>
    /// Copies is kept as text so a bound box can hold any input; it is parsed only when a preview
    /// is built.
    /// </summary>
    private string _copies = "1";
    private string _manifest = string.Empty;
    private WorkspaceMessage[] _validation = [];
    private WorkspaceMessage _status = WorkspaceText.Message("先选择模板与目标，再校验步骤。预览清单不包含任何可用于设备的设置码。");

    public ObservableCollection<TemplateDefinition> Templates { get; } = [];
    public ObservableCollection<OfflineDeliveryItemViewModel> Items { get; } = [];
    public ObservableCollection<OfflineDeliveryItem> Steps { get; } = [];
    public ObservableCollection<OfflinePreviewHistoryEntry> History { get; } = [];

    public OfflineDeliveryPageViewModel(
        TemplateWorkspace workspace,
        WorkspaceActions actions,
        Action<string> navigate)
    {
        _workspace = workspace;
        _actions = actions;
        BackCommand = new RelayCommand(() => navigate("templates"));
        SelectAllCommand = new RelayCommand(() =>
        {
            foreach (var item in Items)
                item.IsSelected = true;
        });
        ClearSelectionCommand = new RelayCommand(() =>
        {
            foreach (var item in Items)
                item.IsSelected = false;
        });
        MoveUpCommand = new RelayCommand(() => Move(-1));
        MoveDownCommand = new RelayCommand(() => Move(1));
        NormalizeOrderCommand = new RelayCommand(() =>
        {
            for (var index = 0; index < Items.Count; index++)
                Items[index].OrderText = (index + 1).ToString();
        });
        PreviewCommand = new RelayCommand(BuildPreview);
        ExportCommand = new AsyncRelayCommand(ExportAsync);
        CopyCommand = new AsyncRelayCommand(CopyAsync);
        // These subscriptions keep the page alive as long as the workspace; Dispose removes them.
        _workspace.Changed += Refresh;
        _workspace.HistoryChanged += RefreshHistory;
        // Refresh also rebuilds the history, so the names in it follow the templates.
        Refresh();
    }

    public TemplateDefinition? SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            // SetProperty returns false for the same template, so selecting it again keeps the
            // existing rows and their edits.
            if (!SetProperty(ref _selectedTemplate, value)) return;
            // The id is written back so a later Refresh reselects this template.
            _workspace.SelectedTemplateId = value?.Id;
            // Handlers are detached before the old rows are dropped, so discarded rows can no
            // longer invalidate the page.
            foreach (var item in Items)
                item.PropertyChanged -= ItemChanged;
            Items.Clear();
            SelectedItem = null;
            if (value is not null)
            {
                // The Title and TargetScope setters invalidate on their own, but the call below
                // also covers the case where the selection becomes null.
                Title = value.Name + UiText.Get(" · 离线预览");
                TargetScope = value.ModelScope;
                for (var index = 0; index < value.Targets.Count; index++)
                {
                    // Order numbers start at 1, so the third target gets "3".
                    var item = new OfflineDeliveryItemViewModel(value.Targets[index], index + 1);
                    item.PropertyChanged += ItemChanged;
                    Items.Add(item);
                }
            }
            Invalidate();
            OnPropertyChanged(nameof(HasTemplate));
            OnPropertyChanged(nameof(NoTemplates));
        }
    }

    public bool HasTemplate => SelectedTemplate is not null;
    public bool NoTemplates => Templates.Count == 0;
    public OfflineDeliveryItemViewModel? SelectedItem { get => _selectedItem; set => SetProperty(ref _selectedItem, value); }
    public string Title { get => _title; set { if (SetProperty(ref _title, value ?? string.Empty)) Invalidate(); } }
    public string TargetScope { get => _scope; set { if (SetProperty(ref _scope, value ?? string.Empty)) Invalidate(); } }
    public string Copies { get => _copies; set { if (SetProperty(ref _copies, value ?? string.Empty)) Invalidate(); } }
    /// <summary>
    /// Messages are turned into text only when read, so raising the change again after a language
    /// switch shows the new language.
    /// </summary>
    public string Validation => string.Join("\n", _validation.Select(message => message.ToString()));
    public bool HasValidation => _validation.Length > 0;
    public bool HasPreview { get => _hasPreview; private set => SetProperty(ref _hasPreview, value); }
    public string Manifest { get => _manifest; private set => SetProperty(ref _manifest, value); }
    public string Status => _status.ToString();
    public ICommand BackCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand ClearSelectionCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand NormalizeOrderCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand CopyCommand { get; }

    internal void RefreshLanguage()
    {
        RefreshHistory();
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Validation));
    }

    /// <summary>
    /// Calling it with no arguments clears the validation list.
    /// </summary>
    private void SetValidation(params WorkspaceMessage[] messages)
    {
        _validation = messages;
        OnPropertyChanged(nameof(Validation));
        OnPropertyChanged(nameof(HasValidation));
    }

    private void SetStatus(WorkspaceMessage message)
        => SetProperty(ref _status, message, nameof(Status));

    public void Refresh()
    {
        // The workspace's id takes precedence over the local selection. If neither id matches a
        // template, the first template is used, and an empty list selects null, which clears every
        // row.
        var previous = _workspace.SelectedTemplateId ?? SelectedTemplate?.Id;
        Templates.Clear();
        foreach (var template in _workspace.Templates)
            Templates.Add(template);
        SelectedTemplate = Templates.FirstOrDefault(x => x.Id == previous) ?? Templates.FirstOrDefault();
        OnPropertyChanged(nameof(NoTemplates));
        RefreshHistory();
    }

    private void RefreshHistory()
    {
        History.Clear();
        // Only the first ten entries are shown. Each is a copy whose name comes from the current
        // templates and falls back to the raw id when the template no longer exists.
        foreach (var entry in _workspace.OfflineHistory.Take(10))
            History.Add(entry with { TemplateName = _workspace.Templates.FirstOrDefault(x => x.Id == entry.TemplateId)?.Name ?? entry.TemplateId });
    }

    /// <summary>
    /// Any row property change invalidates, including IsSelected and OrderText, but changing the
    /// page's SelectedItem does not.
    /// </summary>
    private void ItemChanged(object? sender, PropertyChangedEventArgs e) => Invalidate();

    /// <summary>
    /// Clearing the plan and setting HasPreview to false makes export and copy return early, so an
    /// outdated manifest cannot be passed on.
    /// </summary>
    private void Invalidate()
    {
        HasPreview = false;
        _plan = null;
        Manifest = string.Empty;
        Steps.Clear();
        SetValidation();
        SetStatus(WorkspaceText.Message("参数变化后需重新校验预览；SDK 设置码、型号支持与真机扫描尚未验证。"));
    }

    /// <summary>
    /// Without a selected row a validation message is shown. At either end the move does nothing,
    /// for example a move up from index 0 gives target -1.
    /// </summary>
    private void Move(int direction)
    {
        var item = SelectedItem;
        if (item is null)
        {
            SetValidation(WorkspaceText.Message("请先选中要移动的行。"));
            return;
        }
        var index = Items.IndexOf(item);
        var target = index + direction;
        if (target < 0 || target >= Items.Count) return;
        Items.Move(index, target);
        // Every row is renumbered to match its position, and each change also invalidates the
        // preview through ItemChanged.
        for (var i = 0; i < Items.Count; i++)
            Items[i].OrderText = (i + 1).ToString();
        // The moved row is assigned again so it stays selected after the move.
        SelectedItem = item;
    }

    private void BuildPreview()
    {
        // Only selected rows are checked, so bad order text in an unselected row is ignored.
        var selected = Items.Where(x => x.IsSelected).ToArray();
        if (!int.TryParse(Copies, out var copies) || selected.Any(x => !int.TryParse(x.OrderText, out _)))
        {
            SetValidation(WorkspaceText.Message("份数与步骤序号必须填写整数。"));
            return;
        }
        // int.Parse cannot fail here because every selected OrderText passed TryParse above.
        _plan = OfflineDeliveryRules.Build(Title, TargetScope, copies, selected
            .Select(x => new OfflineDeliveryItem(int.Parse(x.OrderText), x.Target with { TargetValue = x.TargetValue }))
            .ToArray());
        // The plan's errors are shown whether or not it can be previewed.
        SetValidation(_plan.Errors.Select(WorkspaceText.Message).ToArray());
        // A plan that cannot be previewed leaves HasPreview false, which keeps export and copy
        // disabled.
        if (!_plan.CanPreview)
        {
            HasPreview = false;
            return;
        }
        Manifest = OfflineDeliveryPreview.CreateManifest(_plan);
        Steps.Clear();
        foreach (var step in _plan.Items)
            Steps.Add(step);
        HasPreview = true;
        // The step count recorded is the number of steps the plan kept, which may differ from the
        // number of selected rows.
        _workspace.RecordOfflinePreview(Steps.Count, "生成步骤预览", "PreviewOnly", SelectedTemplate?.Id);
        SetStatus(WorkspaceText.FormatMessage($"{Steps.Count} 步预览可用。全部设置码待 SDK 生成；清单不可用于设备。"));
    }

    private async Task ExportAsync()
    {
        if (!HasPreview || _plan is null) return;
        // The plan, manifest and template id are captured before the await. An edit made while the
        // save dialog is open nulls _plan, but this save still writes and records what was shown
        // at click time.
        var plan = _plan;
        var manifest = Manifest;
        var templateId = SelectedTemplate?.Id;
        try
        {
            var saved = await _actions.SaveTextAsync("offline-delivery-preview.txt", manifest);
            SetStatus(saved
                ? WorkspaceText.Message("已保存点击时的预览清单；没有生成设置码或条形码。")
                : WorkspaceText.Message("已取消保存，未生成交付物。"));
            // The history records whether the save succeeded or was cancelled, using the flag
            // returned by SaveTextAsync.
            _workspace.RecordOfflinePreview(plan.Items.Count, "保存文字预览清单", saved ? "PreviewSaved" : "Cancelled", templateId);
        }
        catch (Exception exception)
        {
            // A failure is recorded with the same step count, and the exception message is shown
            // in the status.
            _workspace.RecordOfflinePreview(plan.Items.Count, "保存文字预览清单", "Failed", templateId);
            SetStatus(WorkspaceText.FormatMessage($"保存失败：{exception.Message}"));
        }
    }

    private async Task CopyAsync()
    {
        if (!HasPreview || _plan is null) return;
        var plan = _plan;
        var manifest = Manifest;
        // The values are captured before the await for the same reason as in ExportAsync.
        var templateId = SelectedTemplate?.Id;
        try
        {
            await _actions.CopyTextAsync(manifest);
            _workspace.RecordOfflinePreview(plan.Items.Count, "复制文字预览清单", "PreviewCopied", templateId);
            SetStatus(WorkspaceText.Message("点击时的预览清单已复制；不可用于设备。"));
        }
        catch (Exception exception)
        {
            // Copy failures are recorded and reported the same way as save failures.
            _workspace.RecordOfflinePreview(plan.Items.Count, "复制文字预览清单", "Failed", templateId);
            SetStatus(WorkspaceText.FormatMessage($"复制失败：{exception.Message}"));
        }
    }

    /// <summary>
    /// Removes the workspace subscriptions and the row handlers added when a template was selected.
    /// </summary>
    public void Dispose()
    {
        _workspace.Changed -= Refresh;
        _workspace.HistoryChanged -= RefreshHistory;
        foreach (var item in Items)
            item.PropertyChanged -= ItemChanged;
    }
}
