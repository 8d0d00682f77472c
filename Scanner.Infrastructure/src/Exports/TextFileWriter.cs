using System.Text;
using Scanner.Application.Abstractions;

namespace Scanner.Infrastructure.Exports;

/// <summary>
/// Saves TXT, CSV and support summaries as UTF-8 with a byte order mark, so spreadsheet programs
/// open CSV files with the right encoding.
/// </summary>
public sealed class TextFileWriter : ITextFileWriter
{
    public Task WriteAsync(string path, string content, CancellationToken cancellationToken = default) =>
        AtomicFile.WriteAsync(path, async stream =>
        {
            await using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), leaveOpen: true);
            await writer.WriteAsync(content.AsMemory(), cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
}
