/*
 * Immutable record of the host and app version values that the support summary prints.
 */
namespace Scanner.Application.Features.Support;

public sealed record RuntimeSnapshot(string OperatingSystem, string Architecture, string Framework, string AppVersion);
