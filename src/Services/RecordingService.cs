/*
 * Runs a recording session from start to stop, as the one instance behind both recorder
 * interfaces. StartAsync opens a session in CaptureState, clears the event buffer, listens for
 * recorded events and starts the input hooks. A click (an event with a screen position whose
 * description names a click) or a manual frame request takes a screenshot, with the CPU, RAM and
 * GPU readings of that moment, whenever CaptureState.CanCapture allows it. The events buffered
 * since the previous screenshot then get coordinates normalised to the new one, pass through the
 * Captr service of the session's kind (which may drop them) and join it. PrepareToStop sets the
 * cutoff; StopAsync removes the hooks, lets the events still buffered join the last screenshot,
 * closes the session and hands it back. Captures run one at a time behind a semaphore that start
 * and stop also take, so a stop waits for a screenshot in progress.
 */
using ValbeRia.States;

namespace ValbeRia.Services;

public sealed class RecordingService : IRecordingService, IRecordingOrchestratorService
{
    private readonly CaptureState _captureState;
    private readonly IEventService _eventService;
    private readonly IScreenCaptureService _screenCaptureService;
    private readonly ISystemMetricsService _systemMetricsService;
    private readonly IBrowserCaptrService _browserCaptrService;
    private readonly IWebAppCaptrService _webAppCaptrService;
    private readonly IDesktopAppCaptrService _desktopAppCaptrService;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<CaptureEntry> _captures = [];
    private CaptrServiceKind _serviceKind;

    public RecordingService(
        CaptureState captureState,
        IEventService eventService,
        IScreenCaptureService screenCaptureService,
        ISystemMetricsService systemMetricsService,
        IBrowserCaptrService browserCaptrService,
        IWebAppCaptrService webAppCaptrService,
        IDesktopAppCaptrService desktopAppCaptrService)
    {
        _captureState = captureState;
        _eventService = eventService;
        _screenCaptureService = screenCaptureService;
        _systemMetricsService = systemMetricsService;
        _browserCaptrService = browserCaptrService;
        _webAppCaptrService = webAppCaptrService;
        _desktopAppCaptrService = desktopAppCaptrService;
    }

    public bool IsRecording => _captureState.IsRecording;

    /// <summary>
    /// Without a chosen kind the recording is of the desktop, as the app picker's desktop entry is.
    /// </summary>
    public Task StartAsync() => StartAsync(CaptrServiceKind.DesktopAppCaptr);

