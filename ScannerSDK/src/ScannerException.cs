/*
 * Wraps a native scanner SDK error code in an exception whose message names the failed operation,
 * the numeric code and a symbolic error name. The public constructor derives the name from the
 * fixed code table and passes empty detail text, so its message has no suffix. The internal
 * constructor lets the caller supply both the name and the detail text.
 */
namespace ScannerSDK;

/// <summary>SDK operation failed with a native error code.</summary>
public sealed class ScannerException : Exception
{
    public ScannerException(int code, string operation)
        : this(code, operation, GetErrorName(code), string.Empty)
    {
    }

    internal ScannerException(int code, string operation, string errorName, string errorMessage)
        : base(BuildMessage(code, operation, errorName, errorMessage))
    {
        Code = code;
        Operation = operation;
        // Stored exactly as given, so on the internal path it need not match GetErrorName(code).
        ErrorName = errorName;
    }

    public int Code { get; }

    public string Operation { get; }

    public string ErrorName { get; }

    /// <summary>
    /// Known codes 0 to 13 and -1 map to names; any other value, for example 42, yields
    /// "UnknownError" instead of throwing.
    /// </summary>
    public static string GetErrorName(int code)
    {
        return code switch
        {
            0 => "Ok",

            1 => "InvalidArgument",

            2 => "NotInitialized",

            3 => "NotSupported",

            4 => "Busy",

            5 => "Timeout",

            6 => "TransportOpenFailed",

            7 => "TransportWriteFailed",

            8 => "DiscoveryFailed",

            9 => "ConnectFailed",

            10 => "DisconnectFailed",

            11 => "ProtocolError",

            12 => "DeviceNotReady",

            13 => "BufferTooSmall",

            -1 => "InternalError",

            _ => "UnknownError"
        };
    }

    /// <summary>
    /// Example: code 5, operation "Connect", name "Timeout" and blank detail give "Scanner SDK
    /// operation failed: Connect (code=5, error=Timeout)"; non-blank detail is appended after ": ".
    /// </summary>
    private static string BuildMessage(int code, string operation, string errorName, string errorMessage)
    {
        var suffix = string.IsNullOrWhiteSpace(errorMessage)
            ? string.Empty
            : ": " + errorMessage;

        return $"Scanner SDK operation failed: {operation} (code={code}, error={errorName}){suffix}";
    }
}
