/*
 * Immutable record of one received scan, with labels derived for display and export.
 */
namespace Scanner.Domain.DataReceive;

public sealed record ReceivedRecord(
    string Id,
    string Text,
    string Source,
    string Channel,
    DateTimeOffset ReceivedAt,
    bool Retained = false,
    string SessionId = "",
    string SourceKey = "",
    string ConnectionId = "",
    string Endpoint = "",
    bool IsPreview = true,
    string Transport = "",
    int? BarcodeType = null,
    int? PayloadByteCount = null)
{
    /// <summary>
    /// Converts to local time first, so the label follows the machine's time zone.
    /// </summary>
    public string TimeLabel => ReceivedAt.ToLocalTime().ToString("HH:mm:ss");

    /// <summary>
    /// Preview records take precedence; otherwise the transport name is shown, or the SDK fallback
    /// when it is empty.
    /// </summary>
    public string OriginLabel => IsPreview
        ? Retained ? "示例 · MQTT 保留消息" : "示例数据"
        : string.IsNullOrEmpty(Transport) ? "SDK 设备" : Transport;

    public string Evidence => IsPreview
        ? "preview-only"
        : "sdk-device";

    /// <summary>
    /// A supplied payload count takes precedence; otherwise the UTF-8 length of Text is used, e.g.
    /// "é" counts 2.
    /// </summary>
    public int ByteCount => PayloadByteCount
        ?? System.Text.Encoding.UTF8.GetByteCount(Text);
}
