/*
 * Adapts a workspace data set to ILocalDataSource through caller-supplied delegates; Count,
 * ReadSummaries and ClearAsync invoke them on each call, so results reflect current state rather
 * than a snapshot.
 */
using Scanner.Application.Features.LocalData;
using Scanner.Desktop.Localization;

namespace Scanner.Desktop.Composition;

internal sealed class WorkspaceDataSource : ILocalDataSource
{
    /// <summary>
    /// Holds a lookup key, resolved through UiText.Get on every Title read rather than once at
    /// construction.
    /// </summary>
    private readonly string title;
    private readonly string description;
    private readonly Func<int> count;
    private readonly Func<IReadOnlyList<string>> read;
    private readonly Func<Task> clear;

    public WorkspaceDataSource(
        string id,
        string title,
        string description,
        Func<int> count,
        Func<IReadOnlyList<string>> read,
        Func<Task> clear)
    {
        Id = id;
        this.title = title;
        this.description = description;
        this.count = count;
        this.read = read;
        this.clear = clear;
    }

    /// <summary>
    /// Takes a synchronous clear and wraps it so it runs, then returns an already completed task.
    /// </summary>
    public WorkspaceDataSource(
        string id,
        string title,
        string description,
        Func<int> count,
        Func<IReadOnlyList<string>> read,
        Action clear) : this(id, title, description, count, read, () =>
        {
            clear();
            return Task.CompletedTask;
        })
    {
    }

    public string Id { get; }

    public string Title => UiText.Get(title);

    public string Description => UiText.Get(description);

    public int Count => count();

    public IReadOnlyList<string> ReadSummaries() => read();

    public Task ClearAsync() => clear();
}
