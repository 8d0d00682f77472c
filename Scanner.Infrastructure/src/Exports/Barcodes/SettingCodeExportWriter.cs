/*
 * Exports a list of setting codes to one file, either a paged PDF or a single tall PNG, each code
 * shown as its name, target value and barcode. Write checks the input, lays out the header and
 * every row with one SheetText, writes to a temporary file beside the target and then moves it
 * over the target, deleting the temporary file if anything fails. Each barcode bitmap from
 * SettingCodeRenderer is turned into black rectangles and redrawn as vectors scaled to fit the
 * row. In PNG mode the scale and origin are snapped so that each module covers whole device
 * pixels. SheetText caches fonts and typefaces, so it has to outlive all drawing.
 */
using System.Text;
using System.Globalization;
using SkiaSharp;
using Scanner.Application.Features.Template;
using Scanner.Application.Shared;

namespace Scanner.Infrastructure.Exports.Barcodes;

public sealed class SettingCodeExportWriter : ISettingCodeExportWriter
{
    /// <summary>
    /// Page size in PDF points (1/72 inch), which is A4; every layout value below is in points.
    /// </summary>
    private const float PageWidth = 595.28f;
    private const float PageHeight = 841.89f;
    private const float Margin = 36f;
    /// <summary>
    /// 595.28 - 2 × 36 = 523.28 points of usable width.
    /// </summary>
    private const float ContentWidth = PageWidth - Margin * 2;
    private const float HeaderLineSpacing = 3f;
    private const float HeaderBottomSpacing = 12f;
    private const float RowPadding = 10f;
    /// <summary>
    /// The PNG is rendered at least 2 pixels per point, which is 144 dpi.
    /// </summary>
    private const int MinimumPngScale = 2;
    private static readonly SKColor Ink = new(0x16, 0x1F, 0x2B);
    private static readonly SKColor SecondaryInk = new(0x46, 0x50, 0x5F);
    private static readonly SKColor Rule = new(0xD0, 0xD7, 0xDF);

    /// <summary>
    /// Passing the token to Task.Run means a token that is already cancelled stops the work before
    /// it starts. Write also checks the token between steps.
    /// </summary>
    public Task WriteAsync(
        string path,
        SettingCodeExportDocument document,
        SettingCodeExportFormat format,
        CancellationToken cancellationToken)
        => Task.Run(() => Write(path, document, format, cancellationToken), cancellationToken);

    private static void Write(
        string path,
        SettingCodeExportDocument document,
        SettingCodeExportFormat format,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Items.Count == 0)
        {
            throw new ArgumentException(WorkspaceText.Get("没有可导出的设置码。"), nameof(document));
        }
        if (format is not (SettingCodeExportFormat.Pdf or SettingCodeExportFormat.Png))
        {
            throw new ArgumentOutOfRangeException(nameof(format));
        }

