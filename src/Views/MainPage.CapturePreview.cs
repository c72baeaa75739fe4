/*
 * Drives the main capture screen. It keeps the thumbnail list, the view model's selected capture
 * and the large preview image in step, selects the first capture or event when a list fills, and
 * sizes the side columns from the layout width. Mouse-wheel turns over the preview move the
 * capture selection one step at a time, with a cooldown per direction and a direction that can
 * flip once at the start. Event markers on an overlay canvas pulse on hover. A marker can be
 * pressed and dragged, or pressed and released in place so it follows the pointer. Shared flags
 * (_isDraggingEvent, _isStickyDrag, _dragMovedSincePress, _toggleStickyOnRelease,
 * _suppressEventSelectionChanged) decide which path each press, move or release takes.
 */
using System;
using System.Linq;
using ValbeRia.Services;
using ValbeRia.ViewModels;
using ValbeRia.States;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.Contacts;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.Text;
using System.Collections.Specialized;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace ValbeRia.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Shows the selected capture's image in the preview. A BitmapImage is built once per path
        /// and kept in _captureImageCache, so going back to an earlier capture reuses it.
        /// _focusedCaptureImagePath records what is shown, so repeat calls for the same capture
        /// leave Source untouched.
        /// </summary>
        private void UpdateFocusedImageSource()
        {
            if (_captrFocusedImage == null)
                return;

            var current = ViewModel.SelectedCapture;
            // With no selection or no path, the preview is cleared only when the capture
            // collection is empty; otherwise the last image stays on screen.
            if (current == null || string.IsNullOrWhiteSpace(current.ImagePath))
            {
                ClearFocusedImageIfNoCaptures();
                return;
            }

            // The match ignores case, so a path that differs only in letter case counts as already
            // shown.
            if (string.Equals(_focusedCaptureImagePath, current.ImagePath, StringComparison.OrdinalIgnoreCase))
                return;

            if (!_captureImageCache.TryGetValue(current.ImagePath, out var image))
            {
                // ImagePath must be an absolute path or URI; a relative one makes the Uri
                // constructor throw UriFormatException.
                image = new BitmapImage(new Uri(current.ImagePath, UriKind.Absolute));
                _captureImageCache[current.ImagePath] = image;
            }

            _captrFocusedImage.Source = image;
            // Recorded only after Source is set, so the early return above always matches what is
            // on screen.
            _focusedCaptureImagePath = current.ImagePath;
        }
        /// <summary>
        /// When the event list's items change and nothing is selected, the first event is selected
        /// so the overlay has a highlighted marker.
        /// </summary>
        private void OnCaptrEventsItemsChanged(IObservableVector<object> sender, IVectorChangedEventArgs e)
        {
            if (ShouldSkipCaptrEventsSelection())
            {
                return;
            }

            if (HasItems(CaptrEventsList))
            {
                EnsureListBoxSelection(new ListBoxSelectionRequest { ListBox = CaptrEventsList, Index = 0 });
            }
        }

        /// <summary>
        /// True when the list is missing, when a selection already exists (an existing selection is
        /// never overwritten), or when _suppressAutoEventSelection is set.
        /// </summary>
        private bool ShouldSkipCaptrEventsSelection()
        {
            if (CaptrEventsList == null)
            {
                return true;
            }

            if (CaptrEventsList.SelectedIndex >= 0)
            {
                return true;
            }

            if (_suppressAutoEventSelection)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps a capture selected as the collection changes. The view model falls back to the
        /// first capture, and the thumbnail list gets index 0 only if it has items and no selection
        /// yet.
        /// </summary>
        private void OnCapturesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Ensure current capture is valid
            if (ViewModel.SelectedCapture == null && ViewModel.Captures.Count > 0)
                ViewModel.SelectedCapture = ViewModel.Captures[0];

            // Ensure selection in ListBox remains
            if (CaptrThumbList == null || CaptrThumbList.SelectedIndex >= 0)
            {
                return;
            }

            if (HasItems(CaptrThumbList))
            {
                EnsureListBoxSelection(new ListBoxSelectionRequest { ListBox = CaptrThumbList, Index = 0 });
            }
        }
        /// <summary>
        /// On load, the thumbnail list takes the view model's capture if one is set, otherwise its
        /// first item. A list that already has a selection is left unchanged.
        /// </summary>
        private void OnCaptrThumbListLoaded(object sender, RoutedEventArgs e)
        {
            if (CaptrThumbList == null || CaptrThumbList.SelectedIndex >= 0)
            {
                return;
            }

            // Try selecting current capture
            if (ViewModel.SelectedCapture != null)
            {
                // Selecting by item keeps the list in step with the view model even when the
                // selected capture is not at index 0.
                CaptrThumbList.SelectedItem = ViewModel.SelectedCapture;
            }
            else if (CaptrThumbList.Items?.Count > 0)
            {
                CaptrThumbList.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Selects the first event on load and stores it in _selectedEventIndex before
        /// UpdateOverlays, so the markers are drawn with that event highlighted.
        /// </summary>
        private void OnCaptrEventsListLoaded(object sender, RoutedEventArgs e)
        {
            if (ShouldSkipCaptrEventsSelection())
            {
                return;
            }

            if (HasItems(CaptrEventsList))
            {
                CaptrEventsList.SelectedIndex = 0;
                CaptrEventsList.ScrollIntoView(CaptrEventsList.SelectedItem);
                _selectedEventIndex = CaptrEventsList.SelectedIndex;
                UpdateOverlays();
            }
        }
        /// <summary>
        /// Only an empty capture collection blanks the preview; a null selection while captures
        /// exist keeps the current image.
        /// </summary>
        private void ClearFocusedImageIfNoCaptures()
        {
            if (ViewModel.Captures.Count > 0)
            {
                return;
            }

            _captrFocusedImage.Source = null;
            _focusedCaptureImagePath = null;
        }

        private static bool HasItems(ItemsControl itemsControl)
        {
            return itemsControl?.Items?.Count > 0;
        }

        private void OnCaptrRecordingLayoutSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyCaptrResponsiveColumns(e.NewSize.Width);
        }
        /// <summary>
        /// Sizes the thumbnail and events columns; the focus column takes whatever width remains.
        /// Each side column gets SideColumnRatio of the width left after the gaps, clamped to that
        /// column's MinWidth and MaxWidth. The method returns without changes when either column is
        /// missing or the width is 0, which is what the callers pass when no width source exists.
        /// </summary>
        private void ApplyCaptrResponsiveColumns(double width)
        {
            if (_captrThumbColumn == null)
            {
                return;
            }

            if (_captrEventsColumn == null)
            {
                return;
            }

            if (width <= 0)
            {
                return;
            }

            var profile = ResolveCaptrLayoutProfile(width);
            var columnSpacing = profile.ColumnSpacing;
            if (_captrRecordingLayoutGrid != null)
            {
                _captrRecordingLayoutGrid.ColumnSpacing = columnSpacing;
            }

            // Three columns have two gaps, so the spacing is counted twice. Example: width 1200
            // selects spacing 12, which leaves 1176; each side is then 1176 × 0.160 = 188.16
            // before clamping.
            var totalColumnSpacing = columnSpacing * 2;
            var availableColumnsWidth = Math.Max(0, width - totalColumnSpacing);
            var sideColumnRatio = profile.SideColumnRatio;
            var thumbWidth = Math.Clamp(availableColumnsWidth * sideColumnRatio, _captrThumbColumn.MinWidth, _captrThumbColumn.MaxWidth);
            var eventsWidth = Math.Clamp(availableColumnsWidth * sideColumnRatio, _captrEventsColumn.MinWidth, _captrEventsColumn.MaxWidth);
            // If the clamped sides leave the preview too narrow, both sides are recomputed to
            // split what remains after reserving a compact minimum for the preview.
            var focusWidth = Math.Max(0, availableColumnsWidth - thumbWidth - eventsWidth);
            // The reserved preview width is larger when the events column's minimum width is above
            // 220.
            var compactFocusMinWidth = _captrEventsColumn.MinWidth > 220 ? 560 : 500;
            if (focusWidth < compactFocusMinWidth)
            {
                // Example: 876 available with a 500 minimum gives (876 − 500) / 2 = 188 per side,
                // which is clamped again. A high MinWidth can therefore still leave the preview
                // below the minimum.
                var sharedSide = Math.Max(0, availableColumnsWidth - compactFocusMinWidth) / 2;
                thumbWidth = Math.Clamp(sharedSide, _captrThumbColumn.MinWidth, _captrThumbColumn.MaxWidth);
                eventsWidth = Math.Clamp(sharedSide, _captrEventsColumn.MinWidth, _captrEventsColumn.MaxWidth);
            }

            _captrThumbColumn.Width = new GridLength(thumbWidth);
            _captrEventsColumn.Width = new GridLength(eventsWidth);
        }
        /// <summary>
        /// Picks the gap size and side ratio by width band, so the side columns take a smaller
        /// share as the layout widens. The exact values 1400 and 2200 fall into the next band up.
        /// </summary>
        private static CaptrLayoutProfile ResolveCaptrLayoutProfile(double width)
        {
            if (width < 1400)
            {
                return new CaptrLayoutProfile(12, 0.160);
            }

            if (width < 2200)
            {
                return new CaptrLayoutProfile(16, 0.145);
            }

            return new CaptrLayoutProfile(24, 0.125);
        }
        /// <summary>
        /// After load, this applies the selected panel mode, hooks XamlRoot changes, and performs
        /// the first column sizing and overlay draw.
        /// </summary>
        private void OnMainPageLoaded(object sender, RoutedEventArgs e)
        {
            CrashLogger.Write("MainPage.Loaded", "MainPage loaded.");
            EnsureTraysrUiIfMissing();
            SetCybrPanelMode(new CybrPanelModeRequest { Mode = ViewModel.SelectedCybrPanelMode });
            if (XamlRoot != null)
            {
                // Removing the handler before adding it keeps a single subscription if Loaded
                // fires more than once.
                XamlRoot.Changed -= OnMainPageXamlRootChanged;
                XamlRoot.Changed += OnMainPageXamlRootChanged;
            }
            // The ?? fallback applies only when an element is null, not when its width is 0. A
            // width of 0 makes the column sizing return without changes.
            ApplyCaptrResponsiveColumns(CaptrRecordingContainer?.ActualWidth ?? RootGrid?.ActualWidth ?? 0);
            UpdateOverlays();
        }

        private void OnMainPageUnloaded(object sender, RoutedEventArgs e)
        {
            CrashLogger.Write("MainPage.Unloaded", "MainPage unloaded.");
            if (XamlRoot != null)
            {
                // Unhooking here stops root changes from reaching the page after it is unloaded.
                XamlRoot.Changed -= OnMainPageXamlRootChanged;
            }
        }
        /// <summary>
        /// XamlRoot changes such as size or scale can move the preview, so the columns and marker
        /// positions are recomputed.
        /// </summary>
        private void OnMainPageXamlRootChanged(Microsoft.UI.Xaml.XamlRoot sender, Microsoft.UI.Xaml.XamlRootChangedEventArgs args)
        {
            ApplyCaptrResponsiveColumns(CaptrRecordingContainer?.ActualWidth ?? RootGrid?.ActualWidth ?? 0);
            UpdateOverlays();
        }

        /// <summary>
        /// Moves the capture selection by one step without wrapping: the index is clamped to the
        /// list bounds, so a step past either end does nothing. The view model, the thumbnail
        /// selection and the list's scroll position are updated together.
        /// </summary>
        private void ChangeCaptureSelection(CaptureSelectionChangeRequest request)
        {
            if (!TryGetCaptureSelectionContext(out var captureCount, out var currentIndex))
            {
                return;
            }

            var effectiveStep = ResolveCaptureSelectionStep(new CaptureSelectionStepRequest
            {
                RequestedStep = request.Step,
                CurrentIndex = currentIndex,
                CaptureCount = captureCount
            });
            // Example: with 5 captures at index 4, step +1 gives Clamp(5, 0, 4) = 4, which equals
            // the current index, so the method returns.
            var nextIndex = Math.Clamp(currentIndex + effectiveStep, 0, captureCount - 1);
            LogCapture($"CaptrNav Source=Selection CurrentIndex={currentIndex} Step={request.Step} EffectiveStep={effectiveStep} NextIndex={nextIndex} Inverted={_isCaptureScrollDirectionInverted}");
            if (nextIndex == currentIndex)
            {
                return;
            }

            var capture = ViewModel.Captures[nextIndex];
            ViewModel.SelectedCapture = capture;
            CaptrThumbList.SelectedItem = capture;
            CaptrThumbList.ScrollIntoView(capture);
        }

        /// <summary>
        /// Returns false when the thumbnail list is not ready or there are no captures. The current
        /// index comes from the view model's selected capture, or from the list's selection when no
        /// capture is set.
        /// </summary>
        private bool TryGetCaptureSelectionContext(out int count, out int currentIndex)
        {
            count = 0;
            currentIndex = 0;

            if (CaptrThumbList == null || CaptrThumbList.Items == null)
            {
                return false;
            }

            count = ViewModel.Captures.Count;
            if (count == 0)
            {
                return false;
            }

            currentIndex = ViewModel.SelectedCapture == null
                ? CaptrThumbList.SelectedIndex
                : ViewModel.Captures.IndexOf(ViewModel.SelectedCapture);
            // An index of −1 (no list selection, or a capture not in the collection) is treated as
            // the first capture.
            if (currentIndex < 0)
            {
                currentIndex = 0;
            }

            return true;
        }
        /// <summary>
        /// Turns a raw step into the step applied to the index, negating it while inversion is on.
        /// While _preferForwardCaptureScrollFromStart is set, the first step taken at index 0 with
        /// more than one capture decides inversion. The flag is then cleared, so that decision is
        /// made only once.
        /// </summary>
        private int ResolveCaptureSelectionStep(CaptureSelectionStepRequest request)
        {
            var step = request.RequestedStep;
            if (ShouldResolveInitialCaptureScrollDirection(request))
            {
                // Example: at index 0 of 5 captures, a step of −1 turns inversion on, giving an
                // effective +1 and index 1. Without this, the clamp would keep index 0 and the
                // first scroll would do nothing.
                ApplyInitialCaptureScrollDirection(step);
                _preferForwardCaptureScrollFromStart = false;
            }

            if (!_isCaptureScrollDirectionInverted)
            {
                return step;
            }

            return step * -1;
        }

        private bool ShouldResolveInitialCaptureScrollDirection(CaptureSelectionStepRequest request)
        {
            if (!_preferForwardCaptureScrollFromStart)
            {
                return false;
            }

            if (request.CurrentIndex != 0)
            {
                return false;
            }

            return request.CaptureCount > 1;
        }

        /// <summary>
        /// Only a backward first step inverts the direction. A forward first step leaves it as is,
        /// though the caller still clears the preference flag.
        /// </summary>
        private void ApplyInitialCaptureScrollDirection(int step)
        {
            if (step < 0)
            {
                _isCaptureScrollDirectionInverted = true;
            }
        }
        /// <summary>
        /// Accepts only marker grids tagged with an int event index. It rejects the marker that
        /// holds the active pulse, so hovering cannot start or stop that marker's pulse.
        /// </summary>
        private bool TryGetPulseEligibleMarker(object sender, out Grid marker)
        {
            marker = null;
            if (sender is not Grid grid)
            {
                return false;
            }

            if (grid.Tag is not int index)
            {
                return false;
            }

            if (index == _activePulseEventIndex)
            {
                return false;
            }

            marker = grid;
            return true;
        }
        /// <summary>
        /// Moves the selected event to the pointer during a drag, using positions relative to the
        /// overlay canvas. A null normalized point ends the call with no state changed.
        /// </summary>
        private void HandleDragMove(PointerRoutedEventArgs e)
        {
            if (_captrOverlayCanvas == null)
            {
                return;
            }

            var point = e.GetCurrentPoint(_captrOverlayCanvas);
            // In a press-drag, moves made without the left button held are ignored; a sticky drag
            // follows the pointer with no button held.
            if (_isDraggingEvent && !_isStickyDrag && !point.Properties.IsLeftButtonPressed)
            {
                return;
            }

            var position = point.Position;
            var normalized = TryGetNormalizedPoint(position);
            if (normalized == null)
            {
                return;
            }

            // Marks the press as a real drag, so the marker release commits the move instead of
            // starting a sticky drag.
            _dragMovedSincePress = true;
            UpdateSelectedEventPosition(normalized);
            if (_draggedMarker != null)
            {
                // Centres the marker under the pointer right away, ahead of the full overlay
                // redraw that happens on release.
                Canvas.SetLeft(_draggedMarker, position.X - _draggedMarker.Width / 2);
                Canvas.SetTop(_draggedMarker, position.Y - _draggedMarker.Height / 2);
            }
        }
        /// <summary>
        /// Makes one marker the pulsing one. A different previous marker is stopped first, and the
        /// index is stored so the hover handlers leave the active marker alone.
        /// </summary>
        private void SetActivePulseMarker(ActivePulseMarkerRequest request)
        {
            if (_activePulseMarker != null && _activePulseMarker != request.Marker)
            {
                SetMarkerPulse(new MarkerPulseRequest { Marker = _activePulseMarker, IsActive = false });
            }

            _activePulseEventIndex = request.Index;
            _activePulseMarker = request.Marker;
            SetMarkerPulse(new MarkerPulseRequest { Marker = request.Marker, IsActive = true });
        }

        private void SetMarkerPulse(MarkerPulseRequest request)
        {
            if (request.IsActive)
            {
                BeginMarkerPulse(request.Marker);
                return;
            }

            StopMarkerPulse(request.Marker);
        }

        /// <summary>
        /// The storyboard is created once per marker and stored in its Resources under
        /// "PulseStoryboard", so later hovers restart the same storyboard.
        /// </summary>
        private void BeginMarkerPulse(Microsoft.UI.Xaml.Controls.Grid marker)
        {
            if (!TryGetPulseStoryboard(marker, out var storyboard))
            {
                storyboard = CreatePulseStoryboard(marker);
                marker.Resources["PulseStoryboard"] = storyboard;
            }

            storyboard.Begin();
        }

        /// <summary>
        /// Builds an endless animation of the marker's Opacity from 1.0 to 0.5 over one second and
        /// back again, which is a two-second cycle.
        /// </summary>
        private static Microsoft.UI.Xaml.Media.Animation.Storyboard CreatePulseStoryboard(Microsoft.UI.Xaml.Controls.Grid marker)
        {
            var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard
            {
                RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever
            };

            var pulseAnimation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 0.5,
                Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromSeconds(1)),
                AutoReverse = true
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(pulseAnimation, marker);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(pulseAnimation, "Opacity");
            storyboard.Children.Add(pulseAnimation);

            return storyboard;
        }

        /// <summary>
        /// Stops the stored storyboard if there is one, then sets Opacity to 1.0 so a marker caught
        /// mid-fade is shown fully.
        /// </summary>
        private void StopMarkerPulse(Microsoft.UI.Xaml.Controls.Grid marker)
        {
            if (TryGetPulseStoryboard(marker, out var storyboard))
            {
                storyboard.Stop();
            }

            marker.Opacity = 1.0;
        }

        private static bool TryGetPulseStoryboard(Microsoft.UI.Xaml.Controls.Grid marker, out Microsoft.UI.Xaml.Media.Animation.Storyboard storyboard)
        {
            if (marker.Resources.TryGetValue("PulseStoryboard", out var resource)
                && resource is Microsoft.UI.Xaml.Media.Animation.Storyboard existingStoryboard)
            {
                storyboard = existingStoryboard;
                return true;
            }

            storyboard = null;
            return false;
        }
        /// <summary>
        /// Capturing on the overlay keeps move and release events reaching the canvas after the
        /// pointer leaves a marker. Both helpers do nothing when the canvas is null.
        /// </summary>
        private void CaptureOverlayPointer(Microsoft.UI.Xaml.Input.Pointer pointer)
        {
            _captrOverlayCanvas?.CapturePointer(pointer);
        }

        private void ReleaseOverlayPointerCapture()
        {
            _captrOverlayCanvas?.ReleasePointerCaptures();
        }

        /// <summary>
        /// Returns every drag flag and drag reference to idle; used when a list selection replaces
        /// a drag.
        /// </summary>
        private void ResetDragSelectionState()
        {
            _isDraggingEvent = false;
            _isStickyDrag = false;
            _dragMovedSincePress = false;
            _toggleStickyOnRelease = false;
            _draggedEvents = null;
            _draggedCaptureId = null;
            _draggedMarker = null;
        }
        private void OnEventSelected(object sender, SelectionChangedEventArgs e)
        {
            HandleEventSelected(new EventSelectedRequest { EventArgs = e });
        }

        /// <summary>
        /// Applies a selection made in the events list. It is ignored while a marker press is
        /// updating the list or a drag is running. Otherwise it stores the index, drops any drag,
        /// frees the pointer and recolors the existing markers.
        /// </summary>
        private void HandleEventSelected(EventSelectedRequest request)
        {
            if (_suppressEventSelectionChanged)
            {
                return;
            }

            if (_isDraggingEvent)
            {
                return;
            }

            _selectedEventIndex = CaptrEventsList?.SelectedIndex ?? -1;
            ResetDragSelectionState();
            ReleaseOverlayPointerCapture();
            UpdateOverlaySelectionHighlight();
        }
        private void OnFocusedImageSizeChanged(object sender, SizeChangedEventArgs e)
        {
            HandleFocusedImageSizeChanged(new FocusedImageSizeChangedRequest { EventArgs = e });
        }

        /// <summary>
        /// A size change moves the image area, so the markers are redrawn at their new positions.
        /// </summary>
        private void HandleFocusedImageSizeChanged(FocusedImageSizeChangedRequest request)
        {
            UpdateOverlays();
        }
        /// <summary>
        /// Maps the wheel to capture steps: a positive delta becomes −1 (previous), a negative one
        /// becomes +1 (next), and zero is ignored. The sender is cast to UIElement, so this handler
        /// expects to be attached to one.
        /// </summary>
        private void OnCaptrFocusedWheel(object sender, PointerRoutedEventArgs e)
        {
            if (CaptrThumbList == null || CaptrThumbList.Items == null)
            {
                return;
            }

            var wheelDelta = e.GetCurrentPoint((UIElement)sender).Properties.MouseWheelDelta;
            var step = wheelDelta > 0 ? -1 : (wheelDelta < 0 ? 1 : 0);
            if (step == 0)
            {
                return;
            }

            HandleCaptrFocusedWheel(new CaptrFocusedWheelRequest
            {
                SenderElement = (UIElement)sender,
                EventArgs = e,
                Delta = wheelDelta,
                Step = step,
                Now = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Applies or drops a single wheel step, marking the event handled either way. The time and
        /// step are stored only when a step is applied, so a throttled burst does not extend the
        /// cooldown.
        /// </summary>
        private void HandleCaptrFocusedWheel(CaptrFocusedWheelRequest request)
        {
            var now = request.Now;
            var step = request.Step;
            var delta = request.Delta;
            var eventArgs = request.EventArgs;
            if (IsCaptureWheelThrottled(request))
            {
                LogCapture($"CaptrNav Source=Wheel Throttled Delta={delta} Step={step} SelectedIndex={CaptrThumbList.SelectedIndex}");
                eventArgs.Handled = true;
                return;
            }

            _lastCaptureWheelNavigationUtc = now;
            _lastCaptureWheelStep = step;
            var before = CaptrThumbList.SelectedIndex;
            ChangeCaptureSelection(new CaptureSelectionChangeRequest { Step = step });
            LogCapture($"CaptrNav Source=Wheel Applied Delta={delta} Step={step} Before={before} After={CaptrThumbList.SelectedIndex} Inverted={_isCaptureScrollDirectionInverted}");
            eventArgs.Handled = true;
        }

        /// <summary>
        /// The very first wheel step, and any change of direction, pass at once. Only a repeat of
        /// the same step within _captureWheelNavigationCooldown of the last applied step is
        /// dropped.
        /// </summary>
        private bool IsCaptureWheelThrottled(CaptrFocusedWheelRequest request)
        {
            if (_lastCaptureWheelNavigationUtc == DateTime.MinValue)
            {
                return false;
            }

            if (request.Step != _lastCaptureWheelStep)
            {
                return false;
            }

            return request.Now - _lastCaptureWheelNavigationUtc < _captureWheelNavigationCooldown;
        }
        private void OnEventMarkerPointerEntered(object sender, PointerRoutedEventArgs e)
        {
            HandleEventMarkerPointerPulse(new EventMarkerPointerPulseRequest { Sender = sender, IsActive = true });
        }

        private void OnEventMarkerPointerExited(object sender, PointerRoutedEventArgs e)
        {
            HandleEventMarkerPointerPulse(new EventMarkerPointerPulseRequest { Sender = sender, IsActive = false });
        }

        private void HandleEventMarkerPointerPulse(EventMarkerPointerPulseRequest request)
        {
            if (!TryGetPulseEligibleMarker(request.Sender, out var marker))
            {
                return;
            }

            SetMarkerPulse(new MarkerPulseRequest { Marker = marker, IsActive = request.IsActive });
        }
        private void OnEventMarkerPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            HandleEventMarkerPointerPressed(new EventMarkerPointerPressedRequest { Sender = sender, EventArgs = e });
        }

        /// <summary>
        /// A press on a tagged marker starts a press-drag. The flags are reset, the marker becomes
        /// the selected and dragged event, and the events list moves to it. A press during a sticky
        /// drag marks its release as the one that ends the sticky drag.
        /// </summary>
        private void HandleEventMarkerPointerPressed(EventMarkerPointerPressedRequest request)
        {
            if (request.Sender is Grid grid && grid.Tag is int index)
            {
                _isDraggingEvent = false;
                _dragMovedSincePress = false;
                _toggleStickyOnRelease = _isStickyDrag;
                _selectedEventIndex = index;
                _isStickyDrag = false;
                _isDraggingEvent = true;
                _draggedMarker = grid;

                if (CaptrEventsList != null)
                {
                    // Suppression lasts until the queued callback runs, so selection changes from
                    // this list update do not reach HandleEventSelected and cancel the drag that
                    // is starting.
                    _suppressEventSelectionChanged = true;
                    EnsureListBoxSelection(new ListBoxSelectionRequest { ListBox = CaptrEventsList, Index = index });
                    DispatcherQueue.TryEnqueue(() => _suppressEventSelectionChanged = false);
                }

                UpdateOverlaySelectionHighlight();

                // The pointer is captured by both the marker and the overlay, so moves keep
                // arriving if the pointer slips off. Handled stops the press from also reaching
                // parent handlers.
                grid.CapturePointer(request.EventArgs.Pointer);
                CaptureOverlayPointer(request.EventArgs.Pointer);
                request.EventArgs.Handled = true;
            }
        }
        private void OnEventMarkerPointerMoved(object sender, PointerRoutedEventArgs e)
        {
            HandleEventMarkerPointerMoved(new EventMarkerPointerMovedRequest { EventArgs = e });
        }

        private void HandleEventMarkerPointerMoved(EventMarkerPointerMovedRequest request)
        {
            if (!CanHandleEventMarkerPointerMoved())
            {
                return;
            }

            HandleDragMove(request.EventArgs);
        }

        /// <summary>
        /// Marker moves are accepted only during a press-drag; sticky drags are tracked through the
        /// overlay instead.
        /// </summary>
        private bool CanHandleEventMarkerPointerMoved()
        {
            return CanHandlePointerMoved(new PointerMoveEligibilityRequest { AllowStickyDrag = false });
        }
        private void OnEventMarkerPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            HandleEventMarkerPointerReleased(new EventMarkerPointerReleaseRequest { Sender = sender, EventArgs = e });
        }

        /// <summary>
        /// Decides what a marker release does, in order. A pending sticky toggle completes the
        /// sticky drag, no running drag just refreshes, and a press that moved commits the move. A
        /// press released in place starts a sticky drag, in which the marker follows the pointer
        /// over the overlay.
        /// </summary>
        private void HandleEventMarkerPointerReleased(EventMarkerPointerReleaseRequest request)
        {
            ReleaseEventMarkerPointerCaptures(request.Sender);

            if (_toggleStickyOnRelease)
            {
                CompleteStickyRelease(new StickyReleaseRequest());
                return;
            }

            if (!_isDraggingEvent)
            {
                FinalizeAfterDragStops(new DragStoppedFinalizeRequest());
                return;
            }

            if (_dragMovedSincePress)
            {
                CompleteDraggedMoveRelease(new DraggedMoveReleaseRequest());
                return;
            }

            StartStickyDrag(request.EventArgs);
        }
        private void OnOverlayPointerMoved(object sender, PointerRoutedEventArgs e)
        {
            HandleOverlayPointerMoved(new OverlayPointerMovedRequest { EventArgs = e });
        }

        private void HandleOverlayPointerMoved(OverlayPointerMovedRequest request)
        {
            if (!CanHandleOverlayPointerMoved())
            {
                return;
            }

            HandleDragMove(request.EventArgs);
        }

        private bool CanHandleOverlayPointerMoved()
        {
            return CanHandlePointerMoved(new PointerMoveEligibilityRequest { AllowStickyDrag = true });
        }

        /// <summary>
        /// With no press-drag running, only a sticky drag qualifies, and only when the caller
        /// allows it, an event is selected and the overlay exists. During a press-drag, an event
        /// must be selected and the overlay must exist.
        /// </summary>
        private bool CanHandlePointerMoved(PointerMoveEligibilityRequest request)
        {
            if (!_isDraggingEvent)
            {
                return request.AllowStickyDrag && _isStickyDrag && _selectedEventIndex >= 0 && _captrOverlayCanvas != null;
            }

            if (_selectedEventIndex < 0)
            {
                return false;
            }

            return _captrOverlayCanvas != null;
        }
        private void OnOverlayPointerReleased(object sender, PointerRoutedEventArgs e)
        {
            HandleOverlayPointerReleased(new OverlayPointerReleaseRequest { EventArgs = e });
        }

        /// <summary>
        /// Overlay releases end only a plain press-drag. During a sticky drag or a pending sticky
        /// toggle they are ignored, so the marker keeps following the pointer.
        /// </summary>
        private void HandleOverlayPointerReleased(OverlayPointerReleaseRequest request)
        {
            if (_isStickyDrag || _toggleStickyOnRelease)
            {
                return;
            }

            if (!_isDraggingEvent)
            {
                return;
            }

            CompleteDraggedMoveRelease(new DraggedMoveReleaseRequest());
        }

        private static void ReleaseEventMarkerPointerCaptures(object sender)
        {
            if (sender is UIElement element)
            {
                element.ReleasePointerCaptures();
            }
        }

        private void CompleteStickyRelease(StickyReleaseRequest request)
        {
            CompleteDragRelease(new CompleteDragReleaseRequest
            {
                ResetStickyDrag = true,
                ResetToggleStickyOnRelease = true
            });
        }

        private void CompleteDraggedMoveRelease(DraggedMoveReleaseRequest request)
        {
            CompleteDragRelease(new CompleteDragReleaseRequest
            {
                ResetStickyDrag = false,
                ResetToggleStickyOnRelease = false
            });
        }

        /// <summary>
        /// Commits the dragged positions first, then clears the drag flags; the sticky flags are
        /// cleared only when the request asks. UpdateOverlays redraws the markers from the
        /// committed data, and the overlay capture is released last.
        /// </summary>
        private void CompleteDragRelease(CompleteDragReleaseRequest request)
        {
            CommitDraggedEvents();
            if (request.ResetStickyDrag)
            {
                _isStickyDrag = false;
            }

            _isDraggingEvent = false;
            _dragMovedSincePress = false;
            if (request.ResetToggleStickyOnRelease)
            {
                _toggleStickyOnRelease = false;
            }
            // Cleared here as well, so a release that comes before the press's queued reset does
            // not leave list selections ignored.
            _suppressEventSelectionChanged = false;
            _draggedMarker = null;
            UpdateOverlays();
            ReleaseOverlayPointerCapture();
        }

        /// <summary>
        /// A sticky drag keeps _isDraggingEvent set alongside _isStickyDrag. The overlay capture
        /// keeps pointer events coming to the canvas after the button is released.
        /// </summary>
        private void StartStickyDrag(PointerRoutedEventArgs e)
        {
            _isStickyDrag = true;
            _isDraggingEvent = true;
            CaptureOverlayPointer(e.Pointer);
        }

        /// <summary>
        /// A release with no drag running only lifts suppression and redraws.
        /// </summary>
        private void FinalizeAfterDragStops(DragStoppedFinalizeRequest request)
        {
            _suppressEventSelectionChanged = false;
            UpdateOverlays();
        }
        /// <summary>
        /// Redraws all event markers for the focused capture; does nothing when no render context
        /// can be built.
        /// </summary>
        private void UpdateOverlays()
        {
            if (!TryGetOverlayRenderContext(out var context))
            {
                return;
            }

            RenderEventMarkers(context);
            FinalizeOverlayRefresh();
        }

        /// <summary>
        /// Recolors the existing markers without rebuilding them. The first child Ellipse of each
        /// tagged marker grid turns black for the selected event and red for the rest. Grids
        /// without an int tag or without children are skipped.
        /// </summary>
        private void UpdateOverlaySelectionHighlight()
        {
            if (_captrOverlayCanvas == null)
            {
                return;
            }

            foreach (var child in _captrOverlayCanvas.Children.OfType<Grid>())
            {
                if (child.Tag is not int index)
                {
                    continue;
                }

                if (child.Children.Count == 0)
                {
                    continue;
                }

                if (child.Children[0] is Ellipse markerDot)
                {
                    markerDot.Fill = new SolidColorBrush(index == _selectedEventIndex
                        ? Microsoft.UI.Colors.Black
                        : Microsoft.UI.Colors.Red);
                }
            }
        }
        /// <summary>
        /// Converts an overlay-canvas point to normalized capture coordinates using the focused
        /// image's layout rules. It copies the image's alignment (Stretch when the image is absent)
        /// and uses a scale of 1.0 with no DPI scaling of capture dimensions. Returns null when no
        /// focused capture context is available.
        /// </summary>
        private NormalizedPoint TryGetNormalizedPoint(Windows.Foundation.Point point)
        {
            if (!TryGetFocusedCaptureContext(out var context))
            {
                return null;
            }

            var layout = CreateOverlayLayout(new OverlayLayoutRequest
            {
                Capture = context.Capture,
                ContainerSize = context.ContainerSize,
                DpiScale = 1.0,
                ScaleCaptureDimensionsByDpi = false,
                HorizontalAlignment = _captrFocusedImage?.HorizontalAlignment ?? HorizontalAlignment.Stretch,
                VerticalAlignment = _captrFocusedImage?.VerticalAlignment ?? VerticalAlignment.Stretch
            });

            return TryNormalizePoint(point, layout);
        }
    }
}
