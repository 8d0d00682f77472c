/*
 * Builds a snapshot from the OS description, process architecture and framework description, plus
 * the app version given to the constructor; each Read call queries them afresh.
 */
using System.Runtime.InteropServices;
using Scanner.Application.Features.Support;

namespace Scanner.Infrastructure.Platform;

/// <summary>
/// 汇总可安全展示的运行时标识；不包含用户名、设备连接详情或路径。
/// </summary>
public sealed class RuntimeInfoProvider(string appVersion) : IRuntimeInfoProvider
{
    public RuntimeSnapshot Read() => new(
        RuntimeInformation.OSDescription,
        RuntimeInformation.ProcessArchitecture.ToString(),
        RuntimeInformation.FrameworkDescription,
        appVersion);
}
