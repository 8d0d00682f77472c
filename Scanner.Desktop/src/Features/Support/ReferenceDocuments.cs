/*
 * Holds one shared reference document entry for the general scanner settings manual.
 */
namespace Scanner.Desktop.Features.Support;

public static class ReferenceDocuments
{
    public static ReferenceDocument ScannerSettingsManual { get; } = new(
        "扫描枪设置手册",
        "扫描枪通用设置手册；请在文档中选择实际设备型号。",
        "https://www.scandocs.net/go/scanner-setting-manuals/");
}
