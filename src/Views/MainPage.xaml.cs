/*
 * Handles the annotation layer over the selected capture: drawing arrows, boxes and text labels,
 * restyling them through shared dialogs, dragging them and deleting them. A pointer press either
 * starts a drawing (the Start methods), starts a drag (TryBeginAnnotationDrag) or, in Delete mode,
 * removes whatever it hit. Drawing and restyling share the _activeArrowAnnotation,
 * _activeBoxAnnotation and _activeTextAnnotation fields, and the dialog's primary-click handlers
 * write the control values back into whichever of these is set. Dragging keeps its own set of
 * fields with the positions taken when the drag began, and these stay set until
 * ResetAnnotationDraggingState clears them. Colour and font choices travel through
 * ComboBoxItem.Tag values, so the populate, select and read helpers must agree on what each Tag
 * holds.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace ValbeRia.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Arrows and boxes share one dialog, so exactly one of the two active fields is set here;
        /// the primary-click handler then applies changes only to that one. If the dialog has not
        /// been built, nothing is shown and the active fields are left as they were.
        /// </summary>
        private void ShowAnnotationStyleDialog(ArrowAnnotation annotation)
        {
            if (_annotationStyleDialog == null)
            {
                return;
            }

            _activeArrowAnnotation = annotation;
            _activeBoxAnnotation = null;
            ConfigureArrowStyleDialog(annotation);

            // Selection only changes when the brush colour equals one of the combo's Tag colours
            // exactly; otherwise the combo keeps its previous selection.
            SelectAnnotationColor(_annotationStrokeColorCombo, annotation.StrokeBrush.Color);
            SelectAnnotationColor(_annotationFillColorCombo, annotation.FillBrush.Color);

            // The dialog is not awaited, so this method returns while the dialog is still open.
            _ = _annotationStyleDialog.ShowAsync();
        }

        /// <summary>
        /// _activeArrowAnnotation and _activeBoxAnnotation are not cleared here, unlike the arrow
        /// and box overloads, because text uses a dialog of its own.
        /// </summary>
        private void ShowTextAnnotationStyleDialog(TextAnnotation annotation)
        {
            if (_textAnnotationStyleDialog == null)
            {
                return;
            }

            _activeTextAnnotation = annotation;
            ConfigureTextStyleDialogCore(annotation);

            SelectAnnotationColor(_textAnnotationStrokeColorCombo, annotation.StrokeBrush.Color);
            SelectAnnotationColor(_textAnnotationFontColorCombo, annotation.FontBrush.Color);
            ConfigureTextFillDialog(annotation);
            SelectTextFont(_textAnnotationFontCombo, annotation.FontFamily);

            _ = _textAnnotationStyleDialog.ShowAsync();
        }

        /// <summary>
        /// A box can have a fully transparent fill, so the fill colour is only matched in the combo
        /// when its alpha is nonzero; a transparent fill leaves the combo on its previous choice
        /// while the checkbox, set in ConfigureBoxStyleDialog, stands for it.
        /// </summary>
        private void ShowAnnotationStyleDialog(BoxAnnotation annotation)
        {
            if (_annotationStyleDialog == null)
            {
                return;
            }

            _activeArrowAnnotation = null;
            _activeBoxAnnotation = annotation;
            ConfigureBoxStyleDialog(annotation);

            SelectAnnotationColor(_annotationStrokeColorCombo, annotation.StrokeBrush.Color);
            if (annotation.FillBrush.Color.A != 0)
            {
                SelectAnnotationColor(_annotationFillColorCombo, annotation.FillBrush.Color);
            }

            _ = _annotationStyleDialog.ShowAsync();
        }

        private void OnAnnotationStyleDialogPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Both are called because the dialog is shared; each returns early when its own active
            // field is null.
            ApplyActiveArrowStyleChanges();
            ApplyActiveBoxStyleChanges();
        }

        private void OnTextAnnotationStyleDialogPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (_activeTextAnnotation == null)
            {
                return;
            }

            // Each missing control falls back to a fixed value: "Text", thickness 2, white stroke
            // and font colour, font size 16.
            _activeTextAnnotation.Content = _textAnnotationTextBox?.Text ?? "Text";
            _activeTextAnnotation.StrokeThickness = _textAnnotationStrokeThicknessSlider?.Value ?? 2;
            _activeTextAnnotation.StrokeBrush = new SolidColorBrush(GetSelectedAnnotationColor(_textAnnotationStrokeColorCombo, Microsoft.UI.Colors.White));
            // GetCurrentTextFillColor returns Transparent when the checkbox is ticked, whatever
            // the fill combo shows.
            _activeTextAnnotation.FillBrush = new SolidColorBrush(GetCurrentTextFillColor());
            _activeTextAnnotation.FontBrush = new SolidColorBrush(GetSelectedAnnotationColor(_textAnnotationFontColorCombo, Microsoft.UI.Colors.White));
            _activeTextAnnotation.FontFamily = GetCurrentTextFontFamily();
            _activeTextAnnotation.FontSize = _textAnnotationFontSizeSlider?.Value ?? 16;
            UpdateTextAnnotationVisuals(_activeTextAnnotation);
        }

        /// <summary>
        /// The combo is enabled only while the checkbox is explicitly unchecked; an indeterminate
        /// (null) state counts as unchecked.
        /// </summary>
        private void OnAnnotationFillTransparentChanged(object sender, RoutedEventArgs e)
        {
            if (_annotationFillTransparentCheckBox == null || _annotationFillColorCombo == null)
            {
                return;
            }

            _annotationFillColorCombo.IsEnabled = !(_annotationFillTransparentCheckBox.IsChecked ?? false);
        }

        private void OnTextAnnotationFillTransparentChanged(object sender, RoutedEventArgs e)
        {
            if (_textAnnotationFillTransparentCheckBox == null || _textAnnotationFillColorCombo == null)
            {
                return;
            }

            _textAnnotationFillColorCombo.IsEnabled = !(_textAnnotationFillTransparentCheckBox.IsChecked ?? false);
        }

        private Windows.UI.Color GetCurrentBoxFillColor()
        {
            // Comparing with true treats both a null checkbox and a null IsChecked as "not
            // transparent", so the combo choice is used.
            if (_annotationFillTransparentCheckBox?.IsChecked == true)
            {
                return Microsoft.UI.Colors.Transparent;
            }

            return GetSelectedAnnotationColor(_annotationFillColorCombo, Microsoft.UI.Colors.Transparent);
        }

        private Windows.UI.Color GetCurrentTextFillColor()
        {
            if (_textAnnotationFillTransparentCheckBox?.IsChecked == true)
            {
                return Microsoft.UI.Colors.Transparent;
            }

            return GetSelectedAnnotationColor(_textAnnotationFillColorCombo, Microsoft.UI.Colors.Transparent);
        }

        private FontFamily GetCurrentTextFontFamily()
        {
            // The Tag, not the displayed Content, carries the font name, as set up by
            // PopulateTextFontCombo.
            if (_textAnnotationFontCombo?.SelectedItem is ComboBoxItem selectedItem &&
                selectedItem.Tag is string fontName)
            {
                return new FontFamily(fontName);
            }

            // Matches the only entry PopulateTextFontCombo adds, so the fallback and the list
            // agree.
            return new FontFamily(_annotationFontFamilyName);
        }

        private static Windows.UI.Color GetSelectedAnnotationColor(ComboBox comboBox, Windows.UI.Color fallback)
        {
            // A null combo, no selection or a Tag that is not a colour all yield the fallback.
            return comboBox?.SelectedItem is ComboBoxItem { Tag: Windows.UI.Color color }
                ? color
                : fallback;
        }

        private static void SelectAnnotationColor(ComboBox comboBox, Windows.UI.Color color)
        {
            // Windows.UI.Color equality compares all four ARGB channels, so a colour that differs
            // only in alpha does not match.
            SelectComboBoxItem(comboBox, item =>
                item.Tag is Windows.UI.Color itemColor && itemColor.Equals(color));
        }

        private static void SelectTextFont(ComboBox comboBox, FontFamily fontFamily)
        {
            // Compared case-insensitively against FontFamily.Source, the name the FontFamily was
            // built from.
            SelectComboBoxItem(comboBox, item =>
                item.Tag is string itemFont &&
                string.Equals(itemFont, fontFamily.Source, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Selects the first item the predicate accepts and stops; if none matches, or the combo is
        /// null, the current selection is left unchanged.
        /// </summary>
        private static void SelectComboBoxItem(ComboBox comboBox, Predicate<ComboBoxItem> isMatch)
        {
            if (comboBox == null)
            {
                return;
            }

            foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (isMatch(item))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
        }

        private bool CanStartAnnotationDrawing()
        {
            // Delete and None modes are excluded, so a press in those modes never starts a new
            // annotation.
            return _captrAnnotationCanvas != null &&
                   ViewModel.SelectedCapture != null &&
                   IsAnnotationDrawingMode(_annotationMode);
        }

        private static bool IsAnnotationDrawingMode(AnnotationMode mode)
        {
            return mode is AnnotationMode.Arrow or AnnotationMode.Box or AnnotationMode.Text;
        }

        /// <summary>
        /// _annotationStart has to be set before this call because the new arrow is anchored there.
        /// Capturing the pointer keeps move and release events coming to the canvas even when the
        /// pointer leaves it mid-draw.
        /// </summary>
        private void StartArrowDrawing(PointerRoutedEventArgs e)
        {
            _activeBoxAnnotation = null;
            _activeTextAnnotation = null;
            _activeArrowAnnotation = CreateArrowAnnotation(_annotationStart);
            _isDrawingAnnotation = true;
            _captrAnnotationCanvas?.CapturePointer(e.Pointer);
        }

        private void StartBoxDrawing(PointerRoutedEventArgs e)
        {
            _activeArrowAnnotation = null;
            _activeTextAnnotation = null;
            _activeBoxAnnotation = CreateBoxAnnotation(_annotationStart);
            _isDrawingAnnotation = true;
            _captrAnnotationCanvas?.CapturePointer(e.Pointer);
        }

        /// <summary>
        /// Text needs no drag to size it, so no pointer is captured and the style dialog opens at
        /// once to collect the label.
        /// </summary>
        private void StartTextAnnotation()
        {
            var annotation = CreateTextAnnotation(_annotationStart);
            _activeTextAnnotation = annotation;
            ShowTextAnnotationStyleDialog(annotation);
        }

        /// <summary>
        /// In Delete mode the press is always marked handled and true is returned, even when
        /// nothing was removed, so the press never falls through to drawing or dragging.
        /// </summary>
        private bool TryHandleAnnotationDelete(FrameworkElement element, PointerRoutedEventArgs e)
        {
            if (_annotationMode != AnnotationMode.Delete)
            {
                return false;
            }

            var deleted = TryDeleteAnnotationByTag(element.Tag);
            // The near-point search only runs when the pressed element carried no annotation Tag,
            // e.g. a press on empty canvas close to a thin arrow line.
            if (!deleted && _captrAnnotationCanvas != null)
            {
                TryDeleteArrowNearPoint(e.GetCurrentPoint(_captrAnnotationCanvas).Position);
            }

            e.Handled = true;
            return true;
        }

        /// <summary>
        /// The checks run in the order arrow, box, text, and the first Tag type that matches
        /// decides which per-capture collection and which visual element is removed.
        /// </summary>
        private bool TryDeleteAnnotationByTag(object? tag)
        {
            if (tag is ArrowAnnotation arrow)
            {
                // Box removal passes box.Shape while arrows and text pass their Container, since
                // that is the element each kind is stored under.
                return ExecuteAndReturnTrue(() => RemoveAnnotationFromCapture(_arrowAnnotationsByCapture, arrow, arrow.Container));
            }

            if (tag is BoxAnnotation box)
            {
                return ExecuteAndReturnTrue(() => RemoveAnnotationFromCapture(_boxAnnotationsByCapture, box, box.Shape));
            }

            return tag is TextAnnotation text &&
                ExecuteAndReturnTrue(() => RemoveAnnotationFromCapture(_textAnnotationsByCapture, text, text.Container));
        }

        /// <summary>
        /// Wraps a void call so it can sit inside the boolean expressions of
        /// TryDeleteAnnotationByTag; it always reports success.
        /// </summary>
        private static bool ExecuteAndReturnTrue(Action action)
        {
            action();
            return true;
        }

        // Deletes the nearest arrow within a click tolerance.
        private bool TryDeleteArrowNearPoint(Windows.Foundation.Point point)
        {
            // Returns false when there is no selected capture, no arrow collection for it, or an
            // empty collection.
            if (!TryGetSelectedCaptureAnnotations(_arrowAnnotationsByCapture, out var annotations) || annotations.Count == 0)
            {
                return false;
            }

            ArrowAnnotation? nearest = null;
            var nearestDistance = double.MaxValue;

            foreach (var annotation in annotations)
            {
                var distance = DistanceToArrow(annotation, point);
                // The tolerance grows with the stroke but never drops below 10: thickness 1 gives
                // max(10, 9.5) = 10, thickness 2 gives 11, thickness 4 gives 14.
                var tolerance = Math.Max(10.0, annotation.StrokeThickness * 1.5 + 8.0);
                // Using >= keeps the first arrow found when two are at the same distance.
                if (distance > tolerance || distance >= nearestDistance)
                {
                    continue;
                }

                nearest = annotation;
                nearestDistance = distance;
            }

            if (nearest == null)
            {
                return false;
            }

            RemoveAnnotationFromCapture(_arrowAnnotationsByCapture, nearest, nearest.Container);
            return true;
        }

        // Measures proximity against both the line and the tip so hitting the arrowhead counts as selecting the arrow.
        private static double DistanceToArrow(ArrowAnnotation annotation, Windows.Foundation.Point point)
        {
            var lineDistance = DistanceToSegment(point, annotation.Start, annotation.End);
            var tipDistance = Distance(point, annotation.End);
            return Math.Min(lineDistance, tipDistance);
        }

        private static double DistanceToSegment(Windows.Foundation.Point point, Windows.Foundation.Point segmentStart, Windows.Foundation.Point segmentEnd)
        {
            var dx = segmentEnd.X - segmentStart.X;
            var dy = segmentEnd.Y - segmentStart.Y;

            // Comparing with double.Epsilon catches only a zero-length segment, where the
            // projection below would divide by zero; the distance to the single point is used
            // instead.
            if (Math.Abs(dx) < double.Epsilon && Math.Abs(dy) < double.Epsilon)
            {
                return Distance(point, segmentStart);
            }

            // Project the point onto the segment and clamp the projection inside the endpoints.
            var projection = ((point.X - segmentStart.X) * dx + (point.Y - segmentStart.Y) * dy) / (dx * dx + dy * dy);
            // Example: segment (0,0) to (10,0) and point (15,3) give a projection of 150/100 =
            // 1.5, clamped to 1, so the closest point is (10,0) and the distance is sqrt(25 + 9) ≈
            // 5.83.
            projection = Math.Clamp(projection, 0, 1);

            var closestX = segmentStart.X + projection * dx;
            var closestY = segmentStart.Y + projection * dy;
            var deltaX = point.X - closestX;
            var deltaY = point.Y - closestY;
            return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        }

        private static double Distance(Windows.Foundation.Point a, Windows.Foundation.Point b)
        {
            var deltaX = a.X - b.X;
            var deltaY = a.Y - b.Y;
            return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        }

        private void TryBeginAnnotationDrag(FrameworkElement element, PointerRoutedEventArgs e)
        {
            // Recorded even when the Tag is not an annotation, so the drag origin is refreshed on
            // every press that reaches here.
            _annotationDragStart = e.GetCurrentPoint(_captrAnnotationCanvas).Position;

            // Only the field for the pressed kind is set; the other dragging fields are not
            // cleared here, so ResetAnnotationDraggingState has to run when a drag ends or a later
            // drag also moves the earlier annotation.
            switch (element.Tag)
            {
                case ArrowAnnotation arrow:
                    _isDraggingAnnotation = true;
                    _draggingArrowAnnotation = arrow;
                    _dragStartArrowStart = arrow.Start;
                    _dragStartArrowEnd = arrow.End;
                    // Capture goes to the pressed element itself, not the canvas, so later move
                    // events reach the drag even when the pointer runs ahead of the element.
                    element.CapturePointer(e.Pointer);
                    e.Handled = true;
                    break;
                case BoxAnnotation box:
                    _isDraggingAnnotation = true;
                    _draggingBoxAnnotation = box;
                    _dragStartBoxStart = box.Start;
                    _dragStartBoxEnd = box.End;
                    element.CapturePointer(e.Pointer);
                    e.Handled = true;
                    break;
                case TextAnnotation text:
                    _isDraggingAnnotation = true;
                    _draggingTextAnnotation = text;
                    _dragStartTextPosition = text.Position;
                    element.CapturePointer(e.Pointer);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// delta is the total offset from the drag origin, not the step since the last move,
        /// because it is added to the positions saved when the drag began; e.g. a start of (10,10)
        /// with delta (5,-3) becomes (15,7) however many moves came before.
        /// </summary>
        private void MoveDraggingAnnotations(Windows.Foundation.Point delta)
        {
            if (_draggingArrowAnnotation != null)
            {
                // Both endpoints move by the same delta so the arrow keeps its length and
                // direction.
                _draggingArrowAnnotation.Start = new Windows.Foundation.Point(
                _dragStartArrowStart.X + delta.X,
                _dragStartArrowStart.Y + delta.Y);
                _draggingArrowAnnotation.End = new Windows.Foundation.Point(
                    _dragStartArrowEnd.X + delta.X,
                    _dragStartArrowEnd.Y + delta.Y);

                UpdateArrowAnnotationGeometry(_draggingArrowAnnotation);
            }

            if (_draggingBoxAnnotation != null)
            {
                _draggingBoxAnnotation.Start = new Windows.Foundation.Point(
                    _dragStartBoxStart.X + delta.X,
                    _dragStartBoxStart.Y + delta.Y);
                _draggingBoxAnnotation.End = new Windows.Foundation.Point(
                    _dragStartBoxEnd.X + delta.X,
                    _dragStartBoxEnd.Y + delta.Y);

                UpdateBoxAnnotationGeometry(_draggingBoxAnnotation);
            }

            if (_draggingTextAnnotation != null)
            {
                _draggingTextAnnotation.Position = new Windows.Foundation.Point(
                    _dragStartTextPosition.X + delta.X,
                    _dragStartTextPosition.Y + delta.Y);

                UpdateTextAnnotationVisuals(_draggingTextAnnotation);
            }
        }

        private bool TryGetSelectedCaptureId(out string captureId)
        {
            // No selected capture yields an empty id; whitespace-only ids also report false.
            captureId = ViewModel.SelectedCapture?.Id ?? string.Empty;
            return !string.IsNullOrWhiteSpace(captureId);
        }

        /// <summary>
        /// Each item shows the name and carries the Color in its Tag, which
        /// GetSelectedAnnotationColor and SelectAnnotationColor rely on. selectedIndex is applied
        /// as given.
        /// </summary>
        private static void PopulateColorCombo(ComboBox comboBox, (string Name, Windows.UI.Color Color)[] options, int selectedIndex)
        {
            if (comboBox == null)
            {
                return;
            }

            comboBox.Items.Clear();
            foreach (var option in options)
            {
                comboBox.Items.Add(new ComboBoxItem
                {
                    Content = option.Name,
                    Tag = option.Color
                });
            }

            comboBox.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Unlike PopulateColorCombo there is no null check here, so the combo must exist before
        /// this is called.
        /// </summary>
        private static void PopulateTextFontCombo(ComboBox comboBox)
        {
            comboBox.Items.Clear();
            foreach (var font in new[] { _annotationFontFamilyName })
            {
                comboBox.Items.Add(new ComboBoxItem
                {
                    Content = font,
                    Tag = font
                });
            }

            comboBox.SelectedIndex = 0;
        }

        private static AnnotationMode GetAnnotationModeFromTag(string tag)
        {
            // Matching is exact and case-sensitive; any other tag, e.g. "arrow", gives
            // AnnotationMode.None.
            return tag switch
            {
                "Arrow" => AnnotationMode.Arrow,
                "Text" => AnnotationMode.Text,
                "Box" => AnnotationMode.Box,
                "Delete" => AnnotationMode.Delete,
                _ => AnnotationMode.None
            };
        }

        private static void BeginAnnotationButtonPulse(Button button)
        {
            // The storyboard is built once and kept in the button's own resources, so later calls
            // reuse it instead of stacking new animations on the button.
            if (!button.Resources.TryGetValue("AnnotationPulseStoryboard", out var storyboardObject) ||
                storyboardObject is not Storyboard storyboard)
            {
                storyboard = new Storyboard
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };

                // Opacity fades from 1.0 to 0.5 over one second and back again, giving a
                // two-second pulse repeated until StopAnnotationButtonPulse runs.
                var animation = new DoubleAnimation
                {
                    From = 1.0,
                    To = 0.5,
                    Duration = new Duration(TimeSpan.FromSeconds(1)),
                    AutoReverse = true
                };

                Storyboard.SetTarget(animation, button);
                Storyboard.SetTargetProperty(animation, "Opacity");
                storyboard.Children.Add(animation);

                button.Resources["AnnotationPulseStoryboard"] = storyboard;
            }

            storyboard.Begin();
        }

        private static void StopAnnotationButtonPulse(Button button)
        {
            if (button.Resources.TryGetValue("AnnotationPulseStoryboard", out var storyboardObject) &&
                storyboardObject is Storyboard storyboard)
            {
                storyboard.Stop();
            }

            // Stopping the storyboard does not leave the opacity the button should have, so it is
            // set explicitly: fully opaque when enabled, half when disabled.
            button.Opacity = button.IsEnabled ? 1.0 : 0.5;
        }

        private void ConfigureTextStyleDialogCore(TextAnnotation annotation)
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

        private void ConfigureTextFillDialog(TextAnnotation annotation)
        {
            if (_textAnnotationFillTransparentCheckBox != null)
            {
                // An alpha of zero is what marks a fill as transparent, whatever its RGB channels
                // hold.
                _textAnnotationFillTransparentCheckBox.IsChecked = annotation.FillBrush.Color.A == 0;
            }

            if (_textAnnotationFillColorCombo == null)
            {
                return;
            }

            _textAnnotationFillColorCombo.IsEnabled = annotation.FillBrush.Color.A != 0;
            if (annotation.FillBrush.Color.A != 0)
            {
                SelectAnnotationColor(_textAnnotationFillColorCombo, annotation.FillBrush.Color);
            }
        }

        /// <summary>
        /// Tried in the order arrow, box, text; returns false when the Tag is none of these, so the
        /// caller can treat the press otherwise.
        /// </summary>
        private bool TryShowStyleDialogForTag(object? tag)
        {
            if (TryShowArrowStyleDialog(tag))
            {
                return true;
            }

            if (TryShowBoxStyleDialog(tag))
            {
                return true;
            }

            return TryShowTextStyleDialog(tag);
        }

        private bool TryShowArrowStyleDialog(object? tag)
        {
            if (tag is not ArrowAnnotation arrowAnnotation)
            {
                return false;
            }

            ShowAnnotationStyleDialog(arrowAnnotation);
            return true;
        }

        private bool TryShowBoxStyleDialog(object? tag)
        {
            if (tag is not BoxAnnotation boxAnnotation)
            {
                return false;
            }

            ShowAnnotationStyleDialog(boxAnnotation);
            return true;
        }

        private bool TryShowTextStyleDialog(object? tag)
        {
            if (tag is not TextAnnotation textAnnotation)
            {
                return false;
            }

            ShowTextAnnotationStyleDialog(textAnnotation);
            return true;
        }

        /// <summary>
        /// Arrows show the head-size controls and hide the transparency checkbox, and their fill
        /// combo is always enabled because ApplyActiveArrowStyleChanges reads the fill straight
        /// from the combo.
        /// </summary>
        private void ConfigureArrowStyleDialog(ArrowAnnotation annotation)
        {
            if (_annotationHeadSizePanel != null)
            {
                _annotationHeadSizePanel.Visibility = Visibility.Visible;
            }

            if (_annotationFillTransparentCheckBox != null)
            {
                _annotationFillTransparentCheckBox.Visibility = Visibility.Collapsed;
            }

            if (_annotationFillColorCombo != null)
            {
                _annotationFillColorCombo.IsEnabled = true;
            }

            if (_annotationStrokeThicknessSlider != null)
            {
                _annotationStrokeThicknessSlider.Value = annotation.StrokeThickness;
            }

            if (_annotationHeadSizeSlider != null)
            {
                _annotationHeadSizeSlider.Value = annotation.HeadSize;
            }
        }

        /// <summary>
        /// Boxes hide the head-size controls and show the transparency checkbox, which is set from
        /// the fill alpha so a transparent box reopens with the checkbox ticked and the combo
        /// disabled.
        /// </summary>
        private void ConfigureBoxStyleDialog(BoxAnnotation annotation)
        {
            if (_annotationHeadSizePanel != null)
            {
                _annotationHeadSizePanel.Visibility = Visibility.Collapsed;
            }

            if (_annotationFillTransparentCheckBox != null)
            {
                _annotationFillTransparentCheckBox.Visibility = Visibility.Visible;
                _annotationFillTransparentCheckBox.IsChecked = annotation.FillBrush.Color.A == 0;
            }

            if (_annotationFillColorCombo != null)
            {
                _annotationFillColorCombo.IsEnabled = annotation.FillBrush.Color.A != 0;
            }

            if (_annotationStrokeThicknessSlider != null)
            {
                _annotationStrokeThicknessSlider.Value = annotation.StrokeThickness;
            }
        }

        private void ApplyActiveArrowStyleChanges()
        {
            if (_activeArrowAnnotation == null)
            {
                return;
            }

            if (_annotationStrokeThicknessSlider != null)
            {
                _activeArrowAnnotation.StrokeThickness = _annotationStrokeThicknessSlider.Value;
            }

            if (_annotationHeadSizeSlider != null)
            {
                _activeArrowAnnotation.HeadSize = _annotationHeadSizeSlider.Value;
            }

            _activeArrowAnnotation.StrokeBrush = new SolidColorBrush(GetSelectedAnnotationColor(_annotationStrokeColorCombo, Microsoft.UI.Colors.White));
            // Arrow fill ignores the transparency checkbox, which is collapsed for arrows, and
            // falls back to white when no colour is selected.
            _activeArrowAnnotation.FillBrush = new SolidColorBrush(GetSelectedAnnotationColor(_annotationFillColorCombo, Microsoft.UI.Colors.White));
            UpdateArrowAnnotationGeometry(_activeArrowAnnotation);
        }

        private void ApplyActiveBoxStyleChanges()
        {
            if (_activeBoxAnnotation == null)
            {
                return;
            }

            if (_annotationStrokeThicknessSlider != null)
            {
                _activeBoxAnnotation.StrokeThickness = _annotationStrokeThicknessSlider.Value;
            }

            _activeBoxAnnotation.StrokeBrush = new SolidColorBrush(GetSelectedAnnotationColor(_annotationStrokeColorCombo, Microsoft.UI.Colors.White));
            // Unlike the arrow, the box fill goes through GetCurrentBoxFillColor, so a ticked
            // checkbox yields a transparent fill.
            _activeBoxAnnotation.FillBrush = new SolidColorBrush(GetCurrentBoxFillColor());
            UpdateBoxAnnotationGeometry(_activeBoxAnnotation);
        }

        /// <summary>
        /// The arrow takes precedence if both fields are set. Start stays where the press happened
        /// and only End follows the pointer.
        /// </summary>
        private void UpdateActiveDrawingAnnotation(Windows.Foundation.Point point)
        {
            if (_activeArrowAnnotation != null)
            {
                _activeArrowAnnotation.End = point;
                UpdateArrowAnnotationGeometry(_activeArrowAnnotation);
                return;
            }

            if (_activeBoxAnnotation != null)
            {
                _activeBoxAnnotation.End = point;
                UpdateBoxAnnotationGeometry(_activeBoxAnnotation);
            }
        }

        private void CompleteDrawingAnnotation()
        {
            if (_activeArrowAnnotation != null)
            {
                // The field is cleared before the dialog opens and ShowAnnotationStyleDialog sets
                // it again; if the dialog does not exist it stays null, so no later pointer move
                // keeps stretching the finished arrow.
                var arrow = _activeArrowAnnotation;
                _activeArrowAnnotation = null;
                ShowAnnotationStyleDialog(arrow);
                return;
            }

            if (_activeBoxAnnotation != null)
            {
                var box = _activeBoxAnnotation;
                _activeBoxAnnotation = null;
                ShowAnnotationStyleDialog(box);
            }
        }

        /// <summary>
        /// Clears all three dragging fields, since MoveDraggingAnnotations moves every one of them
        /// that is still set. The saved start positions are left as they are and are overwritten by
        /// the next TryBeginAnnotationDrag.
        /// </summary>
        private void ResetAnnotationDraggingState()
        {
            _isDraggingAnnotation = false;
            _draggingArrowAnnotation = null;
            _draggingBoxAnnotation = null;
            _draggingTextAnnotation = null;
        }
    }
}
