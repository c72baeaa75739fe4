/*
 * Runs the mind-map board on the main page and gathers or restores the saved session of all the
 * tools. Each node is drawn as a Border whose Tag is its MaprNode, stored in _maprNodeElements by
 * node Id, and each parent-child link is a Line on _maprLinkCanvas, tracked in _maprLinks. A
 * pointer press selects a node and starts a drag, moves reposition it and redraw its links, and
 * release ends the drag through the shared _draggingMaprNode field. Deleting detaches the selected
 * node from its parent, then removes the links and elements of its whole subtree. Shift+wheel
 * zooms by changing the zoom slider, whose change handler animates a ScaleTransform on the
 * canvas's parent Grid.
 */
using System.Collections.Generic;
using ValbeRia.States;
using ValbeRia.Services;
using ValbeRia.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.System;

namespace ValbeRia.Views;

public partial class MainPage
{
    /// <summary>
    /// Only links whose ChildId is the node are switched, so this shows or hides the line coming
    /// into the node from its parent; lines going out to its own children are left as they are.
    /// </summary>
    private void SetMaprChildLinkVisibility(MaprLinkVisibilityRequest request)
    {
        foreach (var link in _maprLinks.Where(link => link.ChildId == request.NodeId))
            link.Line.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetMaprChildSubtreeVisibility(MaprSubtreeVisibilityRequest request)
    {
        // Showing a collapsed child does nothing at all, so neither the child nor its descendants
        // are revealed. Past this check, the flag passed below equals request.IsVisible.
        if (request.IsVisible && request.Child.IsCollapsed)
            return;
        SetMaprSubtreeVisibility(request.Child, request.IsVisible && !request.Child.IsCollapsed);
    }

    /// <summary>
    /// When no button is passed in, it is looked up from the node's element; if none is found,
    /// nothing changes.
    /// </summary>
    private void UpdateMaprCollapseButton(MaprNode node, Button? collapseButton = null)
    {
        collapseButton ??= FindMaprCollapseButton(node.Id);
        if (collapseButton is null)
        {
            return;
        }
        // The button appears only from three children up: a node with two children gets no
        // collapse button.
        collapseButton.Visibility = node.Children.Count >= 3 ? Visibility.Visible : Visibility.Collapsed;
        collapseButton.Content = node.IsCollapsed ? "+" : "–";
    }

    /// <summary>
    /// Relies on the collapse button being the last Button inside the Grid that is the node
    /// Border's Child. Returns null when the node has no element or the element has another shape.
    /// </summary>
    private Button? FindMaprCollapseButton(Guid nodeId)
    {
        if (_maprNodeElements.TryGetValue(nodeId, out var nodeElement)
            && nodeElement is Border border
            && border.Child is Grid grid)
        {
            return grid.Children.OfType<Button>().LastOrDefault();
        }

        return null;
    }

    private void OnMaprNodePointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Selection happens for any press on a node, even on its TextBox or Button. Focus then
        // moves to the scroll viewer so the press does not leave keyboard input with the node's
        // controls.
        if (sender is Border borderWithNode && borderWithNode.Tag is MaprNode selectableNode)
        {
            _selectedMaprNode = selectableNode;
            UpdateMaprNodeSelectionVisuals();
            _maprScrollViewer?.Focus(FocusState.Programmatic);
        }

        // Presses on a text box or button never start a drag, so editing text and clicking the
        // node's buttons still work.
        if (e.OriginalSource is TextBox || e.OriginalSource is Button)
        {
            return;
        }

        if (sender is not Border border || border.Tag is not MaprNode node)
        {
            return;
        }

        // The drag stores the pointer start in canvas coordinates and the node's start position.
        // Capturing the pointer keeps move events arriving even when the pointer leaves the
        // Border.
        _draggingMaprNode = node;
        _maprDragStart = e.GetCurrentPoint(_maprCanvas).Position;
        _maprNodeDragStart = node.Position;
        border.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnMaprNodePointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_draggingMaprNode is null || _maprCanvas is null)
        {
            return;
        }

