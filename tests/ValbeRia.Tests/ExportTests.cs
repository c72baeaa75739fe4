using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using ValbeRia.Managers;
using ValbeRia.Services;
using ValbeRia.States;
using ValbeRia.ViewModels;

namespace ValbeRia.Tests;

public class ExportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("export-tests").FullName;

    private readonly ExportManager _manager = ServiceConfigurator.BuildServiceProvider().GetRequiredService<ExportManager>();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task CombinedExportHoldsCapturesChartersAndCybrPageInOrder()
    {
        var webp = DrawImage("first.webp", 800, 500, SKEncodedImageFormat.Webp);
        var png = DrawImage("second.png", 640, 400, SKEncodedImageFormat.Png);
        var clicked = new CaptureEventEntry(DateTime.UtcNow, "Left click on Sign in", 0.5, 0.5, 400, 250, "Sign in", "ControlType.Button", "");
        // Drawn on a canvas half the image's size: the text sits at the canvas centre.
        var first = Capture(webp, clicked) with
        {
            Annotations =
            [
                Annotation("box", 10, 10, 100, 60, 0, 0, ""),
                Annotation("arrow", 50, 50, 150, 120, 0, 0, ""),
                Annotation("text", 0, 0, 0, 0, 200, 125, "Login fails here")
            ]
        };
        var charter = new CharterEntry { Mission = "Explore checkout", Scope = "Web shop", FocusAreas = "Payments\rCoupons", Resources = "Test cards", ExpectedOutcome = "Bug list" };
        var output = Path.Combine(_dir, "report.pdf");

        await _manager.ExportCombinedAsync(new ManagerCombinedExportRequest
        {
            Captures = [first, Capture(png)],
            Charters = [charter],
            OutputPath = output,
            CybrTitle = "Cyber output (Online)",
            CybrHtml = "<html><head><style>body{color:red}</style></head><body><h1>Findings</h1><p>Missing CSP &amp; HSTS</p><script>alert('x')</script></body></html>",
            TrackrLinkLabel = "Sprint 12",
            TrackrLinkTarget = "file:///tmp/report.pdf"
        });

        using var pdf = PdfDocument.Open(output);
        var text = string.Join(" ", pdf.GetPages().Select(PageText));
        var order = new[] { "Trackr session: Sprint 12", "Machine:", "Capture 1", "Left click on Sign in [Sign in]", "Capture 2", "Mission Explore checkout", "- Payments - Coupons", "Findings Missing CSP & HSTS" }
            .Select(part => text.IndexOf(part, StringComparison.Ordinal)).ToList();
        Assert.DoesNotContain(-1, order);
        Assert.Equal(order.Order(), order);
        Assert.DoesNotContain("alert", text);
        Assert.DoesNotContain("color:red", text);
        Assert.Equal(2, pdf.GetPages().Sum(p => p.GetImages().Count()));
        Assert.Contains(pdf.GetPage(1).GetHyperlinks(), link => link.Uri == "file:///tmp/report.pdf");

        // The text annotation lands at the middle of the drawn image, inside its border and padding.
        var page = pdf.GetPages().First(p => p.GetWords().Any(w => w.Text == "Login"));
        var word = page.GetWords().First(w => w.Text == "Login").BoundingBox;
        var image = page.GetImages().First().BoundingBox;
        Assert.InRange(word.Left - image.Left, image.Width / 2, image.Width / 2 + 20);
        Assert.InRange(image.Top - word.Top, image.Height / 2, image.Height / 2 + 20);
    }

    [Fact]
    public async Task ChartersExportHoldsEveryField()
    {
        var output = Path.Combine(_dir, "charters.pdf");
        var charters = new List<CharterEntry>
        {
            new() { Mission = "Explore login", Scope = "Auth", FocusAreas = "Lockout", Resources = "Two accounts", ExpectedOutcome = "Notes" },
            new() { Mission = "Explore search" }
        };

        await _manager.ExportChartersAsync(charters, new ManagerCharterExportRequest { OutputPath = output });

        using var pdf = PdfDocument.Open(output);
        var text = PageText(pdf.GetPage(1));
        Assert.StartsWith("Charters Charter 1 Mission Explore login Scope Auth Focus areas - Lockout Resources Two accounts Expected outcome Notes", text);
        Assert.Contains("Charter 2 Mission Explore search Scope -", text);
    }

    [Fact]
    public async Task CybrExportReducesTheHtmlToItsTextAcrossPages()
    {
        var output = Path.Combine(_dir, "cybr.pdf");
        var rows = string.Concat(Enumerable.Range(1, 120).Select(i => $"<li>Finding {i:000}: header &lt;missing&gt;</li>"));
        var html = $"<html><head><title>Scan</title><script>var secret = 1;</script></head><body><h2>Summary</h2><ul>{rows}</ul></body></html>";

        await _manager.ExportCybrAsync("Cyber output (Offline)", html, output);

        using var pdf = PdfDocument.Open(output);
        Assert.True(pdf.NumberOfPages > 1);
        Assert.StartsWith("Cyber output (Offline) Summary Finding 001: header <missing>", PageText(pdf.GetPage(1)));
        Assert.EndsWith("Finding 120: header <missing>", PageText(pdf.GetPage(pdf.NumberOfPages)));
        Assert.DoesNotContain("secret", string.Join(" ", pdf.GetPages().Select(PageText)));
    }

    [Fact]
    public async Task CaptureWhoseImageIsGoneIsNamedAndItsDetailsStillExported()
    {
        var output = Path.Combine(_dir, "capture.pdf");
        var gone = Path.Combine(_dir, "gone.webp");
        var typed = new CaptureEventEntry(DateTime.UtcNow, "Key Enter", -1, -1, -1, -1, "", "", "");

        await _manager.ExportSingleAsync(Capture(gone, typed), output, useOptimizedImages: true);

        using var pdf = PdfDocument.Open(output);
        var text = PageText(pdf.GetPage(1));
        Assert.Contains($"Image not available: {gone}", text);
        Assert.Contains("Key Enter", text);
        Assert.Contains("12% CPU 34% RAM 5% GPU", text);
        Assert.Empty(pdf.GetPage(1).GetImages());
    }

    [Fact]
    public async Task OptimizedImagesAreDownscaledAndSmaller()
    {
        var large = DrawImage("large.png", 2400, 1500, SKEncodedImageFormat.Png);
        var recording = new RecordingResult("combined", [Capture(large)]);
        var full = Path.Combine(_dir, "full.pdf");
        var optimized = Path.Combine(_dir, "optimized.pdf");

        await _manager.ExportAllAsync(recording, full, useOptimizedImages: false);
        await _manager.ExportAllAsync(recording, optimized, useOptimizedImages: true);

        using (var pdf = PdfDocument.Open(full))
            Assert.Equal(2400, Assert.Single(pdf.GetPage(1).GetImages()).WidthInSamples);
        using (var pdf = PdfDocument.Open(optimized))
            Assert.Equal(PdfExporter.OptimizedMaxWidth, Assert.Single(pdf.GetPage(1).GetImages()).WidthInSamples);
        Assert.True(new FileInfo(optimized).Length < new FileInfo(full).Length);
    }

    private static string PageText(Page page) => string.Join(" ", page.GetWords().Select(w => w.Text));

    private static CaptureEntry Capture(string imagePath, params CaptureEventEntry[] events) =>
        new(Guid.NewGuid().ToString(), DateTime.UtcNow, imagePath, imagePath, 1920, 1080, 0, 0, 12, 34, 5, events);

    private static CaptureAnnotationEntry Annotation(string kind, double startX, double startY, double endX, double endY, double x, double y, string text) =>
        new(kind, 400, 250, startX, startY, endX, endY, x, y, 2, 14, 16, "#FFFF0000", "#80FFFF00", "#FF000000", "Roboto", text);

    private string DrawImage(string name, int width, int height, SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(width, height), [SKColors.SteelBlue, SKColors.Orange], SKShaderTileMode.Clamp) })
        {
            canvas.DrawRect(0, 0, width, height, paint);
        }

        var path = Path.Combine(_dir, name);
        using var data = bitmap.Encode(format, 90);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}
