namespace Scanner.Application.Shared;

/// <summary>
/// A text kept as its source and translated only when read, so a language change re-renders it.
/// Arguments that are messages themselves are translated when the outer message is read.
/// default is the empty message.
/// </summary>
public readonly struct WorkspaceMessage : IEquatable<WorkspaceMessage>
{
    private readonly string? _source;
    private readonly FormattableString? _format;

    internal WorkspaceMessage(string? source, FormattableString? format)
    {
        _source = source;
        _format = format;
    }

    public override string ToString() =>
        _format is not null ? WorkspaceText.Format(_format)
        : _source is not null ? WorkspaceText.Get(_source)
        : "";

    public bool Equals(WorkspaceMessage other) =>
        _source == other._source
        && (_format is null
            ? other._format is null
            : other._format is not null && _format.Format == other._format.Format
                && _format.GetArguments().SequenceEqual(other._format.GetArguments()));

    public override bool Equals(object? obj) => obj is WorkspaceMessage other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(_source, _format?.Format);

    public static bool operator ==(WorkspaceMessage left, WorkspaceMessage right) => left.Equals(right);

    public static bool operator !=(WorkspaceMessage left, WorkspaceMessage right) => !left.Equals(right);
}
