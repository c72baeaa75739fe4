/*
 * Declares the state the main page keeps across its screens: references to elements of the
 * capture, security scan, assessment, mind map, session board, export, knowledge and intro views;
 * the injected services it talks to; and the flags, points and cancellation sources that track
 * gestures, scans and dialogs in progress. The readonly element and service fields can only be
 * assigned during construction. The nullable fields start empty and hold a value only while some
 * interaction or dialog has one. Fixed limits for markers, image quality, mind-map surface size
 * and zoom are constants, and a Win32 import reads raw key state.
 */
using ValbeRia.Managers;
using ValbeRia.Modules.Cybr;
using ValbeRia.Modules.Cybr.Traysr.Models;
using ValbeRia.Modules.Cybr.Traysr.Services;
using ValbeRia.Services;
using ValbeRia.States;
using ValbeRia.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Point = Windows.Foundation.Point;
using Windows.UI;
using WinRT.Interop;

#pragma warning disable CS0169, CS0414, CS0612, CS0618, CS0649, CS1998, IDE1006, IDE0044

namespace ValbeRia.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Font family name fixed at compile time for annotation text, kept apart from the scan-report
    /// font constant further down even though both currently name the same face.
    /// </summary>
    private const string _annotationFontFamilyName = "Roboto";

    /// <summary>
    /// The tool in effect and the button that chose it; the enum default None means no annotation
    /// tool is selected when the page starts.
    /// </summary>
    private AnnotationMode _annotationMode = AnnotationMode.None;
    private Button? _activeAnnotationButton;
    /// <summary>
    /// Drawing state for a shape being created: the flag and start point describe the gesture, and
    /// each of the three active fields holds one kind of shape, arrow, box or text, that may be
    /// under construction.
    /// </summary>
    private bool _isDrawingAnnotation;
    private Point _annotationStart;
    private ArrowAnnotation? _activeArrowAnnotation;
    private BoxAnnotation? _activeBoxAnnotation;
    private TextAnnotation? _activeTextAnnotation;
    /// <summary>
    /// Move state, separate from drawing state: the pointer point where a drag began, the shape
    /// being dragged, and that shape's original coordinates at the start, which are two ends for an
    /// arrow, two corners for a box and one position for text.
    /// </summary>
    private bool _isDraggingAnnotation;
    private Point _annotationDragStart;
    private ArrowAnnotation? _draggingArrowAnnotation;
    private BoxAnnotation? _draggingBoxAnnotation;
    private TextAnnotation? _draggingTextAnnotation;
    private Point _dragStartArrowStart;
    private Point _dragStartArrowEnd;
    private Point _dragStartBoxStart;
    private Point _dragStartBoxEnd;
    private Point _dragStartTextPosition;
    /// <summary>
    /// Controls of the shape style dialog, nullable so each stays empty until the dialog is built;
    /// the head size slider and its panel apply to arrows.
    /// </summary>
    private ContentDialog? _annotationStyleDialog;
    private Slider? _annotationStrokeThicknessSlider;
    private Slider? _annotationHeadSizeSlider;
    private StackPanel? _annotationHeadSizePanel;
    private ComboBox? _annotationStrokeColorCombo;
    private ComboBox? _annotationFillColorCombo;
    private CheckBox? _annotationFillTransparentCheckBox;
    /// <summary>
    /// Controls of the separate text style dialog, which adds the text itself, font, font size and
    /// font colour to the stroke and fill settings.
    /// </summary>
    private ContentDialog? _textAnnotationStyleDialog;
    private TextBox? _textAnnotationTextBox;
    private Slider? _textAnnotationStrokeThicknessSlider;
    private ComboBox? _textAnnotationStrokeColorCombo;
    private ComboBox? _textAnnotationFontColorCombo;
    private ComboBox? _textAnnotationFillColorCombo;
    private CheckBox? _textAnnotationFillTransparentCheckBox;
    private ComboBox? _textAnnotationFontCombo;
    private Slider? _textAnnotationFontSizeSlider;
    private bool _awaitingStopOnActivate;
    /// <summary>
    /// Holds DateTime.MinValue until a recording start is stored.
    /// </summary>
    private DateTime _recordingStartedAt;
    private readonly Microsoft.UI.Xaml.Controls.Image _captrFocusedImage;
    private readonly Canvas _captrAnnotationCanvas;
    private readonly Canvas _captrOverlayCanvas;

    // ── App picker state ──────────────────────────────────────────
    private bool _showDuplicateAppTargets;
    private Border? _selectedAppPickerItemBorder;
    private WindowListItem? _selectedAppWindow;

    private readonly ItemsRepeater _appPickerList;
    private readonly Grid _appPickerOverlay;
    private readonly Button _appPickerStartButton;
    private readonly CheckBox _appPickerBuddyCheckBox;
    private readonly CheckBox _appPickerShowDuplicatesCheckBox;
    private readonly Grid _captrRecordingLayoutGrid;
    private readonly ColumnDefinition _captrThumbColumn;
    private readonly ColumnDefinition _captrEventsColumn;

    // ── Drag-and-drop state ────────────────────────────────────────
    private bool _isDraggingEvent;
    /// <summary>
    /// Sticky drag keeps a drag going after the pointer is released; the moved-since-press and
    /// toggle-on-release flags let one press and release tell a click from a drag.
    /// </summary>
    private bool _isStickyDrag;
    private bool _dragMovedSincePress;
    private bool _toggleStickyOnRelease;
    /// <summary>
    /// Guards that let selection changes made in code skip the handlers meant for user selection.
    /// </summary>
    private bool _suppressEventSelectionChanged;
    private bool _suppressAutoEventSelection;
    /// <summary>
    /// Dragged events travel as a list, so several selected events can move together, along with
    /// the capture they came from.
    /// </summary>
    private List<CaptureEventEntry>? _draggedEvents;
    private string? _draggedCaptureId;
    private Grid? _draggedMarker;
    private Grid? _activePulseMarker;
    private string? _focusedCaptureImagePath;
    private bool _preferForwardCaptureScrollFromStart;
    private bool _isCaptureScrollDirectionInverted;
    private DateTime _lastCaptureWheelNavigationUtc;
    private int _lastCaptureWheelStep;
    /// <summary>
    /// Overlay markers are kept within 20 to 34 units.
    /// </summary>
    private const double _overlayMarkerMinSize = 20;
    private const double _overlayMarkerMaxSize = 34;
    /// <summary>
    /// Top of the 0 to 100 quality scale that SkiaSharp encoders accept.
    /// </summary>
    private const int _webpQuality = 100;
    private const string _cybrHtmlFontFamily = "Roboto";
    private const int _cybrNavigateToStringCharLimit = 9900000;
    private readonly Border _cybrSection;
    private Border _traysrSection;
    private readonly Border _maprSection;
    private readonly Border _cybrModeSelectorPanel;
    private readonly Border _maprListPanel;
    private Border _traysrListPanel;
    private Button _traysrFullAssessmentButton;
    private Button _traysrStopButton;
    private TextBlock _traysrStatusText;
    private TextBlock _traysrAgentsCountText;
    private TextBlock _traysrMcpCountText;
    private TextBlock _traysrHighRiskCountText;
    private TextBlock _traysrTrustScoreText;
    private TextBlock _traysrLastScanText;
    private WebView2 _traysrWebView;
    /// <summary>
    /// Online and offline results and issue views are tracked per mode, so switching modes leaves
    /// the other mode's results in place.
    /// </summary>
    private CybrMode _cybrMode;
    private bool _hasOnlineCybrResults;
    private bool _hasOfflineCybrResults;
    private bool _hasTraysrResults;
    private bool _isCybrScanInProgress;
    private bool _isTraysrScanInProgress;
    private bool _isCybrOnlineIssueView;
    private bool _isCybrOfflineIssueView;
    /// <summary>
    /// Records whether navigation handlers are already attached to each web view, so they are
    /// attached once and not stacked on repeat scans.
    /// </summary>
    private bool _cybrOnlineNavigationEventsHooked;
    private bool _cybrOfflineNavigationEventsHooked;
    private string? _cybrOfflinePackagePath;
    /// <summary>
    /// One cancellation source per scan kind, so cancelling a security scan leaves a running
    /// assessment untouched and the reverse; both are null until a scan creates one.
    /// </summary>
    private CancellationTokenSource? _cybrScanCancellationTokenSource;
    private CancellationTokenSource? _traysrScanCancellationTokenSource;
    /// <summary>
    /// Assessment counts kept as numbers beside the text blocks that show them.
    /// </summary>
    private int _traysrAgentsDetected;
    private int _traysrMcpServersFound;
    private int _traysrHighRiskItems;
    private readonly Grid _exportOptionsOverlay;
    private readonly CheckBox _exportTestSessionCheckBox;
    private readonly CheckBox _exportChartersCheckBox;
    private readonly CheckBox _exportCybrCheckBox;
    private readonly ToggleSwitch _exportOptimizedToggle;
    private readonly ComboBox _exportTrackrLaneCombo;
    private readonly ComboBox _exportTrackrSessionCombo;
    private readonly StackPanel _exportStatusPanel;
    private readonly TextBlock _exportStatusText;
    private readonly Storyboard _exportProgressStoryboard;
    private bool _exportSelectedOnly;
    private readonly Border _injectrSection;
    private readonly Grid _injectrRequestGrid;
    private readonly Border _injectrRestPanel;
    private readonly Border _injectrSoapRawPanel;
    private readonly Border _injectrSoapPickerPanel;
    private readonly StackPanel _injectrSoapPanel;
    private readonly ContentDialog _injectrNewTestDialog;
    private readonly Border _injectrListPanel;
    /// <summary>
    /// Fixed mind-map surface of 8000 by 4500 units, a 16:9 area.
    /// </summary>
    private const double _maprSurfaceWidth = 8000;
    private const double _maprSurfaceHeight = 4500;
    private const double _maprWheelPanStep = 120;
    /// <summary>
    /// Zoom moves in steps of 0.1 between 0.4 and 2: from 1.0, six steps down reach the minimum and
    /// ten steps up reach the maximum.
    /// </summary>
    private const double _maprWheelZoomStep = 0.1;
    private const double _maprMinZoom = 0.4;
    private const double _maprMaxZoom = 2;
    private readonly Canvas _maprCanvas;
    private readonly Canvas _maprLinkCanvas;
    private readonly ScrollViewer _maprScrollViewer;
    /// <summary>
    /// The root anchors the tree of nodes; selection and dragging each point to one node at a time.
    /// </summary>
    private MaprNode? _maprRoot;
    private MaprNode? _selectedMaprNode;
    private MaprNode? _draggingMaprNode;
    /// <summary>
    /// Pointer position and node position when a node drag began.
    /// </summary>
    private Point _maprDragStart;
    private Point _maprNodeDragStart;
    private bool _maprInitialized;
    /// <summary>
    /// Null until a saved mind map is identified.
    /// </summary>
    private Guid? _currentMaprMindMapId;
    private ListBox _maprMindMapList;

    private readonly Grid _trackrSection;
    private ContentDialog _trackrSessionDialog;
    private TextBox _trackrSessionTitleTextBox;
    private TextBox _trackrSessionDescriptionTextBox;
    private ComboBox _trackrSessionLaneCombo;
    private StackPanel _trackrSessionLinkPanel;
    private ListView _trackrSessionLinksList;
    private ComboBox _trackrSessionStrokeCombo;
    private ComboBox _trackrSessionFillCombo;
    private TrackrSession? _editingTrackrSession;
    /// <summary>
    /// Keeps the collection a dragged session came from along with the session itself, so a drop
    /// can take it out of its source lane.
    /// </summary>
    private ObservableCollection<TrackrSession>? _draggedTrackrSource;
    private TrackrSession? _draggedTrackrSession;

    /// <summary>
    /// The default text is 39 characters, inside the 40-character limit below.
    /// </summary>
    private const string _defaultHoverDescription = "Hovering over any element describes it!";
    private const int _maxHoverDescriptionLength = 40;
    private readonly UIState _uiState;
    private readonly IRecordingOrchestratorService _recordingService;
    private readonly IEventService _eventService;
    private readonly ITaskbarService _taskbarService;
    private readonly IWindowService _windowService;
    private readonly IWindowListService _windowListService;
    private readonly IOverlayService _overlayService;
    private readonly ExportManager _exportManager;
    private readonly CaptureState _captureState;
    private readonly CybrAnalysisManager _cybrAnalysisManager;
    private readonly ITraysrAssessmentService _traysrAssessmentService;
    private readonly ITraysrReportBuilder _traysrReportBuilder;
    private readonly IRecorderBuddyService _recorderBuddyService;
    private readonly RecorderBuddyState _recorderBuddyState;
    private readonly IBillingService _billingService;
    private readonly TextBlock _hoverDescriptionText;
    private readonly TextBlock _introDescriptionText;
    private readonly Border _introCaptrCircle;
    private readonly Border _introChartrCircle;
    private readonly Border _introCybrCircle;
    private readonly Grid _introLicenseActivationGrid;
    private readonly TextBlock _introLicenseActiveText;
    private readonly Button _introPurchaseButton;
    private readonly TextBox _introLicenseKeyTextBox;
    private readonly Button _introActivateLicenseButton;
    private readonly Grid _learnrSection;
    private readonly Panel _learnrTilePanel;
    private readonly TextBox _learnrKnowledgeTextBoxCol1;
    private readonly TextBox _learnrKnowledgeTextBoxCol2;
    private readonly TextBox _learnrKnowledgeTextBoxCol3;
    private readonly TextBox _learnrKnowledgeTextBoxCol4;
    private readonly Grid _chartrSection;
    private readonly FrameworkElement _sessionFooterButtonsPanel;
    private string? _currentSessionPath;
    private readonly ScrollViewer _hoverDescriptionScroll;
    /// <summary>
    /// Animation that scrolls the hover description, and the text currently shown.
    /// </summary>
    private Storyboard? _hoverDescriptionScrollStoryboard;
    private string? _currentHoverDescription;

    /// <summary>
    /// Win32 GetKeyState takes a virtual-key code; a negative result, with the high bit set, means
    /// the key is down, and the low bit reports toggle state for keys such as Caps Lock.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetKeyState")]
    private static extern short GetKeyState(int nVirtKey);
    /// <summary>
    /// Virtual-key code of either Ctrl key, for GetKeyState.
    /// </summary>
    private const int VK_CONTROL = 0x11;
}
