/*
 * Immutable records that carry diagnostic data out of the SDK: one command's trace, a failed
 * discovery attempt and a log message.
 */
namespace ScannerSDK;

/// <summary>
/// Request and response are each carried twice, as text and as hex.
/// </summary>
public sealed record CommandTrace(
    ulong TimestampMs,
    ulong DurationMs,
    ulong TraceId,
    ulong SessionHandle,
    TransportType Transport,
    string? ResolvedModelKey,
    CommandTraceKind Kind,
    int ErrorCode,
    bool Acknowledged,
    bool RequestAvailable,
    bool ResponseAvailable,
    string? Operation,
    string? EntryKey,
    string? SemanticKey,
    string? DomainKey,
    CapabilityEntrySource RouteSource,
    string RequestText,
    string RequestHex,
    string ResponseText,
    string ResponseHex);

/// <summary>
/// Only transport, code and message are required; the rest default to null or false.
/// </summary>
public sealed record DiscoveryFailure(
    TransportType TransportType,
    DiscoveryFailureCode Code,
    string Message,
    BleScanIssue? BleScanIssue = null,
    int? PlatformErrorCode = null,
    bool Recoverable = false);

public sealed record SdkLogEvent(
    SdkLogLevel Level,
    string Message);
