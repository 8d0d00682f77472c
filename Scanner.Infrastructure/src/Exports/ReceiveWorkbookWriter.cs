using System.Globalization;
using System.Xml;
using ClosedXML.Excel;
using Scanner.Application.Abstractions;
using Scanner.Domain.DataReceive;

namespace Scanner.Infrastructure.Exports;

/// <summary>
/// Saves received records as an .xlsx workbook with the same columns as the CSV export. Every
/// cell is text, and characters XML cannot hold are replaced with U+FFFD.
/// </summary>
public sealed class ReceiveWorkbookWriter : IReceiveWorkbookWriter
{
    /// <summary>
    /// The order must match the values written for each record in WriteAsync.
    /// </summary>
    private static readonly string[] Header =
        ["receivedAt", "source", "channel", "text", "evidence", "retained", "session", "sourceKey", "transport", "barcodeType", "byteCount"];

    public Task WriteAsync(string path, IReadOnlyList<ReceivedRecord> records, CancellationToken cancellationToken = default) =>
        Task.Run(() => AtomicFile.WriteAsync(path, stream =>
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("Records");
            WriteRow(sheet, 1, Header);
            for (var index = 0; index < records.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var record = records[index];
                // Row 1 holds the header, so record 0 lands on row 2.
                WriteRow(sheet, index + 2,
                [
                    record.ReceivedAt.ToString("O"),
                    record.Source,
                    record.Channel,
                    record.Text,
                    record.Evidence,
                    record.Retained ? "true" : "false",
                    record.SessionId,
                    record.SourceKey,
                    record.Transport,
                    record.BarcodeType?.ToString(CultureInfo.InvariantCulture) ?? "",
                    record.ByteCount.ToString(CultureInfo.InvariantCulture)
                ]);
            }
            workbook.SaveAs(stream);
            return Task.CompletedTask;
        }, cancellationToken), cancellationToken);

    private static void WriteRow(IXLWorksheet sheet, int row, IReadOnlyList<string> values)
    {
        for (var column = 0; column < values.Count; column++)
        {
            var cell = sheet.Cell(row, column + 1);
            // The text format keeps Excel from reading a value as a number, date or formula.
            cell.Style.NumberFormat.Format = "@";
            cell.Value = ToXmlText(values[column]);
        }
    }

    /// <summary>
    /// Runes above U+FFFF are kept. For the others the char cast is exact and IsXmlChar decides, so
    /// controls such as U+0001 become U+FFFD.
    /// </summary>
    private static string ToXmlText(string value) =>
        string.Concat(value.EnumerateRunes().Select(static rune =>
            XmlConvert.IsXmlChar((char)rune.Value) || rune.Value > 0xFFFF ? rune.ToString() : "\uFFFD"));
}
