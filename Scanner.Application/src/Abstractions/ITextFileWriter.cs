/*
 * Contract for asynchronously writing string content to a file at a given path.
 */
namespace Scanner.Application.Abstractions;

public interface ITextFileWriter
{
    Task WriteAsync(string path, string content, CancellationToken cancellationToken = default);
}