        // The temporary file sits in the target's directory so that the final File.Move renames
        // the file on the same volume. The GUID and FileMode.CreateNew stop it from clashing with
        // an existing file.
        var target = Path.GetFullPath(path);
        var temporary = Path.Combine(
            Path.GetDirectoryName(target) ?? throw new ArgumentException(WorkspaceText.Get("无法确定导出目录。"), nameof(path)),
            $".scanner-setting-codes-{Guid.NewGuid():N}.tmp");
        // Set only after the stream opens, and cleared after the move, so the finally block
        // deletes only a temporary file this call created and never the moved result.
        var temporaryCreated = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var text = new SheetText();
            var header = CreateHeader(document, text);
            // All rows are laid out before the file is opened, so text that is too long fails
            // without leaving a file behind.
            var rows = new Row[document.Items.Count];
            for (var index = 0; index < rows.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var row = CreateRow(document.Items[index], index, text);
                // WritePdf repeats the header on each page, so a row must fit on a page below the
                // header, with a margin at top and bottom.
                if (Margin * 2 + header.Height + row.Height > PageHeight)
                {
                    throw new ArgumentException(WorkspaceText.Get("设置项文字过长，无法放入一页设置码预览。"), nameof(document));
                }
                rows[index] = row;
            }

            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                temporaryCreated = true;
                if (format == SettingCodeExportFormat.Pdf)
                {
                    WritePdf(output, header, rows, text, cancellationToken);
                }
                else
                {
                    WritePng(output, header, rows, text, cancellationToken);
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Flushes to disk before the rename, so the target is never replaced by a partly
                // written file.
                output.Flush(true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, target, overwrite: true);
            temporaryCreated = false;
        }
        finally
        {
            if (temporaryCreated)
            {
                // Errors while deleting are ignored so that the exception that caused the failure
                // is the one that propagates.
                try { File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    private static Header CreateHeader(SettingCodeExportDocument document, SheetText text)
    {
        var timestamp = document.ExportedAt.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        return new Header(
            text.Layout(WorkspaceText.Get("设置码"), ContentWidth, 26, 33, bold: true),
            text.Layout(document.TemplateName, ContentWidth, 16, 21, bold: true),
            text.Layout(
                WorkspaceText.Format($"机型 {document.Model} · {document.Items.Count} 个设置码 · {timestamp}"),
                ContentWidth,
                11,
                15));
    }

    private static Row CreateRow(SettingCodeExportItem item, int index, SheetText text)
    {
        // Only "DataMatrix" and "QrCode" count as two-dimensional; any other symbology value is
        // labelled Code 128.
        var isMatrix = item.Symbology is "DataMatrix" or "QrCode";
        var symbology = item.Symbology switch { "DataMatrix" => "Data Matrix", "QrCode" => "QR Code", _ => "Code 128" };
        var code = SettingCodeRenderer.Render(item.Symbology, item.Payload);
        var runs = ReadBlackRuns(code);
        if (runs.Count == 0)
        {
            throw new IOException(WorkspaceText.Get("生成的设置码没有可绘制的条码内容。"));
        }

        // The bounding box of the black pixels, in bitmap pixels. Module edges are measured from
        // this point.
        var left = runs.Min(static run => run.Left);
        var top = runs.Min(static run => run.Top);
        var modulePixels = FindModulePixels(runs, left, top, isMatrix);
        var maximumHeight = isMatrix ? 92f : 64f;
        // Points per bitmap pixel, limited by both width and height. Example: a 200×100 bitmap of
        // a linear code gives min(503.28/200, 64/100) = 0.64.
        var scale = MathF.Min((ContentWidth - 20f) / code.Width, maximumHeight / code.Height);
        // The row reserves maximumHeight for the code whatever the scaled barcode's real height
        // is, so rows of the same kind line up.
        return new Row(
            text.Layout($"{index + 1}. {item.Name}", ContentWidth - 20f, 13, 17, bold: true),
            text.Layout(WorkspaceText.Format($"目标值：{item.TargetValue} · {symbology}"), ContentWidth - 20f, 11, 15),
            new Barcode(code.Width, left, top, modulePixels, scale, runs),
            maximumHeight);
    }

    private static void WritePdf(
        Stream stream,
        Header header,
        IReadOnlyList<Row> rows,
        SheetText text,
        CancellationToken cancellationToken)
    {
        using var document = SKDocument.CreatePdf(stream) ?? throw new IOException(WorkspaceText.Get("无法创建设置码 PDF。"));
        const float pageBottom = PageHeight - Margin;
        var y = 0f;
        SKCanvas? canvas = null;
        foreach (var row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Opens a new page for the first row, or when the next row would pass the bottom
            // margin. Each page starts with the header.
            if (canvas is null || y + row.Height > pageBottom)
            {
                if (canvas is not null)
                {
                    document.EndPage();
                }
                canvas = document.BeginPage(PageWidth, PageHeight);
                canvas.Clear(SKColors.White);
                y = DrawHeader(canvas, header, text);
            }
            DrawRow(canvas, row, text, y);
            y += row.Height;
        }
        // Write rejects empty input, so at least one page is open here. Close finalises the PDF
        // into the stream.
        document.EndPage();
        document.Close();
    }

    private static void WritePng(
        Stream stream,
        Header header,
        IReadOnlyList<Row> rows,
        SheetText text,
        CancellationToken cancellationToken)
    {
        // Picks whole pixels per point so that the smallest module in any row is at least one
        // pixel. Example: a module of 0.4 points gives ceil(2.5) = 3, and max(2, 3) = 3.
        var pixelScale = Math.Max(
            MinimumPngScale,
            (int)Math.Ceiling(1d / rows.Min(static row => row.Code.ModulePixels * row.Code.Scale)));
        int Pixels(float points) => (int)MathF.Ceiling(points * pixelScale);
        var headerHeight = Pixels(Margin + header.Height);
        var footerHeight = Pixels(Margin);
        // checked makes a very tall image throw instead of wrapping to a wrong height.
        var totalHeight = checked(
            headerHeight + rows.Sum(row => Pixels(row.Height)) + footerHeight);
        var width = Pixels(PageWidth);
        // Converts pixelScale × 72 dpi to pixels per metre; a scale of 2 gives 144 dpi, which is
        // about 5669.
        var pixelsPerMetre = (int)Math.Round(pixelScale * 72 / 0.0254);
        // Bands are drawn top to bottom: the header with its top margin, one band per row, then a
        // blank bottom margin. Their heights use the same Pixels rounding, so they add up to
        // totalHeight.
        StreamingPngWriter.Write(stream, width, totalHeight, pixelsPerMetre, writeBand =>
        {
            DrawBand(headerHeight, canvas => DrawHeader(canvas, header, text));
            foreach (var row in rows)
            {
                DrawBand(Pixels(row.Height), canvas => DrawRow(canvas, row, text, 0f, rasterScale: pixelScale));
            }
            DrawBand(footerHeight, static _ => { });

            void DrawBand(int bandHeight, Action<SKCanvas> draw)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only one band-sized surface exists at a time, so memory depends on the tallest
                // band rather than on the whole image.
                using var surface = SKSurface.Create(new SKImageInfo(width, bandHeight, SKColorType.Bgra8888, SKAlphaType.Opaque))
                    ?? throw new IOException(WorkspaceText.Get("无法创建设置码图片。"));
                var canvas = surface.Canvas;
                canvas.Clear(SKColors.White);
                // Scaling the canvas lets the draw calls keep working in points, just as in the
                // PDF path.
                canvas.Scale(pixelScale);
                draw(canvas);
                canvas.Flush();
                // The pixels belong to the surface, so writeBand must use them before the surface
                // is disposed at the end of this method.
                using var pixels = surface.PeekPixels()
                    ?? throw new IOException(WorkspaceText.Get("无法读取设置码图片像素。"));
                writeBand(pixels);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the y where rows start, Margin + header.Height. That value includes
    /// HeaderBottomSpacing, which is not drawn here.
    /// </summary>
    private static float DrawHeader(SKCanvas canvas, Header header, SheetText text)
    {
        var y = Margin;
        text.Draw(canvas, header.Title, Margin, y, Ink);
        y += header.Title.Height + HeaderLineSpacing;
        text.Draw(canvas, header.Template, Margin, y, Ink);
        y += header.Template.Height + HeaderLineSpacing;
        text.Draw(canvas, header.Metadata, Margin, y, SecondaryInk);
        return Margin + header.Height;
    }

    /// <summary>
    /// Draws a rule, the name, the value and then the barcode centred on the page. Without
    /// rasterScale (PDF), the barcode uses its layout scale unchanged.
    /// </summary>
    private static void DrawRow(SKCanvas canvas, Row row, SheetText text, float y, int? rasterScale = null)
    {
        using var linePaint = new SKPaint { Color = Rule };
        canvas.DrawRect(Margin, y, ContentWidth, 0.75f, linePaint);
        y += RowPadding;
        var textX = Margin + 10f;
        text.Draw(canvas, row.Name, textX, y, Ink);
        y += row.Name.Height;
        text.Draw(canvas, row.Value, textX, y, SecondaryInk);
        y += row.Value.Height + 5f;

        var code = row.Code;
        var scale = code.Scale;
        // Rounds the module down to a whole number of device pixels. Example: Scale 0.64,
        // ModulePixels 2, pixelScale 2 gives 2.56, floored to 2, so the scale becomes 2/4 = 0.5.
        // The 0.0001 protects values that are just below a whole number. Because of how WritePng
        // picks pixelScale, the floor is at least 1.
        if (rasterScale is { } pixelScale)
        {
            scale = MathF.Floor(scale * code.ModulePixels * pixelScale + 0.0001f)
                / (code.ModulePixels * pixelScale);
            // Moves the top of the black area, not the bitmap edge, onto a device pixel boundary.
            y = SnapGridOrigin(y, code.Top * scale, pixelScale);
        }
        // Centres the whole bitmap width, quiet zone included, on the page.
        var originX = (PageWidth - code.Width * scale) / 2f;
        if (rasterScale is { } horizontalPixelScale)
        {
            originX = SnapGridOrigin(originX, code.Left * scale, horizontalPixelScale);
        }
        // All runs go into one path drawn without antialiasing, so module edges stay sharp.
        using var path = new SKPath();
        foreach (var run in code.Runs)
        {
            path.AddRect(new SKRect(
                originX + run.Left * scale,
                y + run.Top * scale,
                originX + run.Right * scale,
                y + run.Bottom * scale));
        }
        using var barcodePaint = new SKPaint { Color = SKColors.Black, IsAntialias = false };
        canvas.DrawPath(path, barcodePaint);
    }

    /// <summary>
    /// Rounds origin + offset up to the next device pixel and then removes the offset. Example:
    /// origin 100.3, offset 5, scale 2 gives ceil(210.6) = 211, then 105.5 - 5 = 100.5.
    /// </summary>
    private static float SnapGridOrigin(float origin, float offset, int pixelScale) =>
        MathF.Ceiling((origin + offset) * pixelScale) / pixelScale - offset;

    /// <summary>
    /// Compresses the bitmap into black rectangles. A pixel counts as black when its blue byte is
    /// zero. Identical rows next to each other are merged, so a linear barcode whose rows all match
    /// becomes one rectangle per bar at full height.
    /// </summary>
    private static List<SKRectI> ReadBlackRuns(SettingCodeImage image)
    {
        ReadOnlySpan<byte> bgra = image.BgraPixels.Span;
        var stride = image.Width * 4;
        var runs = new List<SKRectI>();

        for (var y = 0; y < image.Height; y++)
        {
            var row = bgra.Slice(y * stride, stride);
            var segmentEnd = y + 1;
            while (segmentEnd < image.Height && row.SequenceEqual(bgra.Slice(segmentEnd * stride, stride)))
            {
                segmentEnd++;
            }
            var x = 0;
            while (x < image.Width)
            {
                if (row[x * 4] != 0)
                {
                    x++;
                    continue;
                }
                var start = x++;
                while (x < image.Width && row[x * 4] == 0)
                {
                    x++;
                }
                runs.Add(new SKRectI(start, y, x, segmentEnd));
            }
            // Jumps to the last merged row; the loop increment then moves to the next row that
            // differs.
            y = segmentEnd - 1;
        }

        return runs;
    }

    /// <summary>
    /// The module size is the greatest common divisor of all edge offsets from the bounding box.
    /// Example: edges at 0, 6, 9 and 15 give 3. For linear codes only horizontal edges count,
    /// because bar height is not a multiple of the module. If no divisor is found, the result falls
    /// back to 1.
    /// </summary>
    private static int FindModulePixels(IReadOnlyList<SKRectI> runs, int left, int top, bool isMatrix)
    {
        var result = 0;
        foreach (var run in runs)
        {
            result = GreatestCommonDivisor(result, run.Left - left);
            result = GreatestCommonDivisor(result, run.Right - left);
            if (isMatrix)
            {
                result = GreatestCommonDivisor(result, run.Top - top);
                result = GreatestCommonDivisor(result, run.Bottom - top);
            }
        }
        return Math.Max(1, result);
    }

    /// <summary>
    /// Euclid's algorithm. Starting from a = 0, the first call returns b unchanged, which seeds the
    /// running divisor.
    /// </summary>
    private static int GreatestCommonDivisor(int a, int b)
    {
        while (b != 0)
        {
            var previous = b;
            b = a % b;
            a = previous;
        }
        return a;
    }

    private sealed record Header(TextBlock Title, TextBlock Template, TextBlock Metadata)
    {
        /// <summary>
        /// Must match DrawHeader: two gaps between lines plus the spacing below the header.
        /// </summary>
        public float Height => Title.Height + Template.Height + Metadata.Height + (HeaderLineSpacing * 2) + HeaderBottomSpacing;
    }
    private sealed record Row(TextBlock Name, TextBlock Value, Barcode Code, float CodeHeight)
    {
        /// <summary>
        /// Must match DrawRow: padding above and below, plus the 5-point gap between the value and
        /// the barcode.
        /// </summary>
        public float Height => Name.Height + Value.Height + CodeHeight + RowPadding * 2 + 5f;
    }
    /// <summary>
    /// Every field is in bitmap pixels except Scale, which is points per bitmap pixel.
    /// </summary>
    private sealed record Barcode(
        int Width,
        int Left,
        int Top,
        int ModulePixels,
        float Scale,
        IReadOnlyList<SKRectI> Runs);

    private sealed record TextBlock(IReadOnlyList<string> Lines, float FontSize, float LineHeight, bool Bold)
    {
        public float Height => Lines.Count * LineHeight;
    }

    /// <summary>
    /// Wraps and draws text, choosing a fallback typeface for characters the sans-serif face lacks.
    /// It caches fonts, typefaces and widths and disposes the fonts and typefaces it holds.
    /// </summary>
    private sealed class SheetText : IDisposable
    {
        private static readonly SKFontStyle Regular = SKFontStyle.Normal;
        private static readonly SKFontStyle Bold = SKFontStyle.Bold;
        /// <summary>
        /// Language hints for fallback matching: the current UI culture first, then Simplified
        /// Chinese.
        /// </summary>
        private readonly string[] _languages = [CultureInfo.CurrentUICulture.Name, "zh-Hans"];
        private readonly Dictionary<(bool Bold, int Value), SKTypeface> _fallback = [];
        private readonly Dictionary<(SKTypeface Face, float Size), SKFont> _fonts = [];
        private readonly Dictionary<(SKFont Font, string Glyph), float> _widths = [];
        private readonly SKTypeface _regular = SKTypeface.FromFamilyName("sans-serif", Regular) ?? SKTypeface.Default;
        private readonly SKTypeface _bold = SKTypeface.FromFamilyName("sans-serif", Bold) ?? SKTypeface.Default;

        /// <summary>
        /// Greedy wrapping that may break between any two characters, not only at spaces, so text
        /// without spaces still wraps. Whitespace collapses to one space, leading space and the
        /// space at a break are dropped, and control characters become U+FFFD. An empty value gives
        /// zero lines and a height of 0.
        /// </summary>
        public TextBlock Layout(string value, float width, float size, float lineHeight, bool bold = false)
        {
            var lines = new List<string>();
            var current = new StringBuilder();
            var currentWidth = 0f;
            var pendingSpace = false;
            foreach (var rune in value.EnumerateRunes())
            {
                if (Rune.IsWhiteSpace(rune))
                {
                    pendingSpace = current.Length > 0;
                    continue;
                }
                var next = Rune.GetUnicodeCategory(rune) == UnicodeCategory.Control
                    ? Rune.ReplacementChar : rune;
                var nextWidth = Measure(next, size, bold);
                var spaceWidth = pendingSpace ? Measure(new Rune(' '), size, bold) : 0f;
                // current.Length > 0 lets a single character wider than the line still fill a line
                // on its own, instead of looping forever.
                if (current.Length > 0 && currentWidth + spaceWidth + nextWidth > width)
                {
                    lines.Add(current.ToString());
                    current.Clear();
                    currentWidth = 0f;
                    pendingSpace = false;
                }
                if (pendingSpace)
                {
                    current.Append(' ');
                    currentWidth += spaceWidth;
                }
                current.Append(next.ToString());
                currentWidth += nextWidth;
                pendingSpace = false;
            }
            if (current.Length > 0)
            {
                lines.Add(current.ToString());
            }
            return new TextBlock(lines, size, lineHeight, bold);
        }

        public void Draw(SKCanvas canvas, TextBlock block, float x, float top, SKColor color)
        {
            using var paint = new SKPaint { Color = color, IsAntialias = true };
            // The baseline is approximated as the top plus the font size.
            var baseline = top + block.FontSize;
            foreach (var line in block.Lines)
            {
                var lineX = x;
                var run = new StringBuilder();
                SKFont? runFont = null;
                // Runes that share a font are drawn in one DrawText call. When the font changes,
                // the pending run is drawn and x moves on by its measured width. Fonts are cached,
                // so comparing references finds a change of font.
                foreach (var rune in line.EnumerateRunes())
                {
                    var (font, glyph) = GetGlyph(rune, block.FontSize, block.Bold);
                    if (runFont is not null && font != runFont)
                    {
                        var text = run.ToString();
                        canvas.DrawText(text, lineX, baseline, SKTextAlign.Left, runFont, paint);
                        lineX += runFont.MeasureText(text);
                        run.Clear();
                    }
                    run.Append(glyph);
                    runFont = font;
                }
                if (runFont is not null)
                {
                    canvas.DrawText(run.ToString(), lineX, baseline, SKTextAlign.Left, runFont, paint);
                }
                baseline += block.LineHeight;
            }
        }

        /// <summary>
        /// Uses GetGlyph, the same as Draw, so the widths used in layout belong to the glyphs that
        /// are actually drawn.
        /// </summary>
        private float Measure(Rune rune, float size, bool bold)
        {
            var (font, glyph) = GetGlyph(rune, size, bold);
            return _widths.TryGetValue((font, glyph), out var cached)
                ? cached
                : _widths[(font, glyph)] = font.MeasureText(glyph);
        }

        /// <summary>
        /// Uses the primary face if it has the glyph. Otherwise it asks the font manager for a
        /// face, cached per weight and code point, with the primary face used when there is no
        /// match. If that face also lacks the glyph, "?" is drawn in the primary font.
        /// </summary>
        private (SKFont Font, string Text) GetGlyph(Rune rune, float size, bool bold)
        {
            var primary = bold ? _bold : _regular;
            var primaryFont = GetFont(primary, size);
            if (primaryFont.GetGlyph(rune.Value) != 0)
            {
                return (primaryFont, rune.ToString());
            }
            if (!_fallback.TryGetValue((bold, rune.Value), out var typeface))
            {
                typeface = SKFontManager.Default.MatchCharacter(
                        "sans-serif",
                        bold ? Bold : Regular,
                        _languages,
                        rune.Value)
                    ?? primary;
                _fallback[(bold, rune.Value)] = typeface;
            }
            var fallbackFont = GetFont(typeface, size);
            return fallbackFont.GetGlyph(rune.Value) != 0
                ? (fallbackFont, rune.ToString())
                : (primaryFont, "?");
        }

        private SKFont GetFont(SKTypeface face, float size)
        {
            if (_fonts.TryGetValue((face, size), out var cached))
            {
                return cached;
            }
            return _fonts[(face, size)] = new SKFont(face, size, scaleX: 1f, skewX: 0f);
        }

        /// <summary>
        /// Fonts are disposed before the typefaces they use. Distinct keeps a face that appears
        /// several times among the fallbacks from being disposed twice, and SKTypeface.Default is
        /// left alone because it is shared.
        /// </summary>
        public void Dispose()
        {
            foreach (var font in _fonts.Values)
            {
                font.Dispose();
            }

            var defaultTypeface = SKTypeface.Default;
            foreach (var typeface in _fallback.Values.Append(_regular).Append(_bold).Distinct())
            {
                if (!ReferenceEquals(typeface, defaultTypeface))
                {
                    typeface.Dispose();
                }
            }
        }
    }
}
