/*
 * Turns received records into export text. Plain text joins each record's Text with the platform
 * newline. CSV writes a fixed header, then one row per record in the same column order. String
 * columns go through Field, while the flag, barcode type and byte count are written unquoted using
 * invariant culture.
 */
using System.Globalization;

namespace Scanner.Domain.DataReceive;

public static class ReceiveExport
{
    public static string ToText(IEnumerable<ReceivedRecord> records)
    {
        return string.Join(Environment.NewLine, records.Select(record => record.Text));
    }

    public static string ToCsv(IEnumerable<ReceivedRecord> records)
    {
        var lines = new List<string>
        {
            "receivedAt,source,channel,text,evidence,retained,session,sourceKey,transport,barcodeType,byteCount"
        };

        lines.AddRange(records.Select(record => string.Join(
            ",",
            [
                Field(record.ReceivedAt.ToString("O")),
                Field(record.Source),
                Field(record.Channel),
                Field(record.Text),
                Field(record.Evidence),
                record.Retained ? "true" : "false",
                Field(record.SessionId),
                Field(record.SourceKey),
                Field(record.Transport),
                record.BarcodeType?.ToString(CultureInfo.InvariantCulture) ?? "",
                record.ByteCount.ToString(CultureInfo.InvariantCulture)
            ])));

        return string.Join(Environment.NewLine, lines);
    }

    internal static string Field(string value)
    {
        // A leading apostrophe makes spreadsheets read the value as text, so " =1" becomes "' =1";
        // the control-character check looks at the untrimmed first character.
        var trimmed = value.AsSpan().TrimStart();
        if (!trimmed.IsEmpty && "=+-@".Contains(trimmed[0]))
            value = "'" + value;
        else if (value.Length > 0 && char.IsControl(value[0]))
            value = "'" + value;

        // Every field is quoted and inner quotes are doubled, so a"b becomes "a""b".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
