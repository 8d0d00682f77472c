/*
 * Returns the full text of a named manifest resource in the given assembly, throwing
 * InvalidOperationException with a localized message when no such resource exists.
 */
using System.IO;
using System.Reflection;
using Scanner.Application.Shared;

namespace Scanner.Infrastructure.Platform;

/// <summary>
/// 读取随应用资源一起发布的第三方许可文本。
/// </summary>
public static class EmbeddedNoticeReader
{
    public static string Read(Assembly assembly, string resourceName)
    {
        using Stream stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(WorkspaceText.Get("随应用提供的第三方许可文本不可用。"));
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
}
