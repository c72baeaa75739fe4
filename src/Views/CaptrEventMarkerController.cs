/*
 * Lets the user drag event markers across a letterboxed screenshot preview and stores each
 * position as normalized coordinates on the selected capture. A press on a marker starts a drag.
 * Pointer moves on the marker or the overlay canvas write the new position into a private copy of
 * the event list, and a release commits that copy back into the view model as a new capture entry.
 * A press and release without movement switches to a sticky drag, where the marker follows the
 * pointer until a later release. The controller also runs one looping opacity pulse on the active
 * marker, and uses suppression flags so the page can ignore list selection changes that the
 * controller causes itself.
 */
using System.Linq;
using Windows.Foundation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;

namespace ValbeRia.Views;

internal sealed class CaptrEventMarkerController(
    ViewModels.MainPageViewModel viewModel,
    Image focusedImage,
    Canvas overlayCanvas,
    ListBox eventsList,
    DispatcherQueue dispatcherQueue)
{
    private readonly ViewModels.MainPageViewModel _viewModel = viewModel;
    private readonly Image _focusedImage = focusedImage;
    private readonly Canvas _overlayCanvas = overlayCanvas;
    private readonly ListBox _eventsList = eventsList;
    private readonly DispatcherQueue _dispatcherQueue = dispatcherQueue;

    /// <summary>
    /// Set on a marker press and cleared when the drag is committed or the selection changes, so
    /// moves outside a drag are ignored.
    /// </summary>
    private bool _isDraggingEvent;
    /// <summary>
    /// Set when a marker is pressed and released without moving, so overlay moves keep updating the
    /// position and overlay releases are ignored.
    /// </summary>
    private bool _isStickyDrag;
    private bool _dragMovedSincePress;
    private bool _toggleStickyOnRelease;
    /// <summary>
    /// An uncommitted copy of the selected capture's events during a drag. It is only valid while
    /// _draggedCaptureId matches the capture it was built from.
    /// </summary>
    private List<States.CaptureEventEntry>? _draggedEvents;
    private string? _draggedCaptureId;
    private Grid? _draggedMarker;
    private Grid? _activePulseMarker;
    private int _activePulseEventIndex = -1;

    public int SelectedEventIndex { get; set; } = -1;
    public bool SuppressEventSelectionChanged { get; set; }
    public bool SuppressAutoEventSelection { get; set; }

    public int ActivePulseEventIndex => _activePulseEventIndex;

    public bool IsDraggingEventSelectionChange()
    {
        return _isDraggingEvent;
    }

    /// <summary>
    /// Clears drag state when another capture is shown, so a half-finished drag is never committed
    /// to it. SelectedEventIndex and _draggedMarker are left as they are.
    /// </summary>
    public void ResetForCaptureChange()
    {
        _isStickyDrag = false;
        _isDraggingEvent = false;
        _dragMovedSincePress = false;
        _toggleStickyOnRelease = false;
        _draggedEvents = null;
        _draggedCaptureId = null;
    }

    /// <summary>
    /// Lets the page draw the in-progress positions instead of the view model's events. It succeeds
    /// only for the capture the drag list was built from.
    /// </summary>
    public bool TryGetDraggedEvents(string captureId, out IReadOnlyList<States.CaptureEventEntry>? events)
    {
        if (_draggedEvents != null && string.Equals(_draggedCaptureId, captureId, StringComparison.Ordinal))
        {
            events = _draggedEvents;
            return true;
        }

        events = null;
        return false;
    }

    /// <summary>
    /// Any list selection that reaches here ends the current drag and drops uncommitted moves. This
    /// is why the controller raises SuppressEventSelectionChanged around its own selection changes.
    /// </summary>
    public void HandleEventSelectionChanged(int selectedIndex)
    {
        SelectedEventIndex = selectedIndex;
        _isDraggingEvent = false;
        _isStickyDrag = false;
        _dragMovedSincePress = false;
        _toggleStickyOnRelease = false;
        _draggedEvents = null;
        _draggedCaptureId = null;
        _draggedMarker = null;
    }

    public void OnEventMarkerPointerPressed(EventMarkerPointerPressedRequest request)
    {
        var grid = request.Grid;
        var index = request.Index;
        var e = request.EventArgs;
        _isDraggingEvent = false;
        _dragMovedSincePress = false;
        // A press during a sticky drag marks its release as the one that ends it.
        _toggleStickyOnRelease = _isStickyDrag;
        SelectedEventIndex = index;
        _isStickyDrag = false;
        _isDraggingEvent = true;
        _draggedMarker = grid;
        // The flag is raised before EnsureListSelection changes the list, so the page can tell
        // this selection change apart from a user's. Otherwise HandleEventSelectionChanged would
        // end the drag that was just started.
        SuppressEventSelectionChanged = true;
        request.EnsureListSelection(index);
        // The flag is cleared on a later dispatcher pass, after the selection work already queued
        // has run.
        _dispatcherQueue.TryEnqueue(() =>
        {
            SuppressEventSelectionChanged = false;
        });
        request.UpdateOverlaySelectionHighlight();
        // Captures the pointer on both the marker and the overlay canvas, so moves and the release
        // still arrive when the pointer leaves the small marker.
        grid.CapturePointer(e.Pointer);
        CaptureOverlayPointer(e.Pointer);
        e.Handled = true;
    }

    public void OnEventMarkerPointerMoved(PointerRoutedEventArgs e)
    {
        if (!CanHandleEventMarkerPointerMove()) return;
        HandleDragMove(e);
    }

    private bool CanHandleEventMarkerPointerMove()
    {
        if (!_isDraggingEvent) return false;
        if (SelectedEventIndex < 0) return false;
        if (_overlayCanvas == null) return false;
        return true;
    }

    public void OnEventMarkerPointerReleased(UIElement? element, PointerRoutedEventArgs e, Action updateOverlays, Action updateOverlaySelectionHighlight)
    {
        element?.ReleasePointerCaptures();
        if (_toggleStickyOnRelease)
        {
            CommitDraggedEvents(updateOverlaySelectionHighlight);
            _isStickyDrag = false;
            _isDraggingEvent = false;
            _dragMovedSincePress = false;
            _toggleStickyOnRelease = false;
            SuppressEventSelectionChanged = false;
            _draggedMarker = null;
            updateOverlays();
            ReleaseOverlayPointerCapture();
            return;
        }

        // A press and release without movement does not commit anything. It turns into a sticky
        // drag, keeps _isDraggingEvent set and re-captures the overlay so later moves go on
        // updating the marker.
        if (_isDraggingEvent)
        {
            if (_dragMovedSincePress)
            {
                CommitDraggedEvents(updateOverlaySelectionHighlight);
                _isDraggingEvent = false;
                _dragMovedSincePress = false;
                SuppressEventSelectionChanged = false;
                _draggedMarker = null;
                updateOverlays();
                ReleaseOverlayPointerCapture();
            }
            else
            {
                _isStickyDrag = true;
                _isDraggingEvent = true;
                CaptureOverlayPointer(e.Pointer);
            }
        }

        if (!_isDraggingEvent)
        {
            SuppressEventSelectionChanged = false;
            updateOverlays();
        }
    }

    public void OnOverlayPointerMoved(PointerRoutedEventArgs e)
    {
        if (!CanHandleOverlayPointerMove()) return;
        HandleDragMove(e);
    }

    private bool CanHandleOverlayPointerMove()
    {
        if (!_isStickyDrag && !_isDraggingEvent) return false;
        if (SelectedEventIndex < 0) return false;
        if (_overlayCanvas == null) return false;
        return true;
    }

    public void OnOverlayPointerReleased(PointerRoutedEventArgs e, Action updateOverlays, Action updateOverlaySelectionHighlight)
    {
        // During a sticky drag the overlay release is ignored, so the marker release handler
        // decides when the drag ends.
        if (_isStickyDrag || _toggleStickyOnRelease) return;

        if (_isDraggingEvent)
        {
            CommitDraggedEvents(updateOverlaySelectionHighlight);
            _isDraggingEvent = false;
            _dragMovedSincePress = false;
            SuppressEventSelectionChanged = false;
            _draggedMarker = null;
            updateOverlays();
            ReleaseOverlayPointerCapture();
        }
    }

    public void SetActivePulseMarker(int index, Grid? marker)
    {
        // The old marker is stopped only when it differs from the new one. Passing the same marker
        // again just calls Begin on its cached storyboard.
        if (_activePulseMarker != null && _activePulseMarker != marker)
        {
            SetMarkerPulse(_activePulseMarker, false);
        }

        _activePulseEventIndex = index;
        _activePulseMarker = marker;
        SetMarkerPulse(marker, true);
    }

    public static void SetMarkerPulse(Grid? marker, bool isActive)
    {
        if (isActive)
        {
            GetOrCreatePulseStoryboard(marker!).Begin();
            return;
        }

        // Stopping the storyboard returns control of Opacity to the element, and Opacity is then
        // set back to full so the marker does not stay dimmed.
        StopPulseStoryboard(marker!);
        marker!.Opacity = 1;
    }

    /// <summary>
    /// Caches one storyboard per marker in its Resources under "PulseStoryboard", so repeated
    /// activations reuse it instead of stacking animations. Opacity goes from 1 to 0.5 in one
    /// second and back, giving a two-second cycle that repeats forever.
    /// </summary>
    private static Storyboard GetOrCreatePulseStoryboard(Grid marker)
    {
        if (marker.Resources.TryGetValue("PulseStoryboard", out var existing) &&
            existing is Storyboard existingStoryboard)
        {
            return existingStoryboard;
        }

        var storyboard = new Storyboard
        {
            RepeatBehavior = RepeatBehavior.Forever
        };

        var fade = new DoubleAnimation
        {
            From = 1,
            To = 0.5,
            Duration = new Duration(TimeSpan.FromSeconds(1.0)),
            AutoReverse = true
        };
        Storyboard.SetTarget(fade, marker);
        Storyboard.SetTargetProperty(fade, "Opacity");

        storyboard.Children.Add(fade);
        marker.Resources["PulseStoryboard"] = storyboard;
        return storyboard;
    }

    private static void StopPulseStoryboard(Grid marker)
    {
        if (!marker.Resources.TryGetValue("PulseStoryboard", out var existing))
        {
            return;
        }

        if (existing is Storyboard storyboard)
        {
            storyboard.Stop();
        }
    }

    public void ReleaseOverlayPointerCapture()
    {
        _overlayCanvas?.ReleasePointerCaptures();
    }

    private void CaptureOverlayPointer(Pointer pointer)
    {
        _overlayCanvas?.CapturePointer(pointer);
    }

    /// <summary>
    /// Bundles the press data with page callbacks: EnsureListSelection selects the list row, and
    /// UpdateOverlaySelectionHighlight redraws the highlight.
    /// </summary>
    public sealed class EventMarkerPointerPressedRequest
    {
        public required Grid Grid { get; init; }
        public required int Index { get; init; }
        public required PointerRoutedEventArgs EventArgs { get; init; }
        public required Action<int> EnsureListSelection { get; init; }
        public required Action UpdateOverlaySelectionHighlight { get; init; }
    }

    private void HandleDragMove(PointerRoutedEventArgs e)
    {
        if (_overlayCanvas == null) return;

        var point = e.GetCurrentPoint(_overlayCanvas);
        // In a press-drag, moves without the left button held are ignored, so a missed release
        // can't keep moving the marker; a sticky drag follows the pointer with no button held.
        if (_isDraggingEvent && !_isStickyDrag && !point.Properties.IsLeftButtonPressed) return;

        var pos = point.Position;
        if (!TryGetNormalizedPoint(pos, out var nx, out var ny)) return;

        _dragMovedSincePress = true;
        UpdateSelectedEventPosition(nx, ny);

        // The marker follows the raw pointer, centred by half its size, while the stored event
        // uses the clamped normalized value.
        if (_draggedMarker is not null)
        {
            Canvas.SetLeft(_draggedMarker, pos.X - _draggedMarker.Width / 2);
            Canvas.SetTop(_draggedMarker, pos.Y - _draggedMarker.Height / 2);
        }
    }

    /// <summary>
    /// Maps a canvas point into 0..1 over the shown image area and clamps points that fall in the
    /// letterbox bars. With an 800×600 preview and a 1920×1080 screen, the image fills 800×450 at
    /// offset (0, 75). The point (400, 300) gives (0.5, 0.5), and y = 50 gives a negative value
    /// that is clamped to 0.
    /// </summary>
    private bool TryGetNormalizedPoint(Point point, out double normalizedX, out double normalizedY)
    {
        normalizedX = -1;
        normalizedY = -1;

        if (!TryGetNormalizationContext(out var context)) return false;

        var nx = (point.X - context.OffsetX) / context.DisplayW;
        var ny = (point.Y - context.OffsetY) / context.DisplayH;
        if (double.IsNaN(nx) || double.IsNaN(ny)) return false;

        normalizedX = Math.Clamp(nx, 0, 1);
        normalizedY = Math.Clamp(ny, 0, 1);
        return true;
    }

    private bool TryGetNormalizationContext(out PointNormalizationContext context)
    {
        context = default;
        if (_focusedImage == null) return false;

        var previewW = _focusedImage.ActualWidth;
        var previewH = _focusedImage.ActualHeight;
        if (previewW <= 0 || previewH <= 0) return false;

        var selected = _viewModel.SelectedCapture;
        if (selected is null) return false;

        // If a capture has no positive screen size, the preview size is used instead, which gives
        // a scale of 1 and zero offsets.
        var screenW = selected.ScreenWidth > 0 ? selected.ScreenWidth : previewW;
        var screenH = selected.ScreenHeight > 0 ? selected.ScreenHeight : previewH;

        // Uniform scaling fits the whole screenshot inside the preview, and the leftover space is
        // split evenly as the offsets.
        var scale = Math.Min(previewW / screenW, previewH / screenH);
        var displayW = screenW * scale;
        var displayH = screenH * scale;

        context = new PointNormalizationContext
        {
            DisplayW = displayW,
            DisplayH = displayH,
            OffsetX = (previewW - displayW) / 2,
            OffsetY = (previewH - displayH) / 2
        };
        return true;
    }

    private readonly struct PointNormalizationContext
    {
        public required double DisplayW { get; init; }
        public required double DisplayH { get; init; }
        public required double OffsetX { get; init; }
        public required double OffsetY { get; init; }
    }

    private void UpdateSelectedEventPosition(double normalizedX, double normalizedY)
    {
        if (SelectedEventIndex < 0) return;
        var selected = _viewModel.SelectedCapture;
        if (selected is null) return;
        // Works on a copy of the events, so the view model does not change until
        // CommitDraggedEvents runs. The record `with` copy sets ScreenX and ScreenY to -1
        // alongside the new normalized values.
        var list = selected.Events.ToList();
        if (SelectedEventIndex >= list.Count) return;

        var updated = list[SelectedEventIndex] with
        {
            NormalizedX = normalizedX,
            NormalizedY = normalizedY,
            ScreenX = -1,
            ScreenY = -1
        };
        list[SelectedEventIndex] = updated;
        _draggedEvents = list;
        _draggedCaptureId = selected.Id;
    }

    /// <summary>
    /// Writes the drag list back as a new capture entry, both into Captures and as SelectedCapture.
    /// Both suppression flags are raised before SelectedCapture is assigned, so selection changes
    /// caused by that assignment can be ignored. The index is saved before drag state is cleared so
    /// the selection can be restored afterwards.
    /// </summary>
    private void CommitDraggedEvents(Action updateOverlaySelectionHighlight)
    {
        if (!TryBuildUpdatedCapture(out var updated) || updated is null) return;

        ReplaceCapture(updated);

        SuppressEventSelectionChanged = true;
        SuppressAutoEventSelection = true;
        _viewModel.SelectedCapture = updated;
        var selectedIndex = SelectedEventIndex;
        _draggedEvents = null;
        _draggedCaptureId = null;
        RestoreSelectionAfterCommit(selectedIndex, updateOverlaySelectionHighlight);
    }

    private bool TryBuildUpdatedCapture(out States.CaptureEntry? updated)
    {
        updated = null;
        var selected = _viewModel.SelectedCapture;
        if (selected is null)
        {
            _draggedEvents = null;
            _draggedCaptureId = null;
            return false;
        }

        if (_draggedEvents is null)
        {
            _draggedCaptureId = null;
            return false;
        }

        // The drag list is thrown away if the selected capture changed after the drag began, so
        // events are never grafted onto a different capture.
        if (_draggedCaptureId != selected.Id)
        {
            _draggedEvents = null;
            _draggedCaptureId = null;
            return false;
        }

        // Every field is copied from the current capture, and only the events are replaced by the
        // dragged list.
        updated = new States.CaptureEntry(
            selected.Id,
            selected.Timestamp,
            selected.ImagePath,
            selected.ThumbPath,
            selected.ScreenWidth,
            selected.ScreenHeight,
            selected.ScreenLeft,
            selected.ScreenTop,
            selected.CpuPercent,
            selected.RamPercent,
            selected.GpuPercent,
            _draggedEvents);

        return true;
    }

    /// <summary>
    /// Replaces only the first entry with the same Id. If no entry matches, Captures is left
    /// unchanged.
    /// </summary>
    private void ReplaceCapture(States.CaptureEntry updated)
    {
        for (int i = 0; i < _viewModel.Captures.Count; i++)
        {
            if (_viewModel.Captures[i].Id == updated.Id)
            {
                _viewModel.Captures[i] = updated;
                return;
            }
        }
    }

    /// <summary>
    /// Re-selects the event row on a later dispatcher pass, so it runs after the list has been
    /// rebuilt for the new capture. UpdateLayout runs before ScrollIntoView so the new items are
    /// ready. The suppression flags are cleared in every case, right away when there is nothing to
    /// restore.
    /// </summary>
    private void RestoreSelectionAfterCommit(int selectedIndex, Action updateOverlaySelectionHighlight)
    {
        if (_eventsList != null && selectedIndex >= 0)
        {
            _dispatcherQueue.TryEnqueue(() =>
            {
                if (_eventsList.Items?.Count > selectedIndex)
                {
                    _eventsList.UpdateLayout();
                    _eventsList.SelectedIndex = selectedIndex;
                    _eventsList.ScrollIntoView(_eventsList.SelectedItem);
                    SelectedEventIndex = selectedIndex;
                    updateOverlaySelectionHighlight();
                }
                SuppressEventSelectionChanged = false;
                SuppressAutoEventSelection = false;
            });
            return;
        }

        SuppressEventSelectionChanged = false;
        SuppressAutoEventSelection = false;
    }
}
