/*
 * Keeps the templates held by an ITemplateStore and lets callers save, copy and delete them, and
 * export or import them as a JSON preview format. It also keeps in-memory histories of simulated
 * applies and offline previews. Template changes go through the store and then raise Changed, and
 * history updates raise HistoryChanged. Import runs untrusted JSON through ParseImportJson, then
 * Save stores the result under a new id. SimulateApplyAsync steps through the targets with a delay
 * per item and reports progress snapshots. It writes one journal and history entry for the way the
 * run ends: completed, failed on the second item, or cancelled.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Scanner.Application.Shared;
using Scanner.Domain.Template;

namespace Scanner.Application.Features.Template;

public sealed class TemplateWorkspace
{
    private readonly ITemplateStore _store;
    private readonly OperationJournal _journal;

    public TemplateWorkspace(ITemplateStore store, OperationJournal journal)
    {
        _store = store;
        _journal = journal;
    }

    /// <summary>
    /// Changed fires after the template list or selection may have changed. HistoryChanged fires
    /// after either history list changes.
    /// </summary>
    public event Action? Changed;
    public event Action? HistoryChanged;
    /// <summary>Largest JSON document accepted for one template import.</summary>
    public const int MaxImportJsonLength = 1_000_000;
    /// <summary>
    /// Import accepts both format strings, but export always writes the v2 string.
    /// </summary>
    private const string LegacyPreviewFormat = "scanner-desktop-preview/v1";
    private const string PreviewFormat = "scanner-desktop-preview/v2";
    /// <summary>
    /// Newest entries sit at index 0 because Insert(0, ...) is used. These lists live only in
    /// memory, not in the store.
    /// </summary>
    private readonly List<TemplateApplyHistoryEntry> _applyHistory = [];
    private readonly List<OfflinePreviewHistoryEntry> _offlineHistory = [];

    public string? LoadError => _store.LoadError;
    public IReadOnlyList<TemplateDefinition> Templates => _store.GetAll();
    /// <summary>
    /// Both history properties return a fresh copy on each read, so callers cannot change the
    /// internal lists.
    /// </summary>
    public IReadOnlyList<TemplateApplyHistoryEntry> ApplyHistory => [.. _applyHistory];
    public IReadOnlyList<OfflinePreviewHistoryEntry> OfflineHistory => [.. _offlineHistory];
    public string? SelectedTemplateId { get; set; }

    public TemplateDefinition Save(
        string? id, string name, string scope,
        IReadOnlyList<TemplateTarget> targets, TemplateModel? sdkModel = null)
    {
        // A null id means a new template, so the read-only check on example templates only applies
        // to updates.
        if (id is not null && Templates.Any(x => x.Id == id && x.IsExample))
        {
            throw new ArgumentException(WorkspaceText.Get("示例模板为只读，请复制后编辑。"));
        }
        // Validation runs before anything is built or stored, so an invalid draft leaves the store
        // and the selection unchanged.
        ValidateDraft(name, scope, targets);
        // A new id is a Guid formatted with "N", which gives 32 hex digits with no hyphens. Name
        // and scope are trimmed, targets are copied into a new collection, and IsExample is false.
        var template = new TemplateDefinition(
            id ?? Guid.NewGuid().ToString("N"), name.Trim(), scope.Trim(),
            [.. targets], false, DateTimeOffset.UtcNow)
        {
            SdkModelKey = sdkModel?.ModelKey,
            SdkTransport = sdkModel?.Transport
        };
        _store.Save(template);
        SelectedTemplateId = template.Id;
        _journal.Add("模板", WorkspaceText.Get("保存模板"), WorkspaceText.Format($"{template.Targets.Count} 个设置目标"), "演示");
        Changed?.Invoke();
        return template;
    }

    private static void ValidateDraft(string name, string scope, IReadOnlyList<TemplateTarget> targets)
    {
        // Every problem found is collected and joined with newlines into one ArgumentException
        // message.
        var problems = TemplateRules.Validate(name, scope, targets, WorkspaceText.Get);
        if (problems.Count > 0)
        {
            throw new ArgumentException(string.Join("\n", problems));
        }
    }

    /// <summary>
    /// The name is cut to 74 characters before the suffix is added, so an 80-character name becomes
    /// 74 characters plus the suffix. The null id makes Save create a new template, and the SDK
    /// model is rebuilt from the source's key and transport.
    /// </summary>
    public TemplateDefinition Duplicate(TemplateDefinition source)
        => Save(null, source.Name.Length > 74 ? source.Name[..74] + WorkspaceText.Get(" 副本") : source.Name + WorkspaceText.Get(" 副本"),
            source.ModelScope, source.Targets, GetModel(source.ModelScope, source.SdkModelKey, source.SdkTransport));

    private static TemplateModel? GetModel(string name, string? key, string? transport)
    {
        // With no key there is no model at all. A blank transport becomes null, while the key is
        // kept.
        return string.IsNullOrWhiteSpace(key)
            ? null
            : new TemplateModel(key, name, string.IsNullOrWhiteSpace(transport) ? null : transport);
    }

    public void Delete(string id)
    {
        if (Templates.Any(x => x.Id == id && x.IsExample))
        {
            throw new ArgumentException(WorkspaceText.Get("示例模板不能删除。"));
        }
        _store.Delete(id);
        if (SelectedTemplateId == id) SelectedTemplateId = null;
        _journal.Add("模板", WorkspaceText.Get("删除模板"), WorkspaceText.Get("已移除模板"), "演示");
        Changed?.Invoke();
    }

    public void ClearCustomTemplates()
    {
        _store.ClearCustomTemplates();
        // The selection is cleared only when the selected id no longer exists after custom
        // templates are removed.
        if (!Templates.Any(template => template.Id == SelectedTemplateId)) SelectedTemplateId = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Refresh raises Changed without touching the store.
    /// </summary>
    public void Refresh() => Changed?.Invoke();

    public void ClearApplyHistory()
    {
        _applyHistory.Clear();
        HistoryChanged?.Invoke();
    }

    public void ClearOfflineHistory()
    {
        _offlineHistory.Clear();
        HistoryChanged?.Invoke();
    }

    public void RecordOfflinePreview(int itemCount, string action, string result = "PreviewOnly", string? templateId = null)
    {
        // When no template id is given, the entry uses the current selection, which may itself be
        // null.
        _offlineHistory.Insert(0, new OfflinePreviewHistoryEntry(
            DateTimeOffset.UtcNow, templateId ?? SelectedTemplateId, itemCount, action, result));
        _journal.Add("离线交付", action,
            WorkspaceText.Format($"{itemCount} 个目标；仅预览，未生成设置码"), result);
        HistoryChanged?.Invoke();
    }

    private void RecordApplyHistory(TemplateDefinition template, TemplateApplyReport report, string result)
    {
        // Items are counted by status prefix with ordinal comparison. Items that neither succeeded
        // nor failed (waiting, skipped, cancelled) make up the remainder. With four targets and
        // failSecond, the counts are 4 total, 1 applied, 1 failed and 2 remaining.
        var applied = report.Items.Count(x => x.Status.StartsWith("模拟成功", StringComparison.Ordinal));
        var failed = report.Items.Count(x => x.Status.StartsWith("模拟失败", StringComparison.Ordinal));
        _applyHistory.Insert(0, new TemplateApplyHistoryEntry(
            DateTimeOffset.UtcNow, template.Id, report.Items.Count, applied, failed,
            report.Items.Count - applied - failed, result));
        HistoryChanged?.Invoke();
    }

    /// <summary>
    /// Each current value is the fixed "未知" placeholder, because nothing is read from a device.
    /// </summary>
    public IReadOnlyList<TemplateDifference> BuildPreviewDiff(TemplateDefinition template)
        => template.Targets.Select(x => new TemplateDifference(x.Name, x.EntryKey, x.TargetValue, "未知",
            WorkspaceText.Get("Unknown · 尚无设备读取证据"))).ToArray();

    public async Task<TemplateApplyReport> SimulateApplyAsync(
        TemplateDefinition template, bool failSecond, Action<TemplateApplyReport> progress,
        CancellationToken cancellationToken)
    {
        // items is changed in place as the run goes on. Progress calls made mid-run get a copy, so
        // earlier snapshots keep their statuses.
        var items = template.Targets.Select(x => new TemplateItemResult(x.Name, x.EntryKey, WorkspaceText.Get("等待演示"))).ToArray();
        progress(new TemplateApplyReport(WorkspaceText.Get("演示处理中"), [.. items]));
        for (var i = 0; i < items.Length; i++)
        {
            try
            {
                // Each target waits 450 ms. Cancelling during the wait throws, which lands in the
                // catch below.
                await Task.Delay(450, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Item i and every later item are marked cancelled. Earlier items keep their
                // success status because nothing is rolled back.
                for (var j = i; j < items.Length; j++) items[j] = items[j] with { Status = WorkspaceText.Get("已取消 · 未执行") };
                var cancelled = new TemplateApplyReport(WorkspaceText.Get("演示已取消；已完成项未自动回滚"), items);
                _journal.Add("模板", WorkspaceText.Get("取消应用演示"), WorkspaceText.Get("保留逐项结果"), "已取消");
                RecordApplyHistory(template, cancelled, "Cancelled");
                progress(cancelled);
                return cancelled;
            }
            // With failSecond set, the second target (index 1) fails. If a template has fewer than
            // two targets, the run never fails.
            items[i] = items[i] with { Status = failSecond && i == 1 ? "模拟失败 · 未确认" : "模拟成功 · 非设备确认" };
            progress(new TemplateApplyReport(WorkspaceText.Get("演示处理中"), [.. items]));
            if (failSecond && i == 1)
            {
                // Every target after the failed one is marked skipped and is never processed.
                for (var j = i + 1; j < items.Length; j++) items[j] = items[j] with { Status = WorkspaceText.Get("已跳过 · 未执行") };
                var partial = new TemplateApplyReport(WorkspaceText.Get("演示部分失败；无自动回滚"), items);
                _journal.Add("模板", WorkspaceText.Get("应用演示"), WorkspaceText.Get("第二项模拟失败，剩余项跳过"), "部分失败");
                RecordApplyHistory(template, partial, "PreviewPartiallyFailed");
                progress(partial);
                return partial;
            }
        }
        var report = new TemplateApplyReport(WorkspaceText.Get("演示完成；未向任何设备写入"), items);
        _journal.Add("模板", WorkspaceText.Get("应用演示"), WorkspaceText.Format($"{items.Length} 个目标完成流程演示"), "演示");
        RecordApplyHistory(template, report, "PreviewCompleted");
        progress(report);
        return report;
    }

    public string ExportPreviewJson(TemplateDefinition template)
    {
        // Targets are built without Name, and null SDK fields are left out, because of JsonIgnore
        // WhenWritingNull. So an exported file has no target names, and on import each name falls
        // back to its EntryKey.
        return JsonSerializer.Serialize(new PreviewTemplateFile(
            PreviewFormat, template.Name, template.ModelScope,
            template.Targets.Select(target => new PreviewTemplateTarget(
                target.EntryKey, target.ValueKind, target.TargetValue)).ToArray(),
            template.SdkModelKey, template.SdkTransport), new JsonSerializerOptions { WriteIndented = true });
    }

    public TemplateDefinition ImportPreviewJson(string json)
    {
        var draft = ParseImportJson(json);
        // Import always creates a new template and never overwrites an existing one.
        return Save(null, draft.Name, draft.ModelScope, draft.Targets, draft.Model);
    }

    /// <summary>Parses an untrusted preview template and returns only its validated named fields.</summary>
    public static TemplateImportDraft ParseImportJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // The limit counts UTF-16 characters, not bytes, and is checked before any parsing.
        if (json.Length > MaxImportJsonLength)
        {
            throw new ArgumentException(WorkspaceText.Get("模板 JSON 内容不能超过 100 万字符。"));
        }
        PreviewTemplateFile file;
        try
        {
            // A JSON literal null deserializes to null. It is turned into a JsonException, so it
            // is reported as invalid JSON like any other parse failure.
            file = JsonSerializer.Deserialize<PreviewTemplateFile>(json)
                   ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new ArgumentException(WorkspaceText.Get("JSON 格式无效，请使用此应用导出的演示格式。"));
        }
        // The format must match one of the two strings exactly, by ordinal comparison.
        if (file.Format != LegacyPreviewFormat && file.Format != PreviewFormat)
        {
            throw new ArgumentException(WorkspaceText.Format(
                $"仅支持 {LegacyPreviewFormat} 和 {PreviewFormat} 演示格式。"));
        }
        if (file.Name is null || file.ModelScope is null || file.Targets is null)
        {
            throw new ArgumentException(WorkspaceText.Get("模板缺少 Name、ModelScope 或 Targets 字段。"));
        }
        var targets = new List<TemplateTarget>(file.Targets.Length);
        foreach (var target in file.Targets)
        {
            // This pattern also rejects null entries in the Targets array, because a null never
            // matches a property pattern.
            if (target is not { EntryKey: not null, ValueKind: not null, TargetValue: not null })
            {
                throw new ArgumentException(WorkspaceText.Get("模板目标缺少 EntryKey、ValueKind 或 TargetValue 字段。"));
            }
            // A missing target Name defaults to the EntryKey.
            targets.Add(new TemplateTarget(target.EntryKey, target.Name ?? target.EntryKey,
                target.ValueKind, target.TargetValue));
        }
        // A transport without a model key is rejected. A model key without a transport is allowed,
        // and its transport becomes null.
        if (string.IsNullOrWhiteSpace(file.SdkModelKey) && !string.IsNullOrWhiteSpace(file.SdkTransport))
        {
            throw new ArgumentException(WorkspaceText.Get("包含 SDK 连接方式的模板必须指定机型。"));
        }
        // Validation sees the untrimmed name and scope. Save trims them and validates again when
        // the draft is stored.
        ValidateDraft(file.Name, file.ModelScope, targets);
        // The trimmed scope is used both as the draft scope and as the SDK model name.
        var scope = file.ModelScope.Trim();
        return new TemplateImportDraft(file.Name.Trim(), scope, targets.AsReadOnly(),
            GetModel(scope, file.SdkModelKey, file.SdkTransport));
    }

    /// <summary>
    /// Every property is nullable, so a missing JSON property becomes null and the explicit checks
    /// in ParseImportJson handle it.
    /// </summary>
    private sealed record PreviewTemplateFile(
        string? Format, string? Name, string? ModelScope, PreviewTemplateTarget[]? Targets,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SdkModelKey = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SdkTransport = null);

    private sealed record PreviewTemplateTarget(
        string? EntryKey, string? ValueKind, string? TargetValue,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name = null);
}
