namespace Scanner.Domain.Wifi;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>Wi-Fi protocol kind.</summary>
public enum WifiProtocol
{
    /// <summary>Device connects to the PC's local TCP endpoint.</summary>
    TcpServer,
    /// <summary>Device connects to an external TCP endpoint.</summary>
    TcpClient,
    /// <summary>Device posts to the fixed ingestion route.</summary>
    HttpServer,
    /// <summary>Connects to an external MQTT broker.</summary>
    MqttSubscriber
}

/// <summary>Wi-Fi/TCP/HTTP/MQTT connection profile with validation and a redacted preview.</summary>
/// <param name="Protocol">Selected protocol kind.</param>
/// <param name="Host">Host address.</param>
/// <param name="Port">Listener, client or broker port.</param>
/// <param name="Path">HTTP route path.</param>
/// <param name="UploadTopic">MQTT publication topic.</param>
/// <param name="SubscriptionFilter">MQTT subscription filter with optional + and #.</param>
/// <param name="DownlinkTopic">MQTT command topic.</param>
/// <param name="Qos">MQTT QoS, 0-2.</param>
/// <param name="Ssid">Wi-Fi SSID.</param>
/// <param name="WifiPassword">Wi-Fi password; excluded from the preview.</param>
/// <param name="Username">Broker username; excluded from the preview.</param>
/// <param name="BrokerPassword">Broker password; excluded from the preview.</param>
public sealed record WifiProfile(
    WifiProtocol Protocol, string Host, int Port, string Path = "/scan",
    string UploadTopic = "demo/scanner/upload", string SubscriptionFilter = "demo/scanner/+",
    string DownlinkTopic = "demo/scanner/command", int Qos = 0,
    string Ssid = "", string WifiPassword = "", string Username = "", string BrokerPassword = "")
{
    /// <summary>
    /// Any value that is not one of the first three kinds is shown as MQTT.
    /// </summary>
    public string ProtocolLabel => Protocol switch
    {
        WifiProtocol.TcpServer => "TCP Server",
        WifiProtocol.TcpClient => "TCP Client",
        WifiProtocol.HttpServer => "HTTP Server",
        _ => "MQTT Subscriber"
    };

    /// <summary>Return validation warnings for the profile.</summary>
    public IReadOnlyList<string> Validate()
    {
        var warnings = new List<string>();
        // Whitespace is checked before ValidHost runs, so the host checks there only ever see
        // strings with no spaces.
        if (string.IsNullOrWhiteSpace(Host) || Host.Any(char.IsWhiteSpace) || !ValidHost(Host))
            warnings.Add("主机地址不能为空，且不能包含空格或协议前缀。");
        if (Port is < 1 or > 65535) warnings.Add("端口必须在 1–65535 之间。");
        // The path must start with one slash, not two. The regex rejects a % that is not followed
        // by two hex digits, so "%2F" passes and "%2" fails.
        if (Protocol == WifiProtocol.HttpServer &&
            (!Path.StartsWith('/') || Path.StartsWith("//") || Path.Any(char.IsWhiteSpace) || Path.IndexOfAny(['#', '\\', ',', ';']) >= 0 || Regex.IsMatch(Path, "%(?![0-9a-fA-F]{2})")))
            warnings.Add("HTTP 路径须以单个 / 开头，且不含空格或片段。");
        // Topic and QoS rules are checked only for MQTT, and the path rule only for HTTP, so a
        // field that does not apply never raises a warning.
        if (Protocol == WifiProtocol.MqttSubscriber)
        {
            if (!ValidTopic(UploadTopic, false)) warnings.Add("MQTT 上传主题不能为空，且不能包含 + 或 #。");
            if (!ValidTopic(SubscriptionFilter, true)) warnings.Add("MQTT 订阅过滤器的 + 必须独占层级，# 只能出现在最后一层。");
            if (!ValidTopic(DownlinkTopic, false)) warnings.Add("MQTT 下行主题不能为空，且不能包含通配符。");
            if (Qos is < 0 or > 2) warnings.Add("MQTT QoS 必须为 0、1 或 2。");
        }
        // The SSID limit counts UTF-8 bytes, so 11 three-byte characters (33 bytes) fail even
        // though there are only 11 characters.
        if (Encoding.UTF8.GetByteCount(Ssid) > 32) warnings.Add("Wi-Fi 名称不能超过 32 个 UTF-8 字节。");
        if (new[] { Ssid, WifiPassword, Username, BrokerPassword }.Any(value => value.Any(char.IsControl)))
            warnings.Add("网络凭据不能包含控制字符。");
        return warnings;
    }

    private static bool ValidHost(string value)
    {
        // A colon can only appear in an IPv6 literal here, so anything containing one must parse
        // as an IP address.
        if (value.Contains(':')) return IPAddress.TryParse(value, out _);
        // All-digit dotted input must have exactly four parts, so "10.1" is rejected even though
        // IPAddress.TryParse would accept that short form.
        if (value.All(character => char.IsDigit(character) || character == '.'))
            return value.Split('.').Length == 4 && IPAddress.TryParse(value, out _);
        // Each label is 1-63 characters of letters, digits or hyphens, with no hyphen at either
        // end; the whole name is capped at 253 characters.
        return value.Length <= 253 && Regex.IsMatch(value,
            "^[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?(?:\\.[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?)*$");
    }

    /// <summary>Redacted human preview (never raw connection payload or secrets).</summary>
    public string Preview() =>
        JsonSerializer.Serialize(new
        {
            purpose = "preview-only",
            protocol = ProtocolLabel,
            host = Host,
            port = Port,
            path = Protocol == WifiProtocol.HttpServer ? Path : null,
            uploadTopic = Protocol == WifiProtocol.MqttSubscriber ? UploadTopic : null,
            subscriptionFilter = Protocol == WifiProtocol.MqttSubscriber ? SubscriptionFilter : null,
            downlinkTopic = Protocol == WifiProtocol.MqttSubscriber ? DownlinkTopic : null,
            qos = Qos,
            networkIdentity = string.IsNullOrEmpty(Ssid) ? "未填写" : "已填写（隐藏）",
            credentials = "不导出凭据；此文件不是设备配置码"
        }, new JsonSerializerOptions { WriteIndented = true });

    public static bool ValidTopic(string topic, bool filter)
    {
        // The 65535-byte limit applies to the UTF-8 length, so multi-byte characters count more
        // than once.
        if (string.IsNullOrWhiteSpace(topic) || topic.Contains('\0') || Encoding.UTF8.GetByteCount(topic) > 65535)
            return false;
        // Empty levels are allowed, so "a//b" and "/a" pass.
        var levels = topic.Split('/');
        for (var index = 0; index < levels.Length; index++)
        {
            var level = levels[index];
            // In a filter, + must occupy a whole level ("a/+/b" passes, "a/b+" fails); in a plain
            // topic it is never allowed.
            if (level.Contains('+') && (!filter || level != "+")) return false;
            // # must be a whole level and the last one, so "a/#" passes and "a/#/b" fails.
            if (level.Contains('#') && (!filter || level != "#" || index != levels.Length - 1)) return false;
        }
        return true;
    }
}

