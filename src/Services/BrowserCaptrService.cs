/*
 * Filters and enriches browser-content capture events before they reach presentation wording. Each
 * event first borrows blank element fields from the last meaningful event seen within three
 * seconds. If it is a click whose details are still all generic, it then goes to the
 * text-recognition service. Last, it is dropped if it is a wheel event with no element details at
 * all. Surviving events update the remembered metadata and are reworded for the browser-content
 * surface; because that memory is instance state, results depend on the order in which events are
 * handled.
 */
using ValbeRia.States;

namespace ValbeRia.Services;

public class BrowserCaptrService : IBrowserCaptrService
{
    private readonly IOcrEnrichmentService _ocrEnrichmentService;

    /// <summary>
    /// Last event whose details were not all generic; written only by RememberMeaningfulMetadata
    /// and read only by EnrichWithRecentMeaningfulMetadata.
    /// </summary>
    private MeaningfulBrowserMetadata? _lastMeaningfulMetadata;
    private static readonly TimeSpan _meaningfulMetadataTtl = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Matched as case-insensitive substrings, not whole values, so any field merely containing one
    /// of these, such as a control type containing "text", counts as generic.
    /// </summary>
    private static readonly string[] _genericBrowserMetadataTokens =
    [
        "rootwebarea",
        "desktopchildsitebridge",
        "microsoft.ui.content.desktopchildsitebridge",
        "chrome_renderwidgethosthwnd",
        "chrome_widgetwin",
        "legacy window",
        "browser content",
        "page",
        "document",
        "client",
        "pane",
        "window",
        "group",
        "text",
        "region"
    ];

    private sealed class BrowserEventShape
    {
        public required string Description { get; init; }
        public string? ElementName { get; init; }
        public string? ControlType { get; init; }
        public string? AutomationId { get; init; }
    }

    private sealed class MeaningfulBrowserMetadata
    {
        public required DateTime Timestamp { get; init; }
        public string? ElementName { get; init; }
        public string? ControlType { get; init; }
        public string? AutomationId { get; init; }
    }

    private sealed class BrowserNoiseRequest
    {
        public required BrowserEventShape Shape { get; init; }
        public required CaptureEventEntry Entry { get; init; }
    }

    public BrowserCaptrService(IOcrEnrichmentService ocrEnrichmentService)
    {
        _ocrEnrichmentService = ocrEnrichmentService;
    }

    public async Task<CaptureEventEntry?> HandleEventAsync(
        CaptureEventEntry entry,
        string sessionId,
        int captureIndex,
        CancellationToken cancellationToken = default)
    {
        // An already-cancelled request drops the event without touching the remembered metadata.
        if (cancellationToken.IsCancellationRequested)
        {
            return null;
        }

        // Borrowing runs before text recognition, so recognition is attempted only when borrowing
        // left every field generic.
        entry = EnrichWithRecentMeaningfulMetadata(entry);

        if (ShouldRunOcrEnrichment(entry))
        {
            entry = await _ocrEnrichmentService.TryEnrichWithOcrAsync(entry);
        }

        var shape = new BrowserEventShape
        {
            Description = entry.Description,
            ElementName = entry.ElementName,
            ControlType = entry.ControlType,
            AutomationId = entry.AutomationId,
        };

        // Runs after enrichment, so a wheel event that borrowed recent metadata or gained it from
        // recognition is kept rather than dropped.
        if (IsLowValueBrowserNoise(new BrowserNoiseRequest { Shape = shape, Entry = entry }))
        {
            return null;
        }

        // Only events that survived the filter are remembered. An entry that borrowed fields is
        // stored with its own timestamp, which restarts the three-second window: a meaningful
        // click at 0 s lets generic clicks at 2.5 s and again at 5 s both borrow.
        RememberMeaningfulMetadata(entry);

        return CaptureEventPresentationService.Normalize(
            entry,
            CaptureEventPresentationService.CaptureSurface.BrowserContent);
    }

