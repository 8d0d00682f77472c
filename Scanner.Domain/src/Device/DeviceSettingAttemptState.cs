/*
 * Tracks a setting change through validation, writing and its final outcome.
 */
namespace Scanner.Domain.Device;

public enum DeviceSettingAttemptState
{
    Validating,
    Writing,
    Confirmed,
    Failed,
    Cancelled,
    ValidationFailed,
    Submitted
}
