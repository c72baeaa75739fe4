/*
 * Writes the PDF exports on SkiaSharp's PDF document. A small page writer lays text and images out
 * top to bottom on A4 pages and starts a new page when the next block does not fit. A capture shows
 * its image (downscaled and recompressed as JPEG when UseOptimizedImages), its annotations drawn as
 * on screen and scaled from the canvas they were drawn on, its CPU, RAM and GPU, then its events.
 * A charter shows its five fields, a Cybr page its HTML reduced to text, and an optional Trackr
 * link its label with a link to the target. The combined export writes captures, charters and the
 * Cybr page in that order. Work runs on the thread pool; an image that is gone or unreadable is
 * named in the document instead of drawn.
 */
using System.Net;
using System.Text.RegularExpressions;
using SkiaSharp;
using ValbeRia.States;
using ValbeRia.ViewModels;

namespace ValbeRia.Services;

public sealed class PdfExporter : IPdfExporter
{
    /// <summary>Widest image, in pixels, that an optimized export keeps.</summary>
    internal const int OptimizedMaxWidth = 1200;
    private const int OptimizedJpegQuality = 75;

    public Task ExportAsync(IEnumerable<CaptureEntry> captures, CaptureExportRequest request, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            using var writer = new PageWriter(request.OutputPath, request.Title);
            writer.Heading(request.Title ?? "Test session", 20);
            writer.Lines(request.SystemInfo);
            WriteCaptures(writer, captures, request.UseOptimizedImages, cancellationToken);
        }, cancellationToken);
    }

    public Task ExportChartersAsync(IEnumerable<CharterEntry> charters, CharterExportRequest request, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            using var writer = new PageWriter(request.OutputPath, request.Title);
            writer.Heading(request.Title ?? "Charters", 20);
            writer.TrackrLink(request.TrackrLinkLabel, request.TrackrLinkTarget);
            WriteCharters(writer, charters, cancellationToken);
        }, cancellationToken);
    }

    public Task ExportCybrAsync(string reportTitle, string reportHtml, string outputPath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            using var writer = new PageWriter(outputPath, reportTitle);
            writer.Heading(reportTitle, 20);
            writer.Paragraph(HtmlToText(reportHtml), 10);
        }, cancellationToken);
    }

    public Task ExportCombinedAsync(
        IEnumerable<CaptureEntry> captures,
        IEnumerable<CharterEntry> charters,
        CombinedExportRequest request,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            using var writer = new PageWriter(request.OutputPath, "Report");
            writer.Heading("Report", 20);
            writer.TrackrLink(request.TrackrLinkLabel, request.TrackrLinkTarget);
            writer.Lines(request.SystemInfo);

            var captureList = captures.ToList();
            if (captureList.Count > 0)
            {
                writer.Heading("Test session", 16);
                WriteCaptures(writer, captureList, request.UseOptimizedImages, cancellationToken);
            }

            var charterList = charters.ToList();
            if (charterList.Count > 0)
            {
                writer.NewPage();
                writer.Heading("Charters", 16);
                WriteCharters(writer, charterList, cancellationToken);
            }

            if (!string.IsNullOrWhiteSpace(request.CybrHtml))
            {
                writer.NewPage();
                writer.Heading(request.CybrTitle ?? "Cyber output", 16);
                writer.Paragraph(HtmlToText(request.CybrHtml), 10);
            }
        }, cancellationToken);
    }

    private static void WriteCaptures(PageWriter writer, IEnumerable<CaptureEntry> captures, bool optimize, CancellationToken ct)
    {
        var number = 0;
        foreach (var capture in captures)
        {
            ct.ThrowIfCancellationRequested();
            number++;
            writer.Heading($"Capture {number} - {capture.Timestamp.ToLocalTime():yyyy-MM-dd HH:mm:ss}", 13);

            using var image = LoadImage(capture.ImagePath, optimize);
            if (image is null)
            {
                writer.Paragraph($"Image not available: {capture.ImagePath}", 10, SKColors.DarkRed);
            }
            else
            {
                var dest = writer.Image(image);
                DrawAnnotations(writer.Canvas, dest, image, capture.Annotations);
            }

            writer.Paragraph($"{capture.CpuLabel}   {capture.RamLabel}   {capture.GpuLabel}", 10);
            foreach (var e in capture.Events)
            {
                var element = string.IsNullOrWhiteSpace(e.ElementName) ? string.Empty : $" [{e.ElementName}]";
                writer.Paragraph($"{e.Timestamp.ToLocalTime():HH:mm:ss}  {e.Description}{element}", 9);
            }
        }
    }

    private static void WriteCharters(PageWriter writer, IEnumerable<CharterEntry> charters, CancellationToken ct)
    {
        var number = 0;
        foreach (var charter in charters)
        {
            ct.ThrowIfCancellationRequested();
            number++;
            writer.Heading($"Charter {number}", 13);
            writer.Field("Mission", charter.Mission);
            writer.Field("Scope", charter.Scope);
            // Focus areas are entered one per line (a WinUI text box ends its lines with \r).
            var areas = charter.FocusAreas
                .ReplaceLineEndings("\n")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(area => "- " + area);
            writer.Field("Focus areas", string.Join("\n", areas));
            writer.Field("Resources", charter.Resources);
            writer.Field("Expected outcome", charter.ExpectedOutcome);
        }
    }

    /// <summary>
    /// Returns null when the file is gone or cannot be decoded. Optimized images are shrunk to
    /// OptimizedMaxWidth at most and re-encoded as JPEG.
    /// </summary>
    private static SKImage? LoadImage(string path, bool optimize)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }

        if (!optimize)
        {
            return SKImage.FromEncodedData(path);
        }

        using var bitmap = SKBitmap.Decode(path);
        if (bitmap is null)
        {
            return null;
        }

        var scale = Math.Min(1.0, (double)OptimizedMaxWidth / bitmap.Width);
        var info = new SKImageInfo(
            Math.Max(1, (int)Math.Round(bitmap.Width * scale)),
            Math.Max(1, (int)Math.Round(bitmap.Height * scale)));
        using var resized = bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        using var data = resized.Encode(SKEncodedImageFormat.Jpeg, OptimizedJpegQuality);
        return SKImage.FromEncodedData(data);
    }

    /// <summary>
    /// Annotation coordinates are in the canvas they were drawn on (CanvasWidth by CanvasHeight),
    /// so they are scaled onto the drawn image; a canvas without a size is taken as the image's
    /// pixel size. Shapes follow the on-screen ones: an arrow is a line with a triangular head of
    /// HeadSize, a box a filled and stroked rectangle, a text a bordered box padded by 6.
    /// </summary>
    private static void DrawAnnotations(SKCanvas canvas, SKRect dest, SKImage image, IReadOnlyList<CaptureAnnotationEntry> annotations)
    {
        canvas.Save();
        canvas.ClipRect(dest);
        foreach (var a in annotations)
        {
            var sx = (float)(dest.Width / (a.CanvasWidth > 0 ? a.CanvasWidth : image.Width));
            var sy = (float)(dest.Height / (a.CanvasHeight > 0 ? a.CanvasHeight : image.Height));
            var s = Math.Min(sx, sy);
            SKPoint Map(double x, double y) => new(dest.Left + (float)x * sx, dest.Top + (float)y * sy);

            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, Color = ParseColor(a.StrokeColor), StrokeWidth = (float)a.StrokeThickness * s };
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = ParseColor(a.FillColor) };

            switch (a.Kind)
            {
                case "arrow":
                    DrawArrow(canvas, a, Map, s, stroke, fill);
                    break;
                case "box":
                    var p1 = Map(a.StartX, a.StartY);
                    var p2 = Map(a.EndX, a.EndY);
                    var rect = new SKRect(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y));
                    canvas.DrawRect(rect, fill);
                    canvas.DrawRect(rect, stroke);
                    break;
                case "text":
                    DrawTextAnnotation(canvas, a, Map(a.PositionX, a.PositionY), s, stroke, fill);
                    break;
            }
        }
        canvas.Restore();
    }

    private static void DrawArrow(SKCanvas canvas, CaptureAnnotationEntry a, Func<double, double, SKPoint> map, float s, SKPaint stroke, SKPaint fill)
    {
        var dx = a.EndX - a.StartX;
        var dy = a.EndY - a.StartY;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // The screen draws nothing for an arrow under one unit long.
        if (length < 1)
        {
            return;
        }

        var ux = dx / length;
        var uy = dy / length;
        var baseX = a.EndX - ux * a.HeadSize;
        var baseY = a.EndY - uy * a.HeadSize;
        var half = a.HeadSize * 0.6;

        canvas.DrawLine(map(a.StartX, a.StartY), map(a.EndX, a.EndY), stroke);
        using var head = new SKPath();
        head.MoveTo(map(a.EndX, a.EndY));
        head.LineTo(map(baseX - uy * half, baseY + ux * half));
        head.LineTo(map(baseX + uy * half, baseY - ux * half));
        head.Close();
        canvas.DrawPath(head, fill);
        stroke.StrokeWidth = (float)Math.Max(1, a.StrokeThickness / 2) * s;
        canvas.DrawPath(head, stroke);
    }

    private static void DrawTextAnnotation(SKCanvas canvas, CaptureAnnotationEntry a, SKPoint origin, float s, SKPaint stroke, SKPaint fill)
    {
        using var font = new SKFont(PageWriter.Typeface(a.FontFamily), (float)a.FontSize * s);
        using var textPaint = new SKPaint { IsAntialias = true, Color = ParseColor(a.FontColor) };
        var lines = (a.Text ?? string.Empty).ReplaceLineEndings("\n").Split('\n');
        var lineHeight = font.Spacing;
        var inset = (float)(a.StrokeThickness + 6) * s;
        var width = lines.Max(line => font.MeasureText(line));
        var box = new SKRect(origin.X, origin.Y, origin.X + width + 2 * inset, origin.Y + lineHeight * lines.Length + 2 * inset);

        canvas.DrawRect(box, fill);
        var half = stroke.StrokeWidth / 2;
        canvas.DrawRect(new SKRect(box.Left + half, box.Top + half, box.Right - half, box.Bottom - half), stroke);
        for (var i = 0; i < lines.Length; i++)
        {
            canvas.DrawText(lines[i], box.Left + inset, box.Top + inset + lineHeight * i - font.Metrics.Ascent, font, textPaint);
        }
    }

    /// <summary>Colours are hex strings such as #AARRGGBB; a missing or unreadable one is transparent.</summary>
    private static SKColor ParseColor(string? hex) =>
        hex is not null && SKColor.TryParse(hex, out var color) ? color : SKColors.Transparent;

    /// <summary>
    /// Drops scripts, styles and tags, ends a line at each block element and decodes entities,
    /// leaving the page's text with one blank-free line per block.
    /// </summary>
    private static string HtmlToText(string html)
    {
        var text = Regex.Replace(html ?? string.Empty, @"<(script|style|head)\b.*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<(br|/?(p|div|li|tr|h[1-6]|ul|ol|table|pre|section|article))\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<[^>]*>", " ");
        text = WebUtility.HtmlDecode(text);
        var lines = text.Split('\n')
            .Select(line => Regex.Replace(line, @"\s+", " ").Trim())
            .Where(line => line.Length > 0);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Lays blocks out on A4 pages from the top margin down. Each block that does not fit below the
    /// cursor starts a new page; text is wrapped to the content width.
    /// </summary>
    private sealed class PageWriter : IDisposable
    {
        private const float PageWidth = 595, PageHeight = 842, Margin = 40, ContentWidth = PageWidth - 2 * Margin;
        private const float MaxImageHeight = 460;

        private readonly FileStream _stream;
        private readonly SKDocument _document;
        private readonly SKTypeface _typeface;
        private readonly SKTypeface _bold;
        private float _y;

        public PageWriter(string outputPath, string? title)
        {
            _typeface = Typeface("Roboto");
            _bold = SKTypeface.FromFamilyName(_typeface.FamilyName, SKFontStyle.Bold) ?? _typeface;
            _stream = File.Create(outputPath);
            // From Default, which keeps images lossless unless they are JPEG already.
            var metadata = SKDocumentPdfMetadata.Default;
            metadata.Title = title ?? string.Empty;
            metadata.Creator = "ValbeRia";
            _document = SKDocument.CreatePdf(_stream, metadata);
            NewPage();
        }

        public SKCanvas Canvas { get; private set; } = null!;

        /// <summary>The family by name, or the default typeface when the machine has no such font.</summary>
        public static SKTypeface Typeface(string? family) =>
            (string.IsNullOrWhiteSpace(family) ? null : SKTypeface.FromFamilyName(family)) ?? SKTypeface.Default;

        public void NewPage()
        {
            if (Canvas is not null)
            {
                _document.EndPage();
            }

            Canvas = _document.BeginPage(PageWidth, PageHeight);
            _y = Margin;
        }

        public void Heading(string text, float size)
        {
            _y += size * 0.4f;
            Paragraph(text, size, SKColors.Black, bold: true);
            _y += size * 0.3f;
        }

        public void Lines(IEnumerable<string>? lines)
        {
            if (lines is null)
            {
                return;
            }

            foreach (var line in lines)
            {
                Paragraph(line, 9, SKColors.DimGray);
            }
            _y += 6;
        }

        public void Field(string label, string value)
        {
            Paragraph(label, 10, SKColors.Black, bold: true);
            Paragraph(string.IsNullOrWhiteSpace(value) ? "-" : value, 10);
            _y += 4;
        }

        /// <summary>The label as text, made a link to the target when there is one.</summary>
        public void TrackrLink(string? label, string? target)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return;
            }

            var top = _y;
            Paragraph($"Trackr session: {label}", 10, string.IsNullOrWhiteSpace(target) ? SKColors.Black : SKColors.RoyalBlue);
            if (!string.IsNullOrWhiteSpace(target))
            {
                Canvas.DrawUrlAnnotation(new SKRect(Margin, top, Margin + ContentWidth, _y), target);
            }
            _y += 6;
        }

        public void Paragraph(string text, float size, SKColor? color = null, bool bold = false)
        {
            using var font = new SKFont(bold ? _bold : _typeface, size);
            using var paint = new SKPaint { IsAntialias = true, Color = color ?? SKColors.Black };
            var lineHeight = font.Spacing;
            foreach (var line in Wrap(text, font))
            {
                if (_y + lineHeight > PageHeight - Margin)
                {
                    NewPage();
                }

                Canvas.DrawText(line, Margin, _y - font.Metrics.Ascent, font, paint);
                _y += lineHeight;
            }
        }

        /// <summary>Draws the image at the content width at most, and returns where it landed.</summary>
        public SKRect Image(SKImage image)
        {
            var scale = Math.Min(ContentWidth / image.Width, MaxImageHeight / image.Height);
            var width = image.Width * scale;
            var height = image.Height * scale;
            if (_y + height > PageHeight - Margin)
            {
                NewPage();
            }

            var dest = SKRect.Create(Margin, _y, width, height);
            Canvas.DrawImage(image, dest, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            _y += height + 6;
            return dest;
        }

        private static IEnumerable<string> Wrap(string text, SKFont font)
        {
            foreach (var paragraph in (text ?? string.Empty).ReplaceLineEndings("\n").Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (font.MeasureText(candidate) <= ContentWidth)
                    {
                        line = candidate;
                        continue;
                    }

                    if (line.Length > 0)
                    {
                        yield return line;
                    }

                    // A word wider than the page is cut where it fills a line.
                    line = word;
                    while (font.MeasureText(line) > ContentWidth)
                    {
                        var fits = Math.Max(1, font.BreakText(line, ContentWidth));
                        yield return line[..fits];
                        line = line[fits..];
                    }
                }
                yield return line;
            }
        }

        public void Dispose()
        {
            _document.EndPage();
            _document.Close();
            _document.Dispose();
            _stream.Dispose();
        }
    }
}
