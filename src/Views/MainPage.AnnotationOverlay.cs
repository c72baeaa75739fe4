/*
 * Draws and edits arrow, box and text notes on a canvas that lies over the selected capture. Each
 * kind of note is kept in its own dictionary, keyed by capture id. Each note record holds its
 * style and its XAML elements, and each element's Tag points back to its record, so the shared
 * pointer and double-tap handlers can find it. Toolbar buttons set _annotationMode and whether the
 * overlay canvas takes hits. Canvas presses then start, update and complete a drawing. Presses on
 * existing elements drag, delete or restyle them. UpdateAnnotationOverlay rebuilds the canvas from
 * the store for the selected capture.
 */
using System;
using System.Collections.Generic;
using ValbeRia.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Text;
using TextWrapping = Microsoft.UI.Xaml.TextWrapping;
using ColorHelper = Microsoft.UI.ColorHelper;
using Colors = Microsoft.UI.Colors;
using WinRT.Interop;

namespace ValbeRia.Views;

public sealed partial class MainPage
{
    /// <summary>
    /// Rebuilds the canvas from the stored records of the selected capture. It adds arrows first,
    /// then boxes, then text, so text is drawn on top and arrows at the bottom.
    /// </summary>
    private void UpdateAnnotationOverlay()
    {
        if (_captrAnnotationCanvas is null)
        {
            return;
        }

        // A rebuild during a drawing gesture would clear the canvas. The element being drawn would
        // then be removed from under the pointer, so rebuilds wait until the release clears this
        // flag.
        if (_isDrawingAnnotation)
        {
            return;
        }

        // The canvas is cleared even when no capture is selected, so a deselection leaves an empty
        // overlay.
        _captrAnnotationCanvas.Children.Clear();

        ValbeRia.States.CaptureEntry? selectedCapture = ViewModel.SelectedCapture;

        if (selectedCapture is null)
        {
            return;
        }

        AddAnnotationsToCanvas(
            selectedCapture.Id,
            _arrowAnnotationsByCapture,
            annotation => _captrAnnotationCanvas.Children.Add(annotation.Container));

        AddAnnotationsToCanvas(
            selectedCapture.Id,
            _boxAnnotationsByCapture,
            annotation => _captrAnnotationCanvas.Children.Add(annotation.Shape));

        AddAnnotationsToCanvas(
            selectedCapture.Id,
            _textAnnotationsByCapture,
            annotation => _captrAnnotationCanvas.Children.Add(annotation.Container));
    }

    /// <summary>
    /// Fills the stroke and fill pickers of the arrow and box style dialog from one colour list.
    /// Missing controls are skipped one by one.
    /// </summary>
    private void InitializeAnnotationStyleDialog()
    {
        if (_annotationStyleDialog is null)
        {
            return;
        }

        // The dialog gets this page's XamlRoot before it can be shown.
        _annotationStyleDialog.XamlRoot = XamlRoot;

        (string Name, Color Value)[] colors =
        [
            ("Red", ColorHelper.FromArgb(255, 255, 59, 48)),
            ("White", Colors.White),
            ("Black", Colors.Black),
            ("Yellow", Colors.Gold),
            ("Blue", Colors.DeepSkyBlue)
        ];

        if (_annotationStrokeColorCombo is not null)
        {
            PopulateColorCombo(_annotationStrokeColorCombo, colors, 0);
        }

        if (_annotationFillColorCombo is not null)
        {
            // Both combos are passed position 0, the first entry in the list.
            PopulateColorCombo(_annotationFillColorCombo, colors, 0);
        }
    }

