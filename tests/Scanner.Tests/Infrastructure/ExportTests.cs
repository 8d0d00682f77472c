using ClosedXML.Excel;
using Scanner.Application.Features.Template;
using Scanner.Desktop.Features.Support;
using Scanner.Domain.DataReceive;
using Scanner.Infrastructure.Exports;
using Scanner.Infrastructure.Exports.Barcodes;
using Scanner.Infrastructure.Platform;
using SkiaSharp;
using ZXing;

namespace Scanner.Tests.Infrastructure;

public sealed class ExportTests
{
    [Theory]
    [InlineData("Code128", "$$$$#99900301;")]
    [InlineData("QrCode", "{MODE:BLE}")]
    [InlineData("DataMatrix", "0301-1")]
    public void RenderedSettingCodeDecodesToItsPayload(string symbology, string payload)
    {
        var image = SettingCodeRenderer.Render(symbology, payload);
        Assert.Equal(payload, Decode(image.BgraPixels.ToArray(), image.Width, image.Height));
    }

    [Fact]
    public void UnsupportedSymbologyIsRejected() =>
        Assert.Throws<ArgumentException>(() => SettingCodeRenderer.Render("Pdf417", "x"));

    [Fact]
    public async Task PngExportHoldsAReadableCode()
    {
        var path = Path.Combine(Path.GetTempPath(), $"scanner-codes-{Guid.NewGuid():N}.png");
        try
        {
            var document = new SettingCodeExportDocument("入库", "M1", DateTimeOffset.UnixEpoch,
                [new SettingCodeExportItem("蜂鸣", "开", "Code128", "BEEP1")]);
            await new SettingCodeExportWriter().WriteAsync(path, document, SettingCodeExportFormat.Png, TestContext.Current.CancellationToken);

            using var bitmap = SKBitmap.Decode(path).Copy(SKColorType.Bgra8888);
            Assert.Equal("BEEP1", Decode(bitmap.Bytes, bitmap.Width, bitmap.Height));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task WorkbookHoldsEachRecordAsText()
    {
        var path = Path.Combine(Path.GetTempPath(), $"scanner-receive-{Guid.NewGuid():N}.xlsx");
        try
        {
            await new ReceiveWorkbookWriter().WriteAsync(path,
            [
                new("1", "=1+1", "USB", "scan", DateTimeOffset.UnixEpoch),
                new("2", "A\u0001B", "BLE", "scan", DateTimeOffset.UnixEpoch, BarcodeType: 3),
            ], TestContext.Current.CancellationToken);

            using var workbook = new XLWorkbook(path);
            var sheet = workbook.Worksheet(1);
            Assert.Equal("text", sheet.Cell(1, 4).GetString());
            Assert.Equal("=1+1", sheet.Cell(2, 4).GetString());
            Assert.False(sheet.Cell(2, 4).HasFormula);
            Assert.Equal("A\uFFFDB", sheet.Cell(3, 4).GetString());
            Assert.Equal("3", sheet.Cell(3, 10).GetText());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void NoticesSplitIntoOneSectionPerPackage()
    {
        var text = EmbeddedNoticeReader.Read(typeof(ExportTests).Assembly, "Scanner.Desktop.ThirdPartyNotices");
        var titles = ThirdPartyNoticeSection.Parse(text).Select(section => section.Title.Split(' ')[0]);
        Assert.Equal(["第三方组件与许可", "Avalonia", "Avalonia.Desktop", "FluentAvaloniaUI", "HidSharp",
            "System.IO.Ports", "ClosedXML", "ZXing.Net", "SkiaSharp"], titles);
    }

    private static string? Decode(byte[] bgra, int width, int height) =>
        new BarcodeReaderGeneric { Options = { TryHarder = true } }
            .Decode(new RGBLuminanceSource(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGRA32))?.Text;
}
