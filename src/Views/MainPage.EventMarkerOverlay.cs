/*
 * Draws numbered, draggable event markers over the focused capture image and keeps the event list,
 * the overlay and the recording controls in step. An overlay refresh clears the marker canvas,
 * measures the image, fits the capture's screen size into it and places each event at its
 * normalized position. Dragging a marker writes to a pending copy of the event list that the
 * overlay shows in place of the capture's own list; committing that copy swaps in a new capture
 * entry and then restores the list selection. The same partial class also handles Recorder Buddy
 * commands, stop-on-activation and the app picker that starts recording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValbeRia.Services;
using ValbeRia.States;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace ValbeRia.Views
{
    public sealed partial class MainPage
    {
        private bool TryGetOverlayRenderContext(out OverlayRenderContext context)
        {
            // The canvas is cleared before any check that can fail, so stale markers never survive
            // a refresh that bails out; the annotation overlay is still updated on those early
            // returns.
            context = null!;
            if (_captrOverlayCanvas is null || _captrFocusedImage is null)
            {
                return false;
            }

            _captrOverlayCanvas.Children.Clear();
            if (!TryGetContainerSize(out var containerSize))
            {
                UpdateAnnotationOverlay();
                return false;
            }

            ResizeOverlayCanvases(containerSize);
            if (!TryGetRenderableEvents(out var capture, out var events))
            {
                UpdateAnnotationOverlay();
                return false;
            }

            // Falls back to 1 when the image is not yet attached to a XamlRoot, so the layout then
            // treats capture pixels as device-independent units.
            var dpiScale = _captrFocusedImage.XamlRoot?.RasterizationScale ?? 1d;
            var layout = CreateOverlayLayout(new OverlayLayoutRequest
            {
                Capture = capture,
                ContainerSize = containerSize,
                DpiScale = dpiScale,
                ScaleCaptureDimensionsByDpi = true,
                HorizontalAlignment = _captrFocusedImage.HorizontalAlignment,
                VerticalAlignment = _captrFocusedImage.VerticalAlignment
            });
            context = new OverlayRenderContext
            {
                Capture = capture,
                Events = events,
                Layout = layout,
                DpiScale = dpiScale
            };
            return true;
        }

        private bool TryGetContainerSize(out OverlayContainerSize containerSize)
        {
            containerSize = null!;
            if (_captrFocusedImage is null || _captrOverlayCanvas is null)
            {
                return false;
            }

            // ActualWidth and ActualHeight stay 0 until the image has been laid out, so a refresh
            // before the first layout pass returns false.
            var containerWidth = _captrFocusedImage?.ActualWidth ?? 0d;
            var containerHeight = _captrFocusedImage?.ActualHeight ?? 0d;
            if (containerWidth <= 0d || containerHeight <= 0d)
            {
                return false;
            }

            var imageOrigin = GetImageOriginOnOverlayCanvas();
            containerSize = new OverlayContainerSize
            {
                Width = containerWidth,
                Height = containerHeight,
                OriginX = imageOrigin.X,
                OriginY = imageOrigin.Y
            };
            return true;
        }

        private Point GetImageOriginOnOverlayCanvas()
        {
            if (_captrFocusedImage is null || _captrOverlayCanvas is null)
            {
                return new Point(0, 0);
            }

            // TransformToVisual can throw when the two elements do not share a visual tree; the
            // origin then falls back to the canvas corner.
            try
            {
                return _captrFocusedImage.TransformToVisual(_captrOverlayCanvas).TransformPoint(new Point(0, 0));
            }
            catch
            {
                return new Point(0, 0);
            }
        }

        private void ResizeOverlayCanvases(OverlayContainerSize containerSize)
        {
            if (_captrOverlayCanvas is null)
            {
                return;
            }

            _captrOverlayCanvas.Width = containerSize.Width;
            _captrOverlayCanvas.Height = containerSize.Height;
            // The annotation canvas is sized only when the overlay canvas exists, because the
            // first check returns early.
            if (_captrAnnotationCanvas is null)
            {
                return;
            }

            _captrAnnotationCanvas.Width = containerSize.Width;
            _captrAnnotationCanvas.Height = containerSize.Height;
        }

        private bool TryGetRenderableEvents(out CaptureEntry capture, out IReadOnlyList<CaptureEventEntry> events)
        {
            capture = null!;
            events = Array.Empty<CaptureEventEntry>();
            var selectedCapture = ViewModel.SelectedCapture;
            if (selectedCapture?.Events is null || selectedCapture.Events.Count == 0)
            {
                return false;
            }

            capture = selectedCapture;
            // Returns the pending dragged list when it belongs to this capture, so markers follow
            // a drag before it is committed.
            events = ResolveOverlayEvents(capture);
            return events.Count > 0;
        }

        private static OverlayLayout CreateOverlayLayout(OverlayLayoutRequest request)
        {
            var capture = request.Capture;
            var containerWidth = request.ContainerSize.Width;
            var containerHeight = request.ContainerSize.Height;
            // Capture sizes are in physical pixels; dividing by the DPI scale turns them into the
            // view units of the container. Example: 3840x2160 at scale 2 gives 1920x1080, and in a
            // 960x600 container the scale is min(0.5, 0.5556) = 0.5, giving 960x540 with 60 units
            // spare vertically.
            var dpiScale = request.ScaleCaptureDimensionsByDpi ? request.DpiScale : 1d;
            // A zero or negative screen size falls back to the container size, which makes the
            // scale on that axis 1.
            var originalWidth = capture.ScreenWidth > 0 ? capture.ScreenWidth / dpiScale : containerWidth;
            var originalHeight = capture.ScreenHeight > 0 ? capture.ScreenHeight / dpiScale : containerHeight;
            var scale = Math.Min(containerWidth / originalWidth, containerHeight / originalHeight);
            var displayWidth = originalWidth * scale;
            var displayHeight = originalHeight * scale;
            // The alignment offset is added to the image's own origin on the canvas; with centered
            // alignment the 60 spare units in the example above put the picture 30 units down.
            var offsetX = request.ContainerSize.OriginX + ResolveHorizontalOffset(containerWidth, displayWidth, request.HorizontalAlignment);
            var offsetY = request.ContainerSize.OriginY + ResolveVerticalOffset(containerHeight, displayHeight, request.VerticalAlignment);
            return new OverlayLayout
            {
                OriginalWidth = originalWidth,
                OriginalHeight = originalHeight,
                DisplayWidth = displayWidth,
                DisplayHeight = displayHeight,
                OffsetX = offsetX,
                OffsetY = offsetY
            };
        }

        private static double ResolveHorizontalOffset(double containerWidth, double displayWidth, HorizontalAlignment alignment)
        {
            var emptyWidth = Math.Max(0, containerWidth - displayWidth);
            return alignment switch
            {
                HorizontalAlignment.Left => 0,
                HorizontalAlignment.Right => emptyWidth,
                _ => emptyWidth / 2
            };
        }

        private static double ResolveVerticalOffset(double containerHeight, double displayHeight, VerticalAlignment alignment)
        {
            var emptyHeight = Math.Max(0, containerHeight - displayHeight);
            return alignment switch
            {
                VerticalAlignment.Top => 0,
                VerticalAlignment.Bottom => emptyHeight,
                _ => emptyHeight / 2
            };
        }

        private void RenderEventMarkers(OverlayRenderContext context)
        {
            if (_captrOverlayCanvas is null)
            {
                return;
            }

            // The number advances even for skipped events, so a marker's label always equals its
            // event index plus one and matches its place in the event list.
            var markerNumber = 1;
            for (var eventIndex = 0; eventIndex < context.Events.Count; eventIndex++)
            {
                if (!TryGetNormalizedEventPoint(context, context.Events[eventIndex], out var normalizedPoint))
                {
                    markerNumber++;
                    continue;
                }

                var marker = CreateEventMarker(new EventMarkerRequest
                {
                    EventIndex = eventIndex,
                    DisplayIndex = markerNumber,
                    Point = normalizedPoint,
                    Layout = context.Layout
                });
                _captrOverlayCanvas.Children.Add(marker);
                // Markers are recreated on every refresh, so the pulse is reapplied to the new
                // marker and _activePulseMarker is pointed at it instead of the discarded one.
                if (eventIndex == _activePulseEventIndex)
                {
                    SetMarkerPulse(new MarkerPulseRequest
                    {
                        Marker = marker,
                        IsActive = true
                    });
                    _activePulseMarker = marker;
                }

                markerNumber++;
            }
        }

        private bool TryGetNormalizedEventPoint(OverlayRenderContext context, CaptureEventEntry evt, out NormalizedPoint point)
        {
            var normalizedX = evt.NormalizedX;
            var normalizedY = evt.NormalizedY;
            // Absolute screen coordinates win over the stored normalized values when both they and
            // the capture size are usable; dragged events carry -1 screen coordinates so their
            // normalized values are used.
            if (HasValidScreenCoordinates(evt) && HasValidCaptureDimensions(context.Capture))
            {
                var localX = evt.ScreenX - context.Capture.ScreenLeft;
                var localY = evt.ScreenY - context.Capture.ScreenTop;
                // Example: ScreenLeft 100, ScreenX 1060 and ScreenWidth 1920 give 960 / 1920 =
                // 0.5; clicks outside the captured area are clamped to the nearest edge.
                normalizedX = Math.Clamp(((double)localX / context.Capture.ScreenWidth), 0d, 1d);
                normalizedY = Math.Clamp(((double)localY / context.Capture.ScreenHeight), 0d, 1d);
            }

            point = new NormalizedPoint
            {
                X = normalizedX,
                Y = normalizedY
            };
            // A negative normalized value from the stored fields means the event has no usable
            // position, and RenderEventMarkers skips it.
            return normalizedX >= 0 && normalizedY >= 0;
        }

        private static bool HasValidScreenCoordinates(CaptureEventEntry evt)
        {
            return evt.ScreenX >= 0 && evt.ScreenY >= 0;
        }

        private static bool HasValidLayoutDimensions(OverlayLayout layout)
        {
            return layout.OriginalWidth > 0 && layout.OriginalHeight > 0;
        }

        private static bool HasValidCaptureDimensions(CaptureEntry capture)
        {
            return capture.ScreenWidth > 0 && capture.ScreenHeight > 0;
        }

        private Grid CreateEventMarker(EventMarkerRequest request)
        {
            var eventIndex = request.EventIndex;
            var displayIndex = request.DisplayIndex;
            var point = request.Point;
            var layout = request.Layout;
            // Inverse of TryNormalizePoint: a normalized 0.5 on a 960-wide display with offset 0
            // lands at x = 480, and the marker is then shifted by half its size so that point is
            // its center.
            var markerCenterX = (point.X * layout.DisplayWidth) + layout.OffsetX;
            var markerCenterY = (point.Y * layout.DisplayHeight) + layout.OffsetY;
            var markerSize = ResolveOverlayMarkerSize(layout);
            var marker = new Grid
            {
                Width = markerSize,
                Height = markerSize,
                IsHitTestVisible = true,
                Tag = eventIndex
            };
            marker.PointerPressed += OnEventMarkerPointerPressed;
            marker.PointerMoved += OnEventMarkerPointerMoved;
            marker.PointerReleased += OnEventMarkerPointerReleased;
            marker.PointerEntered += OnEventMarkerPointerEntered;
            marker.PointerExited += OnEventMarkerPointerExited;
            marker.Children.Add(new Ellipse
            {
                Fill = new SolidColorBrush(eventIndex == _selectedEventIndex ? Microsoft.UI.Colors.Black : Microsoft.UI.Colors.Red),
                Opacity = 0.8,
                Stroke = new SolidColorBrush(Microsoft.UI.Colors.White),
                StrokeThickness = 2
            });
            marker.Children.Add(new TextBlock
            {
                Text = displayIndex.ToString(),
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = Math.Clamp(markerSize * 0.53, 11d, 16d),
                FontWeight = FontWeights.Bold
            });
            Canvas.SetLeft(marker, markerCenterX - (marker.Width / 2));
            Canvas.SetTop(marker, markerCenterY - (marker.Height / 2));
            return marker;
        }

        private static double ResolveOverlayMarkerSize(OverlayLayout layout)
        {
            var basis = Math.Min(layout.DisplayWidth, layout.DisplayHeight);
            // A display with no area, such as 0 width, gets the minimum size instead of a scaled
            // one.
            if (basis <= 0)
            {
                return _overlayMarkerMinSize;
            }

            // The size is 3.2 percent of the shorter displayed side, so a 960x540 display gives
            // 17.28 before clamping to the min and max sizes.
            return Math.Clamp(basis * 0.032, _overlayMarkerMinSize, _overlayMarkerMaxSize);
        }

        private void FinalizeOverlayRefresh()
        {
            // The selection highlight runs before the annotation overlay, which is always
            // refreshed last.
            UpdateOverlaySelectionHighlight();
            UpdateAnnotationOverlay();
        }

        private bool TryGetFocusedCaptureContext(out FocusedCaptureContext context)
        {
            context = null!;
            if (_captrFocusedImage is null)
            {
                return false;
            }

            var selectedCapture = ViewModel.SelectedCapture;
            if (selectedCapture is null)
            {
                return false;
            }

            if (!TryGetContainerSize(out var containerSize))
            {
                return false;
            }

            context = new FocusedCaptureContext
            {
                Capture = selectedCapture,
                ContainerSize = containerSize
            };
            return true;
        }

        private static NormalizedPoint? TryNormalizePoint(Point point, OverlayLayout layout)
        {
            // Undoes the layout offset and scale so a pointer position on the canvas becomes a
            // 0..1 fraction of the displayed image. A zero display size with the point on the
            // offset gives 0 / 0 = NaN and returns null; any other division by zero gives an
            // infinity that the clamp turns into 0 or 1.
            var normalizedX = (point.X - layout.OffsetX) / layout.DisplayWidth;
            var normalizedY = (point.Y - layout.OffsetY) / layout.DisplayHeight;
            if (double.IsNaN(normalizedX) || double.IsNaN(normalizedY))
            {
                return null;
            }

            return new NormalizedPoint
            {
                X = Math.Clamp(normalizedX, 0d, 1d),
                Y = Math.Clamp(normalizedY, 0d, 1d)
            };
        }

        private void UpdateSelectedEventPosition(NormalizedPoint point)
        {
            if (_selectedEventIndex < 0)
            {
                return;
            }

            var selectedCapture = ViewModel.SelectedCapture;
            if (selectedCapture is null)
            {
                return;
            }

            // The capture's own list is copied, so the capture stays unchanged until the drag is
            // committed.
            var draggedEvents = selectedCapture.Events.ToList();
            if (_selectedEventIndex >= draggedEvents.Count)
            {
                return;
            }

            var currentEvent = draggedEvents[_selectedEventIndex];
            // The record copy moves the event and sets its screen coordinates to -1, which makes
            // rendering use the new normalized position instead of the original screen point.
            draggedEvents[_selectedEventIndex] = currentEvent with
            {
                NormalizedX = point.X,
                NormalizedY = point.Y,
                ScreenX = -1,
                ScreenY = -1
            };
            _draggedEvents = draggedEvents;
            // The capture id ties the pending list to this capture, so switching captures mid-drag
            // neither shows nor commits it against the wrong one.
            _draggedCaptureId = selectedCapture.Id;
        }

        private void CommitDraggedEvents()
        {
            // Both outcomes clear the pending drag state, so a failed commit does not leave a
            // stale list that later refreshes would keep showing.
            if (!TryBuildUpdatedCaptureFromDraggedEvents(out var capture, out var updated))
            {
                ClearDraggedEventState();
                return;
            }

            ReplaceCaptureById(capture.Id, updated);
            ApplyCaptureCommitSelection(new CaptureCommitSelectionRequest
            {
                Updated = updated,
                SelectedIndex = _selectedEventIndex
            });
            ClearDraggedEventState();
        }

        private void SelectFirstEvent()
        {
            if (CaptrEventsList is null)
            {
                return;
            }

            // Selection is queued on the dispatcher so it runs after the list has taken in its new
            // items.
            _ = DispatcherQueue.TryEnqueue(SelectFirstEventCore);
        }

        private void SelectFirstCaptureAndEvent()
        {
            if (CaptrThumbList is null)
            {
                SelectFirstEvent();
                return;
            }

            // The first thumbnail is selected inside the queued callback, and SelectFirstEvent
            // queues again, so the first event is chosen only after the capture selection has been
            // processed.
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                if (CaptrThumbList.Items?.Count > 0)
                {
                    EnsureListBoxSelection(new ListBoxSelectionRequest
                    {
                        ListBox = CaptrThumbList,
                        Index = 0
                    });
                }
                SelectFirstEvent();
            });
        }

        private void EnsureListBoxSelection(ListBoxSelectionRequest request)
        {
            var listBox = request.ListBox;
            var index = request.Index;
            // A negative index clears the selection instead of selecting.
            if (index < 0)
            {
                listBox.SelectedIndex = -1;
                return;
            }

            var selection = new ListBoxIndexSelectionRequest
            {
                ListBox = listBox,
                Index = index
            };
            SelectListBoxIndex(selection);
            // Setting SelectedIndex alone may leave the item's container unmarked; when the
            // container is not generated yet, both steps are retried once on the next dispatcher
            // pass.
            if (TryMarkListBoxItemSelected(selection))
            {
                return;
            }

            _ = DispatcherQueue.TryEnqueue(() =>
            {
                var deferredSelection = new ListBoxIndexSelectionRequest
                {
                    ListBox = listBox,
                    Index = index
                };
                SelectListBoxIndex(deferredSelection);
                _ = TryMarkListBoxItemSelected(deferredSelection);
            });
        }

        private IReadOnlyList<CaptureEventEntry> ResolveOverlayEvents(CaptureEntry capture)
        {
            // Only a pending drag that belongs to this exact capture replaces its stored events.
            if (_draggedEvents != null && _draggedCaptureId == capture.Id)
            {
                return _draggedEvents;
            }

            return capture.Events;
        }

        private bool TryBuildUpdatedCaptureFromDraggedEvents(out CaptureEntry capture, out CaptureEntry updated)
        {
            capture = null!;
            updated = null!;
            var selectedCapture = ViewModel.SelectedCapture;
            if (selectedCapture is null)
            {
                return false;
            }
            // A commit needs a selected capture, a pending drag list and a match between the
            // drag's capture id and the selected one; any missing piece leaves nothing to commit.
            if (_draggedEvents == null)
            {
                return false;
            }
            if (_draggedCaptureId != selectedCapture.Id)
            {
                return false;
            }

            capture = selectedCapture;
            // Every field is copied unchanged except the event list, which becomes the dragged
            // list.
            updated = new CaptureEntry(
                capture.Id,
                capture.Timestamp,
                capture.ImagePath,
                capture.ThumbPath,
                capture.ScreenWidth,
                capture.ScreenHeight,
                capture.ScreenLeft,
                capture.ScreenTop,
                capture.CpuPercent,
                capture.RamPercent,
                capture.GpuPercent,
                _draggedEvents);
            return true;
        }

        private void ReplaceCaptureById(string captureId, CaptureEntry updated)
        {
            for (var i = 0; i < ViewModel.Captures.Count; i++)
            {
                // Only the first entry with a matching id is replaced; if none matches the
                // collection is left as it is.
                if (ViewModel.Captures[i].Id != captureId)
                {
                    continue;
                }

                ViewModel.Captures[i] = updated;
                break;
            }
        }

        private void ApplyCaptureCommitSelection(CaptureCommitSelectionRequest request)
        {
            var selectedIndex = request.SelectedIndex;
            // Both flags are raised before SelectedCapture changes, so anything that reads them
            // while the selection moves sees them set.
            _suppressEventSelectionChanged = true;
            _suppressAutoEventSelection = true;
            ViewModel.SelectedCapture = request.Updated;
            if (CaptrEventsList is null || selectedIndex < 0)
            {
                // Without an event list or with no selected event there is nothing to restore, so
                // the flags are lowered right away; otherwise they are lowered after the queued
                // restore.
                ResetSelectionSuppressionFlags();
                return;
            }

            _ = DispatcherQueue.TryEnqueue(() =>
            {
                RestoreSelectionAfterCommit(new SelectionRestoreRequest
                {
                    SelectedIndex = selectedIndex
                });
            });
        }

        private void RestoreSelectionAfterCommit(SelectionRestoreRequest request)
        {
            var selectedIndex = request.SelectedIndex;
            // The index is reapplied only while it is still within the list, and
            // _selectedEventIndex is read back from the list so it reflects what the list actually
            // accepted.
            if (CaptrEventsList?.Items?.Count > selectedIndex)
            {
                EnsureListBoxSelection(new ListBoxSelectionRequest
                {
                    ListBox = CaptrEventsList,
                    Index = selectedIndex
                });
                _selectedEventIndex = CaptrEventsList.SelectedIndex;
                UpdateOverlaySelectionHighlight();
                // A second attempt is queued for the next dispatcher pass in case the list is
                // repopulated after the capture swap; it runs after the suppression flags are
                // lowered.
                _ = DispatcherQueue.TryEnqueue(() =>
                {
                    if (CaptrEventsList?.Items?.Count > selectedIndex)
                    {
                        EnsureListBoxSelection(new ListBoxSelectionRequest
                        {
                            ListBox = CaptrEventsList,
                            Index = selectedIndex
                        });
                        _selectedEventIndex = CaptrEventsList.SelectedIndex;
                        UpdateOverlaySelectionHighlight();
                    }
                });
            }

            ResetSelectionSuppressionFlags();
        }

        private void ClearDraggedEventState()
        {
            _draggedEvents = null;
            _draggedCaptureId = null;
        }

        private void ResetSelectionSuppressionFlags()
        {
            _suppressEventSelectionChanged = false;
            _suppressAutoEventSelection = false;
        }

        private void SelectFirstEventCore()
        {
            if (CaptrEventsList is null)
            {
                return;
            }

            // When the list has items, the first is selected and the overlays follow at once.
            if (TrySelectFirstItem(CaptrEventsList))
            {
                UpdateSelectedEventIndexAndOverlays();
                return;
            }

            // An empty list gets a cleared selection and one deferred retry for items that arrive
            // later; the update straight after it makes the overlays reflect the cleared state
            // now.
            CaptrEventsList.SelectedIndex = -1;
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                _ = TrySelectFirstItem(CaptrEventsList);
                UpdateSelectedEventIndexAndOverlays();
            });
            UpdateSelectedEventIndexAndOverlays();
        }

        private bool TrySelectFirstItem(ListBox listBox)
        {
            // A list with zero items is not selected; otherwise the first item is selected through
            // EnsureListBoxSelection.
            if (listBox.Items?.Count <= 0)
            {
                return false;
            }

            EnsureListBoxSelection(new ListBoxSelectionRequest
            {
                ListBox = listBox,
                Index = 0
            });
            return true;
        }

        private void UpdateSelectedEventIndexAndOverlays()
        {
            // A missing event list counts as no selection, -1.
            _selectedEventIndex = CaptrEventsList?.SelectedIndex ?? -1;
            UpdateOverlays();
        }

        private static void SelectListBoxIndex(ListBoxIndexSelectionRequest request)
        {
            var listBox = request.ListBox;
            var index = request.Index;
            listBox.SelectedIndex = index;
            // An out-of-range index leaves SelectedItem null, so scrolling happens only when an
            // item was actually selected.
            if (listBox.SelectedItem != null)
            {
                listBox.ScrollIntoView(listBox.SelectedItem);
            }
        }

        private static bool TryMarkListBoxItemSelected(ListBoxIndexSelectionRequest request)
        {
            var listBox = request.ListBox;
            var index = request.Index;
            // ContainerFromIndex returns null for items whose container has not been generated
            // yet, and the method then reports failure.
            if (listBox.ContainerFromIndex(index) is not ListBoxItem item)
            {
                return false;
            }

            item.IsSelected = true;
            return true;
        }


        private void SubscribeBuddyEvents()
        {
            // Each subscription here is removed by UnsubscribeBuddyEvents; the two methods must
            // list the same handlers or a handler stays attached or is added twice.
            _recorderBuddyService.StopRequested += OnBuddyStopRequestedAsync;
            _recorderBuddyService.PauseToggleRequested += OnBuddyPauseToggle;
            _recorderBuddyService.ManualCaptureRequested += OnBuddyManualCaptureAsync;
            _recorderBuddyService.ObservationRequested += OnBuddyObservationAsync;
        }

        private void UnsubscribeBuddyEvents()
        {
            _recorderBuddyService.StopRequested -= OnBuddyStopRequestedAsync;
            _recorderBuddyService.PauseToggleRequested -= OnBuddyPauseToggle;
            _recorderBuddyService.ManualCaptureRequested -= OnBuddyManualCaptureAsync;
            _recorderBuddyService.ObservationRequested -= OnBuddyObservationAsync;
        }

        private async void OnBuddyStopRequestedAsync()
        {
            // A stop request while nothing is recording is ignored.
            if (!_recordingService.IsRecording)
            {
                return;
            }

            // The stop time handed to the recording service is 250 ms earlier than now.
            _recordingService.PrepareToStop(DateTime.UtcNow.AddMilliseconds(-250));
            await StopRecordingAsync();
        }

        private void OnBuddyPauseToggle()
        {
            // The flag is flipped once and then copied to the buddy state, the buddy's visual and
            // the header, so all of them agree.
            var paused = !_captureState.IsPaused;
            _captureState.IsPaused = paused;
            _recorderBuddyState.IsPaused = paused;
            _recorderBuddyService.UpdatePauseVisual(paused);
            Header.SetStatus(paused ? "Paused" : "Recording...");
        }

        private async void OnBuddyManualCaptureAsync()
        {
            await _recordingService.CaptureManualFrameAsync();
        }

        private async void OnBuddyObservationAsync(string text)
        {
            // The count is raised first, so the first observation is numbered 1; the event is
            // recorded before the manual frame is captured.
            _recorderBuddyState.ObservationCount++;
            _eventService.RecordEvent(new ValbeRia.Services.EventRecordRequest
            {
                Description = $"Observation #{_recorderBuddyState.ObservationCount}: {text}"
            });
            await _recordingService.CaptureManualFrameAsync();
        }


        private async void OnWindowActivatedAsync(object sender, WindowActivatedEventArgs e)
        {
            LogCapture($"OnWindowActivated. State={e.WindowActivationState} IsRecording={_recordingService.IsRecording} AwaitingStop={_awaitingStopOnActivate}");
            // Activation stops recording only while recording and while a stop on activation is
            // awaited.
            if (!CanStopOnActivate())
            {
                return;
            }

            if (!IsActivationState(new ActivationStateRequest { State = e.WindowActivationState }))
            {
                return;
            }

            if (IsWithinActivationCooldown())
            {
                LogCapture("OnWindowActivated ignored due to cooldown.");
                return;
            }

            LogCapture("OnWindowActivated triggering stop.");
            // The awaiting flag is cleared before awaiting the stop, so another activation during
            // the await fails CanStopOnActivate and cannot start a second stop.
            _awaitingStopOnActivate = false;
            _recordingService.PrepareToStop(DateTime.UtcNow.AddMilliseconds(-250));
            await StopRecordingAsync();
        }

        private bool CanStopOnActivate()
        {
            return _recordingService.IsRecording && _awaitingStopOnActivate;
        }

        private static bool IsActivationState(ActivationStateRequest request)
        {
            var state = request.State;
            // Only code and pointer activation count; deactivation never triggers a stop.
            return state == WindowActivationState.CodeActivated || state == WindowActivationState.PointerActivated;
        }

        private bool IsWithinActivationCooldown()
        {
            // Activations within 400 ms of recording start are ignored; one 300 ms after the start
            // does nothing.
            return (DateTime.UtcNow - _recordingStartedAt).TotalMilliseconds < 400;
        }

        private async void OnRecordAsync(object sender, RoutedEventArgs e)
        {
            // When idle the button opens the app picker; while recording it only points the user
            // to the buddy for stopping.
            if (!_recordingService.IsRecording)
            {
                ShowAppPicker();
                return;
            }
            Header.SetStatus("Recording... use Recorder Buddy to stop.");
        }

        private void ShowAppPicker()
        {
            _appWindows.Clear();
            _appPickerItems.Clear();
            ResetAppPickerSelectionVisualState();
            _showDuplicateAppTargets = false;
            if (_appPickerShowDuplicatesCheckBox is not null)
            {
                _appPickerShowDuplicatesCheckBox.IsChecked = false;
            }
            // The desktop entry has a zero handle and is put first so RefreshAppPickerItems keeps
            // it at the top.
            var desktopItem = new WindowListItem(IntPtr.Zero, "Desktop", "All apps", _desktopIconUri, true);
            _appWindows.Add(desktopItem);
            RefreshAppPickerItems();
            _selectedAppWindow = null;
            if (_appPickerStartButton is not null)
            {
                // Start stays disabled until the user picks a target from the refreshed list.
                _appPickerStartButton.IsEnabled = false;
            }
            if (_appPickerOverlay is not null)
            {
                _appPickerOverlay.Visibility = Visibility.Visible;
            }
            if (_appPickerBuddyCheckBox is not null)
            {
                // The buddy checkbox opens showing the current buddy setting.
                _appPickerBuddyCheckBox.IsChecked = _recorderBuddyState.IsEnabled;
            }
        }

        private static void LogCapture(string message)
        {
            LogCapture(new CaptureLogRequest
            {
                Message = message
            });
        }

        private void RefreshAppPickerItems()
        {
            // The desktop entry is reused when it is already first and rebuilt otherwise, so it
            // always heads both lists.
            var desktopItem = _appWindows.Count > 0 && _appWindows[0].IsDesktop
                ? _appWindows[0]
                : new WindowListItem(IntPtr.Zero, "Desktop", "All apps", _desktopIconUri, true);
            _appWindows.Clear();
            _appPickerItems.Clear();
            _appWindows.Add(desktopItem);
            _appPickerItems.Add(desktopItem);
            // The picker passes this window's handle and the duplicate setting to the window list
            // service; both lists receive the same items in the same order.
            var items = _windowListService.GetOpenWindows(_windowService.Hwnd, _showDuplicateAppTargets);
            foreach (var item in items)
            {
                _appWindows.Add(item);
                _appPickerItems.Add(item);
            }
        }

        private void OnShowDuplicateTargetsChanged(object sender, RoutedEventArgs e)
        {
            if (_appPickerShowDuplicatesCheckBox is not null)
            {
                // The setting is stored even while the picker is hidden, so the next refresh uses
                // it.
                _showDuplicateAppTargets = _appPickerShowDuplicatesCheckBox.IsChecked == true;
            }

            if (_appPickerOverlay is null || _appPickerOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            RefreshAppPickerItems();
            // Rebuilding replaces the listed items, so the previous pick and its highlight are
            // dropped and Start is disabled again.
            _selectedAppWindow = null;
            ResetAppPickerSelectionVisualState();

            if (_appPickerStartButton is not null)
            {
                _appPickerStartButton.IsEnabled = false;
            }
        }

        private void ResetAppPickerSelectionVisualState()
        {
            if (_selectedAppPickerItemBorder is not null)
            {
                // The highlighted item's border is restored to the default brush and its
                // background removed before the reference is dropped.
                _selectedAppPickerItemBorder.BorderBrush = _appPickerDefaultBorderBrush;
                _selectedAppPickerItemBorder.Background = null;
            }
            _selectedAppPickerItemBorder = null;
        }
    }
}
