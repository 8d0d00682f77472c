/*
 * Immutable record holding a required title and optional symbology, payload and error strings.
 */
namespace Scanner.Application.Features.Device;

public sealed record BluetoothSetupCode(
    string Title,
    string? Symbology,
    string? Payload,
    string? Error);