        // New position is node start plus pointer travel. Example: pointer started at (100,50)
        // with the node at (300,200); pointer now at (130,40) gives delta (30,-10) and node
        // position (330,190).
        var currentPosition = e.GetCurrentPoint(_maprCanvas).Position;
        var delta = new Point(currentPosition.X - _maprDragStart.X, currentPosition.Y - _maprDragStart.Y);
        var nextPosition = new Point(_maprNodeDragStart.X + delta.X, _maprNodeDragStart.Y + delta.Y);

        // Both the model position and the element's Canvas position are set, so they stay in step
        // during the drag.
        _draggingMaprNode.Position = nextPosition;
        if (_maprNodeElements.TryGetValue(_draggingMaprNode.Id, out var element))
        {
            Canvas.SetLeft(element, nextPosition.X);
            Canvas.SetTop(element, nextPosition.Y);
        }

        UpdateMaprLinksForNode(_draggingMaprNode);
    }

    private void OnMaprNodePointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Border element)
        {
            element.ReleasePointerCaptures();
        }

        // The drag ends even when the sender is not a Border.
        _draggingMaprNode = null;
    }

    /// <summary>
    /// Repaints every node Border on each call: the selected one gets a white 3px border, all
    /// others a 2px border in the same color as CreateMaprAccentBrush. Nodes are matched by Id, not
    /// by reference.
    /// </summary>
    private void UpdateMaprNodeSelectionVisuals()
    {
        foreach (var border in _maprNodeElements.Values.OfType<Border>())
        {
            if (border.Tag is not MaprNode node)
                continue;

            var isSelected = _selectedMaprNode is not null && node.Id == _selectedMaprNode.Id;
            border.BorderBrush = isSelected ? new SolidColorBrush(Colors.White) : new SolidColorBrush(ColorHelper.FromArgb(255, 255, 59, 48));
            border.BorderThickness = isSelected ? new Thickness(3) : new Thickness(2);
        }
    }

    private void OnMaprSurfaceKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Delete && e.Key != VirtualKey.Back)
            return;

        // The root node can never be deleted from the keyboard.
        if (_selectedMaprNode is null || ReferenceEquals(_selectedMaprNode, _maprRoot))
            return;

        // While a TextBox has focus, Delete and Backspace are left to the text box for editing.
        if (FocusManager.GetFocusedElement(XamlRoot) is TextBox)
            return;

        DeleteSelectedMaprNode();
        e.Handled = true;
    }

    /// <summary>
    /// Order matters: the node is removed from its parent's Children first so the parent's collapse
    /// button is refreshed. The subtree is still intact through the node's own Children, so
    /// collecting ids afterwards still finds every descendant. ToHashSet runs the lazy walk once
    /// before anything is removed.
    /// </summary>
    private void DeleteSelectedMaprNode()
    {
        if (!TryGetDeletableSelectedMaprNode(out var selected))
            return;

        DetachMaprNodeFromParent(selected);

        var idsToDelete = CollectMaprSubtreeIds(selected).ToHashSet();
        RemoveMaprLinks(idsToDelete);
        RemoveMaprNodes(idsToDelete);
        ClearMaprNodeSelection();
    }

    private bool TryGetDeletableSelectedMaprNode(out MaprNode selected)
    {
        // On a false result the out value is null!, so callers must use it only when the method
        // returns true.
        selected = null!;

        if (_selectedMaprNode is null)
            return false;

        // Deletion needs both canvases, since links and node elements are removed from them.
        if (_maprCanvas is null || _maprLinkCanvas is null)
            return false;

        if (ReferenceEquals(_selectedMaprNode, _maprRoot))
            return false;

        selected = _selectedMaprNode;
        return true;
    }

    private void DetachMaprNodeFromParent(MaprNode selected)
    {
        // A node without ParentId, or whose parent has no element on the board, is left in place
        // in the model.
        if (selected.ParentId is not { } parentId)
            return;

        if (!TryFindMaprNode(parentId, out var parent))
            return;

        // Removes every child with the selected node's Id, not just the first match.
        parent!.Children.RemoveAll(node => node.Id == selected.Id);
        UpdateMaprCollapseButton(parent);
    }

    private void RemoveMaprLinks(HashSet<Guid> idsToDelete)
    {
        if (_maprLinkCanvas is null)
            return;

        // ToList takes a snapshot because _maprLinks is changed inside the loop. A link is removed
        // when either end is in the set, which includes the line from the surviving parent into
        // the deleted node.
        foreach (var link in _maprLinks.Where(link => idsToDelete.Contains(link.ParentId) || idsToDelete.Contains(link.ChildId)).ToList())
        {
            _maprLinkCanvas.Children.Remove(link.Line);
            _maprLinks.Remove(link);
        }
    }

    private void RemoveMaprNodes(HashSet<Guid> idsToDelete)
    {
        if (_maprCanvas is null)
            return;

        // Ids with no element, such as nodes never drawn, are skipped.
        foreach (var id in idsToDelete)
        {
            if (!_maprNodeElements.TryGetValue(id, out var element))
                continue;

            _maprCanvas.Children.Remove(element);
            _maprNodeElements.Remove(id);
        }
    }

    private void ClearMaprNodeSelection()
    {
        _selectedMaprNode = null;
        UpdateMaprNodeSelectionVisuals();
    }

    /// <summary>
    /// Lazy depth-first walk, each node before its children. Example: A with children B (which has
    /// C) and D yields A, B, C, D.
    /// </summary>
    private static IEnumerable<Guid> CollectMaprSubtreeIds(MaprNode node)
    {
        yield return node.Id;
        foreach (var child in node.Children)
        {
            foreach (var id in CollectMaprSubtreeIds(child))
                yield return id;
        }
    }

    /// <summary>
    /// Searches the drawn elements' Tags in a linear scan rather than using the dictionary key, so
    /// a node with no element is never found.
    /// </summary>
    private bool TryFindMaprNode(Guid nodeId, out MaprNode? node)
    {
        node = _maprNodeElements.Values
            .Select(element => element.Tag as MaprNode)
            .FirstOrDefault(candidate => candidate is not null && candidate.Id == nodeId);
        return node is not null;
    }

    private void OnMaprScrollViewerPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not ScrollViewer viewer)
            return;

        // Shift+wheel zoom wins over panning. Plain wheel is left unhandled so the scroll viewer
        // scrolls as usual.
        if (TryHandleMaprShiftWheelZoom(viewer, e))
            return;

        if (!IsCtrlPressed())
            return;

        var delta = e.GetCurrentPoint(viewer).Properties.MouseWheelDelta;
        if (delta == 0)
            return;

        // Wheel up (positive delta) pans left and wheel down pans right by _maprWheelPanStep. Only
        // the left edge is clamped: an offset of 30 with a step of 120 and wheel up gives max(0,
        // -90) = 0. The view jumps without animation.
        var direction = delta > 0 ? -1 : 1;
        var next = Math.Max(0, viewer.HorizontalOffset + direction * _maprWheelPanStep);
        viewer.ChangeView(next, null, null, true);
        e.Handled = true;
    }
    /// <summary>
    /// The section handler only zooms; when Shift is not held the event is left unhandled.
    /// </summary>
    private void OnMaprSectionPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not UIElement host)
            return;

        TryHandleMaprShiftWheelZoom(host, e);
    }

    private bool TryHandleMaprShiftWheelZoom(UIElement hostElement, PointerRoutedEventArgs e)
    {
        // Returning false lets the caller go on to its own wheel handling.
        if (!IsShiftHeld(e))
            return false;

        var delta = e.GetCurrentPoint(hostElement).Properties.MouseWheelDelta;
        if (delta == 0)
            return false;

        ApplyMaprWheelZoom(new MaprWheelZoomRequest { WheelDelta = delta });

        e.Handled = true;
        return true;
    }

    private void ApplyMaprWheelZoom(MaprWheelZoomRequest request)
    {
        if (FindName("MaprZoomSlider") is not Slider slider)
            return;

        // Only the sign of the delta counts, so every wheel event moves one fixed
        // _maprWheelZoomStep. The result is kept between _maprMinZoom and _maprMaxZoom;
        // setting the slider value goes through OnMaprZoomSliderValueChanged to apply the scale.
        var step = request.WheelDelta < 0 ? -_maprWheelZoomStep : _maprWheelZoomStep;
        var next = Math.Clamp(slider.Value + step, _maprMinZoom, _maprMaxZoom);
        slider.Value = next;
    }

    private static bool IsShiftHeld(PointerRoutedEventArgs e)
    {
        // The event's modifier flags are checked first, then the keyboard state of the current
        // thread for Shift, LeftShift and RightShift; any of them down counts.
        if (e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift))
            return true;

        var current = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift);
        if (current.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
            return true;

        var left = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.LeftShift);
        if (left.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
            return true;

        var right = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.RightShift);
        return right.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
    }

    private void OnMaprZoomSliderValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // The scale is applied to the Grid that directly holds _maprCanvas; without that parent
        // nothing is zoomed.
        if (_maprCanvas?.Parent is not Grid content)
            return;

        // Clamped again here, since the slider can be changed by means other than the wheel.
        var zoom = Math.Clamp(e.NewValue, _maprMinZoom, _maprMaxZoom);
        var scaleTransform = content.RenderTransform as ScaleTransform;
        // A ScaleTransform is created on first use and also replaces any other kind of
        // RenderTransform on the Grid.
        if (scaleTransform is null)
        {
            scaleTransform = new ScaleTransform { ScaleX = 1.0, ScaleY = 1.0 };
            content.RenderTransform = scaleTransform;
        }

        // Each change starts a 150 ms ease-out animation of both axes from the current scale to
        // the target.
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var duration = new Duration(TimeSpan.FromMilliseconds(150));

        var scaleXAnim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            To = zoom,
            Duration = duration,
            EasingFunction = easing,
            EnableDependentAnimation = true
        };

        var scaleYAnim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            To = zoom,
            Duration = duration,
            EasingFunction = easing,
            EnableDependentAnimation = true
        };

        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(scaleXAnim, scaleTransform);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(scaleYAnim, scaleTransform);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(scaleXAnim, "ScaleX");
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(scaleYAnim, "ScaleY");

        var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        storyboard.Children.Add(scaleXAnim);
        storyboard.Children.Add(scaleYAnim);
        storyboard.Begin();

        // The label shows the target zoom as a whole percentage: 1.25 becomes "125%".
        if (FindName("MaprZoomValueText") is TextBlock valueText)
            valueText.Text = $"{zoom * 100:0}%";
    }

    private void UpdateMaprLinksForNode(MaprNode node)
    {
        // Every link touching the node at either end is redrawn from center to center; links with
        // an end that has no element are skipped.
        foreach (var link in _maprLinks.Where(link => link.ParentId == node.Id || link.ChildId == node.Id))
        {
            if (!_maprNodeElements.TryGetValue(link.ParentId, out var parentElement) || !_maprNodeElements.TryGetValue(link.ChildId, out var childElement))
                continue;

            var parentCenter = GetMaprNodeCenter(parentElement);
            var childCenter = GetMaprNodeCenter(childElement);
            link.Line.X1 = parentCenter.X;
            link.Line.Y1 = parentCenter.Y;
            link.Line.X2 = childCenter.X;
            link.Line.Y2 = childCenter.Y;
        }
    }

    private static Point GetMaprNodeCenter(FrameworkElement element)
    {
        var left = Canvas.GetLeft(element);
        var top = Canvas.GetTop(element);
        // Until an element has been measured its ActualWidth and ActualHeight are 0, so 240×60 is
        // assumed. Example: left 100, top 40, unmeasured gives center (220, 70).
        var width = element.ActualWidth == 0 ? 240 : element.ActualWidth;
        var height = element.ActualHeight == 0 ? 60 : element.ActualHeight;
        return new Point(left + width / 2, top + height / 2);
    }

    private static Point OffsetMaprPoint(MaprPointOffsetRequest request)
        => new(request.Source.X + request.XOffset, request.Source.Y + request.YOffset);

    /// <summary>
    /// Same color as the unselected node border in UpdateMaprNodeSelectionVisuals.
    /// </summary>
    private static SolidColorBrush CreateMaprAccentBrush()
        => new(ColorHelper.FromArgb(255, 255, 59, 48));

    private void OnMaprNew(object sender, RoutedEventArgs e)
    {
        _eventService.RecordEvent(new EventRecordRequest { Description = "Mapr new clicked" });
        ViewModel.AddMindMap();
        // SaveCurrentMaprState runs before LoadSelectedMaprState so the board's current content is
        // stored before the selected map's state is loaded onto it.
        SaveCurrentMaprState();
        LoadSelectedMaprState();
        QueueMaprViewportCentering();
    }

    private void OnMaprCenterNode(object sender, RoutedEventArgs e)
    {
        CenterMaprViewportOnRoot();
    }

    private async void OnMaprPrintAsync(object sender, RoutedEventArgs e)
    {
        // Export runs only when the Chartr panel is in Mapr mode, MaprSection exists and a root
        // node is present.
        if (ShouldSkipMaprPrint())
            return;

        if (_maprRoot is null)
            return;

        // The file goes in the app's Mapr folder, named from the sanitized map name or "mind-map";
        // a file of the same name is overwritten.
        var outputPath = Path.Combine(AppFolderResolver.CreateAppFolder(AppFolderNames.Mapr), $"{SanitizeFileNameSegment(ViewModel.SelectedMaprMindMap?.Name ?? "mind-map")}.png");
        await SaveMaprSectionAsPngAsync(MaprSection, outputPath);
        _eventService.RecordEvent(new EventRecordRequest
        {
            Description = $"Mapr print exported to {outputPath}",
            ElementName = ViewModel.SelectedMaprMindMap?.Name
        });
    }

    /// <summary>
    /// Replaces each character that a file name may not hold with '_', so a map name such as
    /// "Login/Logout?" becomes "Login_Logout_".
    /// </summary>
    private static string SanitizeFileNameSegment(string segment)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string(segment.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private bool ShouldSkipMaprPrint()
    {
        if (_uiState.CurrentPanel != PanelMode.Chartr)
            return true;

        if (ViewModel.SelectedChartrMode != ChartrMode.Mapr)
            return true;

        return MaprSection is null;
    }

    private static async Task SaveMaprSectionAsPngAsync(FrameworkElement element, string outputPath)
    {
        // Layout is brought up to date first so the render reflects pending changes such as node
        // moves.
        element.UpdateLayout();

        var renderTargetBitmap = new RenderTargetBitmap();
        await renderTargetBitmap.RenderAsync(element);

        var buffer = await renderTargetBitmap.GetPixelsAsync();
        using var stream = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream.AsRandomAccessStream());
        // Pixels come back as BGRA8 with premultiplied alpha at the rendered size and are written
        // at 96 DPI in that same format.
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            (uint)renderTargetBitmap.PixelWidth,
            (uint)renderTargetBitmap.PixelHeight,
            96,
            96,
            buffer.ToArray());
        await encoder.FlushAsync();
    }

    /// <summary>
    /// Builds a snapshot of all the tools for saving. ToList gives each collection its own new
    /// list, and selections are stored as ids. Each mind map takes RootId and Nodes from
    /// _maprMindMapStates; a map with no stored state gets a null RootId and an empty node list,
    /// and stored Nodes are passed on as the same list object.
    /// </summary>
    private MainPage.VelneroSessionState BuildSessionState()
    {
        return new MainPage.VelneroSessionState
        {
            SelectedPanel = _uiState.CurrentPanel,
            SelectedCaptrPanelMode = ViewModel.SelectedCaptrPanelMode,
            SelectedChartrMode = ViewModel.SelectedChartrMode,
            SelectedCybrPanelMode = ViewModel.SelectedCybrPanelMode,
            CybrMode = ViewModel.CybrMode,
            CybrUrl = ViewModel.CybrUrl,
            CybrOfflineFile = ViewModel.CybrOfflineFile,
            CybrOfflinePackagePath = _cybrOfflinePackagePath,
            CybrResultsHtml = ViewModel.CybrResultsHtml,
            CybrOfflineResultsHtml = ViewModel.CybrOfflineResultsHtml,
            TraysrResultsHtml = ViewModel.TraysrResultsHtml,
            TraysrLastScanTimeUtc = ViewModel.TraysrLastScanTimeUtc,
            TraysrTrustScore = ViewModel.TraysrTrustScore,
            HasOnlineCybrResults = _hasOnlineCybrResults,
            HasOfflineCybrResults = _hasOfflineCybrResults,
            IsCybrOnlineIssueView = _isCybrOnlineIssueView,
            IsCybrOfflineIssueView = _isCybrOfflineIssueView,
            Captures = ViewModel.Captures.ToList(),
            SelectedCaptureId = ViewModel.SelectedCapture?.Id,
            Charters = ViewModel.Charters.ToList(),
            TrackrToDo = ViewModel.TrackrToDo.Select(ToTrackrState).ToList(),
            TrackrInProgress = ViewModel.TrackrInProgress.Select(ToTrackrState).ToList(),
            TrackrDone = ViewModel.TrackrDone.Select(ToTrackrState).ToList(),
            InjectrTests = ViewModel.InjectrTests.Select(ToInjectrTestState).ToList(),
            SelectedInjectrTestId = ViewModel.SelectedInjectrTest?.Id,
            InjectrRestMethod = ViewModel.InjectrRestMethod,
            InjectrRestUrl = ViewModel.InjectrRestUrl,
            InjectrRestHeaders = ViewModel.InjectrRestHeaders,
            InjectrRestAuth = ViewModel.InjectrRestAuth,
            InjectrRestBody = ViewModel.InjectrRestBody,
            InjectrSoapAuth = ViewModel.InjectrSoapAuth,
            InjectrSoapAction = ViewModel.InjectrSoapAction,
            InjectrSoapRawXml = ViewModel.InjectrSoapRawXml,
            InjectrSoapEndpointUrl = ViewModel.InjectrSoapEndpointUrl,
            InjectrWsdlUrl = ViewModel.InjectrWsdlUrl,
            InjectrSoapServices = ViewModel.InjectrSoapServices.ToList(),
            SelectedInjectrSoapService = ViewModel.SelectedInjectrSoapService,
            InjectrSoapOperations = ViewModel.InjectrSoapOperations.ToList(),
            SelectedInjectrSoapOperation = ViewModel.SelectedInjectrSoapOperation,
            InjectrRawResponse = ViewModel.InjectrRawResponse,
            InjectrFormattedResponse = ViewModel.InjectrFormattedResponse,
            InjectrClientCertificatePath = ViewModel.InjectrClientCertificatePath,
            InjectrClientCertificatePassword = ViewModel.InjectrClientCertificatePassword,
            MindMaps = ViewModel.MaprMindMaps.Select(map => new MainPage.MaprMindMapState
            {
                MindMapId = map.Id,
                Name = map.Name,
                RootId = _maprMindMapStates.TryGetValue(map.Id, out var state) ? state!.RootId : null,
                Nodes = _maprMindMapStates.TryGetValue(map.Id, out var nodesState)
                    ? nodesState!.Nodes
                    : new List<MainPage.MaprNodeState>()
            }).ToList(),
            SelectedMindMapId = ViewModel.SelectedMaprMindMap?.Id
        };
    }

    private void ApplySessionState(MainPage.VelneroSessionState state)
    {
        // Data is restored first, then the panel and tool modes are set, then the selected mind
        // map is loaded onto the board once both maps and modes are in place, and the export
        // buttons are updated last.
        RestoreCaptures(state);
        RestoreCaptrSessionVisibility();
        RestoreCharters(state);
        RestoreTrackrSessions(state);
        RestoreInjectrState(state);
        RestoreMaprMindMaps(state);
        RestoreModesAndScanState(state);
        SetMode(new MainPage.PanelModeRequest { Mode = state.SelectedPanel });
        SetCaptrMode(new MainPage.CaptrModeRequest { Mode = state.SelectedCaptrPanelMode });
        SetChartrMode(new MainPage.ChartrModeRequest { Mode = state.SelectedChartrMode });
        SetCybrPanelMode(new MainPage.CybrPanelModeRequest { Mode = state.SelectedCybrPanelMode });
        SetCybrMode(new MainPage.CybrModeRequest { Mode = state.CybrMode });
        LoadSelectedMaprState();
        UpdateExportButtons();
    }
}
