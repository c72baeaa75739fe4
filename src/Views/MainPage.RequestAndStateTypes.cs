/*
 * Declares the private nested types of MainPage. Most are request objects that each bundle the
 * arguments of one operation; the rest hold results, layouts, or the state of mind-map nodes,
 * links, task lanes and the whole session. Because they are private and nested, nothing outside
 * MainPage can reach them. Most use required init-only properties, so every value must be given in
 * the object initializer and cannot change afterwards. A group uses plain public fields instead,
 * which stay writable after construction. The session-state classes use settable properties, and
 * their list members start as empty lists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using ValbeRia.Services;
using ValbeRia.States;
using ValbeRia.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinUIWindow = Microsoft.UI.Xaml.Window;

namespace ValbeRia.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Wraps only the overlay container size, and since the property is required, a context cannot
    /// be created without it.
    /// </summary>
    private sealed partial class FocusedCaptureContext
    {
        public required OverlayContainerSize ContainerSize { get; init; }
    }

    /// <summary>
    /// Pairs an image's original size with the size and offset it is displayed at. All six values
    /// are required and read-only after creation, so a changed layout needs a new instance rather
    /// than an edit.
    /// </summary>
    private sealed class OverlayLayout
    {
        public required double OriginalWidth { get; init; }
        public required double OriginalHeight { get; init; }
        public required double DisplayWidth { get; init; }
        public required double DisplayHeight { get; init; }
        public required double OffsetX { get; init; }
        public required double OffsetY { get; init; }
    }

    /// <summary>
    /// Bundles one capture, its events, a layout and a DPI scale so overlay drawing inputs travel
    /// together. Events is typed as a read-only list, so this reference offers no way to change the
    /// list.
    /// </summary>
    private sealed class OverlayRenderContext
    {
        public required CaptureEntry Capture { get; init; }
        public required IReadOnlyList<CaptureEventEntry> Events { get; init; }
        public required OverlayLayout Layout { get; init; }
        public required double DpiScale { get; init; }
    }

    private sealed class SelectionRestoreRequest
    {
        public required int SelectedIndex { get; init; }
    }

    /// <summary>
    /// Unlike SelectionRestoreRequest, this carries the updated capture entry together with the
    /// index, and both must be supplied.
    /// </summary>
    private sealed class CaptureCommitSelectionRequest
    {
        public required CaptureEntry Updated { get; init; }
        public required int SelectedIndex { get; init; }
    }

    /// <summary>
    /// Names the ListBox explicitly, so one request shape can target any list box rather than a
    /// single fixed control.
    /// </summary>
    private sealed class ListBoxIndexSelectionRequest
    {
        public required ListBox ListBox { get; init; }
        public required int Index { get; init; }
    }

    /// <summary>
    /// Message defaults to an empty string, so a request built without it still carries non-null
    /// text.
    /// </summary>
    private sealed class CaptureLogRequest
    {
        public string Message { get; init; } = string.Empty;
    }
    private sealed class StartRecordingRequest
    {
        public CaptrServiceKind ServiceKind { get; init; }
    }
    private sealed class ActivationStateRequest
    {
        public WindowActivationState State { get; init; }
    }


    /// <summary>
    /// ProcessName is nullable and optional, so whatever reads this request must handle a missing
    /// name.
    /// </summary>
    private sealed class ProcessNameRequest
    {
        public string? ProcessName { get; init; }
    }

    /// <summary>
    /// Holds everything for one pasted image: the capture it joins, the saved image and thumbnail
    /// paths, and its integer width and height. All five are required.
    /// </summary>
    private sealed class PasteCaptureRequest
    {
        public required CaptureEntry SelectedCapture { get; init; }
        public required string ImagePath { get; init; }
        public required string ThumbPath { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
    }

    /// <summary>
    /// Pairs the selected capture with its capture folder, and both are required before a paste
    /// context exists.
    /// </summary>
    private sealed class PasteContext
    {
        public required CaptureEntry SelectedCapture { get; init; }
        public required string CaptureFolder { get; init; }
    }

    private sealed class PasteCapturePaths
    {
        public required string ImagePath { get; init; }
        public required string ThumbPath { get; init; }
    }

    /// <summary>
    /// SourceStream is a WinRT random-access stream that also reports its content type; it is
    /// paired with the file path the bitmap is meant for.
    /// </summary>
    private sealed class SaveClipboardBitmapRequest
    {
        public required IRandomAccessStreamWithContentType SourceStream { get; init; }
        public required string ImagePath { get; init; }
    }

    private sealed class ImageFileRequest
    {
        public required string ImagePath { get; init; }
    }

    private sealed class ImageDimensions
    {
        public required int Width { get; init; }
        public required int Height { get; init; }
    }

    /// <summary>
    /// Keeps the source and destination paths apart and bounds the thumbnail by MaxWidth and
    /// MaxHeight, all four required.
    /// </summary>
    private sealed class ThumbnailRequest
    {
        public required string SourcePath { get; init; }
        public required string DestinationPath { get; init; }
        public required int MaxWidth { get; init; }
        public required int MaxHeight { get; init; }
    }

    /// <summary>
    /// Path is nullable, so a delete request may carry no path at all.
    /// </summary>
    private sealed class FileDeleteRequest
    {
        public string? Path { get; init; }
    }

    /// <summary>
    /// From here a run of request types uses public fields rather than init-only properties, so
    /// their values can still be changed after the object is built.
    /// </summary>
    private sealed class CybrPanelModeRequest
    {
        public CybrPanelMode Mode;
    }

    private sealed class CybrModeRequest
    {
        public CybrMode Mode;
    }

    private sealed class CybrResultsRequest
    {
        public bool IsOffline;
    }

    /// <summary>
    /// WebView is initialised with null!, which only silences the nullable warning: the field holds
    /// null until a caller sets it. Html starts as an empty string.
    /// </summary>
    private sealed class WebViewNavigationRequest
    {
        public WebView2 WebView = null!;
        public bool IsOffline;
        public string Html = string.Empty;
    }

    private sealed class CybrReportNavigationRequest
    {
        public string Html = string.Empty;
    }

    /// <summary>
    /// Has the same three fields as WebViewNavigationRequest but is a separate type, so one cannot
    /// be passed where the other is expected.
    /// </summary>
    private sealed class CybrReportFileNavigationRequest
    {
        public WebView2 WebView = null!;
        public bool IsOffline;
        public string Html = string.Empty;
    }

    private sealed class CybrWebViewNavigationEventsRequest
    {
        public WebView2 WebView = null!;
        public bool IsOffline;
    }

    private sealed class CybrWebViewReadyRequest
    {
        public WebView2 WebView = null!;
    }

    /// <summary>
    /// Holds a reference to a whole WebViewNavigationRequest, so the fallback sees the same
    /// WebView, offline flag and HTML as the original request object.
    /// </summary>
    private sealed class CybrReportFallbackRequest
    {
        public required WebViewNavigationRequest Navigation { get; init; }
    }

    /// <summary>
    /// Uri is a nullable string rather than a System.Uri, so it may hold null or text that has not
    /// been parsed.
    /// </summary>
    private sealed class CybrReportNavigationUriRequest
    {
        public string? Uri;
    }

    private sealed class CybrUriNormalizationRequest
    {
        public string Input = string.Empty;
    }

    private sealed class CybrHtmlFormatRequest
    {
        public string Heading = string.Empty;
        public string Body = string.Empty;
    }

    private sealed class CybrButtonStyleRequest
    {
        public Button Button = null!;
        public bool IsActive;
    }

    private sealed class MaprFooterVisibilityRequest
    {
        public bool IsVisible;
    }

    /// <summary>
    /// Status is declared non-nullable but initialised with null!, so it is null until assigned.
    /// </summary>
    private sealed class CybrLoadingStatusRequest
    {
        public string Status = null!;
    }

    private sealed class TraysrScanRequest
    {
        public bool RunFullAssessment;
    }

    /// <summary>
    /// Element uses the same null! default as the WebView fields, and IsVisible defaults to false.
    /// </summary>
    private sealed class PanelVisibilityRequest
    {
        public UIElement Element { get; init; } = null!;
        public bool IsVisible { get; init; }
    }

    /// <summary>
    /// Holds eight independent flags: four for sections and four for list or selector panels.
    /// Nothing here ties them together, so any combination can be requested, such as a section
    /// shown with its list hidden.
    /// </summary>
    private sealed class CybrLayoutVisibilityRequest
    {
        public bool ShowCybrSection { get; init; }
        public bool ShowTraysrSection { get; init; }
        public bool ShowMaprSection { get; init; }
        public bool ShowInjectrSection { get; init; }
        public bool ShowCybrModeSelectorPanel { get; init; }
        public bool ShowTraysrListPanel { get; init; }
        public bool ShowMaprListPanel { get; init; }
        public bool ShowInjectrListPanel { get; init; }
    }

    /// <summary>
    /// Holds three content flags and an optimized-images flag. All default to false, so an
    /// initializer that sets none selects nothing.
    /// </summary>
    private sealed class ExportOptionsSelection
    {
        public bool ExportSession { get; init; }
        public bool ExportCharters { get; init; }
        public bool ExportCybr { get; init; }
        public bool UseOptimizedImages { get; init; }
    }

    private sealed class CybrExportPayload
    {
        public string? Title { get; init; }
        public string? Html { get; init; }
    }

    /// <summary>
    /// Bundles the chosen options with the capture and charter lists and the Cybr payload. All four
    /// are required, and the lists are mutable List&lt;T&gt; instances shared by reference with
    /// whoever built the package.
    /// </summary>
    private sealed class ExportPackage
    {
        public required ExportOptionsSelection Options { get; init; }
        public required List<CaptureEntry> CaptureList { get; init; }
        public required List<CharterEntry> CharterList { get; init; }
        public required CybrExportPayload Cybr { get; init; }
    }

    private sealed class ExportOptionsOverlayRequest
    {
        public bool SelectedOnly { get; init; }
    }

    /// <summary>
    /// The export work is supplied as a delegate returning a Task, paired with the status text to
    /// show, so the request does not fix which export runs.
    /// </summary>
    private sealed class ExportStatusRequest
    {
        public required string StatusText { get; init; }
        public required Func<System.Threading.Tasks.Task> ExportAction { get; init; }
    }
    private sealed class SaveFileRequest
    {
        public required string SuggestedName { get; init; }
        public required string DisplayName { get; init; }
        public required string Extension { get; init; }
    }
    private sealed class TrackrExportLinkRequest
    {
        public string OutputPath { get; init; } = string.Empty;
    }

    /// <summary>
    /// Pairs a CheckBox with whether its section is available; the CheckBox property uses the null!
    /// default and is null unless set.
    /// </summary>
    private sealed class ExportSectionState
    {
        public CheckBox CheckBox { get; init; } = null!;
        public bool IsAvailable { get; init; }
    }

    private sealed class HoverDescriptionValue
    {
        public required string Value { get; init; }
    }
    private sealed class InjectrSoapSendRequest
    {
        public bool UsePicker;
    }

    private sealed class InjectrTestCreationRequest
    {
        public InjectrTestType TestType;
    }

    private sealed class InjectrTestDeleteRequest
    {
        public InjectrTest? Test;
    }

    private sealed class InjectrPanelModeRequest
    {
        public bool IsRest;
    }

    private sealed class InjectrElementVisibilityRequest
    {
        public UIElement? Element;
        public bool IsVisible;
    }

    /// <summary>
    /// Holds either a built HttpRequestMessage or an error message. Both are nullable, and this
    /// type does not enforce that exactly one is set.
    /// </summary>
    private sealed class InjectrRestRequestBuildResult
    {
        public System.Net.Http.HttpRequestMessage? Request;
        public string? ErrorMessage;
    }

    private sealed class InjectrFormattingContext
    {
    }

    /// <summary>
    /// Raw must be non-null, while Formatted is required but may be null, so a caller has to state
    /// explicitly that no formatted text exists.
    /// </summary>
    private sealed class SetInjectrResponsesRequest
    {
        public required string Raw { get; init; }
        public required string? Formatted { get; init; }
    }

    private sealed class CoalesceInjectrTextRequest
    {
        public string? Value { get; init; }
    }

    private sealed class BuildInjectrRawResponseRequest
    {
        public required System.Net.Http.HttpResponseMessage Response { get; init; }
        public required string Body { get; init; }
    }

    /// <summary>
    /// Body is required, while MediaType is optional and may be null.
    /// </summary>
    private sealed class FormatInjectrBodyRequest
    {
        public required string Body { get; init; }
        public string? MediaType { get; init; }
    }

    private sealed class FormatInjectrJsonRequest
    {
        public required string Body { get; init; }
    }

    private sealed class FormatInjectrXmlRequest
    {
        public required string Body { get; init; }
    }

    private sealed class ParseInjectrHeadersRequest
    {
        public string? Headers { get; init; }
    }

    /// <summary>
    /// Headers is a Dictionary&lt;string, string&gt; that uses whatever key comparer its creator
    /// chose, so this type does not decide whether name lookups ignore case.
    /// </summary>
    private sealed class GetInjectrHeaderValueRequest
    {
        public required Dictionary<string, string> Headers { get; init; }
        public required string Name { get; init; }
    }

    private sealed class ApplyInjectrContentHeadersRequest
    {
        public required System.Net.Http.HttpRequestMessage HttpRequest { get; init; }
        public required Dictionary<string, string> Headers { get; init; }
    }

    private sealed class GuessInjectrContentTypeRequest
    {
        public required string Body { get; init; }
    }

    /// <summary>
    /// CategoryKey is never null unless assigned null, while SelectedCategoryKey may be null when
    /// nothing is selected.
    /// </summary>
    private sealed class LearnrTileOpacityRequest
    {
        public string CategoryKey { get; init; } = string.Empty;
        public string? SelectedCategoryKey { get; init; }
    }
    /// <summary>
    /// Holds four required TextBox columns and one Panel for tiles; all must be supplied, so the
    /// holder is never partly filled.
    /// </summary>
    private sealed class LearnrUi
    {
        public required TextBox Col1 { get; init; }
        public required TextBox Col2 { get; init; }
        public required TextBox Col3 { get; init; }
        public required TextBox Col4 { get; init; }
        public required Panel TilePanel { get; init; }
    }
    /// <summary>
    /// Node uses the null! default, and Placeholder starts as an empty string.
    /// </summary>
    private sealed class MaprNodeVisualRequest
    {
        public MaprNode Node = null!;
        public string Placeholder = "";
    }

    private sealed class MaprPlusButtonRequest
    {
        public MaprNode Node = null!;
        public MaprSide Side;
    }

    private sealed class MaprAddChildRequest
    {
        public MaprNode Parent = null!;
        public MaprSide Side;
    }

    /// <summary>
    /// Carries a source point plus separate X and Y offsets as doubles.
    /// </summary>
    private sealed class MaprPointOffsetRequest
    {
        public Point Source;
        public double XOffset;
        public double YOffset;
    }

    /// <summary>
    /// Both the value and its fallback are required doubles, so a resolve request always names what
    /// to use instead.
    /// </summary>
    private sealed class MaprDimensionResolveRequest
    {
        public required double Value { get; init; }
        public required double Fallback { get; init; }
    }

    private sealed class MaprMindMapDeleteRequest
    {
        public required MaprMindMap MindMap { get; init; }
    }

    private sealed class MaprRootNodeSizeRequest
    {
        public required Guid RootId { get; init; }
    }

    private sealed class MaprNodeVisibilityRequest
    {
        public required Guid NodeId { get; init; }
        public required bool IsVisible { get; init; }
    }

    private sealed class MaprLinkVisibilityRequest
    {
        public required Guid NodeId { get; init; }
        public required bool IsVisible { get; init; }
    }

    private sealed class MaprSubtreeVisibilityRequest
    {
        public required MaprNode Child { get; init; }
        public required bool IsVisible { get; init; }
    }

    private sealed class MaprWheelZoomRequest
    {
        public required int WheelDelta { get; init; }
    }
    /// <summary>
    /// Id defaults to a fresh Guid per instance, so each new node gets a distinct id unless one is
    /// assigned. Children has no setter, but the list itself is mutable, so the tree is edited by
    /// adding to or removing from it. The hierarchy is held twice, in Children and in each child's
    /// ParentId, and nothing here keeps the two in step.
    /// </summary>
    private sealed class MaprNode
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid? ParentId { get; set; }
        public string Text { get; set; } = string.Empty;
        public Point Position { get; set; }
        public bool IsCollapsed { get; set; }
        public List<MaprNode> Children { get; } = new();
    }

    /// <summary>
    /// Ties a parent id and a child id to one XAML Line element. All three are set only in the
    /// constructor and have no setters, so a link's ends and line never change.
    /// </summary>
    private sealed class MaprLink
    {
        public MaprLink(Guid parentId, Guid childId, Microsoft.UI.Xaml.Shapes.Line line)
        {
            ParentId = parentId;
            ChildId = childId;
            Line = line;
        }
        public Guid ParentId { get; }
        public Guid ChildId { get; }
        public Microsoft.UI.Xaml.Shapes.Line Line { get; }
    }

    /// <summary>
    /// Every property is settable. Collection members start as empty lists, nullable members start
    /// as null, and enum members start at their default value until assigned.
    /// </summary>
    private sealed class VelneroSessionState
    {
        public PanelMode SelectedPanel { get; set; }
        public CaptrPanelMode SelectedCaptrPanelMode { get; set; }
        public ChartrMode SelectedChartrMode { get; set; }
        public CybrPanelMode SelectedCybrPanelMode { get; set; }
        public CybrMode CybrMode { get; set; }
        public string? CybrUrl { get; set; }
        public string? CybrOfflineFile { get; set; }
        public string? CybrOfflinePackagePath { get; set; }
        public string? CybrResultsHtml { get; set; }
        public string? CybrOfflineResultsHtml { get; set; }
        public string? TraysrResultsHtml { get; set; }
        /// <summary>
        /// The scan time is nullable, so "no scan yet" is distinct from any real time.
        /// </summary>
        public DateTimeOffset? TraysrLastScanTimeUtc { get; set; }
        public int TraysrTrustScore { get; set; }
        public bool HasOnlineCybrResults { get; set; }
        public bool HasOfflineCybrResults { get; set; }
        public bool IsCybrOnlineIssueView { get; set; }
        public bool IsCybrOfflineIssueView { get; set; }
        /// <summary>
        /// SelectedCaptureId is a string, while the selected Injectr test and mind-map ids are
        /// Guid?, so each must be matched against ids of its own type.
        /// </summary>
        public string? SelectedCaptureId { get; set; }
        public Guid? SelectedInjectrTestId { get; set; }
        public string? InjectrRestMethod { get; set; }
        public string? InjectrRestUrl { get; set; }
        public string? InjectrRestHeaders { get; set; }
        public string? InjectrRestAuth { get; set; }
        public string? InjectrRestBody { get; set; }
        public string? InjectrSoapAuth { get; set; }
        public string? InjectrSoapAction { get; set; }
        public string? InjectrSoapRawXml { get; set; }
        public string? InjectrSoapEndpointUrl { get; set; }
        public string? InjectrWsdlUrl { get; set; }
        public string? SelectedInjectrSoapService { get; set; }
        public string? SelectedInjectrSoapOperation { get; set; }
        public string? InjectrRawResponse { get; set; }
        public string? InjectrFormattedResponse { get; set; }
        public string? InjectrClientCertificatePath { get; set; }
        public string? InjectrClientCertificatePassword { get; set; }
        public List<CaptureEntry> Captures { get; set; } = new();
        public Guid? SelectedMindMapId { get; set; }
        public List<CharterEntry> Charters { get; set; } = new();
        /// <summary>
        /// Keeps one list per Trackr lane, even though each TrackrSessionState also records its own
        /// Lane.
        /// </summary>
        public List<TrackrSessionState> TrackrToDo { get; set; } = new();
        public List<TrackrSessionState> TrackrInProgress { get; set; } = new();
        public List<TrackrSessionState> TrackrDone { get; set; } = new();
        public List<InjectrTestState> InjectrTests { get; set; } = new();
        public List<string> InjectrSoapServices { get; set; } = new();
        public List<string> InjectrSoapOperations { get; set; } = new();
        public List<MaprMindMapState> MindMaps { get; set; } = new();
    }

    private sealed class InjectrTestState
    {
        public Guid Id { get; set; } 
        public string? Name { get; set; }
        public InjectrTestType TestType { get; set; }
    }

    /// <summary>
    /// Holds both a list of export links and a single ExportLink string. Colors are
    /// Windows.UI.Color values, unlike the brushes in TrackrSessionDraft.
    /// </summary>
    private sealed class TrackrSessionState
    {
        public string? Title { get; set; }
        public string? Description { get; set; }
        public List<string> ExportLinks { get; set; } = new();
        public TrackrLane Lane { get; set; }
        public string? ExportLink { get; set; }
        public Color StrokeColor { get; set; }
        public Color FillColor { get; set; }
    }

    /// <summary>
    /// Stores scroll offsets and a nullable RootId beside a flat Nodes list, so a saved map keeps
    /// no nested children.
    /// </summary>
    private sealed class MaprMindMapState
    {
        public string Name { get; set; } = string.Empty;
        public Guid MindMapId { get; set; }
        public Guid? RootId { get; set; }
        public double ScrollX { get; set; }
        public double ScrollY { get; set; }
        public List<MaprNodeState> Nodes { get; set; } = new();
    }
    /// <summary>
    /// Mirrors MaprNode, but Position is split into X and Y and there is no Children list, so the
    /// hierarchy lives only in ParentId. Unlike MaprNode, Id has no generated default.
    /// </summary>
    private sealed class MaprNodeState
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string Text { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
        public bool IsCollapsed { get; set; }
    }

    /// <summary>
    /// Holds only the event sender, typed as object, so a consumer must cast it to the control it
    /// expects.
    /// </summary>
    private sealed class RoutedBindingRequest
    {
        public required object Sender { get; init; }
    }

    private sealed class PointerBindingRequest
    {
        public required object Sender { get; init; }
    }
    private sealed class KeyBindingRequest
    {
        public required object Sender { get; init; }
    }
    private sealed class PanelModeRequest
    {
        public PanelMode Mode { get; init; }
    }
    private sealed class ChartrModeRequest
    {
        public ChartrMode Mode { get; init; }
    }
    private sealed class CaptrModeRequest
    {
        public CaptrPanelMode Mode { get; init; }
    }
    /// <summary>
    /// Requires the Captr, Chartr and Cybr modes together, so indicator text is always worked out
    /// from all three at once.
    /// </summary>
    private sealed class HeaderIndicatorTextRequest
    {
        public required CaptrPanelMode CaptrMode { get; init; }
        public required ChartrMode ChartrMode { get; init; }
        public required CybrPanelMode CybrMode { get; init; }
    }

    /// <summary>
    /// All four Visibility values are required, so a state always describes every panel and the
    /// annotation buttons together.
    /// </summary>
    private sealed class PanelVisibilityState
    {
        public required Visibility CaptrPanelVisibility { get; init; }
        public required Visibility ChartrPanelVisibility { get; init; }
        public required Visibility CybrPanelVisibility { get; init; }
        public required Visibility AnnotationButtonsVisibility { get; init; }
    }
    /// <summary>
    /// Link and DisplayName both default to empty strings, never null unless assigned.
    /// </summary>
    private sealed class TrackrExportLinkItem
    {
        public string Link { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
    }
    /// <summary>
    /// The draft keeps SolidColorBrush objects rather than the Color values used in
    /// TrackrSessionState. Both brushes default to null! and are null unless set.
    /// </summary>
    private sealed class TrackrSessionDraft
    {
        public string Title { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public TrackrLane Lane { get; init; }

        public SolidColorBrush StrokeBrush { get; init; } = null!;

        public SolidColorBrush FillBrush { get; init; } = null!;
    }
}
