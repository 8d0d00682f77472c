/*
 * Records for the events a session holds as pending: state changes, scans with timestamp, type and
 * text and raw bytes, transport failures with an optional platform error, initialization stage
 * results, and command traces. All of them derive from one abstract base record.
 */
namespace ScannerSDK;

internal abstract record PendingSessionEvent;

internal sealed record PendingSessionStateEvent(SessionState State) : PendingSessionEvent;

internal sealed record PendingScanEvent(
    ulong TimestampMs,
    int BarcodeType,
    byte[] TextBytes,
    byte[] RawBytes) : PendingSessionEvent;

internal sealed record PendingSessionFailureEvent(
    TransportType Transport,
    TransportIssue Issue,
    int? PlatformError) : PendingSessionEvent;

internal sealed record PendingSessionInitializationStageEvent(
    string? SelectedModelKey,
    SessionInitializationStage Stage,
    ulong TimestampMs,
    ulong TraceId,
    bool Success,
    int ErrorCode,
    string Message) : PendingSessionEvent;

internal sealed record PendingCommandTraceEvent(CommandTrace Trace) : PendingSessionEvent;