    /// <summary>
    /// Sets up the text style dialog the same way, plus the font picker.
    /// </summary>
    private void InitializeTextAnnotationStyleDialog()
    {
        if (_textAnnotationStyleDialog is null)
        {
            return;
        }

        _textAnnotationStyleDialog.XamlRoot = XamlRoot;

        (string Name, Color Value)[] colors =
        [
            ("Red", ColorHelper.FromArgb(255, 255, 59, 48)),
            ("White", Colors.White),
            ("Black", Colors.Black),
            ("Yellow", Colors.Gold),
            ("Blue", Colors.DeepSkyBlue)
        ];

        if (_textAnnotationStrokeColorCombo is not null)
        {
            PopulateColorCombo(_textAnnotationStrokeColorCombo, colors, 0);
        }

        if (_textAnnotationFontColorCombo is not null)
        {
            // The font colour combo is passed position 1, the "White" entry. This matches the
            // Colors.White fallback that CreateTextAnnotation uses for text colour.
            PopulateColorCombo(_textAnnotationFontColorCombo, colors, 1);
        }

        if (_textAnnotationFillColorCombo is not null)
        {
            PopulateColorCombo(_textAnnotationFillColorCombo, colors, 0);
        }

        if (_textAnnotationFontCombo is not null)
        {
            PopulateTextFontCombo(_textAnnotationFontCombo);
        }
    }

