/*
 * Checks the capture pipeline at two levels: the container's recorder driving a whole session
 * through CaptureState, and EventService, whose buffered events are gated by the recording, pause
 * and stop-cutoff flags. The remaining tests feed hand-built entries to the desktop, web-app and
 * browser filters and compare the rewritten descriptions, with a counting OCR stub standing in for
 * text recognition on the web-app path.
 */
using ValbeRia.Services;
using ValbeRia.States;

namespace ValbeRia.Tests;

public class CaptrTests
{
    /// <summary>
    /// Builds a filter input with all four numeric fields set to -1, and empty element details
    /// unless they are given.
    /// </summary>
    private static CaptureEventEntry Event(string description, string name = "", string controlType = "", string automationId = "") =>
        new(DateTime.UtcNow, description, -1, -1, -1, -1, name, controlType, automationId);

    [Fact]
    public async Task RecordingOpensASessionAndStopHandsItBack()
    {
        var services = ServiceConfigurator.BuildServiceProvider();
        var state = services.GetRequiredService<CaptureState>();
        var events = services.GetRequiredService<IEventService>();
        var recorder = services.GetRequiredService<IRecordingOrchestratorService>();

        await recorder.StartAsync(CaptrServiceKind.DesktopAppCaptr);
        var sessionId = state.ActiveSessionId;
        Assert.True(recorder.IsRecording);
        // A second start, even for another kind, joins the open session instead of opening a new
        // one.
        await recorder.StartAsync(CaptrServiceKind.BrowserCaptr);
        Assert.Equal(sessionId, state.ActiveSessionId);

        events.RecordEvent(new EventRecordRequest { Description = "Observation #1: door open" });
        // The cutoff lies 250 ms in the past, and IsStopping is raised at once, before StopAsync
        // runs.
        recorder.PrepareToStop(DateTime.UtcNow.AddMilliseconds(-250));
        Assert.True(state.IsStopping);
        var result = await Task.Run(recorder.StopAsync);

        Assert.False(string.IsNullOrEmpty(sessionId));
        Assert.Equal(sessionId, result.SessionId);
        // No screenshot was taken, so the observation had no capture to join.
        Assert.Empty(result.Captures);
        // StopAsync leaves the event buffer empty.
        Assert.Empty(await events.FlushEventsAsync());
        Assert.False(recorder.IsRecording);
        Assert.False(state.IsStopping);
        Assert.NotNull(state.SessionStoppedUtc);
        Assert.Same(result, state.LastRecording);
        // Stopping again hands back the same recording object rather than building another.
        Assert.Same(result, await recorder.StopAsync());
    }

    [Fact]
    public async Task RecordedEventsAreBufferedRaisedAndFlushedOnce()
    {
        var events = new EventService(new CaptureState { IsRecording = true });
        var raised = new List<CaptureEventEntry>();
        // Collects every raised entry so that the order raised can be compared with the order
        // flushed.
        events.EventRecorded += raised.Add;

        events.RecordEvent(new EventRecordRequest { Description = "Record clicked" });
        events.RecordEvent(new EventRecordRequest
        {
            Description = "Left click",
            ElementName = "Save",
            ControlType = "ControlType.Button",
            ScreenX = 1060,
            ScreenY = 540
        });
        var flushed = await events.FlushEventsAsync();

        Assert.Equal(raised, flushed);
        var noPosition = flushed[0];
        // An event recorded without coordinates gets negative normalized positions, -1 screen
        // positions and empty element details.
        Assert.True(noPosition.NormalizedX < 0 && noPosition.NormalizedY < 0);
        Assert.Equal((-1, -1), (noPosition.ScreenX, noPosition.ScreenY));
        Assert.Equal(("", "", ""), (noPosition.ElementName, noPosition.ControlType, noPosition.AutomationId));
        var clicked = flushed[1];
        Assert.Equal((1060, 540), (clicked.ScreenX, clicked.ScreenY));
        Assert.Equal(("Save", "ControlType.Button"), (clicked.ElementName, clicked.ControlType));
        // Flushing empties the buffer, so a second flush returns nothing.
        Assert.Empty(await events.FlushEventsAsync());
    }