    /// <summary>
    /// Decides whether a Chromium browser-content event should attempt OCR fallback.
    /// We only enrich generic click metadata; non-click events keep their existing behavior.
    /// </summary>
    internal static bool ShouldRunOcrEnrichment(CaptureEventEntry entry)
    {
        // Chromium docs: https://source.chromium.org/chromium/chromium/src/+/main:ui/accessibility/README.md
        // A common production signature is virtualized AX data: the event exists, but element details
        // are generic (rootwebarea/renderwidget/etc.). For click events, OCR fallback can recover intent
        // from what is visually present at the pointer location.
        return IsClickEvent(entry.Description) && IsGenericBrowserMetadata(entry);
    }

    private static bool IsClickEvent(string description)
    {
        return description.Contains("click", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For Chromium events that return generic root metadata, borrow recent meaningful metadata
    /// from prior events so downstream artifacts still inherit useful "clicked on ..." labels.
    /// </summary>
    private CaptureEventEntry EnrichWithRecentMeaningfulMetadata(CaptureEventEntry entry)
    {
        if (!IsGenericBrowserMetadata(entry)) return entry;
        if (_lastMeaningfulMetadata is null) return entry;
        // A gap of exactly three seconds still borrows, and a negative gap from an out-of-order
        // timestamp also borrows.
        if (entry.Timestamp - _lastMeaningfulMetadata.Timestamp > _meaningfulMetadataTtl) return entry;

        // Only blank fields are filled, and a non-blank generic value stays. Example: name empty,
        // control type "Document", id null, with remembered "Save", "Button", "saveBtn", gives
        // "Save", "Document", "saveBtn".
        return entry with
        {
            ElementName = FirstNonEmpty(entry.ElementName, _lastMeaningfulMetadata.ElementName),
            ControlType = FirstNonEmpty(entry.ControlType, _lastMeaningfulMetadata.ControlType),
            AutomationId = FirstNonEmpty(entry.AutomationId, _lastMeaningfulMetadata.AutomationId)
        };
    }

    private void RememberMeaningfulMetadata(CaptureEventEntry entry)
    {
        if (IsGenericBrowserMetadata(entry)) return;

        _lastMeaningfulMetadata = new MeaningfulBrowserMetadata
        {
            Timestamp = entry.Timestamp,
            ElementName = entry.ElementName,
            ControlType = entry.ControlType,
            AutomationId = entry.AutomationId
        };
    }

    private static bool IsGenericBrowserMetadata(CaptureEventEntry entry)
    {
        // Generic only when all three fields are blank or generic; one meaningful field makes the
        // whole entry meaningful.
        return IsGenericToken(entry.ElementName) &&
               IsGenericToken(entry.ControlType) &&
               IsGenericToken(entry.AutomationId);
    }

    private static bool IsGenericToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;

        foreach (var token in _genericBrowserMetadataTokens)
        {
            if (value.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string? FirstNonEmpty(string? primary, string? fallback)
    {
        return string.IsNullOrWhiteSpace(primary) ? fallback : primary;
    }

    /// <summary>
    /// Suppresses browser-surface scroll events (wheel) when automation did not
    /// provide any element metadata and no OCR enrichment could be applied.
    ///
    /// This keeps content-level scrolling separate from desktop/window scrolling
    /// (handled by window-surface filtering) while reducing noisy low-value events.
    /// </summary>
    private static bool IsLowValueBrowserNoise(BrowserNoiseRequest request)
    {
        // Dropped only when the description contains "wheel" and all three element fields are
        // blank; a generic but non-blank value such as "Document" keeps the event.
        if (!IsWheelEvent(request.Shape.Description)) return false;
        if (HasAnyElementMetadata(request.Entry)) return false;
        return true;
    }

    private static bool IsWheelEvent(string description)
    {
        return description.Contains("wheel", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool HasAnyElementMetadata(CaptureEventEntry entry)
    {
        return !string.IsNullOrWhiteSpace(entry.ElementName) ||
               !string.IsNullOrWhiteSpace(entry.ControlType) ||
               !string.IsNullOrWhiteSpace(entry.AutomationId);
    }
}