    /// <summary>
    /// Hover pulses only buttons that are not active. This way leaving the active button does not
    /// stop its pulse.
    /// </summary>
    private void OnAnnotationButtonPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Button button && button != _activeAnnotationButton)
        {
            SetAnnotationButtonPulse(button, true);
        }
    }

    private void OnAnnotationButtonPointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Button button && button != _activeAnnotationButton)
        {
            SetAnnotationButtonPulse(button, false);
        }
    }

    /// <summary>
    /// Works as a toggle: clicking the active button turns annotation mode off. Clicking another
    /// button stops the old pulse and switches to the mode named by the new button's string Tag.
    /// </summary>
    private void OnAnnotationButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        if (_activeAnnotationButton == button)
        {
            SetAnnotationButtonPulse(button, false);
            _activeAnnotationButton = null;
            _annotationMode = AnnotationMode.None;
            // Any selection or drag state from the previous mode is cleared in both paths, so a
            // stale active note is never edited under the new mode.
            ResetActiveAnnotationSelection();
            UpdateAnnotationInteractionMode();
            return;
        }

        if (_activeAnnotationButton is not null && _activeAnnotationButton != button)
        {
            SetAnnotationButtonPulse(_activeAnnotationButton, false);
        }

        _activeAnnotationButton = button;
        SetAnnotationButtonPulse(button, true);
        _annotationMode = GetAnnotationModeFromTag(button.Tag as string);
        ResetActiveAnnotationSelection();
        UpdateAnnotationInteractionMode();
    }

    /// <summary>
    /// Forgets the active note of every kind and ends any drag in progress.
    /// </summary>
    private void ResetActiveAnnotationSelection()
    {
        _activeArrowAnnotation = null;
        _activeBoxAnnotation = null;
        _activeTextAnnotation = null;
        ResetAnnotationDraggingState();
    }

    private void SetAnnotationButtonPulse(Button button, bool isActive)
    {
        if (isActive)
        {
            BeginAnnotationButtonPulse(button);
        }
        else
        {
            StopAnnotationButtonPulse(button);
        }
    }

    /// <summary>
    /// The overlay canvas takes hits only when no annotation mode is active. In any drawing mode
    /// its hit testing is turned off, so its own pointer handling stays out of the way.
    /// </summary>
    private void UpdateAnnotationInteractionMode()
    {
        if (_captrOverlayCanvas is null)
        {
            return;
        }

        _captrOverlayCanvas.IsHitTestVisible = _annotationMode == AnnotationMode.None;
    }

    private void OnAnnotationCanvasPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!CanStartAnnotationDrawing())
        {
            return;
        }

        // The start point is kept in annotation-canvas coordinates, the same space the note
        // geometry uses.
        _annotationStart = e.GetCurrentPoint(_captrAnnotationCanvas!).Position;

        switch (_annotationMode)
        {
            case AnnotationMode.Arrow:
                StartArrowDrawing(e);
                break;
            case AnnotationMode.Box:
                StartBoxDrawing(e);
                break;
            // Text mode needs no drag, so StartTextAnnotation gets no pointer args.
            case AnnotationMode.Text:
                StartTextAnnotation();
                break;
        }

        // Marking the press handled stops it from bubbling on to parent handlers.
        e.Handled = true;
    }

    private void OnAnnotationCanvasPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Moves count only during a drawing gesture that one of the Start methods began.
        if (!_isDrawingAnnotation || _captrAnnotationCanvas is null)
        {
            return;
        }

        var point = e.GetCurrentPoint(_captrAnnotationCanvas).Position;

        UpdateActiveDrawingAnnotation(point);
    }

    private void OnAnnotationCanvasPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_isDrawingAnnotation || _captrAnnotationCanvas is null)
        {
            return;
        }

        // The flag is cleared before completing. Later moves are then ignored, and
        // UpdateAnnotationOverlay is no longer held back.
        _isDrawingAnnotation = false;
        _captrAnnotationCanvas.ReleasePointerCaptures();

        CompleteDrawingAnnotation();
    }

    /// <summary>
    /// Builds a text note from the current dialog controls. Fallbacks are font size 16, content
    /// "Text", stroke thickness 2 and white text. The note is put in the selected capture's store
    /// and on the canvas.
    /// </summary>
    private TextAnnotation CreateTextAnnotation(Point start)
    {
        Windows.UI.Color fillColor = GetCurrentTextFillColor();
        FontFamily fontFamily = GetCurrentTextFontFamily();
        double fontSize = _textAnnotationFontSizeSlider?.Value ?? 16;
        string text = _textAnnotationTextBox?.Text ?? "Text";

        var textColor = GetSelectedAnnotationColor(_textAnnotationFontColorCombo, Colors.White);

        var textBlock = new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(textColor),
            FontFamily = fontFamily,
            FontSize = fontSize,
            TextWrapping = TextWrapping.Wrap
        };

        // The Border gets its own brushes here. UpdateTextAnnotationVisuals later replaces them
        // with the record's brushes, so the record is what is shown.
        var container = new Border
        {
            Background = new SolidColorBrush(fillColor),
            BorderBrush = new SolidColorBrush(GetSelectedAnnotationColor(_textAnnotationStrokeColorCombo, Colors.White)),
            BorderThickness = new Thickness(_textAnnotationStrokeThicknessSlider?.Value ?? 2),
            Padding = new Thickness(6),
            Child = textBlock,
            IsHitTestVisible = true,
            IsDoubleTapEnabled = true
        };

        var annotation = new TextAnnotation
        {
            Container = container,
            Text = textBlock,
            Position = start,
            StrokeThickness = _textAnnotationStrokeThicknessSlider?.Value ?? 2,
            StrokeBrush = new SolidColorBrush(GetSelectedAnnotationColor(_textAnnotationStrokeColorCombo, Colors.White)),
            FillBrush = new SolidColorBrush(fillColor),
            FontBrush = new SolidColorBrush(textColor),
            FontFamily = fontFamily,
            FontSize = fontSize,
            Content = text
        };

        // The Tag links the element back to its record for the shared element handlers. Double tap
        // and Tag together let a double tap open the style dialog.
        container.Tag = annotation;
        container.PointerPressed += OnAnnotationElementPointerPressed;
        container.PointerMoved += OnAnnotationElementPointerMoved;
        container.PointerReleased += OnAnnotationElementPointerReleased;
        container.DoubleTapped += OnAnnotationElementDoubleTapped;

        AddAnnotationToCapture(_textAnnotationsByCapture, annotation);
        _captrAnnotationCanvas?.Children.Add(container);
        UpdateTextAnnotationVisuals(annotation);

        return annotation;
    }

    /// <summary>
    /// Builds an arrow whose Canvas container spans the whole annotation canvas. Line and head
    /// coordinates can then be given directly in annotation-canvas space. Fallbacks are thickness 4
    /// and head size 14.
    /// </summary>
    private ArrowAnnotation CreateArrowAnnotation(Point start)
    {
        var annotation = new ArrowAnnotation
        {
            Container = new Canvas
            {
                Width = _captrAnnotationCanvas?.Width ?? 0,
                Height = _captrAnnotationCanvas?.Height ?? 0,
                IsHitTestVisible = true,
                IsDoubleTapEnabled = true
            },
            Line = new Line { Stroke = new SolidColorBrush(Colors.White) },
            Head = new Polygon { Fill = new SolidColorBrush(Colors.White), Stroke = new SolidColorBrush(Colors.White) },
            Start = start,
            End = start,
            StrokeThickness = _annotationStrokeThicknessSlider?.Value ?? 4,
            HeadSize = _annotationHeadSizeSlider?.Value ?? 14,
            StrokeBrush = new SolidColorBrush(GetSelectedAnnotationColor(_annotationStrokeColorCombo, Colors.White)),
            FillBrush = new SolidColorBrush(GetSelectedAnnotationColor(_annotationFillColorCombo, Colors.White))
        };
        // The white brushes set in the initializer are placeholders. They are overwritten here
        // from the record's stroke and fill brushes.
        annotation.Line.Stroke = annotation.StrokeBrush;
        annotation.Line.StrokeThickness = annotation.StrokeThickness;
        annotation.Line.IsHitTestVisible = true;
        annotation.Line.IsDoubleTapEnabled = true;
        annotation.Line.Tag = annotation;
        annotation.Line.PointerPressed += OnAnnotationElementPointerPressed;
        annotation.Line.PointerMoved += OnAnnotationElementPointerMoved;
        annotation.Line.PointerReleased += OnAnnotationElementPointerReleased;
        annotation.Line.DoubleTapped += OnAnnotationElementDoubleTapped;
        annotation.Head.Fill = annotation.FillBrush;
        annotation.Head.Stroke = annotation.StrokeBrush;
        // The head outline is half the line thickness, with a floor of 1. For example, 4 gives 2,
        // and 1 gives 1 rather than 0.5.
        annotation.Head.StrokeThickness = Math.Max(1, annotation.StrokeThickness / 2);
        annotation.Head.IsHitTestVisible = true;
        annotation.Head.IsDoubleTapEnabled = true;
        annotation.Head.Tag = annotation;
        annotation.Head.PointerPressed += OnAnnotationElementPointerPressed;
        annotation.Head.PointerMoved += OnAnnotationElementPointerMoved;
        annotation.Head.PointerReleased += OnAnnotationElementPointerReleased;
        annotation.Head.DoubleTapped += OnAnnotationElementDoubleTapped;
        annotation.Container.Children.Add(annotation.Line);
        annotation.Container.Children.Add(annotation.Head);
        // Line, head and container all carry the record in their Tag, so a press on any part
        // resolves to the same arrow.
        annotation.Container.Tag = annotation;

        AddAnnotationToCapture(_arrowAnnotationsByCapture, annotation);
        _captrAnnotationCanvas?.Children.Add(annotation.Container);
        // Start equals End at creation, so this call returns early. The line gets its points on
        // the first pointer move.
        UpdateArrowAnnotationGeometry(annotation);

        return annotation;
    }

    /// <summary>
    /// Builds a box from the current stroke colour, fill colour and thickness. Fallback thickness
    /// is 4.
    /// </summary>
    private BoxAnnotation CreateBoxAnnotation(Point start)
    {
        Windows.UI.Color fillColor = GetCurrentBoxFillColor();

        var annotation = new BoxAnnotation
        {
            Shape = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Stroke = new SolidColorBrush(Colors.White),
                Fill = new SolidColorBrush(Colors.Transparent),
                StrokeThickness = _annotationStrokeThicknessSlider?.Value ?? 4,
                IsDoubleTapEnabled = true
            },
            Start = start,
            End = start,
            StrokeThickness = _annotationStrokeThicknessSlider?.Value ?? 4,
            StrokeBrush = new SolidColorBrush(GetSelectedAnnotationColor(_annotationStrokeColorCombo, Colors.White)),
            FillBrush = new SolidColorBrush(fillColor)
        };
        annotation.Shape.Stroke = annotation.StrokeBrush;
        annotation.Shape.Fill = annotation.FillBrush;
        annotation.Shape.StrokeThickness = annotation.StrokeThickness;
        annotation.Shape.Tag = annotation;
        annotation.Shape.PointerPressed += OnAnnotationElementPointerPressed;
        annotation.Shape.PointerMoved += OnAnnotationElementPointerMoved;
        annotation.Shape.PointerReleased += OnAnnotationElementPointerReleased;
        annotation.Shape.DoubleTapped += OnAnnotationElementDoubleTapped;

        AddAnnotationToCapture(_boxAnnotationsByCapture, annotation);
        _captrAnnotationCanvas?.Children.Add(annotation.Shape);
        UpdateBoxAnnotationGeometry(annotation);

        return annotation;
    }

    /// <summary>
    /// Appends to the selected capture's list. If no capture is selected, nothing is stored.
    /// </summary>
    private void AddAnnotationToCapture<T>(Dictionary<string, List<T>> annotationStore, T annotation)
    {
        if (!TryGetOrCreateSelectedCaptureAnnotations(annotationStore, out List<T> annotations))
        {
            return;
        }

        annotations.Add(annotation);
    }

    /// <summary>
    /// Returns false only when no capture is selected. Otherwise it creates the capture's list on
    /// first use, so the list returned always lives in the store.
    /// </summary>
    private bool TryGetOrCreateSelectedCaptureAnnotations<T>(Dictionary<string, List<T>> annotationStore, out List<T> annotations)
    {
        annotations = null!;

        if (!TryGetSelectedCaptureId(out string selectedId))
        {
            return false;
        }

        if (annotationStore.TryGetValue(selectedId, out List<T>? stored))
        {
            annotations = stored;
        }
        else
        {
            annotations = new List<T>();
            annotationStore[selectedId] = annotations;
        }

        return true;
    }

    /// <summary>
    /// Sets the box from the two corner points in either drag direction. For example, start
    /// (100,80) and end (40,20) give left 40, top 20, width 60 and height 60. Style is reapplied
    /// from the record on every call.
    /// </summary>
    private void UpdateBoxAnnotationGeometry(BoxAnnotation annotation)
    {
        double left = Math.Min(annotation.Start.X, annotation.End.X);
        double top = Math.Min(annotation.Start.Y, annotation.End.Y);
        double width = Math.Abs(annotation.End.X - annotation.Start.X);
        double height = Math.Abs(annotation.End.Y - annotation.Start.Y);

        annotation.Shape.Width = width;
        annotation.Shape.Height = height;
        Canvas.SetLeft(annotation.Shape, left);
        Canvas.SetTop(annotation.Shape, top);
        annotation.Shape.Stroke = annotation.StrokeBrush;
        annotation.Shape.Fill = annotation.FillBrush;
        annotation.Shape.StrokeThickness = annotation.StrokeThickness;
    }

    /// <summary>
    /// A capture with no entry in the store simply adds nothing.
    /// </summary>
    private void AddAnnotationsToCanvas<T>(string captureId, Dictionary<string, List<T>> annotationStore, Action<T> addVisual)
    {
        if (_captrAnnotationCanvas is null)
        {
            return;
        }

        if (!annotationStore.TryGetValue(captureId, out List<T>? annotations))
        {
            return;
        }

        foreach (T annotation in annotations)
        {
            addVisual(annotation);
        }
    }

    /// <summary>
    /// Copies every style field and the position from the record to the elements. After a record
    /// edit, calling this brings the visuals in line.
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
    /// Points the line from Start to End and builds the head triangle at End. The triangle's base
    /// is HeadSize back along the arrow, and its half-width is 0.6 × HeadSize.
    /// </summary>
    private void UpdateArrowAnnotationGeometry(ArrowAnnotation annotation)
    {
        Point start = annotation.Start;
        Point end = annotation.End;
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A length under 1 would divide by almost zero. In that case the previous geometry is left
        // as it is.
        if (length < 1)
        {
            return;
        }

        double unitX = dx / length;
        double unitY = dy / length;
        double headSize = annotation.HeadSize;
        double headDrop = annotation.HeadSize * 0.6;

        // Worked example: start (0,0), end (100,0), HeadSize 14. Unit is (1,0), base is (86,0),
        // perpendicular is (0,1) and drop is 8.4. The triangle is then (100,0), (86,8.4),
        // (86,-8.4).
        double baseX = end.X - unitX * headSize;
        double baseY = end.Y - unitY * headSize;
        double perpX = -unitY;
        double perpY = unitX;

        annotation.Line.X1 = start.X;
        annotation.Line.Y1 = start.Y;
        annotation.Line.X2 = end.X;
        annotation.Line.Y2 = end.Y;
        annotation.Line.StrokeThickness = annotation.StrokeThickness;
        annotation.Line.Stroke = annotation.StrokeBrush;

        annotation.Head.Points.Clear();
        annotation.Head.Points.Add(end);
        annotation.Head.Points.Add(new Point(baseX + perpX * headDrop, baseY + perpY * headDrop));
        annotation.Head.Points.Add(new Point(baseX - perpX * headDrop, baseY - perpY * headDrop));
        annotation.Head.Fill = annotation.FillBrush;
        annotation.Head.Stroke = annotation.StrokeBrush;
        annotation.Head.StrokeThickness = Math.Max(1, annotation.StrokeThickness / 2);
    }

    /// <summary>
    /// Resolves a press on a note element. In text mode, a press on a text note drags it. In other
    /// drawing modes, element presses are ignored so drawing works. Otherwise a delete is tried
    /// first, and only if none happens does a drag begin.
    /// </summary>
    private void OnAnnotationElementPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        if (_annotationMode == AnnotationMode.Text && element.Tag is TextAnnotation)
        {
            TryBeginAnnotationDrag(element, e);
            return;
        }

        if (IsAnnotationDrawingMode(_annotationMode))
        {
            return;
        }

        if (TryHandleAnnotationDelete(element, e))
        {
            return;
        }

        TryBeginAnnotationDrag(element, e);
    }

    private void OnAnnotationElementPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_isDraggingAnnotation || _captrAnnotationCanvas is null)
        {
            return;
        }

        var current = e.GetCurrentPoint(_captrAnnotationCanvas).Position;
        // The offset is measured from the recorded drag start. For example, start (50,50) and now
        // (60,45) give (10,-5).
        var offset = new Point(current.X - _annotationDragStart.X, current.Y - _annotationDragStart.Y);

        MoveDraggingAnnotations(offset);

        e.Handled = true;
    }

    /// <summary>
    /// Capture is released and drag state reset on every release, even when no drag was running.
    /// </summary>
    private void OnAnnotationElementPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (sender is UIElement element)
        {
            element.ReleasePointerCaptures();
        }

        ResetAnnotationDraggingState();
    }

    private void OnAnnotationElementDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            // Handled reflects whether a style dialog was shown for this Tag, so unmatched double
            // taps keep routing.
            e.Handled = TryShowStyleDialogForTag(element.Tag);
        }
    }

    /// <summary>
    /// Removes the record from the selected capture's list and its element from the canvas. If that
    /// capture has no list, neither step runs.
    /// </summary>
    private void RemoveAnnotationFromCapture<T>(
        Dictionary<string, List<T>> annotationStore,
        T annotation,
        UIElement visual)
    {
        if (!TryGetSelectedCaptureAnnotations(annotationStore, out List<T> annotations))
        {
            return;
        }

        annotations.Remove(annotation);
        _captrAnnotationCanvas?.Children.Remove(visual);
    }

    /// <summary>
    /// Unlike the get-or-create variant, this lookup never adds an entry. Looking up a capture with
    /// no notes therefore leaves the store unchanged.
    /// </summary>
    private bool TryGetSelectedCaptureAnnotations<T>(Dictionary<string, List<T>> annotationStore, out List<T> annotations)
    {
        annotations = null!;

        if (!TryGetSelectedCaptureId(out string selectedId))
        {
            return false;
        }

        return annotationStore.TryGetValue(selectedId, out annotations!);
    }
}
