using Scanner.Application.Shared;

namespace Scanner.Infrastructure.Persistence;

/// <summary>
/// Keeps the chosen interface language tag (for example "zh-CN") in one small text file.
/// </summary>
public sealed class UiLanguageStore(string? filePath)
{
    private readonly string? _filePath = string.IsNullOrEmpty(filePath) ? null : Path.GetFullPath(filePath);

    /// <summary>
    /// Runs at start-up and never throws: a missing, unreadable or unset file gives "", which the
    /// desktop takes as the default language.
    /// </summary>
    public string Read()
    {
        try
        {
            return _filePath is null ? "" : File.ReadAllText(_filePath).Trim();
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Writes the tag through a temporary file and a move, so the file holds either the old or
    /// the new tag. Failures reach the caller, which restores the previous choice.
    /// </summary>
    public async Task SaveAsync(string tag)
    {
        var path = _filePath ?? throw new IOException(WorkspaceText.Get("无法找到当前用户的应用数据目录。"));
        var temporaryPath = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(temporaryPath, tag).ConfigureAwait(false);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
