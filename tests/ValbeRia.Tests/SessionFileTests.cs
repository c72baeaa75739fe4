using System.Collections;
using System.Reflection;
using System.Text.Json;
using ValbeRia.Services;
using ValbeRia.States;
using ValbeRia.ViewModels;
using ValbeRia.Views;
using Windows.UI;

namespace ValbeRia.Tests;

public class SessionFileTests
{
    // The session shapes are private classes nested in MainPage, so they are reached by name.
    private static Type Nested(string name) => typeof(MainPage).GetNestedType(name, BindingFlags.NonPublic)!;

    private static object Make(string typeName, params (string Name, object? Value)[] values)
    {
        var item = Activator.CreateInstance(Nested(typeName), nonPublic: true)!;
        foreach (var (name, value) in values)
        {
            item.GetType().GetProperty(name)!.SetValue(item, value);
        }
        return item;
    }

    private static object? Get(object item, string name) => item.GetType().GetProperty(name)!.GetValue(item);

    private static IList List(object item, string name) => (IList)Get(item, name)!;

    [Fact]
    public async Task SavedSessionReadsBackWithCapturesChartersTrackrSessionsAndMindMaps()
    {
        var mapId = Guid.NewGuid();
        var rootId = Guid.NewGuid();
        var capture = new CaptureEntry("cap-1", new DateTime(2025, 3, 1, 9, 30, 0, DateTimeKind.Utc), "c:/cap-1.webp", "c:/cap-1.thumb.webp",
            1920, 1080, 0, 0, 12.5, 40, 3,
            [new CaptureEventEntry(new DateTime(2025, 3, 1, 9, 30, 1, DateTimeKind.Utc), "Clicked Save", 0.25, 0.5, 480, 540, "Save", "Button", "SaveButton")])
        {
            Annotations = [new CaptureAnnotationEntry("arrow", 800, 450, 10, 20, 30, 40, 0, 0, 2, 12, 0, "#FF0000", "#00000000", null, null, null)]
        };

        // What BuildSessionState fills, in the types MainPage saves.
        var state = Make("VelneroSessionState",
            ("SelectedPanel", PanelMode.Chartr),
            ("SelectedCaptureId", "cap-1"),
            ("SelectedMindMapId", mapId));
        List(state, "Captures").Add(capture);
        List(state, "Charters").Add(new CharterEntry { Mission = "Explore checkout", Scope = "Cart", ExpectedOutcome = "Bugs logged" });
        var trackr = Make("TrackrSessionState",
            ("Title", "Payments"),
            ("Lane", TrackrLane.InProgress),
            ("StrokeColor", new Color { A = 255, R = 10, G = 20, B = 30 }));
        List(trackr, "ExportLinks").Add("file:///c:/reports/session.pdf");
        List(state, "TrackrInProgress").Add(trackr);
        var map = Make("MaprMindMapState", ("MindMapId", mapId), ("Name", "Checkout"), ("RootId", rootId));
        List(map, "Nodes").Add(Make("MaprNodeState", ("Id", rootId), ("Text", "Checkout"), ("X", 100.0), ("Y", 50.0)));
        List(map, "Nodes").Add(Make("MaprNodeState", ("Id", Guid.NewGuid()), ("ParentId", rootId), ("Text", "Card declined"), ("IsCollapsed", true)));
        List(state, "MindMaps").Add(map);

        // MainPage's _sessionSerializerOptions, used by both Save and Open.
        var options = new JsonSerializerOptions { WriteIndented = true };
        var path = Path.Combine(Path.GetTempPath(), $"session-{Guid.NewGuid():N}{VelneroSessionFileService.SessionFileExtension}");
        try
        {
            await VelneroSessionFileService.SaveAsync(path, state, Nested("VelneroSessionState"), options);
            // Open parses the file's text as LoadAsync does once FileIO has read it (WinRT only).
            var loaded = JsonSerializer.Deserialize(await File.ReadAllTextAsync(path), Nested("VelneroSessionState"), options)!;

            Assert.Equal(PanelMode.Chartr, Get(loaded, "SelectedPanel"));
            Assert.Equal("cap-1", Get(loaded, "SelectedCaptureId"));
            var loadedCapture = Assert.IsType<CaptureEntry>(Assert.Single(List(loaded, "Captures")));
            Assert.Equal(capture with { Events = loadedCapture.Events, Annotations = loadedCapture.Annotations }, loadedCapture);
            Assert.Equal(capture.Events, loadedCapture.Events);
            Assert.Equal(capture.Annotations, loadedCapture.Annotations);
            var charter = Assert.IsType<CharterEntry>(Assert.Single(List(loaded, "Charters")));
            Assert.Equal(("Explore checkout", "Cart", "Bugs logged"), (charter.Mission, charter.Scope, charter.ExpectedOutcome));
            var loadedTrackr = Assert.Single(List(loaded, "TrackrInProgress"))!;
            Assert.Equal("Payments", Get(loadedTrackr, "Title"));
            Assert.Equal(TrackrLane.InProgress, Get(loadedTrackr, "Lane"));
            Assert.Equal(new Color { A = 255, R = 10, G = 20, B = 30 }, Get(loadedTrackr, "StrokeColor"));
            Assert.Equal(["file:///c:/reports/session.pdf"], List(loadedTrackr, "ExportLinks").Cast<string>());
            var loadedMap = Assert.Single(List(loaded, "MindMaps"))!;
            Assert.Equal((mapId, "Checkout", (Guid?)rootId), (Get(loadedMap, "MindMapId"), Get(loadedMap, "Name"), Get(loadedMap, "RootId")));
            var nodes = List(loadedMap, "Nodes").Cast<object>().ToList();
            Assert.Equal([(null, "Checkout", 100.0, false), ((Guid?)rootId, "Card declined", 0.0, true)],
                nodes.Select(n => ((Guid?)Get(n, "ParentId"), (string)Get(n, "Text")!, (double)Get(n, "X")!, (bool)Get(n, "IsCollapsed")!)));
            Assert.Equal(mapId, Get(loaded, "SelectedMindMapId"));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
