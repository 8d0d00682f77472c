using Scanner.Application.Shared;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.OneD;
using ZXing.QrCode;

namespace Scanner.Infrastructure.Exports.Barcodes;

/// <summary>
/// A rendered setting code: packed BGRA rows (stride Width * 4), unpremultiplied and opaque,
/// black modules on white.
/// </summary>
public sealed record SettingCodeImage(int Width, int Height, ReadOnlyMemory<byte> BgraPixels);

/// <summary>
/// Draws setting codes from the SDK's symbology names (SettingCodeSymbology). The encoding is done
/// by ZXing.Net; every module is a whole number of pixels, so the export can recover the module
/// size from the image.
/// </summary>
public static class SettingCodeRenderer
{
    private const int MatrixModulePixels = 4;
    private const int LinearModulePixels = 2;
    private const int LinearBarModules = 30;

    /// <summary>
    /// Throws ArgumentException for a symbology it does not draw or a payload that the symbology
    /// cannot hold.
    /// </summary>
    public static SettingCodeImage Render(string symbology, string payload)
    {
        // Quiet zones in modules: 10 beside a linear code, 4 around QR and 2 around Data Matrix.
        (Writer writer, BarcodeFormat format, int quiet) = symbology switch
        {
            "Code128" => ((Writer)new Code128Writer(), BarcodeFormat.CODE_128, 10),
            "QrCode" => (new QRCodeWriter(), BarcodeFormat.QR_CODE, 4),
            "DataMatrix" => (new DataMatrixWriter(), BarcodeFormat.DATA_MATRIX, 2),
            _ => throw new ArgumentException(WorkspaceText.Get("当前不支持显示此设置码码制。"), nameof(symbology))
        };
        BitMatrix matrix;
        try
        {
            // Size 0 and margin 0 give one pixel per module and no border; scaling and the quiet
            // zone are added below.
            matrix = writer.encode(payload, format, 0, 0,
                new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 });
        }
        catch (WriterException exception)
        {
            throw new ArgumentException(WorkspaceText.Get("设置码内容无法编码为所选码制。"), nameof(payload), exception);
        }

        // A linear code comes back one pixel row high and is drawn LinearBarModules tall, with a
        // two-module margin above and below.
        var linear = format == BarcodeFormat.CODE_128;
        var module = linear ? LinearModulePixels : MatrixModulePixels;
        var rows = linear ? LinearBarModules : matrix.Height;
        var verticalQuiet = linear ? 2 : quiet;
        var width = (matrix.Width + quiet * 2) * module;
        var height = (rows + verticalQuiet * 2) * module;
        var pixels = new byte[width * height * 4];
        // 0xFF in every byte is opaque white.
        pixels.AsSpan().Fill(0xFF);
        for (var y = 0; y < rows; y++)
        {
            for (var x = 0; x < matrix.Width; x++)
            {
                if (!matrix[x, linear ? 0 : y])
                {
                    continue;
                }
                for (var dy = 0; dy < module; dy++)
                {
                    var start = (((y + verticalQuiet) * module + dy) * width + (x + quiet) * module) * 4;
                    for (var dx = 0; dx < module; dx++)
                    {
                        // Black: blue, green and red 0, alpha stays 255.
                        pixels.AsSpan(start + dx * 4, 3).Clear();
                    }
                }
            }
        }
        return new SettingCodeImage(width, height, pixels);
    }
}
