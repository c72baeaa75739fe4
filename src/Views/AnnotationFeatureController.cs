/*
 * Turns pointer input on an annotation canvas into arrow, box and text marks, and stores each mark
 * in a per-capture list keyed by the selected capture's Id. UpdateAnnotationOverlay rebuilds the
 * canvas from those lists. A toolbar click sets the mode and switches hit testing on the overlay
 * canvas. A press on the canvas creates a shape, pointer moves stretch it while the pointer is
 * captured, and release opens a style dialog whose primary click writes the slider and combo
 * values back into the shape. Every shape element carries its annotation record in Tag, so the
 * element handlers route delete, drag and double-tap restyling to the right record. The two
 * Initialize methods must run before any dialog is shown, because they set each dialog's XamlRoot
 * and fill its combos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using UIColors = Microsoft.UI.Colors;
using UIVisibility = Microsoft.UI.Xaml.Visibility;
using UIColorHelper = Microsoft.UI.ColorHelper;
using ValbeRia.ViewModels;

using Point = Windows.Foundation.Point;
using Color = Windows.UI.Color;

namespace ValbeRia.Views;

/// <summary>
/// Owns all drawing, dragging and dialog state for one page. The handlers share the _active and
/// _dragging fields, so at most one shape is being drawn, dragged or restyled at a time.
/// </summary>
internal sealed class AnnotationFeatureController
{
    /// <summary>
    /// AnnotationCanvas hosts every shape element. OverlayCanvas is only touched to switch its hit
    /// testing off while an annotation mode is active.
    /// </summary>
    internal sealed record CanvasRefs(
        Canvas? AnnotationCanvas,
        Canvas? OverlayCanvas);

    /// <summary>
    /// Controls of the dialog shared by arrows and boxes. The head size panel is made visible only
    /// for arrows, and the transparent checkbox only for boxes. Any of these may be null, and each
    /// use skips a null control.
    /// </summary>
    internal sealed record AnnotationStyleDialogRefs(
        ContentDialog? StyleDialog,
        Slider? StrokeThicknessSlider,
        Slider? HeadSizeSlider,
        StackPanel? HeadSizePanel,
        ComboBox? StrokeColorCombo,
        ComboBox? FillColorCombo,
        CheckBox? FillTransparentCheckBox);

    /// <summary>
    /// Controls of the text dialog. They are read both when a text mark is created and when its
    /// style is applied, so their current values become the defaults for the next text mark.
    /// </summary>
    internal sealed record TextAnnotationStyleDialogRefs(
        ContentDialog? StyleDialog,
        TextBox? TextBox,
        Slider? StrokeThicknessSlider,
        ComboBox? StrokeColorCombo,
        ComboBox? FontColorCombo,
        ComboBox? FillColorCombo,
        CheckBox? FillTransparentCheckBox,
        ComboBox? FontCombo,
        Slider? FontSizeSlider);

    /// <summary>
    /// Each colour combo item gets the label as Content and the Color as Tag. Dialogs reselect an
    /// item by comparing that Tag with a brush colour, so a colour outside this list leaves the
    /// combo's earlier selection in place.
    /// </summary>
    private static readonly (string Label, Color Color)[] _annotationColorOptions =
    {
        ("Red", UIColorHelper.FromArgb(0xFF, 0xFF, 0x3B, 0x30)),
        ("White", UIColors.White),
        ("Black", UIColors.Black),
        ("Yellow", UIColors.Gold),
        ("Blue", UIColors.DeepSkyBlue),
    };

    /// <summary>
    /// The font combo stores each name in Tag. When no item is selected, GetCurrentTextFontFamily
    /// falls back to Segoe UI.
    /// </summary>
    private static readonly string[] _annotationFontOptions =
    {
        "Roboto",
    };

    /// <summary>
    /// Supplies SelectedCapture. Its Id keys all three annotation dictionaries, and a null capture
    /// blocks drawing and storing.
    /// </summary>
    private readonly MainPageViewModel _viewModel;
    /// <summary>
    /// Parent of every shape element. All pointer positions are measured against it, so shape
    /// coordinates live in its space.
    /// </summary>
    private readonly Canvas? _annotationCanvas;
    /// <summary>
    /// Only its IsHitTestVisible flag is changed, in UpdateAnnotationInteractionMode.
    /// </summary>
    private readonly Canvas? _overlayCanvas;
    /// <summary>
    /// Shared arrow/box dialog. It is shown without awaiting, and
    /// OnAnnotationStyleDialogPrimaryClick applies the chosen values.
    /// </summary>
    private readonly ContentDialog? _annotationStyleDialog;
    private readonly Slider? _annotationStrokeThicknessSlider;
    private readonly Slider? _annotationHeadSizeSlider;
    private readonly StackPanel? _annotationHeadSizePanel;
    private readonly ComboBox? _annotationStrokeColorCombo;
    private readonly ComboBox? _annotationFillColorCombo;
    private readonly CheckBox? _annotationFillTransparentCheckBox;
    
    /// <summary>
    /// Text dialog, opened both for a newly placed text mark and on double tap.
    /// </summary>
    private readonly ContentDialog? _textAnnotationStyleDialog;
    private readonly TextBox? _textAnnotationTextBox;
    private readonly Slider? _textAnnotationStrokeThicknessSlider;
    private readonly ComboBox? _textAnnotationStrokeColorCombo;
    private readonly ComboBox? _textAnnotationFontColorCombo;
    private readonly ComboBox? _textAnnotationFillColorCombo;
    private readonly CheckBox? _textAnnotationFillTransparentCheckBox;
    private readonly ComboBox? _textAnnotationFontCombo;
    private readonly Slider? _textAnnotationFontSizeSlider;

    /// <summary>
    /// None gives hit testing back to the overlay. Arrow, Box and Text allow drawing on the canvas.
    /// Delete makes a press on a shape remove it.
    /// </summary>
    private AnnotationMode _annotationMode = AnnotationMode.None;
    /// <summary>
    /// The toolbar button whose pulse animation is running. Hover enter and exit leave this
    /// button's pulse alone.
    /// </summary>
    private Button? _activeAnnotationButton;
    /// <summary>
    /// True only between press and release while an arrow or box is being stretched. While it is
    /// set, UpdateAnnotationOverlay does not clear the canvas, so the shape under the pointer
    /// stays.
    /// </summary>
    private bool _isDrawingAnnotation;
    /// <summary>
    /// Press position in annotation canvas coordinates, used as both Start and End of the new
    /// shape.
    /// </summary>
    private Point _annotationStart;
    /// <summary>
    /// The shape being drawn or being styled by the open dialog. Primary click restyles whichever
    /// of these is non-null.
    /// </summary>
    private ArrowAnnotation? _activeArrowAnnotation;
    private BoxAnnotation? _activeBoxAnnotation;
    private TextAnnotation? _activeTextAnnotation;
    /// <summary>
    /// The drag fields hold the pointer position at press and the shape's coordinates at press.
    /// Each move sets the shape to its original coordinates plus the total pointer delta, so small
    /// per-move errors do not add up.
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
    /// Per-capture lists, created on the first mark for a capture. Deleting a mark removes only the
    /// list item; the dictionary entry stays.
    /// </summary>
    private readonly Dictionary<string, List<ArrowAnnotation>> _arrowAnnotationsByCapture = new();
    private readonly Dictionary<string, List<BoxAnnotation>> _boxAnnotationsByCapture = new();
    private readonly Dictionary<string, List<TextAnnotation>> _textAnnotationsByCapture = new();

    /// <summary>
    /// Only copies the control references into fields. No control is configured here, so the
    /// Initialize methods still have to run.
    /// </summary>
    public AnnotationFeatureController(
        MainPageViewModel viewModel,
        CanvasRefs canvasRefs,
        AnnotationStyleDialogRefs annotationStyleDialogRefs,
        TextAnnotationStyleDialogRefs textAnnotationStyleDialogRefs)
    {
        _viewModel = viewModel;
        _annotationCanvas = canvasRefs.AnnotationCanvas;
        _overlayCanvas = canvasRefs.OverlayCanvas;
        _annotationStyleDialog = annotationStyleDialogRefs.StyleDialog;
        _annotationStrokeThicknessSlider = annotationStyleDialogRefs.StrokeThicknessSlider;
        _annotationHeadSizeSlider = annotationStyleDialogRefs.HeadSizeSlider;
        _annotationHeadSizePanel = annotationStyleDialogRefs.HeadSizePanel;
        _annotationStrokeColorCombo = annotationStyleDialogRefs.StrokeColorCombo;
        _annotationFillColorCombo = annotationStyleDialogRefs.FillColorCombo;
        _annotationFillTransparentCheckBox = annotationStyleDialogRefs.FillTransparentCheckBox;
        _textAnnotationStyleDialog = textAnnotationStyleDialogRefs.StyleDialog;
        _textAnnotationTextBox = textAnnotationStyleDialogRefs.TextBox;
        _textAnnotationStrokeThicknessSlider = textAnnotationStyleDialogRefs.StrokeThicknessSlider;
        _textAnnotationStrokeColorCombo = textAnnotationStyleDialogRefs.StrokeColorCombo;
        _textAnnotationFontColorCombo = textAnnotationStyleDialogRefs.FontColorCombo;
        _textAnnotationFillColorCombo = textAnnotationStyleDialogRefs.FillColorCombo;
        _textAnnotationFillTransparentCheckBox = textAnnotationStyleDialogRefs.FillTransparentCheckBox;
        _textAnnotationFontCombo = textAnnotationStyleDialogRefs.FontCombo;
        _textAnnotationFontSizeSlider = textAnnotationStyleDialogRefs.FontSizeSlider;
    }

    /// <summary>
    /// ContentDialog needs a XamlRoot before ShowAsync. Both combos get the five colours and select
    /// index 0, Red. If the dialog is null, the combos are left empty as well.
    /// </summary>
    public void InitializeAnnotationStyleDialog(XamlRoot xamlRoot)
    {
        if (_annotationStyleDialog == null)
        {
            return;
        }

        _annotationStyleDialog.XamlRoot = xamlRoot;
        ConfigureCombo(_annotationStrokeColorCombo, _annotationColorOptions,
            option => new ComboBoxItem { Content = option.Label, Tag = option.Color }, 0);
        ConfigureCombo(_annotationFillColorCombo, _annotationColorOptions,
            option => new ComboBoxItem { Content = option.Label, Tag = option.Color }, 0);
    }

    /// <summary>
    /// Stroke and fill select index 0 (Red), font colour selects index 1 (White), and the font
    /// combo selects its first font. If the dialog is null, nothing is filled.
    /// </summary>
    public void InitializeTextAnnotationStyleDialog(XamlRoot xamlRoot)
    {
        if (_textAnnotationStyleDialog == null)
        {
            return;
        }

        _textAnnotationStyleDialog.XamlRoot = xamlRoot;
        ConfigureCombo(_textAnnotationStrokeColorCombo, _annotationColorOptions,
            option => new ComboBoxItem { Content = option.Label, Tag = option.Color }, 0);
        ConfigureCombo(_textAnnotationFontColorCombo, _annotationColorOptions,
            option => new ComboBoxItem { Content = option.Label, Tag = option.Color }, 1);
        ConfigureCombo(_textAnnotationFillColorCombo, _annotationColorOptions,
            option => new ComboBoxItem { Content = option.Label, Tag = option.Color }, 0);
        ConfigureCombo(_textAnnotationFontCombo, _annotationFontOptions,
            font => new ComboBoxItem { Content = font, Tag = font }, 0);
    }

    /// <summary>
    /// Forgets any shape being drawn or waiting on a dialog, so a later primary click cannot
    /// restyle a mark of the previous capture. Drag state and the current mode are kept.
    /// </summary>
    public void ResetForCaptureChange()
    {
        _activeArrowAnnotation = null;
        _activeBoxAnnotation = null;
        _activeTextAnnotation = null;
        _isDrawingAnnotation = false;
    }

    /// <summary>
    /// Rebuilds the canvas from the selected capture's lists in the order arrows, boxes, text.
    /// After a rebuild, text therefore sits above boxes, and boxes above arrows.
    /// </summary>
    public void UpdateAnnotationOverlay()
    {
        if (_annotationCanvas == null || _isDrawingAnnotation)
        {
            return;
        }

        // Clearing before the capture check means that having no selected capture, or a capture
        // with no marks, leaves the canvas empty.
        _annotationCanvas.Children.Clear();

        var capture = _viewModel.SelectedCapture;
        if (capture == null)
        {
            return;
        }

        AddAnnotationsToCanvas(capture.Id, _arrowAnnotationsByCapture,
            annotation => _annotationCanvas.Children.Add(annotation.Container));
        AddAnnotationsToCanvas(capture.Id, _boxAnnotationsByCapture,
            annotation => _annotationCanvas.Children.Add(annotation.Shape));
        AddAnnotationsToCanvas(capture.Id, _textAnnotationsByCapture,
            annotation => _annotationCanvas.Children.Add(annotation.Container));
    }

    /// <summary>
    /// Skipping the active button keeps its pulse running, so hover enter and exit only animate the
    /// other buttons.
    /// </summary>
    public void OnAnnotationButtonPointerEntered(Button button)
    {
        if (button != _activeAnnotationButton)
        {
            SetAnnotationButtonPulse(button, true);
        }
    }

    public void OnAnnotationButtonPointerExited(Button button)
    {
        if (button != _activeAnnotationButton)
        {
            SetAnnotationButtonPulse(button, false);
        }
    }

    /// <summary>
    /// Clicking the active button again toggles it off. The pulse stops, the mode returns to None,
    /// and the overlay takes hits again.
    /// </summary>
    public void OnAnnotationButtonClick(Button button)
    {
        if (_activeAnnotationButton == button)
        {
            SetAnnotationButtonPulse(button, false);
            _activeAnnotationButton = null;
            _annotationMode = AnnotationMode.None;
            UpdateAnnotationInteractionMode();
            return;
        }

        // The old button's pulse is stopped before the new one becomes active, and then the mode
        // is taken from the button's Tag. An unknown Tag still leaves the button pulsing, with
        // mode None.
        DeactivatePreviousAnnotationButton(button);
        ActivateAnnotationButton(button);
        _annotationMode = GetAnnotationMode(button.Tag as string);
        UpdateAnnotationInteractionMode();
    }

    private void DeactivatePreviousAnnotationButton(Button button)
    {
        if (_activeAnnotationButton != null && _activeAnnotationButton != button)
        {
            SetAnnotationButtonPulse(_activeAnnotationButton, false);
        }
    }

    private void ActivateAnnotationButton(Button button)
    {
        _activeAnnotationButton = button;
        SetAnnotationButtonPulse(button, true);
    }

    /// <summary>
    /// Maps a toolbar button Tag to a mode. A null or unknown tag gives None.
    /// </summary>
    private static AnnotationMode GetAnnotationMode(string? tag)
    {
        return tag switch
        {
            "Arrow" => AnnotationMode.Arrow,
            "Text" => AnnotationMode.Text,
            "Box" => AnnotationMode.Box,
            "Delete" => AnnotationMode.Delete,
            _ => AnnotationMode.None
        };
    }

    /// <summary>
    /// When drawing is not allowed, the event is left unhandled so it keeps routing to other
    /// listeners.
    /// </summary>
    public void OnAnnotationCanvasPointerPressed(PointerRoutedEventArgs e)
    {
        if (!CanStartAnnotationDrawing())
        {
            return;
        }

        _annotationStart = e.GetCurrentPoint(_annotationCanvas).Position;
        StartAnnotationDrawing(e);
        e.Handled = true;
    }

    /// <summary>
    /// Only arrows and boxes stretch with the pointer. A text mark is placed at the press point and
    /// its dialog is opened at once.
    /// </summary>
    public void OnAnnotationCanvasPointerMoved(PointerRoutedEventArgs e)
    {
        if (!_isDrawingAnnotation || _annotationCanvas == null)
        {
            return;
        }

        var current = e.GetCurrentPoint(_annotationCanvas).Position;

        if (_activeArrowAnnotation != null)
        {
            _activeArrowAnnotation.End = current;
            UpdateArrowAnnotationGeometry(_activeArrowAnnotation);
        }
        else if (_activeBoxAnnotation != null)
        {
            _activeBoxAnnotation.End = current;
            UpdateBoxAnnotationGeometry(_activeBoxAnnotation);
        }
    }

    /// <summary>
    /// The drawing flag is cleared first, so the next overlay update can rebuild again.
    /// </summary>
    public void OnAnnotationCanvasPointerReleased()
    {
        if (!_isDrawingAnnotation || _annotationCanvas == null)
        {
            return;
        }

        _isDrawingAnnotation = false;
        _annotationCanvas.ReleasePointerCaptures();

        // The active field is cleared and then set again inside ShowAnnotationStyleDialog. If that
        // dialog is null, the field stays null and the shape keeps its creation style.
        if (_activeArrowAnnotation != null)
        {
            var arrow = _activeArrowAnnotation;
            _activeArrowAnnotation = null;
            ShowAnnotationStyleDialog(arrow);
        }
        else if (_activeBoxAnnotation != null)
        {
            var box = _activeBoxAnnotation;
            _activeBoxAnnotation = null;
            ShowAnnotationStyleDialog(box);
        }
    }

    /// <summary>
    /// Both apply methods run. Each dialog opening sets one active field and clears the other, so
    /// only one shape changes.
    /// </summary>
    public void OnAnnotationStyleDialogPrimaryClick()
    {
        ApplyActiveArrowStyle();
        ApplyActiveBoxStyle();
    }

    public void OnTextAnnotationStyleDialogPrimaryClick()
    {
        ApplyActiveTextStyle();
    }

    /// <summary>
    /// Keeps the fill combo disabled while the transparent box is checked.
    /// </summary>
    public void OnAnnotationFillTransparentChanged()
    {
        SetFillColorComboEnabled(_annotationFillTransparentCheckBox, _annotationFillColorCombo);
    }

    public void OnTextAnnotationFillTransparentChanged()
    {
        SetFillColorComboEnabled(_textAnnotationFillTransparentCheckBox, _textAnnotationFillColorCombo);
    }

    private void SetAnnotationButtonPulse(Button button, bool isActive)
    {
        if (isActive)
        {
            BeginAnnotationButtonPulse(button);
            return;
        }

        StopAnnotationButtonPulse(button);
    }

    /// <summary>
    /// The overlay takes hits only in None mode. Any drawing or delete mode turns its hit testing
    /// off.
    /// </summary>
    private void UpdateAnnotationInteractionMode()
    {
        if (_overlayCanvas == null)
        {
            return;
        }

        _overlayCanvas.IsHitTestVisible = _annotationMode == AnnotationMode.None;
    }

    /// <summary>
    /// Builds the text mark from the dialog's current values, which are the ones left by the last
    /// use of that dialog. The fallbacks are size 16, border 2 and the word Text. The dialog the
    /// caller opens afterwards lets the user replace them.
    /// </summary>
    private TextAnnotation CreateTextAnnotation(Point start)
    {
        var fillColor = GetCurrentTextFillColor();
        var fontFamily = GetCurrentTextFontFamily();
        var fontSize = _textAnnotationFontSizeSlider != null ? _textAnnotationFontSizeSlider.Value : 16;
        var content = _textAnnotationTextBox?.Text ?? "Text";

        // The foreground falls back to White when no font colour item is selected.
        var textBlock = new TextBlock
        {
            Text = content,
            Foreground = new SolidColorBrush(GetSelectedAnnotationColor(_textAnnotationFontColorCombo, UIColors.White)),
            FontFamily = fontFamily,
            FontSize = fontSize,
            TextWrapping = TextWrapping.Wrap,
        };

        // A Border gives the text its outline and background. Padding 6 keeps the text off the
        // outline.
        var border = new Border
        {
            Background = new SolidColorBrush(fillColor),
            BorderBrush = new SolidColorBrush(GetSelectedAnnotationColor(_textAnnotationStrokeColorCombo, UIColors.White)),
            BorderThickness = new Thickness(_textAnnotationStrokeThicknessSlider != null ? _textAnnotationStrokeThicknessSlider.Value : 2),
            Padding = new Thickness(6),
            Child = textBlock,
            IsHitTestVisible = true,
            IsDoubleTapEnabled = true,
        };

        var annotation = new TextAnnotation
        {
            Container = border,
            Text = textBlock,
            Position = start,
            StrokeThickness = _textAnnotationStrokeThicknessSlider != null ? _textAnnotationStrokeThicknessSlider.Value : 2,
            StrokeBrush = new SolidColorBrush(GetSelectedAnnotationColor(_textAnnotationStrokeColorCombo, UIColors.White)),
            FillBrush = new SolidColorBrush(fillColor),
            FontBrush = new SolidColorBrush(GetSelectedAnnotationColor(_textAnnotationFontColorCombo, UIColors.White)),
            FontFamily = fontFamily,
            FontSize = fontSize,
            Content = content,
        };

        // The Tag link is how every element handler finds its record. Without it, press, drag and
        // double tap do nothing for this mark.
        border.Tag = annotation;
        border.PointerPressed += OnAnnotationElementPointerPressed;
        border.PointerMoved += OnAnnotationElementPointerMoved;
        border.PointerReleased += OnAnnotationElementPointerReleased;
        border.DoubleTapped += OnAnnotationElementDoubleTapped;

        // The mark is stored under the selected capture first. UpdateTextAnnotationVisuals then
        // sets Canvas.Left and Canvas.Top from Position, so the Border sits at the press point.
        AddTextAnnotationToCapture(annotation);
        _annotationCanvas?.Children.Add(border);
        UpdateTextAnnotationVisuals(annotation);

        return annotation;
    }

    /// <summary>
    /// Each arrow gets its own child canvas sized like the annotation canvas. Line and head
    /// coordinates use the same values as the pointer positions.
    /// </summary>
    private ArrowAnnotation CreateArrowAnnotation(Point start)
    {
        var container = new Canvas
        {
            Width = _annotationCanvas?.Width ?? 0,
            Height = _annotationCanvas?.Height ?? 0,
            IsHitTestVisible = true,
            IsDoubleTapEnabled = true
        };

        // These white brushes are placeholders. The record's brushes replace them a few lines
        // further down.
        var line = new Line { Stroke = new SolidColorBrush(UIColors.White) };
        var head = new Polygon { Fill = new SolidColorBrush(UIColors.White), Stroke = new SolidColorBrush(UIColors.White) };

        // When a slider is missing, the stroke defaults to 4 and the head size to 14. A colour
        // with no combo selection falls back to White.
        var annotation = new ArrowAnnotation
        {
            Container = container,
            Line = line,
            Head = head,
            Start = start,
            End = start,
            StrokeThickness = _annotationStrokeThicknessSlider?.Value ?? 4,
            HeadSize = _annotationHeadSizeSlider?.Value ?? 14,
            StrokeBrush = new SolidColorBrush(GetSelectedAnnotationColor(_annotationStrokeColorCombo, UIColors.White)),
            FillBrush = new SolidColorBrush(GetSelectedAnnotationColor(_annotationFillColorCombo, UIColors.White))
        };

        annotation.Line.Stroke = annotation.StrokeBrush;
        annotation.Line.StrokeThickness = annotation.StrokeThickness;
        annotation.Head.Fill = annotation.FillBrush;
        annotation.Head.Stroke = annotation.StrokeBrush;
        // The head outline is half the line stroke but never below 1. A stroke of 4 gives 2, and a
        // stroke of 1.5 gives 1.
        annotation.Head.StrokeThickness = Math.Max(1, annotation.StrokeThickness / 2);
        annotation.Container.Children.Add(annotation.Line);
        annotation.Container.Children.Add(annotation.Head);

        annotation.Container.PointerPressed += OnAnnotationElementPointerPressed;
        annotation.Container.PointerMoved += OnAnnotationElementPointerMoved;
        annotation.Container.PointerReleased += OnAnnotationElementPointerReleased;
        annotation.Container.DoubleTapped += OnAnnotationElementDoubleTapped;
        // The Tag on the container carries the record for delete, drag and double tap.
        annotation.Container.Tag = annotation;

        AddArrowAnnotationToCapture(annotation);
        _annotationCanvas?.Children.Add(annotation.Container);
        // Start equals End here, so the geometry call returns early on the zero length. The line
        // and head stay empty until the pointer moves.
        UpdateArrowAnnotationGeometry(annotation);

        return annotation;
    }

    /// <summary>
    /// The initial fill follows the box dialog's transparent checkbox and fill combo. A checked box
    /// gives a transparent fill.
    /// </summary>
    private BoxAnnotation CreateBoxAnnotation(Point start)
    {
        var fillColor = GetCurrentBoxFillColor();

        // These brushes are placeholders that the record's brushes replace below. The stroke falls
        // back to 4 when the slider is missing.
        var shape = new Rectangle
        {
            Stroke = new SolidColorBrush(UIColors.White),
            Fill = new SolidColorBrush(UIColors.Transparent),
            StrokeThickness = _annotationStrokeThicknessSlider?.Value ?? 4,
            IsDoubleTapEnabled = true
        };

        var annotation = new BoxAnnotation
        {
            Shape = shape,
            Start = start,
            End = start,
            StrokeThickness = _annotationStrokeThicknessSlider?.Value ?? 4,
            StrokeBrush = new SolidColorBrush(GetSelectedAnnotationColor(_annotationStrokeColorCombo, UIColors.White)),
            FillBrush = new SolidColorBrush(fillColor)
        };

        annotation.Shape.Stroke = annotation.StrokeBrush;
        annotation.Shape.Fill = annotation.FillBrush;
        annotation.Shape.StrokeThickness = annotation.StrokeThickness;
        // The Tag links the rectangle to its record, which the element handlers depend on.
        annotation.Shape.Tag = annotation;
        annotation.Shape.PointerPressed += OnAnnotationElementPointerPressed;
        annotation.Shape.PointerMoved += OnAnnotationElementPointerMoved;
        annotation.Shape.PointerReleased += OnAnnotationElementPointerReleased;
        annotation.Shape.DoubleTapped += OnAnnotationElementDoubleTapped;

        AddBoxAnnotationToCapture(annotation);
        _annotationCanvas?.Children.Add(annotation.Shape);
        // Start equals End, so the rectangle starts at zero width and height at the press point.
        UpdateBoxAnnotationGeometry(annotation);

        return annotation;
    }

    /// <summary>
    /// With no selected capture, the mark is not stored and disappears at the next overlay rebuild.
    /// </summary>
    private void AddBoxAnnotationToCapture(BoxAnnotation annotation)
    {
        var capture = _viewModel.SelectedCapture;
        if (capture == null)
        {
            return;
        }

        GetOrCreateCaptureAnnotations(_boxAnnotationsByCapture, capture.Id).Add(annotation);
    }

    /// <summary>
    /// Same rule as for boxes: text is only kept when a capture is selected.
    /// </summary>
    private void AddTextAnnotationToCapture(TextAnnotation annotation)
    {
        var capture = _viewModel.SelectedCapture;
        if (capture == null)
        {
            return;
        }

        GetOrCreateCaptureAnnotations(_textAnnotationsByCapture, capture.Id).Add(annotation);
    }

    /// <summary>
    /// Same rule for arrows. The list is created on the capture's first mark.
    /// </summary>
    private void AddArrowAnnotationToCapture(ArrowAnnotation annotation)
    {
        var capture = _viewModel.SelectedCapture;
        if (capture == null)
        {
            return;
        }

        GetOrCreateCaptureAnnotations(_arrowAnnotationsByCapture, capture.Id).Add(annotation);
    }

    /// <summary>
    /// Start and End are raw corners in any order, and Min and Abs turn them into a left, top,
    /// width and height. Start (50,40) and End (10,100) give left 10, top 40, width 40, height 60.
    /// The brushes are copied too, so style changes also go through here.
    /// </summary>
    private void UpdateBoxAnnotationGeometry(BoxAnnotation annotation)
    {
        var left = Math.Min(annotation.Start.X, annotation.End.X);
        var top = Math.Min(annotation.Start.Y, annotation.End.Y);
        var width = Math.Abs(annotation.End.X - annotation.Start.X);
        var height = Math.Abs(annotation.End.Y - annotation.Start.Y);

        annotation.Shape.Width = width;
        annotation.Shape.Height = height;
        Canvas.SetLeft(annotation.Shape, left);
        Canvas.SetTop(annotation.Shape, top);
        annotation.Shape.Stroke = annotation.StrokeBrush;
        annotation.Shape.Fill = annotation.FillBrush;
        annotation.Shape.StrokeThickness = annotation.StrokeThickness;
    }

    /// <summary>
    /// Copies every record field onto the TextBlock and Border. It runs on creation, on each drag
    /// move and after a style is applied.
    /// </summary>
    private void UpdateTextAnnotationVisuals(TextAnnotation annotation)
    {
        annotation.Text.Text = annotation.Content;
        annotation.Text.FontFamily = annotation.FontFamily;
        annotation.Text.FontSize = annotation.FontSize;
        annotation.Text.Foreground = annotation.FontBrush;
        annotation.Container.BorderThickness = new Thickness(annotation.StrokeThickness);
        annotation.Container.BorderBrush = annotation.StrokeBrush;
        annotation.Container.Background = annotation.FillBrush;
        Canvas.SetLeft(annotation.Container, annotation.Position.X);
        Canvas.SetTop(annotation.Container, annotation.Position.Y);
    }

    /// <summary>
    /// Builds the line from Start to End and a triangle head whose tip sits at End. The head is
    /// pulled back by HeadSize along the unit direction and spread 0.6 times HeadSize on each side
    /// along the perpendicular. Start (0,0), End (100,0) and HeadSize 14 give a base at (86,0) and
    /// a triangle (100,0), (86,8.4), (86,-8.4).
    /// </summary>
    private void UpdateArrowAnnotationGeometry(ArrowAnnotation annotation)
    {
        var start = annotation.Start;
        var end = annotation.End;
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // Under one unit long, the direction cannot be normalised without a near-zero divisor. The
        // method returns and leaves the previous line and head in place.
        if (length < 1)
        {
            return;
        }

        var ux = dx / length;
        var uy = dy / length;
        var headLength = annotation.HeadSize;
        var headWidth = annotation.HeadSize * 0.6;

        var tip = end;
        var baseX = end.X - ux * headLength;
        var baseY = end.Y - uy * headLength;
        // Rotating the unit vector (ux, uy) by 90 degrees gives (-uy, ux), the direction across
        // the arrow.
        var perpX = -uy;
        var perpY = ux;

        annotation.Line.X1 = start.X;
        annotation.Line.Y1 = start.Y;
        annotation.Line.X2 = end.X;
        annotation.Line.Y2 = end.Y;
        annotation.Line.StrokeThickness = annotation.StrokeThickness;
        annotation.Line.Stroke = annotation.StrokeBrush;

        // The points are cleared each time so the head is rebuilt instead of growing by three
        // points per call.
        annotation.Head.Points.Clear();
        annotation.Head.Points.Add(tip);
        annotation.Head.Points.Add(new Point(baseX + perpX * headWidth, baseY + perpY * headWidth));
        annotation.Head.Points.Add(new Point(baseX - perpX * headWidth, baseY - perpY * headWidth));
        annotation.Head.Fill = annotation.FillBrush;
        annotation.Head.Stroke = annotation.StrokeBrush;
        annotation.Head.StrokeThickness = Math.Max(1, annotation.StrokeThickness / 2);
    }

    /// <summary>
    /// Delete mode takes priority over dragging. Outside Delete mode, a press on any shape starts a
    /// drag whatever the current mode is.
    /// </summary>
    private void OnAnnotationElementPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        if (TryDeleteAnnotation(element, e))
        {
            return;
        }

        StartAnnotationDrag(element, e);
    }

    /// <summary>
    /// A drag start at (100,100) and a pointer now at (130,90) give a delta of (30,-10). That delta
    /// is added to the shape's coordinates stored at press.
    /// </summary>
    private void OnAnnotationElementPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_isDraggingAnnotation || _annotationCanvas == null)
        {
            return;
        }

        var current = e.GetCurrentPoint(_annotationCanvas).Position;
        var delta = new Point(current.X - _annotationDragStart.X, current.Y - _annotationDragStart.Y);

        // An arrow moves both endpoints by the same delta, so its length and angle stay the same.
        if (_draggingArrowAnnotation != null)
        {
            _draggingArrowAnnotation.Start = new Point(_dragStartArrowStart.X + delta.X, _dragStartArrowStart.Y + delta.Y);
            _draggingArrowAnnotation.End = new Point(_dragStartArrowEnd.X + delta.X, _dragStartArrowEnd.Y + delta.Y);
            UpdateArrowAnnotationGeometry(_draggingArrowAnnotation);
        }
        else if (_draggingBoxAnnotation != null)
        {
            _draggingBoxAnnotation.Start = new Point(_dragStartBoxStart.X + delta.X, _dragStartBoxStart.Y + delta.Y);
            _draggingBoxAnnotation.End = new Point(_dragStartBoxEnd.X + delta.X, _dragStartBoxEnd.Y + delta.Y);
            UpdateBoxAnnotationGeometry(_draggingBoxAnnotation);
        }
        else if (_draggingTextAnnotation != null)
        {
            _draggingTextAnnotation.Position = new Point(_dragStartTextPosition.X + delta.X, _dragStartTextPosition.Y + delta.Y);
            UpdateTextAnnotationVisuals(_draggingTextAnnotation);
        }

        // The event is marked handled only while a drag is in progress.
        e.Handled = true;
    }

    /// <summary>
    /// Ends any drag no matter which element is released, and frees the pointer capture taken in
    /// StartAnnotationDrag.
    /// </summary>
    private void OnAnnotationElementPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        (sender as UIElement)?.ReleasePointerCaptures();

        _isDraggingAnnotation = false;
        _draggingArrowAnnotation = null;
        _draggingBoxAnnotation = null;
        _draggingTextAnnotation = null;
    }

    /// <summary>
    /// Chooses the dialog by record type. A press that came just before may already have started a
    /// drag on the same element.
    /// </summary>
    private void OnAnnotationElementDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            if (element.Tag is ArrowAnnotation arrow)
            {
                ShowAnnotationStyleDialog(arrow);
                e.Handled = true;
            }
            else if (element.Tag is BoxAnnotation box)
            {
                ShowAnnotationStyleDialog(box);
                e.Handled = true;
            }
            else if (element.Tag is TextAnnotation text)
            {
                ShowTextAnnotationStyleDialog(text);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Removes the arrow from the selected capture's list and from the canvas. A mark stored under
    /// another capture stays in its list.
    /// </summary>
    private void RemoveAnnotation(ArrowAnnotation annotation)
    {
        RemoveFromCapture(_arrowAnnotationsByCapture, annotation);
        _annotationCanvas?.Children.Remove(annotation.Container);
    }

    private void RemoveAnnotation(BoxAnnotation annotation)
    {
        RemoveFromCapture(_boxAnnotationsByCapture, annotation);
        _annotationCanvas?.Children.Remove(annotation.Shape);
    }

    private void RemoveAnnotation(TextAnnotation annotation)
    {
        RemoveFromCapture(_textAnnotationsByCapture, annotation);
        _annotationCanvas?.Children.Remove(annotation.Container);
    }

    /// <summary>
    /// Opens the shared dialog for an arrow. The head size panel is shown, and the transparent
    /// checkbox is hidden with the fill combo enabled, since arrows always have a solid head. The
    /// controls are then loaded from the arrow's values.
    /// </summary>
    private void ShowAnnotationStyleDialog(ArrowAnnotation annotation)
    {
        if (!CanShowAnnotationStyleDialog())
        {
            return;
        }

        _activeArrowAnnotation = annotation;
        _activeBoxAnnotation = null;
        SetVisibility(_annotationHeadSizePanel, UIVisibility.Visible);
        SetVisibility(_annotationFillTransparentCheckBox, UIVisibility.Collapsed);
        SetComboEnabled(_annotationFillColorCombo, true);
        SetSliderValue(_annotationStrokeThicknessSlider, annotation.StrokeThickness);
        SetSliderValue(_annotationHeadSizeSlider, annotation.HeadSize);
        TrySelectComboItem(_annotationStrokeColorCombo, item => item.Tag is Color color &&
            color.Equals(annotation.StrokeBrush.Color));
        TrySelectComboItem(_annotationFillColorCombo, item => item.Tag is Color color &&
            color.Equals(annotation.FillBrush.Color));
        // The null-forgiving operator rests on the CanShowAnnotationStyleDialog check above.
        _annotationStyleDialog!.ShowAsync();
    }

    private bool CanShowAnnotationStyleDialog()
    {
        return _annotationStyleDialog != null;
    }

    private static void SetVisibility(UIElement? element, UIVisibility visibility)
    {
        if (element == null)
        {
            return;
        }

        element.Visibility = visibility;
    }

    private static void SetComboEnabled(ComboBox? comboBox, bool isEnabled)
    {
        if (comboBox == null)
        {
            return;
        }

        comboBox.IsEnabled = isEnabled;
    }

    private static void SetSliderValue(Slider? slider, double value)
    {
        if (slider == null)
        {
            return;
        }

        slider.Value = value;
    }

    private static void SetCheckBoxState(CheckBox? checkBox, bool isChecked)
    {
        if (checkBox == null)
        {
            return;
        }

        checkBox.IsChecked = isChecked;
    }

    /// <summary>
    /// Loads the dialog from the mark and shows it. OnTextAnnotationStyleDialogPrimaryClick then
    /// writes the edited values back.
    /// </summary>
    private void ShowTextAnnotationStyleDialog(TextAnnotation annotation)
    {
        if (_textAnnotationStyleDialog == null)
        {
            return;
        }

        _activeTextAnnotation = annotation;
        SetTextAnnotationDialogValues(annotation);
        SelectTextAnnotationDialogValues(annotation);
        ApplyTextAnnotationFillDialogState(annotation);
        _textAnnotationStyleDialog.ShowAsync();
    }

    /// <summary>
    /// Each control is set only when present. A missing control keeps whatever value it had before.
    /// </summary>
    private void SetTextAnnotationDialogValues(TextAnnotation annotation)
    {
        if (_textAnnotationTextBox != null)
        {
            _textAnnotationTextBox.Text = annotation.Content;
        }

        if (_textAnnotationStrokeThicknessSlider != null)
        {
            _textAnnotationStrokeThicknessSlider.Value = annotation.StrokeThickness;
        }

        if (_textAnnotationFontSizeSlider != null)
        {
            _textAnnotationFontSizeSlider.Value = annotation.FontSize;
        }
    }

    /// <summary>
    /// Font names are compared ignoring case against FontFamily.Source. A colour or font outside
    /// the lists leaves the earlier selection in place.
    /// </summary>
    private void SelectTextAnnotationDialogValues(TextAnnotation annotation)
    {
        TrySelectComboItem(_textAnnotationStrokeColorCombo, item => item.Tag is Color color &&
            color.Equals(annotation.StrokeBrush.Color));
        TrySelectComboItem(_textAnnotationFontColorCombo, item => item.Tag is Color color &&
            color.Equals(annotation.FontBrush.Color));
        TrySelectComboItem(_textAnnotationFontCombo, item =>
            item.Tag is string font &&
            string.Equals(font, annotation.FontFamily.Source, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Alpha 0 counts as transparent. In that case the fill combo is disabled and keeps its earlier
    /// item, so unchecking later restores that colour.
    /// </summary>
    private void ApplyTextAnnotationFillDialogState(TextAnnotation annotation)
    {
        var isTransparent = annotation.FillBrush.Color.A == 0;
        if (_textAnnotationFillTransparentCheckBox != null)
        {
            _textAnnotationFillTransparentCheckBox.IsChecked = isTransparent;
        }

        if (_textAnnotationFillColorCombo == null)
        {
            return;
        }

        _textAnnotationFillColorCombo.IsEnabled = !isTransparent;
        if (!isTransparent)
        {
            TrySelectComboItem(_textAnnotationFillColorCombo, item => item.Tag is Color color &&
                color.Equals(annotation.FillBrush.Color));
        }
    }

    /// <summary>
    /// Opens the shared dialog for a box. The head size panel is hidden and the transparent
    /// checkbox shown, and both are set from the fill's alpha. The fill combo is reselected only
    /// for an opaque fill.
    /// </summary>
    private void ShowAnnotationStyleDialog(BoxAnnotation annotation)
    {
        if (!CanShowAnnotationStyleDialog())
        {
            return;
        }

        _activeArrowAnnotation = null;
        _activeBoxAnnotation = annotation;
        SetVisibility(_annotationHeadSizePanel, UIVisibility.Collapsed);
        SetVisibility(_annotationFillTransparentCheckBox, UIVisibility.Visible);
        SetCheckBoxState(_annotationFillTransparentCheckBox, annotation.FillBrush.Color.A == 0);
        SetComboEnabled(_annotationFillColorCombo, annotation.FillBrush.Color.A != 0);
        SetSliderValue(_annotationStrokeThicknessSlider, annotation.StrokeThickness);
        TrySelectComboItem(_annotationStrokeColorCombo, item => item.Tag is Color color &&
            color.Equals(annotation.StrokeBrush.Color));
        if (annotation.FillBrush.Color.A != 0)
        {
            TrySelectComboItem(_annotationFillColorCombo, item => item.Tag is Color color &&
                color.Equals(annotation.FillBrush.Color));
        }
        _annotationStyleDialog!.ShowAsync();
    }

    /// <summary>
    /// Fill for new and restyled boxes, taken from the box dialog's controls.
    /// </summary>
    private Color GetCurrentBoxFillColor()
    {
        return GetCurrentFillColor(_annotationFillTransparentCheckBox, _annotationFillColorCombo);
    }

    /// <summary>
    /// Fill for new and restyled text, taken from the text dialog's controls.
    /// </summary>
    private Color GetCurrentTextFillColor()
    {
        return GetCurrentFillColor(_textAnnotationFillTransparentCheckBox, _textAnnotationFillColorCombo);
    }

    /// <summary>
    /// Reads the font name from the selected item's Tag. With no selection or no string Tag, it
    /// returns Segoe UI.
    /// </summary>
    private FontFamily GetCurrentTextFontFamily()
    {
        if (_textAnnotationFontCombo?.SelectedItem is ComboBoxItem comboItem &&
            comboItem.Tag is string fontName)
        {
            return new FontFamily(fontName);
        }

        return new FontFamily("Segoe UI");
    }

    /// <summary>
    /// The colour comes from the selected item's Tag. A missing combo, no selection or a non-Color
    /// Tag all return the fallback.
    /// </summary>
    private static Color GetSelectedAnnotationColor(ComboBox? comboBox, Color fallback)
    {
        return comboBox?.SelectedItem is ComboBoxItem item && item.Tag is Color color
            ? color
            : fallback;
    }

    /// <summary>
    /// Replaces all items, so calling it again does not duplicate them. It then selects the given
    /// index.
    /// </summary>
    private static void ConfigureCombo<TItem>(
        ComboBox? comboBox,
        IEnumerable<TItem> items,
        Func<TItem, ComboBoxItem> createComboItem,
        int selectedIndex)
    {
        if (comboBox == null)
        {
            return;
        }

        comboBox.Items.Clear();
        foreach (var item in items)
        {
            comboBox.Items.Add(createComboItem(item));
        }
        comboBox.SelectedIndex = selectedIndex;
    }

    /// <summary>
    /// Selects the first item that matches. With no match the selection stays unchanged and false
    /// is returned; no caller here uses the result.
    /// </summary>
    private static bool TrySelectComboItem(ComboBox? comboBox, Func<ComboBoxItem, bool> isMatch)
    {
        if (comboBox == null)
        {
            return false;
        }

        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (!isMatch(item))
            {
                continue;
            }

            comboBox.SelectedItem = item;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A checked box gives Transparent. An unchecked or indeterminate box uses the combo colour,
    /// and Transparent when nothing is selected.
    /// </summary>
    private static Color GetCurrentFillColor(CheckBox? transparentCheckBox, ComboBox? fillColorCombo)
    {
        if (transparentCheckBox?.IsChecked == true)
        {
            return UIColors.Transparent;
        }

        return GetSelectedAnnotationColor(fillColorCombo, UIColors.Transparent);
    }

    /// <summary>
    /// Disables the combo only when IsChecked is exactly true. A null IsChecked counts as
    /// unchecked.
    /// </summary>
    private static void SetFillColorComboEnabled(CheckBox? transparentCheckBox, ComboBox? fillColorCombo)
    {
        if (transparentCheckBox == null || fillColorCombo == null)
        {
            return;
        }

        fillColorCombo.IsEnabled = transparentCheckBox.IsChecked != true;
    }

    /// <summary>
    /// Drawing needs the canvas, a selected capture and one of the three drawing modes. Delete and
    /// None never create a shape.
    /// </summary>
    private bool CanStartAnnotationDrawing()
    {
        if (_annotationCanvas == null || _viewModel.SelectedCapture == null)
        {
            return false;
        }

        return _annotationMode == AnnotationMode.Arrow
            || _annotationMode == AnnotationMode.Box
            || _annotationMode == AnnotationMode.Text;
    }

    /// <summary>
    /// Arrows and boxes capture the pointer, so move and release reach the canvas even when the
    /// pointer leaves it. Text sets no drawing flag and opens its dialog straight away.
    /// </summary>
    private void StartAnnotationDrawing(PointerRoutedEventArgs e)
    {
        switch (_annotationMode)
        {
            case AnnotationMode.Arrow:
                _activeArrowAnnotation = CreateArrowAnnotation(_annotationStart);
                _isDrawingAnnotation = true;
                _annotationCanvas!.CapturePointer(e.Pointer);
                break;
            case AnnotationMode.Box:
                // An arrow left here by its style dialog would otherwise take the moves and release.
                _activeArrowAnnotation = null;
                _activeBoxAnnotation = CreateBoxAnnotation(_annotationStart);
                _isDrawingAnnotation = true;
                _annotationCanvas!.CapturePointer(e.Pointer);
                break;
            case AnnotationMode.Text:
                var textAnnotation = CreateTextAnnotation(_annotationStart);
                _activeTextAnnotation = textAnnotation;
                ShowTextAnnotationStyleDialog(textAnnotation);
                break;
        }
    }

    /// <summary>
    /// Returns false only outside Delete mode. In Delete mode it returns true even when the Tag is
    /// not a known record, so that press starts no drag.
    /// </summary>
    private bool TryDeleteAnnotation(FrameworkElement element, PointerRoutedEventArgs e)
    {
        if (_annotationMode != AnnotationMode.Delete)
        {
            return false;
        }

        switch (element.Tag)
        {
            case ArrowAnnotation arrowAnnotation:
                RemoveAnnotation(arrowAnnotation);
                e.Handled = true;
                return true;
            case BoxAnnotation boxAnnotation:
                RemoveAnnotation(boxAnnotation);
                e.Handled = true;
                return true;
            case TextAnnotation textAnnotation:
                RemoveAnnotation(textAnnotation);
                e.Handled = true;
                return true;
        }

        return true;
    }

    /// <summary>
    /// Stores the shape's coordinates at press and captures the pointer on the element, so moves
    /// keep arriving while the pointer is outside it. An element with an unknown Tag returns before
    /// any state is set.
    /// </summary>
    private void StartAnnotationDrag(FrameworkElement element, PointerRoutedEventArgs e)
    {
        if (_annotationCanvas == null)
        {
            return;
        }

        switch (element.Tag)
        {
            case ArrowAnnotation arrowAnnotation:
                _draggingArrowAnnotation = arrowAnnotation;
                _dragStartArrowStart = arrowAnnotation.Start;
                _dragStartArrowEnd = arrowAnnotation.End;
                break;
            case BoxAnnotation boxAnnotation:
                _draggingBoxAnnotation = boxAnnotation;
                _dragStartBoxStart = boxAnnotation.Start;
                _dragStartBoxEnd = boxAnnotation.End;
                break;
            case TextAnnotation textAnnotation:
                _draggingTextAnnotation = textAnnotation;
                _dragStartTextPosition = textAnnotation.Position;
                break;
            default:
                return;
        }

        _isDraggingAnnotation = true;
        _annotationDragStart = e.GetCurrentPoint(_annotationCanvas).Position;
        element.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    /// <summary>
    /// Reuses the storyboard cached on the button, so repeated hovers do not pile up animations.
    /// </summary>
    private void BeginAnnotationButtonPulse(Button button)
    {
        GetOrCreateAnnotationPulseStoryboard(button).Begin();
    }

    /// <summary>
    /// After stopping, opacity is set directly: 1 for an enabled button, 0.5 for a disabled one.
    /// </summary>
    private void StopAnnotationButtonPulse(Button button)
    {
        if (TryGetAnnotationPulseStoryboard(button, out var storyboard))
        {
            storyboard!.Stop();
        }

        button.Opacity = button.IsEnabled ? 1 : 0.5;
    }

    /// <summary>
    /// Opacity goes from 1 to 0.5 over one second and back again, repeating forever, so one cycle
    /// lasts two seconds. The storyboard is cached in the button's Resources under a fixed key for
    /// later stop and reuse.
    /// </summary>
    private static Storyboard GetOrCreateAnnotationPulseStoryboard(Button button)
    {
        if (TryGetAnnotationPulseStoryboard(button, out var storyboard))
        {
            return storyboard!;
        }

        storyboard = new Storyboard
        {
            RepeatBehavior = RepeatBehavior.Forever
        };

        var animation = new DoubleAnimation
        {
            From = 1,
            To = 0.5,
            Duration = new Duration(TimeSpan.FromSeconds(1)),
            AutoReverse = true
        };

        Storyboard.SetTarget(animation, button);
        Storyboard.SetTargetProperty(animation, "Opacity");
        storyboard.Children.Add(animation);
        button.Resources["AnnotationPulseStoryboard"] = storyboard;

        return storyboard;
    }

    /// <summary>
    /// Finds the cached storyboard. A missing key, or a resource that is not a Storyboard, gives
    /// false and null.
    /// </summary>
    private static bool TryGetAnnotationPulseStoryboard(Button button, out Storyboard? storyboard)
    {
        if (button.Resources.TryGetValue("AnnotationPulseStoryboard", out var resource) &&
            resource is Storyboard storyboardResource)
        {
            storyboard = storyboardResource;
            return true;
        }

        storyboard = null;
        return false;
    }

    /// <summary>
    /// A capture with no entry adds nothing. The callback decides which element of the record goes
    /// on the canvas.
    /// </summary>
    private void AddAnnotationsToCanvas<TAnnotation>(
        string captureId,
        Dictionary<string, List<TAnnotation>> annotationsByCapture,
        Action<TAnnotation> addAnnotation)
    {
        if (!annotationsByCapture.TryGetValue(captureId, out var annotations))
        {
            return;
        }

        foreach (var annotation in annotations)
        {
            addAnnotation(annotation);
        }
    }

    /// <summary>
    /// A missing slider keeps the arrow's current value. A combo with no selection gives White. The
    /// geometry call redraws the line and head with the new values.
    /// </summary>
    private void ApplyActiveArrowStyle()
    {
        if (_activeArrowAnnotation == null)
        {
            return;
        }

        _activeArrowAnnotation.StrokeThickness =
            _annotationStrokeThicknessSlider?.Value ?? _activeArrowAnnotation.StrokeThickness;
        _activeArrowAnnotation.HeadSize =
            _annotationHeadSizeSlider?.Value ?? _activeArrowAnnotation.HeadSize;
        _activeArrowAnnotation.StrokeBrush = new SolidColorBrush(
            GetSelectedAnnotationColor(_annotationStrokeColorCombo, UIColors.White));
        _activeArrowAnnotation.FillBrush = new SolidColorBrush(
            GetSelectedAnnotationColor(_annotationFillColorCombo, UIColors.White));
        UpdateArrowAnnotationGeometry(_activeArrowAnnotation);
    }

    /// <summary>
    /// The box fill goes through the transparent checkbox as well, so a checked box makes the fill
    /// transparent.
    /// </summary>
    private void ApplyActiveBoxStyle()
    {
        if (_activeBoxAnnotation == null)
        {
            return;
        }

        _activeBoxAnnotation.StrokeThickness =
            _annotationStrokeThicknessSlider?.Value ?? _activeBoxAnnotation.StrokeThickness;
        _activeBoxAnnotation.StrokeBrush = new SolidColorBrush(
            GetSelectedAnnotationColor(_annotationStrokeColorCombo, UIColors.White));
        _activeBoxAnnotation.FillBrush = new SolidColorBrush(GetCurrentBoxFillColor());
        UpdateBoxAnnotationGeometry(_activeBoxAnnotation);
    }

    /// <summary>
    /// Unlike arrows and boxes, a missing slider resets thickness to 2 and size to 16 instead of
    /// keeping the current value. A missing text box sets the content to Text.
    /// </summary>
    private void ApplyActiveTextStyle()
    {
        if (_activeTextAnnotation == null)
        {
            return;
        }

        _activeTextAnnotation.Content = _textAnnotationTextBox?.Text ?? "Text";
        _activeTextAnnotation.StrokeThickness = _textAnnotationStrokeThicknessSlider?.Value ?? 2;
        _activeTextAnnotation.StrokeBrush = new SolidColorBrush(
            GetSelectedAnnotationColor(_textAnnotationStrokeColorCombo, UIColors.White));
        _activeTextAnnotation.FillBrush = new SolidColorBrush(GetCurrentTextFillColor());
        _activeTextAnnotation.FontBrush = new SolidColorBrush(
            GetSelectedAnnotationColor(_textAnnotationFontColorCombo, UIColors.White));
        _activeTextAnnotation.FontFamily = GetCurrentTextFontFamily();
        _activeTextAnnotation.FontSize = _textAnnotationFontSizeSlider?.Value ?? 16;
        UpdateTextAnnotationVisuals(_activeTextAnnotation);
    }

    /// <summary>
    /// Returns the existing list, or stores a new empty one under the Id and returns it. Every add
    /// goes through here.
    /// </summary>
    private static List<TAnnotation> GetOrCreateCaptureAnnotations<TAnnotation>(
        Dictionary<string, List<TAnnotation>> annotationsByCapture,
        string captureId)
    {
        if (annotationsByCapture.TryGetValue(captureId, out var annotations))
        {
            return annotations;
        }

        annotations = new List<TAnnotation>();
        annotationsByCapture[captureId] = annotations;
        return annotations;
    }

    /// <summary>
    /// Always uses the currently selected capture's list. With no capture selected, or no entry for
    /// it, the list is left untouched.
    /// </summary>
    private void RemoveFromCapture<TAnnotation>(
        Dictionary<string, List<TAnnotation>> annotationsByCapture,
        TAnnotation annotation)
    {
        var capture = _viewModel.SelectedCapture;
        if (capture == null)
        {
            return;
        }

        if (annotationsByCapture.TryGetValue(capture.Id, out var annotations))
        {
            annotations.Remove(annotation);
        }
    }

    /// <summary>
    /// Tool modes chosen from the toolbar button tags.
    /// </summary>
    private enum AnnotationMode
    {
        None,
        Arrow,
        Text,
        Box,
        Delete
    }

    /// <summary>
    /// Start and End are raw corners kept in press order. UpdateBoxAnnotationGeometry sorts them
    /// each time it draws.
    /// </summary>
    private sealed class BoxAnnotation
    {
        public Rectangle Shape { get; init; } = null!;
        public Point Start { get; set; }
        public Point End { get; set; }
        public double StrokeThickness { get; set; }
        public SolidColorBrush StrokeBrush { get; set; } = null!;
        public SolidColorBrush FillBrush { get; set; } = null!;
    }

    /// <summary>
    /// Container is the element that gets the Tag and the handlers, and it holds both the line and
    /// the head. Start and End are in annotation canvas coordinates.
    /// </summary>
    private sealed class ArrowAnnotation
    {
        public Canvas Container { get; init; } = null!;
        public Line Line { get; init; } = null!;
        public Polygon Head { get; init; } = null!;
        public Point Start { get; set; }
        public Point End { get; set; }
        public double StrokeThickness { get; set; }
        public double HeadSize { get; set; }
        public SolidColorBrush StrokeBrush { get; set; } = null!;
        public SolidColorBrush FillBrush { get; set; } = null!;
    }

    /// <summary>
    /// Position is the Border's top-left corner. Content is the string written into the TextBlock
    /// on each visuals update.
    /// </summary>
    private sealed class TextAnnotation
    {
        public Border Container { get; init; } = null!;
        public TextBlock Text { get; init; } = null!;
        public Point Position { get; set; }
        public double StrokeThickness { get; set; }
        public SolidColorBrush StrokeBrush { get; set; } = null!;
        public SolidColorBrush FillBrush { get; set; } = null!;
        public SolidColorBrush FontBrush { get; set; } = null!;
        public FontFamily FontFamily { get; set; } = null!;
        public double FontSize { get; set; }
        public string Content { get; set; } = string.Empty;
    }
}
