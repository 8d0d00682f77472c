/*
 * Code-behind for a Wi-Fi page: static converters turn source and send-result items into one-line
 * summaries, and the constructor loads the markup, then assigns the list and filter item
 * templates.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Scanner.Desktop.Localization;
using Scanner.Domain.Wifi;

namespace Scanner.Desktop.Features.Wifi;

public partial class WifiPage : UserControl
{
    /// <summary>
    /// Null gives an empty string; otherwise the label, localized state and count are joined with
    /// middle dots.
    /// </summary>
    public static FuncValueConverter<WifiSource?, string> SourceSummary { get; } = new(source => source is null ? "" : UiText.Format($"{source.Label} · {UiText.Get(source.State)} · {source.Count} 条示例"));
    public static FuncValueConverter<WifiSendResult?, string> SendSummary { get; } = new(result => result is null ? "" : $"{result.Timestamp.ToLocalTime():HH:mm:ss} · {result.Target} · {result.ByteCount} UTF-8 bytes · {UiText.Get(result.Submitted ? "演示已提交，非设备确认" : "演示失败，可重试")}");
    public WifiPage()
    {
        // Runs first so the named controls used below exist.
        InitializeComponent();
        // The list templates are built in code (WifiPage.DataTemplates.cs), so they are set here.
        WifiSources.ItemTemplate = CreateSourceSummaryTemplate();
        WifiSent.ItemTemplate = CreateSendSummaryTemplate();
        WifiRecords.ItemTemplate = CreateReceiveRecordTemplate();
        WifiSessionFilter.ItemTemplate = CreateTrimmedTextTemplate("Label");
        WifiSourceFilter.ItemTemplate = CreateTrimmedTextTemplate("Label");
    }
}
