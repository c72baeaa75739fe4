/*
 * Filters desktop-app capture events before they reach presentation wording. Desktop apps report
 * their own element details, so nothing is borrowed or recognised. Scrolling counts only where it
 * lands on a part of the app: a wheel event over the bare window or pane surface, or with no
 * control type at all, is dropped. Every other event is reworded for the desktop-app surface. The
 * service is stateless.
 */
using ValbeRia.States;

namespace ValbeRia.Services;

public class DesktopAppCaptrService : IDesktopAppCaptrService
{
    /// <summary>
    /// Matched as case-insensitive substrings of the control type, as in "ControlType.Pane".
    /// </summary>
    private static readonly string[] _windowSurfaceControlTypes = ["window", "pane"];

    public Task<CaptureEventEntry?> HandleEventAsync(
        CaptureEventEntry entry,
        string sessionId,
        int captureIndex,
        CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested || IsWindowSurfaceScroll(entry))
        {
            return Task.FromResult<CaptureEventEntry?>(null);
        }

        return Task.FromResult<CaptureEventEntry?>(CaptureEventPresentationService.Normalize(
            entry,
            CaptureEventPresentationService.CaptureSurface.DesktopApp));
    }

    private static bool IsWindowSurfaceScroll(CaptureEventEntry entry)
    {
        if (!entry.Description.Contains("wheel", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(entry.ControlType) ||
               _windowSurfaceControlTypes.Any(type => entry.ControlType.Contains(type, StringComparison.OrdinalIgnoreCase));
    }
}
