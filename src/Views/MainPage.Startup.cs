/*
 * The main screen's constructor copies the services from the dependency bundle into fields and
 * looks up named XAML elements into fields. It then wires events and restores the start-up view,
 * in a fixed order. Per-capture annotation lists, an image cache and per-mind-map state are held
 * in dictionaries shared with the page's other partial files. When the view model's selected
 * capture changes, any drag or drawing in progress is dropped and the image, overlays and event
 * selection are rebuilt. Mind maps save their state before a switch, and deleting one never leaves
 * the list empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using ValbeRia.Services;
using ValbeRia.States;
using ValbeRia.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;

namespace ValbeRia.Views
{
    public sealed partial class MainPage
    {
        /// <summary>
        /// Arrow, box and text annotations are kept in separate lists per capture key, and these
        /// keys use the default case-sensitive comparison.
        /// </summary>
        private readonly Dictionary<string, List<ArrowAnnotation>> _arrowAnnotationsByCapture = new();
        private readonly Dictionary<string, List<BoxAnnotation>> _boxAnnotationsByCapture = new();
        private readonly Dictionary<string, List<TextAnnotation>> _textAnnotationsByCapture = new();
        private readonly ObservableCollection<WindowListItem> _appWindows = new();
        private readonly ObservableCollection<WindowListItem> _appPickerItems = new();
        /// <summary>
        /// A value of -1 means no event is selected; it also lets RestoreCaptrEventSelection fall
        /// back to the first event.
        /// </summary>
        private int _selectedEventIndex = -1;
        /// <summary>
        /// A value of -1 means no event is currently pulsing.
        /// </summary>
        private int _activePulseEventIndex = -1;
        /// <summary>
        /// Keys are compared ignoring case, so two keys differing only in letter case share one
        /// cached bitmap.
        /// </summary>
        private readonly Dictionary<string, Microsoft.UI.Xaml.Media.Imaging.BitmapImage> _captureImageCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A single HttpClient is created with the page and reused for every request sent from this
        /// page.
        /// </summary>
        private readonly HttpClient _injectrHttpClient = new();
        /// <summary>
        /// The SOAP action for an operation is found by name regardless of letter case.
        /// </summary>
        private readonly Dictionary<string, string> _injectrSoapActionByOperation = new(StringComparer.OrdinalIgnoreCase);
        private string _selectedLearnrCategoryKey = "FunctionalTesting";
        /// <summary>
        /// Each mind-map node's on-canvas element is found by the node's Guid.
        /// </summary>
        private readonly Dictionary<Guid, FrameworkElement> _maprNodeElements = new();
        private readonly List<MaprLink> _maprLinks = new();
        /// <summary>
        /// Saved state for each mind map by Id; it is written when the selection changes and
        /// dropped when that map is deleted.
        /// </summary>
        private readonly Dictionary<Guid, MaprMindMapState> _maprMindMapStates = new();
        private readonly ObservableCollection<string> _pendingTrackrSessionLinks = new();
        private readonly ObservableCollection<TrackrExportLinkItem> _trackrSessionLinkItems = new();
        /// <summary>
        /// Sessions are written as indented JSON.
        /// </summary>
        private readonly JsonSerializerOptions _sessionSerializerOptions = new()
        {
            WriteIndented = true
        };
        private string _introSelectedMode = string.Empty;

        /// <summary>
        /// The view model and services are assigned before InitializeComponent, and PropertyChanged
        /// is subscribed first. A change raised while the XAML loads therefore reaches
        /// OnViewModelPropertyChanged, whose control accesses are null-checked.
        /// </summary>
        public MainPage(UIState uiState, MainPageViewModel viewModel, MainPageDependencies dependencies)
        {
            _uiState = uiState;
            ViewModel = viewModel;
            _recordingService = dependencies.RecordingService;
            _eventService = dependencies.EventService;
            _taskbarService = dependencies.TaskbarService;
            _windowService = dependencies.WindowService;
            _windowListService = dependencies.WindowListService;
            _overlayService = dependencies.OverlayService;
            _exportManager = dependencies.ExportManager;
            _captureState = dependencies.CaptureState;
            _cybrAnalysisManager = dependencies.CybrAnalysisManager;
            _traysrAssessmentService = dependencies.TraysrAssessmentService;
            _traysrReportBuilder = dependencies.TraysrReportBuilder;
            _recorderBuddyService = dependencies.RecorderBuddyService;
            _recorderBuddyState = dependencies.RecorderBuddyState;
            _billingService = dependencies.BillingService;
            DataContext = viewModel;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            InitializeComponent();
            ConnectLayoutElements();
            InitializeHeaderActions();

            // FindName returns null for a name absent from the loaded XAML, and casting null
            // succeeds, so any of these fields may be null; the wiring methods below check before
            // use.
            _captrFocusedImage = (Image)FindName("CaptrFocusedImage");
            _captrAnnotationCanvas = (Canvas)FindName("CaptrAnnotationCanvas");
            _captrOverlayCanvas = (Canvas)FindName("CaptrOverlayCanvas");
            _captrRecordingLayoutGrid = (Grid)FindName("CaptrRecordingLayoutGrid");
            _captrThumbColumn = (ColumnDefinition)FindName("CaptrThumbColumn");
            _captrEventsColumn = (ColumnDefinition)FindName("CaptrEventsColumn");

            _appPickerList = (ItemsRepeater)FindName("AppPickerList");
            _appPickerOverlay = (Grid)FindName("AppPickerOverlay");
            _appPickerStartButton = (Button)FindName("AppPickerStartButton");
            _exportOptionsOverlay = (Grid)FindName("ExportOptionsOverlay");
            _appPickerBuddyCheckBox = (CheckBox)FindName("AppPickerBuddyCheckBox");
            _appPickerShowDuplicatesCheckBox = (CheckBox)FindName("AppPickerShowDuplicatesCheckBox");

            _exportTestSessionCheckBox = (CheckBox)FindName("ExportTestSessionCheckBox");
            _exportChartersCheckBox = (CheckBox)FindName("ExportChartersCheckBox");
            _exportCybrCheckBox = (CheckBox)FindName("ExportCybrCheckBox");
            _exportOptimizedToggle = (ToggleSwitch)FindName("ExportOptimizedToggle");
            _exportTrackrLaneCombo = (ComboBox)FindName("ExportTrackrLaneCombo");
            _exportTrackrSessionCombo = (ComboBox)FindName("ExportTrackrSessionCombo");
            _exportStatusPanel = (StackPanel)FindName("ExportStatusPanel");
            _exportStatusText = (TextBlock)FindName("ExportStatusText");
            _sessionFooterButtonsPanel = (FrameworkElement)FindName("SessionFooterButtonsPanel");
            // With "as", a resource of another type gives null instead of throwing.
            _exportProgressStoryboard = Resources["ExportProgressStoryboard"] as Storyboard;

            _hoverDescriptionText = (TextBlock)FindName("HoverDescriptionText");
            _introDescriptionText = (TextBlock)FindName("IntroDescriptionText");
            _introCaptrCircle = (Border)FindName("IntroCaptrCircle");
            _introChartrCircle = (Border)FindName("IntroChartrCircle");
            _introCybrCircle = (Border)FindName("IntroCybrCircle");
            _introLicenseActivationGrid = (Grid)FindName("IntroLicenseActivationGrid");
            _introLicenseActiveText = (TextBlock)FindName("IntroLicenseActiveText");
            _introPurchaseButton = (Button)FindName("IntroPurchaseButton");
            _introLicenseKeyTextBox = (TextBox)FindName("IntroLicenseKeyTextBox");
            _introActivateLicenseButton = (Button)FindName("IntroActivateLicenseButton");

            _learnrSection = (Grid)FindName("LearnrSection");
            _chartrSection = (Grid)FindName("ChartrSection");
            _trackrSection = (Grid)FindName("TrackrSection");
            _cybrSection = (Border)FindName("CybrSection");
            _traysrSection = (Border)FindName("TraysrSection");
            _maprSection = (Border)FindName("MaprSection");
            _injectrSection = (Border)FindName("InjectrSection");

            _learnrTilePanel = (Panel)FindName("LearnrTilePanel");
            _learnrKnowledgeTextBoxCol1 = (TextBox)FindName("LearnrKnowledgeTextBoxCol1");
            _learnrKnowledgeTextBoxCol2 = (TextBox)FindName("LearnrKnowledgeTextBoxCol2");
            _learnrKnowledgeTextBoxCol3 = (TextBox)FindName("LearnrKnowledgeTextBoxCol3");
            _learnrKnowledgeTextBoxCol4 = (TextBox)FindName("LearnrKnowledgeTextBoxCol4");

            _injectrRequestGrid = (Grid)FindName("InjectrRequestGrid");
            _injectrRestPanel = (Border)FindName("InjectrRestPanel");
            _injectrSoapRawPanel = (Border)FindName("InjectrSoapRawPanel");
            _injectrSoapPickerPanel = (Border)FindName("InjectrSoapPickerPanel");
            _injectrSoapPanel = (StackPanel)FindName("InjectrSoapPanel");

            _cybrModeSelectorPanel = (Border)FindName("CybrModeSelectorPanel");
            _traysrListPanel = (Border)FindName("TraysrListPanel");
            _maprListPanel = (Border)FindName("MaprListPanel");
            _injectrListPanel = (Border)FindName("InjectrListPanel");
            _maprCanvas = (Canvas)FindName("MaprCanvas");
            _maprLinkCanvas = (Canvas)FindName("MaprLinkCanvas");

            _traysrFullAssessmentButton = (Button)FindName("TraysrFullAssessmentButton");
            _traysrStopButton = (Button)FindName("TraysrStopButton");
            _traysrStatusText = (TextBlock)FindName("TraysrStatusText");
            _traysrAgentsCountText = (TextBlock)FindName("TraysrAgentsCountText");
            _traysrMcpCountText = (TextBlock)FindName("TraysrMcpCountText");
            _traysrHighRiskCountText = (TextBlock)FindName("TraysrHighRiskCountText");
            _traysrTrustScoreText = (TextBlock)FindName("TraysrTrustScoreText");
            _traysrLastScanText = (TextBlock)FindName("TraysrLastScanText");
            _traysrWebView = (WebView2)FindName("TraysrWebView");
            _maprScrollViewer = (ScrollViewer)FindName("MaprScrollViewer");

            _trackrSessionDialog = (ContentDialog)FindName("TrackrSessionDialog");
            _injectrNewTestDialog = (ContentDialog)FindName("InjectrNewTestDialog");
            _trackrSessionTitleTextBox = (TextBox)FindName("TrackrSessionTitleTextBox");
            _trackrSessionDescriptionTextBox = (TextBox)FindName("TrackrSessionDescriptionTextBox");
            _trackrSessionLaneCombo = (ComboBox)FindName("TrackrSessionLaneCombo");
            _trackrSessionLinkPanel = (StackPanel)FindName("TrackrSessionLinkPanel");
            _trackrSessionLinksList = (ListView)FindName("TrackrSessionLinksList");
            _trackrSessionStrokeCombo = (ComboBox)FindName("TrackrSessionStrokeCombo");
            _trackrSessionFillCombo = (ComboBox)FindName("TrackrSessionFillCombo");
            _maprMindMapList = (ListBox)FindName("MaprMindMapList");

            _annotationStyleDialog = (ContentDialog)FindName("AnnotationStyleDialog");
            _annotationStrokeThicknessSlider = (Slider)FindName("AnnotationStrokeThicknessSlider");
            _annotationHeadSizeSlider = (Slider)FindName("AnnotationHeadSizeSlider");
            _annotationHeadSizePanel = (StackPanel)FindName("AnnotationHeadSizePanel");
            _annotationStrokeColorCombo = (ComboBox)FindName("AnnotationStrokeColorCombo");
            _annotationFillColorCombo = (ComboBox)FindName("AnnotationFillColorCombo");
            _annotationFillTransparentCheckBox = (CheckBox)FindName("AnnotationFillTransparentCheckBox");

            _textAnnotationStyleDialog = (ContentDialog)FindName("TextAnnotationStyleDialog");
            _textAnnotationTextBox = (TextBox)FindName("TextAnnotationTextBox");
            _textAnnotationStrokeThicknessSlider = (Slider)FindName("TextAnnotationStrokeThicknessSlider");
            _textAnnotationStrokeColorCombo = (ComboBox)FindName("TextAnnotationStrokeColorCombo");
            _textAnnotationFontColorCombo = (ComboBox)FindName("TextAnnotationFontColorCombo");
            _textAnnotationFillColorCombo = (ComboBox)FindName("TextAnnotationFillColorCombo");
            _textAnnotationFillTransparentCheckBox = (CheckBox)FindName("TextAnnotationFillTransparentCheckBox");
            _textAnnotationFontCombo = (ComboBox)FindName("TextAnnotationFontCombo");
            _textAnnotationFontSizeSlider = (Slider)FindName("TextAnnotationFontSizeSlider");
            _hoverDescriptionScroll = (ScrollViewer)FindName("HoverDescriptionScroll");

            // These steps run only after every lookup above, because they use those fields.
            // InitializeStartupState comes last since it sets the visible panels from state the
            // earlier steps prepare.
            EnsureTraysrUiIfMissing();
            PopulateTrackrSessionColorCombos();
            InitializeAnnotationControlEvents();
            InitializeLifecycleEvents();
            InitializeStartupState(viewModel);
        }

        private void InitializeHeaderActions()
        {
            // The header's open, save, save-as and new-test actions are routed to this page's
            // handlers.
            Header.OpenSessionClicked += OnOpenSessionAsync;
            Header.SaveSessionClicked += OnSaveSessionAsync;
            Header.SaveSessionAsClicked += OnSaveSessionAsAsync;
            Header.InjectrNewClicked += OnInjectrNewClicked;
        }

        private void InitializeAnnotationControlEvents()
        {
            // The handler is attached before IsChecked is set to false. If the box started checked
            // or indeterminate, Unchecked fires and the dependent controls are brought in line. If
            // it was already false, no event is raised.
            if (_annotationFillTransparentCheckBox is not null)
            {
                _annotationFillTransparentCheckBox.Checked += OnAnnotationFillTransparentChanged;
                _annotationFillTransparentCheckBox.Unchecked += OnAnnotationFillTransparentChanged;
                _annotationFillTransparentCheckBox.IsChecked = false;
            }

            if (_textAnnotationFillTransparentCheckBox is not null)
            {
                _textAnnotationFillTransparentCheckBox.Checked += OnTextAnnotationFillTransparentChanged;
                _textAnnotationFillTransparentCheckBox.Unchecked += OnTextAnnotationFillTransparentChanged;
                _textAnnotationFillTransparentCheckBox.IsChecked = false;
            }

            // The three dialogs are prepared after the checkbox wiring.
            InitializeAnnotationStyleDialog();
            InitializeTextAnnotationStyleDialog();
            InitializeTrackrSessionDialog();
        }

        private void InitializeLifecycleEvents()
        {
            // Each subscription is made only when the control was found.
            if (_captrOverlayCanvas is not null)
            {
                _captrOverlayCanvas.PointerMoved += OnOverlayPointerMoved;
                _captrOverlayCanvas.PointerReleased += OnOverlayPointerReleased;
            }

            if (RootGrid is not null)
            {
                RootGrid.PointerMoved += OnRootPointerMoved;
                RootGrid.PointerExited += OnRootPointerExited;
            }

            Loaded += OnMainPageLoaded;
            Unloaded += OnMainPageUnloaded;

            if (CaptrThumbList is not null)
            {
                CaptrThumbList.Loaded += OnCaptrThumbListLoaded;
            }

            if (CaptrEventsList is not null)
            {
                CaptrEventsList.Loaded += OnCaptrEventsListLoaded;
                // VectorChanged fires whenever the event list's items are added, removed or
                // replaced, not only when the list first loads.
                CaptrEventsList.Items.VectorChanged += OnCaptrEventsItemsChanged;
            }

            // Capture and charter collection changes are followed for the page's whole life; the
            // subscriptions are made here once.
            ViewModel.Captures.CollectionChanged += OnCapturesChanged;
            ViewModel.Charters.CollectionChanged += OnChartersChanged;

            if (_appPickerList is not null)
            {
                _appPickerList.ItemsSource = _appPickerItems;
            }

            // Passing true registers the handler for wheel events even when an inner element has
            // already marked them handled, so the mind-map area still sees the wheel inside its
            // ScrollViewer.
            _maprSection?.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnMaprSectionPointerWheelChanged), true);
            _windowService.Activated += OnWindowActivatedAsync;
        }

        private void InitializeStartupState(MainPageViewModel viewModel)
        {
            // The panel shown at start comes from the shared UIState, while the Cybr and Chartr
            // modes come from the view model; viewModel and ViewModel are the same object here.
            SetMode(new PanelModeRequest { Mode = _uiState.CurrentPanel });
            SetCybrMode(new CybrModeRequest { Mode = viewModel.CybrMode });
            SetChartrMode(new ChartrModeRequest { Mode = ViewModel.SelectedChartrMode });
            SetCybrPanelMode(new CybrPanelModeRequest { Mode = ViewModel.SelectedCybrPanelMode });
            InitializeLearnrTiles();
            InitializeMaprSurface();
            UpdateInjectrPanelVisibility();
            UpdateCollapsedLayout();
            SetIntroDefaultContent();
            UpdateIntroCircleFocus();
            // The constructor does not wait for this call; the licence area updates when the task
            // finishes.
            _ = UpdateIntroLicenseActivationPresentationAsync();
        }

        /// <summary>
        /// Properties are matched by literal name, so these strings must equal the view model's
        /// property names; any other property is ignored.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedCapture")
            {
                HandleSelectedCaptureChanged();
                // Returning here means a selected-capture change never also triggers the Injectr
                // check.
                return;
            }

            if (e.PropertyName == "SelectedInjectrTest")
            {
                UpdateInjectrPanelVisibility();
            }
        }

        private void HandleSelectedCaptureChanged()
        {
            // Every drag and drawing flag is cleared so a gesture begun on the previous capture
            // cannot continue onto the new one. Pointer capture is released before the image and
            // overlays are rebuilt, and event selection is restored last.
            _isStickyDrag = false;
            _isDraggingEvent = false;
            _dragMovedSincePress = false;
            _toggleStickyOnRelease = false;
            _draggedEvents = null;
            _draggedCaptureId = null;
            _activeArrowAnnotation = null;
            _activeBoxAnnotation = null;
            _activeTextAnnotation = null;
            _isDrawingAnnotation = false;
            ReleaseOverlayPointerCapture();
            UpdateFocusedImageSource();
            UpdateOverlays();
            RestoreCaptrEventSelection();
        }

        private void RestoreCaptrEventSelection()
        {
            // When auto-selection is suppressed, or the list is absent, the current selection is
            // left alone.
            if (CaptrEventsList is null || _suppressAutoEventSelection)
            {
                return;
            }

            // The index is copied now because the queued callback runs later, after the list has
            // been refilled for the new capture, and _selectedEventIndex may have changed by then.
            int selectedIndex = _selectedEventIndex;
            DispatcherQueue.TryEnqueue(() =>
            {
                // A null Items makes this comparison false, so the code continues; the "?? 0"
                // below then makes the range test fail.
                if (CaptrEventsList.Items?.Count <= 0)
                {
                    return;
                }

                // Example: with a remembered index of 3, a capture with 5 events reselects index
                // 3. A capture with 2 events fails this test, and the first event is chosen only
                // if nothing is selected yet.
                if (selectedIndex >= 0 && selectedIndex < (CaptrEventsList.Items?.Count ?? 0))
                {
                    EnsureListBoxSelection(new ListBoxSelectionRequest
                    {
                        ListBox = CaptrEventsList,
                        Index = selectedIndex
                    });
                    return;
                }

                if (CaptrEventsList.SelectedIndex < 0)
                {
                    SelectFirstEvent();
                }
            });
        }

        private void OnMaprMindMapSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SaveCurrentMaprState is called before LoadSelectedMaprState on every selection
            // change.
            SaveCurrentMaprState();
            LoadSelectedMaprState();
        }

        private void OnMaprMindMapDeleteClicked(object sender, RoutedEventArgs e)
        {
            // The delete button carries the mind map as its DataContext; a click from any other
            // element, or with another DataContext, is ignored.
            if (sender is not FrameworkElement element || element.DataContext is not MaprMindMap mindMap)
            {
                return;
            }

            DeleteMaprMindMap(new MaprMindMapDeleteRequest
            {
                MindMap = mindMap
            });
        }

        private void DeleteMaprMindMap(MaprMindMapDeleteRequest request)
        {
            MaprMindMap mindMap = request.MindMap;
            // Whether the deleted map was the selected one is decided by Id before removal,
            // because removal can change the selection.
            bool deletingSelected = ViewModel.SelectedMaprMindMap?.Id == mindMap.Id;

            // The saved state is dropped together with the list entry, so a deleted map's canvas
            // state is not kept.
            _maprMindMapStates.Remove(mindMap.Id);
            ViewModel.MaprMindMaps.Remove(mindMap);

            // The list is never left empty. When the last map is removed, a fresh one is added and
            // its state is saved and loaded before returning.
            if (ViewModel.MaprMindMaps.Count == 0)
            {
                ViewModel.AddMindMap();
                SaveCurrentMaprState();
                LoadSelectedMaprState();
                return;
            }

            // Deleting a map that is not selected leaves both the selection and the canvas as they
            // are.
            if (!deletingSelected)
            {
                return;
            }

            // Example: with maps A, B and C and B selected, deleting B selects A and loads A's
            // saved state.
            ViewModel.SelectedMaprMindMap = ViewModel.MaprMindMaps[0];
            LoadSelectedMaprState();
        }
    }
}
