/*
 * Tracks a scan test from idle through waiting to its outcome.
 */
namespace Scanner.Domain.Device;

public enum DeviceScanTestPhase
{
    Idle,
    Waiting,
    Confirmed,
    Failed,
    Cancelled
}
