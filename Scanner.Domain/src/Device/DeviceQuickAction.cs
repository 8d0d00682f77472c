/*
 * Lists the one-shot device commands: trigger, sleep, defaults and factory reset.
 */
namespace Scanner.Domain.Device;

public enum DeviceQuickAction
{
    TriggerScan,
    Sleep,
    SaveCustomDefaults,
    RestoreCustomDefaults,
    FactoryReset
}