/// <summary>Connection or session source summary for the Wi-Fi page.</summary>
public sealed record WifiSource(string Key, string Label, string State, int Count = 0,
    string Host = "", int Port = 0, DateTimeOffset? LastReceived = null, string ConnectionId = "")
{
    public string Summary => $"{Label} · {State} · {Count} 条示例";
    /// <summary>
    /// The port is left out when it is zero or less, so the endpoint shows just the host.
    /// </summary>
    public string Endpoint => Port > 0 ? $"{Host}:{Port}" : Host;
}

/// <summary>Result row of a Wi-Fi send attempt.</summary>
public sealed record WifiSendResult(DateTimeOffset Timestamp, string Target, int ByteCount, bool Submitted)
{
    public string Summary =>
        $"{Timestamp.ToLocalTime():HH:mm:ss} · {Target} · {ByteCount} UTF-8 bytes · " +
        $"{(Submitted ? "演示已提交，非设备确认" : "演示失败，可重试")}";
}

/// <summary>Response body size and JSON constraints.</summary>
public static class WifiResponseRules
{
    /// <summary>
    /// Returns null when the body passes, otherwise the warning text. The size check runs first, so
    /// an oversized body is reported before it is parsed as JSON.
    /// </summary>
    public static string? Validate(string body, bool json)
    {
        if (Encoding.UTF8.GetByteCount(body) > 65536) return "响应内容不能超过 64 KiB。";
        if (json)
        {
            // The parsed document is only a validity check and is disposed at once.
            try { using var document = JsonDocument.Parse(body); }
            catch (JsonException) { return "响应内容必须是有效 JSON。"; }
        }
        return null;
    }
}
