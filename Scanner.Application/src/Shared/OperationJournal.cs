namespace Scanner.Application.Shared;

/// <summary>
/// One redacted operation summary of the current session.
/// </summary>
public sealed record OperationEntry(DateTimeOffset Timestamp, string Area, string Action, string Detail, string Outcome)
{
    public string TimeLabel => Timestamp.ToLocalTime().ToString("HH:mm:ss");
}

/// <summary>
/// The session's operation summaries, newest first, keeping at most 300. Workspaces add to it
/// from pool threads, so every access takes the lock; Entries is a snapshot.
/// </summary>
public sealed class OperationJournal
{
    private const int Capacity = 300;
    private readonly List<OperationEntry> _entries = [];
    private readonly Lock _lock = new();

    public event EventHandler? Changed;

    public IReadOnlyList<OperationEntry> Entries
    {
        get { lock (_lock) return _entries.ToArray(); }
    }

    public int Count
    {
        get { lock (_lock) return _entries.Count; }
    }

    public void Add(string area, string action, string detail, string outcome)
    {
        lock (_lock)
        {
            _entries.Insert(0, new OperationEntry(DateTimeOffset.UtcNow, area, action, detail, outcome));
            if (_entries.Count > Capacity) _entries.RemoveAt(Capacity);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        lock (_lock) _entries.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
