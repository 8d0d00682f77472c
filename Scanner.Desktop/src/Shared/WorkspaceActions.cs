/*
 * Gathers platform operations as delegates handed in by the caller: saving text, copying, opening
 * links, saving record workbooks, picking template JSON and saving setting codes. Saving text and
 * copying are required, while the others are optional. Each wrapper treats a missing delegate in
 * its own way. Opening a link reports false, whereas the workbook, template-picking and
 * setting-code calls throw InvalidOperationException with a translated message.
 */
using Scanner.Application.Features.Template;
using Scanner.Domain.DataReceive;
using Scanner.Desktop.Localization;
namespace Scanner.Desktop.Shared;

/// <summary>
/// 将保存文件、复制文本和打开链接等平台操作作为委托显式提供，而不把平台依赖塞进页面。
/// </summary>
public sealed class WorkspaceActions
{
    private readonly Func<string, string, Task<bool>> _saveText;
    private readonly Func<string, Task> _copyText;
    private readonly Func<Uri, Task<bool>>? _openLink;
    private readonly Func<string, IReadOnlyList<ReceivedRecord>, Task<bool>>? _saveWorkbook;
    private readonly Func<CancellationToken, Task<string?>>? _pickTemplateJson;
    private readonly Func<string, SettingCodeExportDocument, SettingCodeExportFormat, CancellationToken, Task<bool>>? _saveSettingCodes;

    public WorkspaceActions(
        Func<string, string, Task<bool>> saveText,
        Func<string, Task> copyText,
        Func<Uri, Task<bool>>? openLink = null,
        Func<string, IReadOnlyList<ReceivedRecord>, Task<bool>>? saveWorkbook = null,
        Func<CancellationToken, Task<string?>>? pickTemplateJson = null,
        Func<string, SettingCodeExportDocument, SettingCodeExportFormat, CancellationToken, Task<bool>>? saveSettingCodes = null)
    {
        _saveText = saveText;
        _copyText = copyText;
        _openLink = openLink;
        _saveWorkbook = saveWorkbook;
        _pickTemplateJson = pickTemplateJson;
        _saveSettingCodes = saveSettingCodes;
    }

    public Task<bool> SaveTextAsync(string suggestedName, string content) => _saveText(suggestedName, content);
    public Task CopyTextAsync(string text) => _copyText(text);
    /// <summary>
    /// With no link handler, the call reports the link as not opened instead of raising an error.
    /// </summary>
    public Task<bool> OpenLinkAsync(Uri uri) => _openLink?.Invoke(uri) ?? Task.FromResult(false);
    public Task<bool> SaveWorkbookAsync(string suggestedName, IReadOnlyList<ReceivedRecord> records)
        => _saveWorkbook?.Invoke(suggestedName, records)
           ?? throw new InvalidOperationException(UiText.Get("表格导出服务不可用。"));
    public Task<string?> PickTemplateJsonAsync(CancellationToken cancellationToken)
        => _pickTemplateJson?.Invoke(cancellationToken)
           ?? throw new InvalidOperationException(UiText.Get("模板文件选择服务不可用。"));
    /// <summary>
    /// Only setting-code export exposes an availability check, so callers can hide that action
    /// instead of catching the exception.
    /// </summary>
    public bool CanSaveSettingCodes => _saveSettingCodes is not null;
    public Task<bool> SaveSettingCodesAsync(string suggestedBaseName, SettingCodeExportDocument document, SettingCodeExportFormat format, CancellationToken cancellationToken)
        => _saveSettingCodes?.Invoke(suggestedBaseName, document, format, cancellationToken)
           ?? throw new InvalidOperationException(UiText.Get("设置码导出服务不可用。"));
}
