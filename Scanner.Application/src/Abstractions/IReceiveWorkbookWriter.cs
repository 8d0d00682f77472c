/*
 * Contract for saving a list of received records as a workbook file at a given path.
 */
using Scanner.Domain.DataReceive;

namespace Scanner.Application.Abstractions;

public interface IReceiveWorkbookWriter
{
    Task WriteAsync(string path, IReadOnlyList<ReceivedRecord> records, CancellationToken cancellationToken = default);
}
