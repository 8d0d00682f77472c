/*
 * Builds a WorkspaceActions from six delegates, each resolving the owning window through getWindow
 * only when it runs, so every action uses whichever window is current at call time. File export,
 * workbook export and setting-code export each show a save picker. They return false when the
 * dialog is dismissed and true once the injected writer has finished, and they raise IOException
 * for a pick with no local path. Clipboard and link actions go straight to the window's platform
 * services, and the optional delegates replace link opening and template picking. The template
 * picker returns at most MaxImportJsonLength + 1 decoded characters.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Scanner.Application.Features.Template;
using Scanner.Application.Abstractions;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using System.Text;

namespace Scanner.Desktop.Shell;

/// <summary>Binds portable workspace operations to native file, clipboard, and open-link APIs.</summary>
internal static class DesktopWorkspaceActions
{
    /// <summary>Creates actions bound to the active window.</summary>
    /// <param name="getWindow">Returns the window that owns native dialogs.</param>
    /// <param name="writer">Writes export content to the selected file.</param>
    /// <param name="workbookWriter">Writes generated receiving receipts to selected Excel files.</param>
    /// <param name="settingCodeWriter">Writes setting-code preview files to Desktop destinations.</param>
    /// <param name="openLink">Optional replacement for opening external record links.</param>
    /// <param name="pickTemplateJson">Optional replacement for the template JSON file picker.</param>
    public static WorkspaceActions Create(
        Func<Window> getWindow,
        ITextFileWriter writer,
        IReceiveWorkbookWriter workbookWriter,
        ISettingCodeExportWriter settingCodeWriter,
        Func<Uri, Task<bool>>? openLink = null,
        Func<CancellationToken, Task<string?>>? pickTemplateJson = null) =>
        new(async (name, content) =>
        {
            // getWindow returns a non-nullable Window, yet the ?? guard still turns a null result
            // into a localized InvalidOperationException before any dialog opens.
            var top = getWindow() ?? throw new InvalidOperationException(UiText.Get("当前窗口不可用。"));
            var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = UiText.Get("保存导出文件"), SuggestedFileName = name, ShowOverwritePrompt = true
            });
            // A null file means the dialog was dismissed, so the caller can tell cancel from
            // success without an exception.
            if (file is null) return false;
            // TryGetLocalPath yields null for storage items that have no file-system path, which
            // the path-based writer cannot use.
            var path = file.TryGetLocalPath() ?? throw new IOException(UiText.Get("请选择本机文件位置。"));
            await writer.WriteAsync(path, content);
            return true;
        }, async text =>
        {
            var top = getWindow() ?? throw new InvalidOperationException(UiText.Get("当前窗口不可用。"));
            // Clipboard may be null, and the guard reports that as a localized error rather than a
            // NullReferenceException.
            await (top.Clipboard ?? throw new InvalidOperationException(UiText.Get("系统剪贴板不可用。"))).SetTextAsync(text);
        }, async uri =>
        {
            // An injected opener bypasses the window entirely, so it runs even when getWindow
            // would fail.
            if (openLink is not null) return await openLink(uri);
            var top = getWindow() ?? throw new InvalidOperationException(UiText.Get("当前窗口不可用。"));
            return await top.Launcher.LaunchUriAsync(uri);
        }, async (name, records) =>
        {
            var top = getWindow() ?? throw new InvalidOperationException(UiText.Get("当前窗口不可用。"));
            // DefaultExtension plus a single *.xlsx filter steer the chosen name toward an Excel
            // workbook.
            var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = UiText.Get("导出演示接收表格"),
                SuggestedFileName = name,
                DefaultExtension = "xlsx",
                FileTypeChoices = [new FilePickerFileType(UiText.Get("Excel 工作簿")) { Patterns = ["*.xlsx"] }],
                ShowOverwritePrompt = true
            });
            if (file is null) return false;
            await workbookWriter.WriteAsync(file.TryGetLocalPath() ?? throw new IOException(UiText.Get("请选择本机文件位置。")), records);
            return true;
        }, pickTemplateJson ?? (cancellationToken => PickTemplateJsonAsync(getWindow(), cancellationToken)),
        (suggestedBaseName, document, format, cancellationToken) =>
            SaveSettingCodesAsync(getWindow(), settingCodeWriter, suggestedBaseName, document, format, cancellationToken));

    /// <summary>
    /// Cancellation is checked before the dialog and again after it, because the picker call itself
    /// takes no token.
    /// </summary>
    private static async Task<bool> SaveSettingCodesAsync(
        Window? window, ISettingCodeExportWriter writer, string suggestedBaseName,
        SettingCodeExportDocument document, SettingCodeExportFormat format, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var provider = window?.StorageProvider ?? throw new InvalidOperationException(UiText.Get("当前窗口不可用。"));
        // CanSave false means the platform has no save dialog, so this fails early instead of
        // letting SaveFilePickerAsync run.
        if (!provider.CanSave)
            throw new InvalidOperationException(UiText.Get("当前平台无法保存设置码文件。"));
        // For example, Png yields extension "png" and a filter carrying *.png, image/png and
        // public.png; any other enum value throws before a dialog appears.
        var (extension, choice) = format switch
        {
            SettingCodeExportFormat.Pdf => ("pdf", new FilePickerFileType(UiText.Get("PDF 文档"))
            {
                Patterns = ["*.pdf"], MimeTypes = ["application/pdf"], AppleUniformTypeIdentifiers = ["com.adobe.pdf"]
            }),
            SettingCodeExportFormat.Png => ("png", new FilePickerFileType(UiText.Get("PNG 图片"))
            {
                Patterns = ["*.png"], MimeTypes = ["image/png"], AppleUniformTypeIdentifiers = ["public.png"]
            }),
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
        // The storage file stays alive until the method exits, after the writer has completed.
        using var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = UiText.Get("导出设置码预览"),
            SuggestedFileName = suggestedBaseName,
            DefaultExtension = extension,
            FileTypeChoices = [choice],
            ShowOverwritePrompt = true
        });
        // If cancellation is requested while the user is still choosing, it wins over the
        // selection and nothing is written.
        cancellationToken.ThrowIfCancellationRequested();
        if (file is null) return false;
        var path = file.TryGetLocalPath() ?? throw new IOException(UiText.Get("请选择本机文件位置。"));
        await writer.WriteAsync(path, document, format, cancellationToken);
        return true;
    }

    private static async Task<string?> PickTemplateJsonAsync(Window? window, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var provider = window?.StorageProvider ?? throw new InvalidOperationException(UiText.Get("当前窗口不可用。"));
        if (!provider.CanOpen)
            throw new InvalidOperationException(UiText.Get("当前平台无法打开模板文件选择器。"));

        var selected = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText.Get("选择模板 JSON 文件"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(UiText.Get("JSON 文件"))
                {
                    Patterns = ["*.json"],
                    MimeTypes = ["application/json"],
                    AppleUniformTypeIdentifiers = ["public.json"]
                }
            ]
        });

        // AllowMultiple is false, so there is at most one item, and SingleOrDefault gives null
        // when the user picked nothing.
        using var file = selected.SingleOrDefault();
        cancellationToken.ThrowIfCancellationRequested();
        if (file is null) return null;

        await using var stream = await file.OpenReadAsync();
        // throwOnInvalidBytes makes bytes that are not valid UTF-8 raise DecoderFallbackException
        // instead of turning into replacement characters.
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true);
        // With BOM detection off, a UTF-16 byte-order mark is not honoured and decodes as invalid
        // UTF-8, so it throws. leaveOpen is set because the await using above already owns the
        // stream.
        using var reader = new StreamReader(stream, utf8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
        var buffer = new char[4096];
        var json = new StringBuilder();

        // Read without allocating the whole file;
        // one extra character is enough to reject oversized templates.
        var remaining = TemplateWorkspace.MaxImportJsonLength + 1;
        while (remaining > 0)
        {
            // Each request is capped by remaining, so the total never exceeds the limit plus one;
            // with a remaining of 5000, the reads ask for 4096 and then at most 904 characters.
            var read = await reader.ReadAsync(
                buffer.AsMemory(0, Math.Min(remaining, buffer.Length)),
                cancellationToken);
            // Zero means end of stream, so a short file leaves the loop before the cap is reached.
            if (read == 0) break;
            json.Append(buffer, 0, read);
            remaining -= read;
        }
        // A cancellation that arrives during the last read still prevents a result from being
        // returned.
        cancellationToken.ThrowIfCancellationRequested();
        return json.ToString();
    }
}
