using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using SkiaSharp;

namespace Scanner.Infrastructure.Exports.Barcodes;

/// <summary>
/// Writes an 8-bit RGB PNG from full-width Bgra8888 bands handed over top to bottom, so a tall
/// sheet never has to be held as one bitmap. Skia's encoder takes only a whole image and writes no
/// resolution, hence this writer.
/// </summary>
internal static class StreamingPngWriter
{
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(static n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
        {
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return c;
    }).ToArray();

    public static void Write(
        Stream stream,
        int width,
        int height,
        int pixelsPerMetre,
        Action<Action<SKPixmap>> writeBands,
        CancellationToken cancellationToken)
    {
        stream.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // Bit depth 8, colour type 2 (RGB); compression, filter and interlace 0.
        header[8] = 8;
        header[9] = 2;
        WriteChunk(stream, "IHDR", header);
        var physical = new byte[9];
        BinaryPrimitives.WriteInt32BigEndian(physical, pixelsPerMetre);
        BinaryPrimitives.WriteInt32BigEndian(physical.AsSpan(4), pixelsPerMetre);
        // Unit 1: pixels per metre.
        physical[8] = 1;
        WriteChunk(stream, "pHYs", physical);

        // The compressed image data is gathered first, because a chunk states its length before
        // its data. Mostly white sheets compress to a small fraction of their pixel size.
        using var compressed = new MemoryStream();
        var rowsWritten = 0;
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            // One filter byte (0, none) starts each row, followed by its RGB bytes.
            var row = new byte[1 + width * 3];
            writeBands(band =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (band.Width != width || rowsWritten + band.Height > height)
                {
                    throw new InvalidOperationException("The PNG bands do not match the image size.");
                }
                var pixels = band.GetPixelSpan();
                for (var y = 0; y < band.Height; y++)
                {
                    var source = pixels.Slice(y * band.RowBytes, width * 4);
                    for (var x = 0; x < width; x++)
                    {
                        row[1 + x * 3] = source[x * 4 + 2];
                        row[2 + x * 3] = source[x * 4 + 1];
                        row[3 + x * 3] = source[x * 4];
                    }
                    zlib.Write(row);
                }
                rowsWritten += band.Height;
            });
        }
        if (rowsWritten != height)
        {
            throw new InvalidOperationException("The PNG bands do not match the image size.");
        }
        WriteChunk(stream, "IDAT", compressed.GetBuffer().AsSpan(0, (int)compressed.Length));
        WriteChunk(stream, "IEND", []);
    }

    private static void WriteChunk(Stream stream, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        stream.Write(number);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        stream.Write(typeBytes);
        stream.Write(data);
        // The CRC covers the chunk type and data, not the length.
        var crc = Crc(Crc(0xFFFFFFFF, typeBytes), data) ^ 0xFFFFFFFF;
        BinaryPrimitives.WriteUInt32BigEndian(number, crc);
        stream.Write(number);
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var value in data)
        {
            crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
        }
        return crc;
    }
}