    [Theory]
    [InlineData(false, false, null, false)]
    [InlineData(true, true, null, false)]
    [InlineData(true, false, -1000, false)]
    [InlineData(true, false, 60000, true)]
    public async Task EventsCountOnlyWhileRecordingUnpausedAndBeforeTheCutoff(bool recording, bool paused, int? cutoffFromNowMs, bool kept)
    {
        // The cases in order are: not recording, paused, stopping with a cutoff a second gone, and
        // stopping with a cutoff a minute ahead. Only the last keeps the event, and IsStopping is
        // set only when a cutoff is given.
        var state = new CaptureState
        {
            IsRecording = recording,
            IsPaused = paused,
            IsStopping = cutoffFromNowMs.HasValue,
            StopCutoffUtc = cutoffFromNowMs.HasValue ? DateTime.UtcNow.AddMilliseconds(cutoffFromNowMs.Value) : null
        };
        var events = new EventService(state);

        events.RecordEvent(new EventRecordRequest { Description = "Key Enter" });

        Assert.Equal(kept ? 1 : 0, (await events.FlushEventsAsync()).Count);
    }

    [Fact]
    public async Task DesktopFilterWordsEventsForTheDesktopAndDropsWindowScrolling()
    {
        var desktop = new DesktopAppCaptrService();

        var click = await desktop.HandleEventAsync(Event("Left click", "Save", "ControlType.Button", "saveBtn"), "s", 0);
        var key = await desktop.HandleEventAsync(Event("Key Enter", "Search", "ControlType.Edit"), "s", 0);
        var table = await desktop.HandleEventAsync(Event("Left click", "Pane", "ControlType.Table"), "s", 0);

        // A named click is rewritten with the element's name and, when present, its automation id
        // in brackets; a key press keeps its text.
        Assert.Equal("left clicked on Save (desktop app) [saveBtn]", click!.Description);
        Assert.Equal("Desktop element: Save", click.ElementName);
        Assert.Equal("Key Enter", key!.Description);
        Assert.Equal("Desktop element: Search", key.ElementName);
        // A table click names the control type instead of the element.
        Assert.Equal("left clicked on table (desktop app)", table!.Description);
        // Wheel events over a pane or with no control type are dropped; over a list they are kept.
        Assert.Null(await desktop.HandleEventAsync(Event("Mouse wheel down", controlType: "ControlType.Pane"), "s", 0));
        Assert.Null(await desktop.HandleEventAsync(Event("Mouse wheel down"), "s", 0));
        Assert.NotNull(await desktop.HandleEventAsync(Event("Mouse wheel down", "Files", "ControlType.List"), "s", 0));
    }

    [Fact]
    public async Task WebAppFilterReadsGenericClicksAndDropsBareScrolling()
    {
        var ocr = new LabellingOcr("Send");
        var webApp = new WebAppCaptrService(ocr);

        var generic = await webApp.HandleEventAsync(Event("Left click", controlType: "ControlType.Document"), "s", 0);
        var named = await webApp.HandleEventAsync(Event("Left click", "Attach", "ControlType.Button"), "s", 0);
        var wheel = await webApp.HandleEventAsync(Event("Mouse wheel up"), "s", 0);

        // Only the generic document click went to OCR; the named button used its own name.
        Assert.Equal(1, ocr.Calls);
        Assert.Equal("left clicked on Send (web app)", generic!.Description);
        Assert.Equal("Web element: Send", generic.ElementName);
        Assert.Equal("left clicked on Attach (web app)", named!.Description);
        Assert.Null(wheel);
    }

    [Fact]
    public async Task BrowserFilterBorrowsRecentDetailsAndDropsBareScrolling()
    {
        var browser = new BrowserCaptrService(new OcrEnrichmentService());

        // A wheel event that carries no element details is dropped.
        var bareWheel = await browser.HandleEventAsync(Event("Mouse wheel down"), "s", 0);
        await browser.HandleEventAsync(Event("Left click", "Search", "ControlType.Edit", "q"), "s", 0);
        // A click on a bare document takes the name and automation id of the preceding Search
        // click.
        var generic = await browser.HandleEventAsync(Event("Left click", controlType: "Document"), "s", 0);

        Assert.Null(bareWheel);
        Assert.Equal("left clicked on Search (browser content) [q]", generic!.Description);
    }

    private sealed class LabellingOcr(string text) : IOcrEnrichmentService
    {
        public int Calls { get; private set; }

        public Task<CaptureEventEntry> TryEnrichWithOcrAsync(CaptureEventEntry entry)
        {
            Calls++;
            // Returns a copy with the element name replaced by the fixed text, and counts each
            // call.
            return Task.FromResult(entry with { ElementName = text });
        }
    }
}
