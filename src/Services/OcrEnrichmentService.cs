/*
 * Recovers a label for a click whose automation details say nothing, by reading the text on screen
 * around the click. A 320 by 96 pixel region centred on the click is grabbed and read with
 * Windows.Media.Ocr in the user's languages; the line nearest the click point becomes the event's
 * ElementName. An event without a position, a machine without an OCR language, no text, or any
 * failure leaves the event as it was: this never throws.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using ValbeRia.States;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace ValbeRia.Services;

public sealed class OcrEnrichmentService : IOcrEnrichmentService
{
    private const int _regionWidth = 320;
    private const int _regionHeight = 96;

    public async Task<CaptureEventEntry> TryEnrichWithOcrAsync(CaptureEventEntry entry)
    {
        if ((entry.ScreenX, entry.ScreenY) == (-1, -1))
        {
            return entry;
        }

        try
        {
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine is null)
            {
                return entry;
            }

            var pixels = ScreenCaptureService.GrabBgra(
                entry.ScreenX - _regionWidth / 2, entry.ScreenY - _regionHeight / 2, _regionWidth, _regionHeight);
            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
                pixels.AsBuffer(), BitmapPixelFormat.Bgra8, _regionWidth, _regionHeight);
            var result = await engine.RecognizeAsync(bitmap);

            // The click sits at the centre of the region.
            var nearest = result.Lines.MinBy(line => line.Words.Min(word => DistanceSquared(word.BoundingRect)));
            return string.IsNullOrWhiteSpace(nearest?.Text) ? entry : entry with { ElementName = nearest.Text };
        }
        catch (Exception)
        {
            return entry;
        }
    }

    /// <summary>
    /// Zero for a word box that contains the centre point.
    /// </summary>
    private static double DistanceSquared(Windows.Foundation.Rect box)
    {
        const double x = _regionWidth / 2.0;
        const double y = _regionHeight / 2.0;
        var dx = Math.Max(0, Math.Max(box.X - x, x - (box.X + box.Width)));
        var dy = Math.Max(0, Math.Max(box.Y - y, y - (box.Y + box.Height)));
        return dx * dx + dy * dy;
    }
}
