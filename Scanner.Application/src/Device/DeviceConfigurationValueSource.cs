/*
 * Records whether a configuration value came from an SDK typed refresh or from the last successful
 * write.
 */
namespace Scanner.Application.Features.Device;

public enum DeviceConfigurationValueSource
{
    SdkTypedRefresh,
    LastSuccessfulWrite,
}
