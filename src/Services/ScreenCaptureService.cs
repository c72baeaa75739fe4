/*
 * Takes one screenshot of the whole virtual screen (every monitor) for a recording. The pixels are
 * copied from the screen through GDI, written as WebP with SkiaSharp, as pasted captures are, with
 * a thumbnail beside it named <name>_thumb that fits 200 by 200. Files go into a folder per session
 * under the local app data, which is kept after the session because captures, exports and session
 * files point at them. The returned placement is in virtual-screen pixels, so an event's screen
 * point minus ScreenLeft/ScreenTop lands on the image.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SkiaSharp;
using ValbeRia.States;

namespace ValbeRia.Services;

public sealed class ScreenCaptureService : IScreenCaptureService
{
    private const int _smXvirtualscreen = 76;
    private const int _smYvirtualscreen = 77;
    private const int _smCxvirtualscreen = 78;
    private const int _smCyvirtualscreen = 79;
    private const int _webpQuality = 100;
    private const int _thumbnailSize = 200;

    /// <summary>
    /// Runs on the thread pool, as grabbing and encoding a full screen takes a moment. Example:
    /// session "ab12", index 3 gives ...\velnero\captures\ab12\capture_0003.webp and
    /// capture_0003_thumb.webp.
    /// </summary>
    public Task<CaptureFile> CaptureAsync(string sessionId, int index) => Task.Run(() =>
    {
        var left = User32Interop.GetSystemMetrics(_smXvirtualscreen);
        var top = User32Interop.GetSystemMetrics(_smYvirtualscreen);
        var width = User32Interop.GetSystemMetrics(_smCxvirtualscreen);
        var height = User32Interop.GetSystemMetrics(_smCyvirtualscreen);

        var folder = AppFolderResolver.CreateAppFolder(Path.Combine(AppFolderNames.Captures, sessionId));
        var imagePath = Path.Combine(folder, $"capture_{index:D4}.webp");
        var thumbPath = Path.Combine(folder, $"capture_{index:D4}_thumb.webp");

        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var image = SKImage.FromPixelCopy(info, GrabBgra(left, top, width, height));
        SaveWebp(image, imagePath);

        // The smaller ratio keeps the aspect, so 1920x1080 becomes 200x112.
        var scale = Math.Min((double)_thumbnailSize / width, (double)_thumbnailSize / height);
        using var thumbnail = new SKBitmap(Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
        image.ScalePixels(thumbnail.PeekPixels(), new SKSamplingOptions(SKFilterMode.Linear));
        using var thumbnailImage = SKImage.FromBitmap(thumbnail);
        SaveWebp(thumbnailImage, thumbPath);

        return new CaptureFile(imagePath, thumbPath, width, height, left, top);
    });

    /// <summary>
    /// Copies a screen rectangle as 32-bit BGRA rows with no padding (width * 4 bytes each).
    /// Parts outside every monitor come back black.
    /// </summary>
    internal static byte[] GrabBgra(int left, int top, int width, int height)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(left, top, 0, 0, new Size(width, height));
        }

        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var pixels = new byte[width * height * 4];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            return pixels;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    internal static void SaveWebp(SKImage image, string path)
    {
        using var encoded = image.Encode(SKEncodedImageFormat.Webp, _webpQuality);
        using var output = File.Create(path);
        encoded.SaveTo(output);
    }
}
