/*
 * Filters web-app capture events (a desktop frame around web content, such as a WebView2 host)
 * before they reach presentation wording. Embedded web content often reports only generic element
 * details, so a click whose details are all generic first goes to text recognition, by the same
 * test the browser filter uses. A wheel event with no element details at all is then dropped as
 * scroll noise. Surviving events are reworded for the web-app surface. Unlike the browser filter it
 * remembers nothing between events.
 */
using ValbeRia.States;

namespace ValbeRia.Services;

public class WebAppCaptrService : IWebAppCaptrService
{
    private readonly IOcrEnrichmentService _ocrEnrichmentService;

    public WebAppCaptrService(IOcrEnrichmentService ocrEnrichmentService)
    {
        _ocrEnrichmentService = ocrEnrichmentService;
    }

    public async Task<CaptureEventEntry?> HandleEventAsync(
        CaptureEventEntry entry,
        string sessionId,
        int captureIndex,
        CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return null;
        }

        if (BrowserCaptrService.ShouldRunOcrEnrichment(entry))
        {
            entry = await _ocrEnrichmentService.TryEnrichWithOcrAsync(entry);
        }

        // Runs after recognition, so a wheel event that gained a label is kept.
        if (entry.Description.Contains("wheel", StringComparison.OrdinalIgnoreCase) &&
            !BrowserCaptrService.HasAnyElementMetadata(entry))
        {
            return null;
        }

        return CaptureEventPresentationService.Normalize(
            entry,
            CaptureEventPresentationService.CaptureSurface.WebApp);
    }
}