    /// <summary>
    /// A start while already recording changes nothing. IsPaused belongs to the views and is left
    /// as they set it.
    /// </summary>
    public async Task StartAsync(CaptrServiceKind serviceKind)
    {
        await _gate.WaitAsync();
        try
        {
            if (_captureState.IsRecording)
            {
                return;
            }

            _serviceKind = serviceKind;
            _captures.Clear();
            _captureState.ActiveSessionId = Guid.NewGuid().ToString("N");
            _captureState.SessionStartedUtc = DateTime.UtcNow;
            _captureState.SessionStoppedUtc = null;
            _captureState.StopCutoffUtc = null;
            _captureState.IsStopping = false;
            _captureState.IsRecording = true;
            _eventService.Clear();
            _eventService.EventRecorded += OnEventRecorded;
            _eventService.StartHooks();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// From here no screenshot is taken, and events at or after the cutoff are ignored; earlier
    /// ones still arriving are kept.
    /// </summary>
    public void PrepareToStop(DateTime stopCutoffUtc)
    {
        _captureState.StopCutoffUtc = stopCutoffUtc;
        _captureState.IsStopping = true;
    }

    public Task CaptureManualFrameAsync() => CaptureFrameAsync();

    /// <summary>
    /// Has no UI-thread affinity (the views run it on the thread pool). Events left without a
    /// screenshot to join, when none was taken, are dropped. A stop while not recording returns
    /// the last recording again.
    /// </summary>
    public async Task<RecordingResult> StopAsync()
    {
        if (!_captureState.IsRecording)
        {
            return _captureState.LastRecording ?? new RecordingResult(string.Empty, []);
        }

        _captureState.IsStopping = true;
        // Returns once the inputs the hooks had queued are recorded.
        _eventService.StopHooks();
        _eventService.EventRecorded -= OnEventRecorded;

        await _gate.WaitAsync();
        try
        {
            var sessionId = _captureState.ActiveSessionId!;
            var remaining = await _eventService.FlushEventsAsync();
            if (_captures.Count > 0 && remaining.Count > 0)
            {
                var last = _captures[^1];
                var joined = await JoinAsync(remaining, sessionId, _captures.Count - 1, last.ScreenLeft, last.ScreenTop, last.ScreenWidth, last.ScreenHeight);
                _captures[^1] = last with { Events = [.. last.Events, .. joined] };
            }

            _captureState.IsRecording = false;
            _captureState.IsStopping = false;
            _captureState.SessionStoppedUtc = DateTime.UtcNow;
            var result = new RecordingResult(sessionId, _captures.ToList());
            _captureState.LastRecording = result;
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Raised on the hooks' worker or the UI thread, so the screenshot runs on its own task.
    /// </summary>
    private void OnEventRecorded(CaptureEventEntry entry)
    {
        if ((entry.ScreenX, entry.ScreenY) != (-1, -1) && entry.Description.Contains("click", StringComparison.OrdinalIgnoreCase))
        {
            _ = CaptureFrameAsync();
        }
    }

    /// <summary>
    /// Never throws: a failed screenshot is logged. The events are taken before the screen is
    /// grabbed, so input that comes while it is grabbed and encoded joins the next screenshot.
    /// </summary>
    private async Task CaptureFrameAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var timestamp = DateTime.UtcNow;
            if (!_captureState.CanCapture(timestamp))
            {
                return;
            }

            var sessionId = _captureState.ActiveSessionId!;
            var index = _captures.Count;
            var buffered = await _eventService.FlushEventsAsync();
            var file = await _screenCaptureService.CaptureAsync(sessionId, index);
            var metrics = _systemMetricsService.GetCurrent();
            var events = await JoinAsync(buffered, sessionId, index, file.ScreenLeft, file.ScreenTop, file.ScreenWidth, file.ScreenHeight);
            _captures.Add(new CaptureEntry(
                Guid.NewGuid().ToString("N"),
                timestamp,
                file.ImagePath,
                file.ThumbPath,
                file.ScreenWidth,
                file.ScreenHeight,
                file.ScreenLeft,
                file.ScreenTop,
                metrics.CpuPercent,
                metrics.RamPercent,
                metrics.GpuPercent,
                events));
        }
        catch (Exception ex)
        {
            CrashLogger.Write("RecordingService.CaptureFrameAsync", ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Example: a click at 1060,540 on a capture placed at 100,0 and 1920 by 1080 gets 0.5, 0.5.
    /// Events without a position keep their negative values.
    /// </summary>
    private async Task<IReadOnlyList<CaptureEventEntry>> JoinAsync(
        IEnumerable<CaptureEventEntry> events, string sessionId, int captureIndex, int left, int top, int width, int height)
    {
        var joined = new List<CaptureEventEntry>();
        foreach (var entry in events)
        {
            var placed = (entry.ScreenX, entry.ScreenY) == (-1, -1) ? entry : entry with
            {
                NormalizedX = (double)(entry.ScreenX - left) / width,
                NormalizedY = (double)(entry.ScreenY - top) / height
            };
            var kept = _serviceKind switch
            {
                CaptrServiceKind.BrowserCaptr => await _browserCaptrService.HandleEventAsync(placed, sessionId, captureIndex),
                CaptrServiceKind.WebAppCaptr => await _webAppCaptrService.HandleEventAsync(placed, sessionId, captureIndex),
                _ => await _desktopAppCaptrService.HandleEventAsync(placed, sessionId, captureIndex)
            };
            if (kept is not null)
            {
                joined.Add(kept);
            }
        }

        return joined;
    }
}
