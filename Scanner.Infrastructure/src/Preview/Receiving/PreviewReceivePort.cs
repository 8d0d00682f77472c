/*
 * Waits 450 ms and completes, or throws if the token is cancelled during the wait.
 */
using Scanner.Application.Features.DataReceive;

namespace Scanner.Infrastructure.Preview.Receiving;

/// <summary>
/// 预览接收等待；不发送任何传输，也不缓存任何响应。
/// </summary>
public sealed class PreviewReceivePort : IReceivePreviewPort
{
    public Task WaitAsync(CancellationToken cancellationToken) => Task.Delay(450, cancellationToken);
}
