/*
 * Wraps one mutable list of pending session events.
 */
namespace ScannerSDK;

internal sealed class PendingSessionEvents
{
    /// <summary>
    /// Get-only, so callers change the list's contents but never replace it.
    /// </summary>
    public List<PendingSessionEvent> Events { get; } = new();
}
