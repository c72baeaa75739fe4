/*
 * Binds the page's XAML-declared controls to typed fields and attaches this class's event handlers
 * to them, all in one pass through ConnectLayoutElements. The fields are the ones the XAML compiler
 * generates for MainPage.xaml's named elements; each is looked up by name in the page's name scope
 * and cast to its type. The constructor calls this method right after InitializeComponent, so the
 * handlers are attached before any other start-up step runs. Many handlers are shared between
 * several controls, so those handlers have to tell their sources apart by the sender argument
 * rather than by which control they were attached to.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;

namespace ValbeRia.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Walks the name scope once, casting each lookup to its field type and subscribing
        /// handlers in the same step. If a name is missing, FindName returns null and the next
        /// subscription throws NullReferenceException. If the element has a different type, the
        /// cast throws InvalidCastException. Calling this method a second time would attach every
        /// handler again, so each event would then run its handler twice.
        /// </summary>
        private void ConnectLayoutElements()
        {
            // Using nameof keeps the lookup string equal to the field name, so renaming a field
            // also changes which x:Name it looks for, and the markup must be renamed with it.
            RootGrid = (Grid)FindName(nameof(RootGrid));
            RootGrid.KeyDown += OnRootGridKeyDown;

            AppPickerOverlay = (Grid)FindName(nameof(AppPickerOverlay));
            // A press on the overlay grid is also raised for presses that bubble up from its
            // children, including the dialog border inside it, unless those children mark the
            // event handled.
            AppPickerOverlay.PointerPressed += OnAppPickerOverlayPointerPressed;

            // The export overlay gets no handler of its own; its buttons are wired in the markup
            // and the lane combo further down.
            ExportOptionsOverlay = (Grid)FindName(nameof(ExportOptionsOverlay));

            TrackrSessionDialog = (ContentDialog)FindName(nameof(TrackrSessionDialog));
            // PrimaryButtonClick fires before the dialog closes, so its handler can still cancel
            // the close through the event's deferral or Cancel flag.
            TrackrSessionDialog.PrimaryButtonClick += OnTrackrSessionDialogPrimaryClick;

            TrackrSessionLinkPanel = (StackPanel)FindName(nameof(TrackrSessionLinkPanel));
            TrackrSessionFillCombo = (ComboBox)FindName(nameof(TrackrSessionFillCombo));
            TrackrSessionStrokeCombo = (ComboBox)FindName(nameof(TrackrSessionStrokeCombo));
            TrackrSessionLaneCombo = (ComboBox)FindName(nameof(TrackrSessionLaneCombo));
            TrackrSessionLinksList = (ListView)FindName(nameof(TrackrSessionLinksList));
            TrackrSessionDescriptionTextBox = (TextBox)FindName(nameof(TrackrSessionDescriptionTextBox));
            TrackrSessionTitleTextBox = (TextBox)FindName(nameof(TrackrSessionTitleTextBox));

            MaprPrintButton = (Button)FindName(nameof(MaprPrintButton));
            // Print, export and save handlers named with an Async suffix are attached as ordinary
            // Click handlers, so any exception they throw after an await is not seen by the
            // button.
            MaprPrintButton.Click += OnMaprPrintAsync;

            AnnotationButtonsPanel = (StackPanel)FindName(nameof(AnnotationButtonsPanel));
            SessionFooterButtonsPanel = (Grid)FindName(nameof(SessionFooterButtonsPanel));
            ExportStatusPanel = (StackPanel)FindName(nameof(ExportStatusPanel));

            ExportPdfButton = (Button)FindName(nameof(ExportPdfButton));
            ExportPdfButton.Click += OnExportPdfAsync;

            ExportSelectedButton = (Button)FindName(nameof(ExportSelectedButton));
            ExportSelectedButton.Click += OnExportSelectedAsync;

            ExportStatusText = (TextBlock)FindName(nameof(ExportStatusText));
            ExportProgressBar = (Rectangle)FindName(nameof(ExportProgressBar));
            // The export status text, bar and transform are fetched together, but no handler is
            // wired to them, so they are only updated from handler code.
            ExportProgressTransform = (TranslateTransform)FindName(nameof(ExportProgressTransform));
            MaprZoomPanel = (StackPanel)FindName(nameof(MaprZoomPanel));

            MaprCenterNodeButton = (Button)FindName(nameof(MaprCenterNodeButton));
            // The zoom slider's ValueChanged handler also fires when code sets Value, not only
            // when the user drags it.
            MaprCenterNodeButton.Click += OnMaprCenterNode;

            MaprZoomSlider = (Slider)FindName(nameof(MaprZoomSlider));
            MaprZoomSlider.ValueChanged += OnMaprZoomSliderValueChanged;

            MaprZoomValueText = (TextBlock)FindName(nameof(MaprZoomValueText));

            OpenSessionFooterButton = (Button)FindName(nameof(OpenSessionFooterButton));
            // Open, Save and Save As each get their own handler, unlike the annotation buttons
            // below, which all share one.
            OpenSessionFooterButton.Click += OnOpenSessionAsync;

            SaveSessionFooterButton = (Button)FindName(nameof(SaveSessionFooterButton));
            SaveSessionFooterButton.Click += OnSaveSessionAsync;

            SaveSessionAsFooterButton = (Button)FindName(nameof(SaveSessionAsFooterButton));
            SaveSessionAsFooterButton.Click += OnSaveSessionAsAsync;

            ArrowAnnotationButton = (Button)FindName(nameof(ArrowAnnotationButton));
            // All four annotation buttons share the same Click, PointerEntered and PointerExited
            // handlers, so those handlers must branch on the sender to know whether arrow, text,
            // box or delete was chosen.
            ArrowAnnotationButton.Click += OnAnnotationButtonClick;
            ArrowAnnotationButton.PointerEntered += OnAnnotationButtonPointerEntered;
            ArrowAnnotationButton.PointerExited += OnAnnotationButtonPointerExited;

            TextAnnotationButton = (Button)FindName(nameof(TextAnnotationButton));
            TextAnnotationButton.Click += OnAnnotationButtonClick;
            TextAnnotationButton.PointerEntered += OnAnnotationButtonPointerEntered;
            TextAnnotationButton.PointerExited += OnAnnotationButtonPointerExited;

            BoxAnnotationButton = (Button)FindName(nameof(BoxAnnotationButton));
            BoxAnnotationButton.Click += OnAnnotationButtonClick;
            BoxAnnotationButton.PointerEntered += OnAnnotationButtonPointerEntered;
            BoxAnnotationButton.PointerExited += OnAnnotationButtonPointerExited;

            DeleteAnnotationButton = (Button)FindName(nameof(DeleteAnnotationButton));
            DeleteAnnotationButton.Click += OnAnnotationButtonClick;
            DeleteAnnotationButton.PointerEntered += OnAnnotationButtonPointerEntered;
            DeleteAnnotationButton.PointerExited += OnAnnotationButtonPointerExited;

            // The export checkboxes and the optimized toggle are read, not wired; only the lane
            // combo below reacts to changes.
            ExportTestSessionCheckBox = (CheckBox)FindName(nameof(ExportTestSessionCheckBox));
            ExportChartersCheckBox = (CheckBox)FindName(nameof(ExportChartersCheckBox));
            ExportCybrCheckBox = (CheckBox)FindName(nameof(ExportCybrCheckBox));
            ExportOptimizedToggle = (ToggleSwitch)FindName(nameof(ExportOptimizedToggle));
            ExportTrackrSessionCombo = (ComboBox)FindName(nameof(ExportTrackrSessionCombo));

            ExportTrackrLaneCombo = (ComboBox)FindName(nameof(ExportTrackrLaneCombo));
            // Changing the lane selection runs its handler, which may set the session combo above,
            // so both combos have to be bound before this subscription can fire.
            ExportTrackrLaneCombo.SelectionChanged += OnExportTrackrLaneChanged;

            AppPickerDialogBorder = (Border)FindName(nameof(AppPickerDialogBorder));

            AppPickerShowDuplicatesCheckBox = (CheckBox)FindName(nameof(AppPickerShowDuplicatesCheckBox));
            // The same handler is attached to Checked and Unchecked, so it runs on every toggle
            // and must read IsChecked to find the new state.
            AppPickerShowDuplicatesCheckBox.Checked += OnShowDuplicateTargetsChanged;
            AppPickerShowDuplicatesCheckBox.Unchecked += OnShowDuplicateTargetsChanged;

            AppPickerBuddyCheckBox = (CheckBox)FindName(nameof(AppPickerBuddyCheckBox));

            AppPickerStartButton = (Button)FindName(nameof(AppPickerStartButton));
            // The buddy checkbox gets no handler, so its state is only read when the start
            // button's handler runs.
            AppPickerStartButton.Click += OnAppPickerStartAsync;

            AppPickerList = (ItemsRepeater)FindName(nameof(AppPickerList));
            CaptrPanel = (Grid)FindName(nameof(CaptrPanel));
            ChartrPanel = (Grid)FindName(nameof(ChartrPanel));
            CybrPanel = (Grid)FindName(nameof(CybrPanel));
            CybrModeSelectorPanel = (Border)FindName(nameof(CybrModeSelectorPanel));
            MaprListPanel = (Border)FindName(nameof(MaprListPanel));
            InjectrListPanel = (Border)FindName(nameof(InjectrListPanel));
            InjectrSection = (Border)FindName(nameof(InjectrSection));
            InjectrRequestGrid = (Grid)FindName(nameof(InjectrRequestGrid));

            InjectrNewTestDialog = (ContentDialog)FindName(nameof(InjectrNewTestDialog));
            // The new-test dialog gets handlers for both its primary and secondary buttons; a
            // close button, if it has one, would close it without running either.
            InjectrNewTestDialog.PrimaryButtonClick += OnInjectrNewTestDialogPrimaryClick;
            InjectrNewTestDialog.SecondaryButtonClick += OnInjectrNewTestDialogSecondaryClick;

            InjectrRestPanel = (Border)FindName(nameof(InjectrRestPanel));
            InjectrSoapPanel = (StackPanel)FindName(nameof(InjectrSoapPanel));
            InjectrSoapRawPanel = (Border)FindName(nameof(InjectrSoapRawPanel));
            InjectrSoapPickerPanel = (Border)FindName(nameof(InjectrSoapPickerPanel));
            CybrSection = (Border)FindName(nameof(CybrSection));
            MaprSection = (Border)FindName(nameof(MaprSection));

            MaprScrollViewer = (ScrollViewer)FindName(nameof(MaprScrollViewer));
            // Wheel input on the mind-map scroll viewer goes to a custom handler; if that handler
            // does not mark the event handled, the viewer still scrolls by default.
            MaprScrollViewer.PointerWheelChanged += OnMaprScrollViewerPointerWheelChanged;
            // The key handler sits on the scroll viewer rather than the canvas, so key presses
            // from any focused element inside the mind-map surface bubble up to it.
            MaprScrollViewer.KeyDown += OnMaprSurfaceKeyDown;

            MaprSurfaceContainer = (Grid)FindName(nameof(MaprSurfaceContainer));
            // The scale transform is fetched separately from the zoom slider, so zoom changes
            // reach the surface only through code in the slider's handler.
            MaprSurfaceScaleTransform = (ScaleTransform)FindName(nameof(MaprSurfaceScaleTransform));
            MaprLinkCanvas = (Canvas)FindName(nameof(MaprLinkCanvas));
            MaprCanvas = (Canvas)FindName(nameof(MaprCanvas));
            CybrIntroScroll = (ScrollViewer)FindName(nameof(CybrIntroScroll));
            CybrResultsContainer = (Grid)FindName(nameof(CybrResultsContainer));
            CybrOfflineResultsContainer = (Grid)FindName(nameof(CybrOfflineResultsContainer));

            CybrReturnToReportButton = (Button)FindName(nameof(CybrReturnToReportButton));
            CybrReturnToReportButton.Click += OnCybrReturnToReport;

            CybrOfflineWebView = (WebView2)FindName(nameof(CybrOfflineWebView));
            CybrWebView = (WebView2)FindName(nameof(CybrWebView));
            CybrOnlineControls = (StackPanel)FindName(nameof(CybrOnlineControls));

            CybrOfflineControls = (StackPanel)FindName(nameof(CybrOfflineControls));
            // The offline controls panel is given the same key handler as the URL entry, so key
            // presses that bubble up from any child of that panel reach a handler named for the
            // URL box.
            CybrOfflineControls.KeyDown += OnCybrUrlKeyDown;

            CybrOfflineSelectedLabel = (TextBlock)FindName(nameof(CybrOfflineSelectedLabel));

            CybrOfflineBrowseButton = (Button)FindName(nameof(CybrOfflineBrowseButton));
            CybrOfflineBrowseButton.Click += OnCybrOfflineBrowse;

            CybrOfflineRunButton = (Button)FindName(nameof(CybrOfflineRunButton));
            CybrOfflineRunButton.Click += OnCybrOfflineRun;

            CybrOfflineStopButton = (Button)FindName(nameof(CybrOfflineStopButton));
            // Both stop buttons, offline and online, run the same stop handler.
            CybrOfflineStopButton.Click += OnCybrStopScan;

            CybrUrlEntry = (TextBox)FindName(nameof(CybrUrlEntry));
            CybrUrlEntry.KeyDown += OnCybrUrlKeyDown;

            CybrOnlineRunButton = (Button)FindName(nameof(CybrOnlineRunButton));
            // The online run button and key presses in the URL entry lead to separate handlers;
            // whether Enter also starts a scan depends on the key handler.
            CybrOnlineRunButton.Click += OnCybrAnalyse;

            CybrOnlineStopButton = (Button)FindName(nameof(CybrOnlineStopButton));
            CybrOnlineStopButton.Click += OnCybrStopScan;

            InjectrTestList = (ListBox)FindName(nameof(InjectrTestList));

            MaprMindMapList = (ListBox)FindName(nameof(MaprMindMapList));
            // Selecting a mind map runs its handler, and setting SelectedItem from code raises the
            // same event.
            MaprMindMapList.SelectionChanged += OnMaprMindMapSelectionChanged;

            CybrLoadingContainer = (StackPanel)FindName(nameof(CybrLoadingContainer));
            CybrLoadingText = (TextBlock)FindName(nameof(CybrLoadingText));
            CybrProgressBar = (Rectangle)FindName(nameof(CybrProgressBar));
            // The scan progress bar follows the same rectangle-plus-transform pairing as the
            // export bar, so each needs its own named transform.
            CybrProgressTransform = (TranslateTransform)FindName(nameof(CybrProgressTransform));

            CybrOnlineModeButton = (Button)FindName(nameof(CybrOnlineModeButton));
            // The online and offline mode buttons each have a handler, and the header's mode
            // change event at the end of this method has another.
            CybrOnlineModeButton.Click += OnCybrOnlineMode;

            CybrOfflineModeButton = (Button)FindName(nameof(CybrOfflineModeButton));
            CybrOfflineModeButton.Click += OnCybrOfflineMode;

            LearnrSection = (Grid)FindName(nameof(LearnrSection));
            LearnrLegacySection = (StackPanel)FindName(nameof(LearnrLegacySection));
            ChartrSection = (Grid)FindName(nameof(ChartrSection));
            TrackrSection = (Grid)FindName(nameof(TrackrSection));

            TrackrDoneList = (ListView)FindName(nameof(TrackrDoneList));
            // The done, in-progress and to-do lists share one set of drag, drop and double-tap
            // handlers, so an item dragged from one lane can be dropped on another and the
            // handlers must use the sender to tell lanes apart. DragItemsStarting is raised only
            // when CanDragItems is true, and Drop only when AllowDrop is true.
            TrackrDoneList.DragItemsStarting += OnTrackrDragItemsStarting;
            TrackrDoneList.DragOver += OnTrackrDragOver;
            TrackrDoneList.Drop += OnTrackrDrop;
            TrackrDoneList.DoubleTapped += OnTrackrSessionDoubleTapped;

            TrackrInProgressList = (ListView)FindName(nameof(TrackrInProgressList));
            TrackrInProgressList.DragItemsStarting += OnTrackrDragItemsStarting;
            TrackrInProgressList.DragOver += OnTrackrDragOver;
            TrackrInProgressList.Drop += OnTrackrDrop;
            TrackrInProgressList.DoubleTapped += OnTrackrSessionDoubleTapped;

            TrackrToDoList = (ListView)FindName(nameof(TrackrToDoList));
            TrackrToDoList.DragItemsStarting += OnTrackrDragItemsStarting;
            TrackrToDoList.DragOver += OnTrackrDragOver;
            TrackrToDoList.Drop += OnTrackrDrop;
            TrackrToDoList.DoubleTapped += OnTrackrSessionDoubleTapped;

            // The four knowledge text boxes are bound but not wired, so their text is only read or
            // written by other handlers.
            LearnrKnowledgeTextBoxCol1 = (TextBox)FindName(nameof(LearnrKnowledgeTextBoxCol1));
            LearnrKnowledgeTextBoxCol2 = (TextBox)FindName(nameof(LearnrKnowledgeTextBoxCol2));
            LearnrKnowledgeTextBoxCol3 = (TextBox)FindName(nameof(LearnrKnowledgeTextBoxCol3));
            LearnrKnowledgeTextBoxCol4 = (TextBox)FindName(nameof(LearnrKnowledgeTextBoxCol4));
            LearnrTilePanel = (Grid)FindName(nameof(LearnrTilePanel));
            CaptrIntroContainer = (StackPanel)FindName(nameof(CaptrIntroContainer));
            CaptrRecordingContainer = (Border)FindName(nameof(CaptrRecordingContainer));

            CaptrRecordingLayoutGrid = (Grid)FindName(nameof(CaptrRecordingLayoutGrid));
            // The recording grid's SizeChanged handler runs on every resize, including the first
            // layout pass; the column definitions it may adjust are bound just below, and that
            // happens before layout can raise the event.
            CaptrRecordingLayoutGrid.SizeChanged += OnCaptrRecordingLayoutSizeChanged;

            CaptrThumbColumn = (ColumnDefinition)FindName(nameof(CaptrThumbColumn));
            CaptrImageColumn = (ColumnDefinition)FindName(nameof(CaptrImageColumn));
            CaptrEventsColumn = (ColumnDefinition)FindName(nameof(CaptrEventsColumn));

            AnnotationStyleDialog = (ContentDialog)FindName(nameof(AnnotationStyleDialog));
            AnnotationStyleDialog.PrimaryButtonClick += OnAnnotationStyleDialogPrimaryClick;

            TextAnnotationStyleDialog = (ContentDialog)FindName(nameof(TextAnnotationStyleDialog));
            TextAnnotationStyleDialog.PrimaryButtonClick += OnTextAnnotationStyleDialogPrimaryClick;

            CaptrEventsList = (ListBox)FindName(nameof(CaptrEventsList));
            CaptrEventsList.SelectionChanged += OnEventSelected;

            CaptrFocusedImage = (Image)FindName(nameof(CaptrFocusedImage));
            // SizeChanged on the focused image fires when the image's rendered size changes, which
            // lets the annotation canvas be realigned with it.
            CaptrFocusedImage.SizeChanged += OnFocusedImageSizeChanged;

            CaptrAnnotationCanvas = (Canvas)FindName(nameof(CaptrAnnotationCanvas));
            // Press, move and release together make up one drag on the annotation canvas; the
            // press handler starts a stroke that the move handler extends and the release handler
            // ends. A Canvas with no background brush does not hit-test, so this works only if the
            // canvas has one.
            CaptrAnnotationCanvas.PointerPressed += OnAnnotationCanvasPointerPressed;
            CaptrAnnotationCanvas.PointerMoved += OnAnnotationCanvasPointerMoved;
            CaptrAnnotationCanvas.PointerReleased += OnAnnotationCanvasPointerReleased;

            // The overlay canvas sits beside the annotation canvas but receives no pointer
            // handlers of its own.
            CaptrOverlayCanvas = (Canvas)FindName(nameof(CaptrOverlayCanvas));
            // The text-annotation and shape-annotation style controls are bound here without
            // handlers; their values are read when the matching dialog's primary button is
            // clicked.
            TextAnnotationFillTransparentCheckBox = (CheckBox)FindName(nameof(TextAnnotationFillTransparentCheckBox));
            TextAnnotationFontSizeSlider = (Slider)FindName(nameof(TextAnnotationFontSizeSlider));
            TextAnnotationFontCombo = (ComboBox)FindName(nameof(TextAnnotationFontCombo));
            TextAnnotationFillColorCombo = (ComboBox)FindName(nameof(TextAnnotationFillColorCombo));
            TextAnnotationFontColorCombo = (ComboBox)FindName(nameof(TextAnnotationFontColorCombo));
            TextAnnotationStrokeColorCombo = (ComboBox)FindName(nameof(TextAnnotationStrokeColorCombo));
            TextAnnotationStrokeThicknessSlider = (Slider)FindName(nameof(TextAnnotationStrokeThicknessSlider));
            TextAnnotationTextBox = (TextBox)FindName(nameof(TextAnnotationTextBox));
            AnnotationHeadSizePanel = (StackPanel)FindName(nameof(AnnotationHeadSizePanel));
            AnnotationFillTransparentCheckBox = (CheckBox)FindName(nameof(AnnotationFillTransparentCheckBox));
            AnnotationFillColorCombo = (ComboBox)FindName(nameof(AnnotationFillColorCombo));
            AnnotationStrokeColorCombo = (ComboBox)FindName(nameof(AnnotationStrokeColorCombo));
            AnnotationHeadSizeSlider = (Slider)FindName(nameof(AnnotationHeadSizeSlider));
            AnnotationStrokeThicknessSlider = (Slider)FindName(nameof(AnnotationStrokeThicknessSlider));

            CaptrThumbList = (ListBox)FindName(nameof(CaptrThumbList));
            // Changing the thumbnail selection runs the capture handler, and key presses on the
            // focused list go to a separate asynchronous handler.
            CaptrThumbList.SelectionChanged += OnCaptureSelected;
            CaptrThumbList.KeyDown += OnCaptrThumbListKeyDownAsync;

            IntroDescriptionBorder = (Border)FindName(nameof(IntroDescriptionBorder));
            IntroLicenseActiveText = (TextBlock)FindName(nameof(IntroLicenseActiveText));

            IntroPurchaseButton = (Button)FindName(nameof(IntroPurchaseButton));
            // The purchase and activate-license buttons run asynchronous handlers, while the
            // license key box and status text are only bound, so activation reads the key when the
            // button is clicked.
            IntroPurchaseButton.Click += OnIntroPurchaseClickAsync;

            IntroLicenseActivationGrid = (Grid)FindName(nameof(IntroLicenseActivationGrid));

            IntroActivateLicenseButton = (Button)FindName(nameof(IntroActivateLicenseButton));
            IntroActivateLicenseButton.Click += OnIntroActivateLicenseClickAsync;

            IntroLicenseKeyTextBox = (TextBox)FindName(nameof(IntroLicenseKeyTextBox));
            IntroDescriptionText = (TextBlock)FindName(nameof(IntroDescriptionText));

            IntroCaptrCircle = (Border)FindName(nameof(IntroCaptrCircle));
            // The three intro circles share one set of pointer handlers for enter, press and exit,
            // which tell the circles apart by sender.
            IntroCaptrCircle.PointerEntered += OnIntroCirclePointerEntered;
            IntroCaptrCircle.PointerPressed += OnIntroCirclePointerPressed;
            IntroCaptrCircle.PointerExited += OnIntroCirclePointerExited;

            IntroChartrCircle = (Border)FindName(nameof(IntroChartrCircle));
            IntroChartrCircle.PointerEntered += OnIntroCirclePointerEntered;
            IntroChartrCircle.PointerPressed += OnIntroCirclePointerPressed;
            IntroChartrCircle.PointerExited += OnIntroCirclePointerExited;

            IntroCybrCircle = (Border)FindName(nameof(IntroCybrCircle));
            IntroCybrCircle.PointerEntered += OnIntroCirclePointerEntered;
            IntroCybrCircle.PointerPressed += OnIntroCirclePointerPressed;
            IntroCybrCircle.PointerExited += OnIntroCirclePointerExited;

            // The header control is looked up last, and all of its events are routed to handlers
            // on this page.
            Header = (HeaderView)FindName(nameof(Header));
            // Record, Captr, Chartr and Cybr events come from the header rather than from buttons
            // on this page, so they fire only after this subscription has been made.
            Header.RecordClicked += OnRecordAsync;
            Header.CaptrTapped += OnCaptr;
            Header.ChartrTapped += OnChartr;
            Header.CybrTapped += OnCybr;
            Header.VelneroLogoTapped += OnLogoTapped;
            Header.ChartrNewClicked += OnChartrNew;
            Header.TrackrCreateClicked += OnTrackrCreateSession;
            Header.CollapsedToggleClicked += OnCollapsedToggle;
            // Separate mode change events for Chartr and Cybr let the header switch sub-views,
            // while the page's Cybr mode buttons above have their own handlers.
            Header.ChartrModeChanged += OnChartrModeChanged;
            Header.CybrModeChanged += OnCybrModeChanged;
            Header.MaprNewClicked += OnMaprNew;
        }
    }
}
