/*
 * Contract for exporting a setting-code document to a path, with the output chosen by the format
 * enum as PDF or PNG.
 */
namespace Scanner.Application.Features.Template;

public interface ISettingCodeExportWriter
{
    Task WriteAsync(
        string path,
        SettingCodeExportDocument document,
        SettingCodeExportFormat format,
        CancellationToken cancellationToken);
}

public enum SettingCodeExportFormat
{
    Pdf,
    Png,
}
