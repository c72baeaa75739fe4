/*
 * Hosts the mind-map editing surface, with node visuals on one canvas and parent-child link lines
 * on a second canvas of the same size. InitializeMaprSurface sizes both canvases and creates a
 * root node. A map switch goes through SaveCurrentMaprState, which snapshots the live nodes into
 * _maprMindMapStates under _currentMaprMindMapId, and then LoadSelectedMaprState, which rebuilds a
 * saved map or starts a fresh one. _maprNodeElements (node Id to visual), _maprLinks and _maprRoot
 * are the shared state that rendering, saving and collapsing all read. Centring the viewport is
 * deferred through the dispatcher because it depends on sizes that exist only after layout.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace ValbeRia.Views;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Scrolls so the root's centre lands in the middle of the viewport, working in scaled surface
    /// coordinates. For example, a root at (880, 470) with size 240x60 and scale 1 has its centre
    /// at (1000, 500); an 800x600 viewport then gives offsets (600, 200). At scale 2 the centre
    /// becomes (2000, 1000) and the offsets (1600, 700). Negative offsets are clamped to 0 because
    /// a scroll position cannot go below zero.
    /// </summary>
    private void CenterMaprViewportOnRoot()
    {
        if (_maprScrollViewer is null || _maprRoot is null)
        {
            return;
        }

        // Without a scale transform the scale is 1, so positions are used unscaled.
        var scale = MaprSurfaceScaleTransform?.ScaleX ?? 1.0;
        var (rootWidth, rootHeight) = ResolveMaprRootNodeSize(new MaprRootNodeSizeRequest
        {
            RootId = _maprRoot.Id,
        });
        var rootCenterX = (_maprRoot.Position.X + rootWidth / 2) * scale;
        var rootCenterY = (_maprRoot.Position.Y + rootHeight / 2) * scale;
        var (viewportWidth, viewportHeight) = ResolveMaprViewportSize(_maprScrollViewer);

        var offsetX = Math.Max(0, rootCenterX - (viewportWidth / 2));
        var offsetY = Math.Max(0, rootCenterY - (viewportHeight / 2));
        _ = _maprScrollViewer.ChangeView(offsetX, offsetY, null, disableAnimation: false);
    }

    /// <summary>
    /// Uses the laid-out size when there is one, and otherwise 240x60. The 240 matches the fixed
    /// Width that CreateMaprNodeVisual gives every node border.
    /// </summary>
    private (double Width, double Height) ResolveMaprRootNodeSize(MaprRootNodeSizeRequest request)
    {
        if (!_maprNodeElements.TryGetValue(request.RootId, out var rootElement))
        {
            return (240, 60);
        }

        var width = rootElement.ActualWidth > 0 ? rootElement.ActualWidth : 240;
        var height = rootElement.ActualHeight > 0 ? rootElement.ActualHeight : 60;
        return (width, height);
    }

    /// <summary>
    /// ViewportWidth and ViewportHeight are 0 until the ScrollViewer has been laid out, so the
    /// control's ActualWidth and ActualHeight stand in until then.
    /// </summary>
    private static (double Width, double Height) ResolveMaprViewportSize(ScrollViewer scrollViewer)
    {
        var width = scrollViewer.ViewportWidth > 0 ? scrollViewer.ViewportWidth : scrollViewer.ActualWidth;
        var height = scrollViewer.ViewportHeight > 0 ? scrollViewer.ViewportHeight : scrollViewer.ActualHeight;
        return (width, height);
    }

    /// <summary>
    /// Centres once on the next dispatcher turn. The nested enqueue adds a second attempt that runs
    /// only after the work already queued, so it can use sizes that layout has settled by then.
    /// </summary>
    private void QueueMaprViewportCentering()
    {
        _ = DispatcherQueue.TryEnqueue(CenterMaprViewportOnRoot);
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            _ = DispatcherQueue.TryEnqueue(CenterMaprViewportOnRoot);
        });
    }

    /// <summary>
    /// Runs only once, and only after both canvases exist. The flag is set before any work is done,
    /// so a repeated call cannot attach SizeChanged a second time.
    /// </summary>
    private void InitializeMaprSurface()
    {
        if (_maprCanvas is null)
        {
            return;
        }

        if (_maprLinkCanvas is null)
        {
            return;
        }

        if (_maprInitialized)
        {
            return;
        }

        _maprInitialized = true;
        _maprCanvas.Width = _maprSurfaceWidth;
        _maprCanvas.Height = _maprSurfaceHeight;
        // The link canvas gets the same size as the node canvas so that node positions and line
        // coordinates share one coordinate space.
        _maprLinkCanvas.Width = _maprSurfaceWidth;
        _maprLinkCanvas.Height = _maprSurfaceHeight;
        _maprCanvas.SizeChanged += OnMaprCanvasSizeChanged;
        EnsureMaprRoot();
        QueueMaprViewportCentering();
    }

    /// <summary>
    /// Acts only while the root still sits at (0,0). That happens when CenterRootNode clamped both
    /// coordinates to zero or a saved state restored the root there. It then moves the root near
    /// the new canvas centre: the x is shifted left by _maprWheelPanStep and the y up by 30, and
    /// both are clamped at 0.
    /// </summary>
    private void OnMaprCanvasSizeChanged(object? _, SizeChangedEventArgs e)
    {
        if (_maprRoot is null || !_maprNodeElements.TryGetValue(_maprRoot.Id, out var rootElement))
        {
            return;
        }

        if (_maprRoot.Position == default)
        {
            var center = new Windows.Foundation.Point(
                Math.Max(0, (e.NewSize.Width / 2) - _maprWheelPanStep),
                Math.Max(0, (e.NewSize.Height / 2) - 30));
            _maprRoot.Position = center;
            Canvas.SetLeft(rootElement, center.X);
            Canvas.SetTop(rootElement, center.Y);
            // The root moved, so the lines attached to it have to follow.
            UpdateMaprLinksForNode(_maprRoot);
        }
    }

    /// <summary>
    /// Does nothing when a root already exists. The visual must be registered in _maprNodeElements
    /// before CenterRootNode runs, because CenterRootNode looks the root element up there.
    /// </summary>
    private void EnsureMaprRoot()
    {
        if (_maprCanvas is null)
        {
            return;
        }

        if (_maprRoot is not null)
        {
            return;
        }

        _maprRoot = new MaprNode();
        var rootVisual = CreateMaprNodeVisual(new MaprNodeVisualRequest
        {
            Node = _maprRoot,
            Placeholder = "system name (node)",
        });
        _maprCanvas.Children.Add(rootVisual);
        _maprNodeElements[_maprRoot.Id] = rootVisual;
        CenterRootNode();
    }

    /// <summary>
    /// Discards every node, link and selection, then builds a new root with a new Id for the
    /// selected map.
    /// </summary>
    private void ResetMaprSurfaceForMindMap()
    {
        if (_maprCanvas is null || _maprLinkCanvas is null)
        {
            return;
        }

        _maprCanvas.Children.Clear();
        _maprLinkCanvas.Children.Clear();
        _maprNodeElements.Clear();
        _maprLinks.Clear();
        _maprRoot = null;
        _selectedMaprNode = null;
        EnsureMaprRoot();
        // The root's TextBox was created before the map name was assigned, so the name has to be
        // pushed into it explicitly.
        if (_maprRoot is not null && ViewModel.SelectedMaprMindMap is not null)
        {
            _maprRoot.Text = ViewModel.SelectedMaprMindMap.Name;
            UpdateMaprRootText();
        }
        QueueMaprViewportCentering();
    }

    /// <summary>
    /// Snapshots the map from the visuals' Tag values, so only nodes that have a visual are saved.
    /// Any earlier snapshot for the same map is overwritten. Positions come from MaprNode.Position
    /// rather than from the canvas attached properties.
    /// </summary>
    private void SaveCurrentMaprState()
    {
        if (!_currentMaprMindMapId.HasValue || _maprRoot is null)
        {
            return;
        }

        var nodes = _maprNodeElements.Values
            .Select(element => element.Tag as MaprNode)
            .Where(node => node is not null)
            .Select(node => new MaprNodeState
            {
                Id = node!.Id,
                ParentId = node.ParentId,
                Text = node.Text,
                X = node.Position.X,
                Y = node.Position.Y,
                IsCollapsed = node.IsCollapsed,
            })
            .ToList();
        _maprMindMapStates[_currentMaprMindMapId.Value] = new MaprMindMapState
        {
            MindMapId = _currentMaprMindMapId.Value,
            RootId = _maprRoot.Id,
            Nodes = nodes,
            ScrollX = _maprScrollViewer?.HorizontalOffset ?? 0,
            ScrollY = _maprScrollViewer?.VerticalOffset ?? 0,
        };
    }

    /// <summary>
    /// Switches _currentMaprMindMapId before the lookup, so any save of the previous map has to
    /// happen first. A map with no saved state gets a fresh surface with only a root.
    /// </summary>
    private void LoadSelectedMaprState()
    {
        if (ViewModel.SelectedMaprMindMap is null)
        {
            return;
        }

        _currentMaprMindMapId = ViewModel.SelectedMaprMindMap.Id;
        // A map saved before it was drawn (no nodes) gets a fresh root, as one with no entry does.
        if (_maprMindMapStates.TryGetValue(_currentMaprMindMapId.Value, out var state) && state.Nodes.Count > 0)
        {
            BuildMaprFromState(state);
            return;
        }

        ResetMaprSurfaceForMindMap();
    }

    /// <summary>
    /// The order of these steps matters. The root is resolved before rendering because
    /// RenderMaprNodes picks the root placeholder by comparing against _maprRoot. All visuals and
    /// lines must exist before ApplyRenderedMaprNodeState updates links and applies collapse to
    /// whole subtrees.
    /// </summary>
    private void BuildMaprFromState(MaprMindMapState state)
    {
        if (_maprCanvas is null || _maprLinkCanvas is null)
        {
            return;
        }

        ClearMaprSurfaceVisuals();
        var nodes = CreateMaprNodesFromState(state);
        ConnectMaprNodeHierarchy(nodes);
        _maprRoot = ResolveMaprRootNode(state, nodes);
        RenderMaprNodes(nodes);
        RenderMaprLinks(nodes);
        ApplyRenderedMaprNodeState(nodes);
        // The saved scroll offsets are restored without animation, with negatives clamped to 0.
        _ = _maprScrollViewer?.ChangeView(Math.Max(0, state.ScrollX), Math.Max(0, state.ScrollY), null, disableAnimation: true);
    }

    /// <summary>
    /// _maprRoot is left untouched here, because BuildMaprFromState replaces it right after
    /// clearing.
    /// </summary>
    private void ClearMaprSurfaceVisuals()
    {
        _maprCanvas?.Children.Clear();
        _maprLinkCanvas?.Children.Clear();
        _maprNodeElements.Clear();
        _maprLinks.Clear();
        _selectedMaprNode = null;
    }

    /// <summary>
    /// Rebuilds the nodes with empty Children lists. ToDictionary throws if two saved nodes share
    /// an Id.
    /// </summary>
    private static Dictionary<Guid, MaprNode> CreateMaprNodesFromState(MaprMindMapState state)
    {
        return state.Nodes.Select(nodeState => new MaprNode
        {
            Id = nodeState.Id,
            ParentId = nodeState.ParentId,
            Text = nodeState.Text,
            Position = new Windows.Foundation.Point(nodeState.X, nodeState.Y),
            IsCollapsed = nodeState.IsCollapsed,
        }).ToDictionary(node => node.Id);
    }

    /// <summary>
    /// A node whose ParentId is missing from the dictionary stays out of every Children list, but
    /// it is still rendered. Children keep the dictionary's enumeration order.
    /// </summary>
    private static void ConnectMaprNodeHierarchy(Dictionary<Guid, MaprNode> nodes)
    {
        foreach (var node in nodes.Values)
        {
            if (node.ParentId.HasValue && nodes.TryGetValue(node.ParentId.Value, out var parent))
            {
                parent.Children.Add(node);
            }
        }
    }

    /// <summary>
    /// Falls back to the first node when RootId is absent or unknown, and returns null when the
    /// state holds no nodes.
    /// </summary>
    private static MaprNode? ResolveMaprRootNode(MaprMindMapState state, Dictionary<Guid, MaprNode> nodes)
    {
        return state.RootId.HasValue && nodes.TryGetValue(state.RootId.Value, out var root)
            ? root
            : nodes.Values.FirstOrDefault();
    }

    private void RenderMaprNodes(Dictionary<Guid, MaprNode> nodes)
    {
        if (_maprCanvas is null)
        {
            return;
        }

        // Each node is placed at its saved coordinates and registered by Id so later lookups find
        // it.
        foreach (var node in nodes.Values)
        {
            var visualRequest = new MaprNodeVisualRequest
            {
                Node = node,
            };

            visualRequest.Placeholder = node.Id == _maprRoot?.Id ? "system name (node)" : "node";
            var visual = CreateMaprNodeVisual(visualRequest);

            _maprCanvas.Children.Add(visual);
            _maprNodeElements[node.Id] = visual;
            Canvas.SetLeft(visual, node.Position.X);
            Canvas.SetTop(visual, node.Position.Y);
        }
    }

    private void RenderMaprLinks(Dictionary<Guid, MaprNode> nodes)
    {
        if (_maprLinkCanvas is null)
        {
            return;
        }

        // Adds one line for every node that has a ParentId, even if that parent was not restored.
        // Lines are created without coordinates; ApplyRenderedMaprNodeState calls
        // UpdateMaprLinksForNode for every node afterwards.
        foreach (var node in nodes.Values)
        {
            if (!node.ParentId.HasValue)
            {
                continue;
            }

            var line = new Line { Stroke = CreateMaprAccentBrush(), StrokeThickness = 2 };
            _maprLinkCanvas.Children.Add(line);
            _maprLinks.Add(new MaprLink(node.ParentId.Value, node.Id, line));
        }
    }

    /// <summary>
    /// Passes null for the collapse button because the visuals are already built and registered. A
    /// collapsed node hides its descendants and their lines; re-hiding nodes that are already
    /// hidden has no further effect.
    /// </summary>
    private void ApplyRenderedMaprNodeState(Dictionary<Guid, MaprNode> nodes)
    {
        foreach (var node in nodes.Values)
        {
            UpdateMaprLinksForNode(node);
            UpdateMaprCollapseButton(node, null);
            if (node.IsCollapsed)
            {
                SetMaprSubtreeVisibility(node, isVisible: false);
            }
        }
    }

    /// <summary>
    /// Expects the Border, Grid and TextBox structure that CreateMaprNodeVisual builds. Any other
    /// element shape is left untouched.
    /// </summary>
    private void UpdateMaprRootText()
    {
        if (_maprRoot is null || !_maprNodeElements.TryGetValue(_maprRoot.Id, out var element))
        {
            return;
        }

        // Setting the TextBox text raises its TextChanged handler, which writes the same value
        // back into node.Text.
        if (element is Border { Child: Grid nodeGrid }
            && nodeGrid.Children.OfType<TextBox>().FirstOrDefault() is { } textBox)
        {
            textBox.Text = _maprRoot.Text;
        }
    }

    /// <summary>
    /// Places the root so its centre is at the canvas centre. For example, a 2000x1200 canvas and a
    /// 240x60 node give (880, 570). Both coordinates are clamped at 0 when the node is larger than
    /// the canvas.
    /// </summary>
    private void CenterRootNode()
    {
        if (!TryGetMaprRootCenteringContext(out var canvas, out var root, out var element))
        {
            return;
        }

        // The border's explicit Width (240) is used because it has not been laid out yet. Its
        // Height is never set and so is NaN, which falls back to 60.
        var width = ResolveMaprNodeDimension(new MaprDimensionResolveRequest
        {
            Value = element.Width,
            Fallback = 240,
        });
        var height = ResolveMaprNodeDimension(new MaprDimensionResolveRequest
        {
            Value = element.Height,
            Fallback = 60,
        });
        // ActualWidth is 0 before layout, so the explicit canvas Width set in
        // InitializeMaprSurface is used instead.
        var canvasWidth = ResolveMaprSurfaceDimension(new MaprDimensionResolveRequest
        {
            Value = canvas.ActualWidth,
            Fallback = canvas.Width,
        });
        var canvasHeight = ResolveMaprSurfaceDimension(new MaprDimensionResolveRequest
        {
            Value = canvas.ActualHeight,
            Fallback = canvas.Height,
        });

        var position = new Windows.Foundation.Point(
            Math.Max(0, (canvasWidth / 2) - (width / 2)),
            Math.Max(0, (canvasHeight / 2) - (height / 2)));
        root.Position = position;
        Canvas.SetLeft(element, position.X);
        Canvas.SetTop(element, position.Y);
    }

    /// <summary>
    /// When this returns false, the out values are null and must not be used.
    /// </summary>
    private bool TryGetMaprRootCenteringContext(
        out Canvas canvas,
        out MaprNode root,
        out FrameworkElement element)
    {
        canvas = null!;
        root = null!;
        element = null!;
        if (_maprCanvas is null || _maprRoot is null)
        {
            return false;
        }

        if (!_maprNodeElements.TryGetValue(_maprRoot.Id, out element!))
        {
            return false;
        }

        canvas = _maprCanvas;
        root = _maprRoot;
        return true;
    }

    /// <summary>
    /// NaN has to be checked because FrameworkElement.Width and Height are NaN when unset.
    /// </summary>
    private static double ResolveMaprNodeDimension(MaprDimensionResolveRequest request)
    {
        return double.IsNaN(request.Value) || request.Value <= 0
            ? request.Fallback
            : request.Value;
    }

    private static double ResolveMaprSurfaceDimension(MaprDimensionResolveRequest request)
    {
        return request.Value <= 0 ? request.Fallback : request.Value;
    }

    /// <summary>
    /// Each node is a Border holding four columns: a left plus button, a star-width TextBox, a
    /// right plus button and a collapse button. The Tag links the visual back to its MaprNode,
    /// which is what SaveCurrentMaprState reads.
    /// </summary>
    private FrameworkElement CreateMaprNodeVisual(MaprNodeVisualRequest request)
    {
        var node = request.Node;
        var border = new Border
        {
            Background = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0x1A, 0x1A, 0x1A)),
            BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xFF, 0x3B, 0x30)),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(10),
            Width = 240,
        };

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            ColumnSpacing = 8,
        };

        var leftButton = CreateMaprPlusButton(new MaprPlusButtonRequest
        {
            Node = node,
            Side = MaprSide.Left,
        });
        var rightButton = CreateMaprPlusButton(new MaprPlusButtonRequest
        {
            Node = node,
            Side = MaprSide.Right,
        });
        var collapseButton = CreateMaprCollapseButton(node);
        var textBox = new TextBox
        {
            Text = node.Text,
            PlaceholderText = request.Placeholder,
            Background = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0x21, 0x21, 0x21)),
            Foreground = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 4, 8, 4),
        };
        // Typed text goes into the node immediately, so a save at any moment sees the current
        // text.
        textBox.TextChanged += (_, _) => node.Text = textBox.Text;

        Grid.SetColumn(leftButton, 0);
        Grid.SetColumn(textBox, 1);
        Grid.SetColumn(rightButton, 2);
        Grid.SetColumn(collapseButton, 3);
        grid.Children.Add(leftButton);
        grid.Children.Add(textBox);
        grid.Children.Add(rightButton);
        grid.Children.Add(collapseButton);
        border.Child = grid;
        border.Tag = node;
        border.PointerPressed += OnMaprNodePointerPressed;
        border.PointerMoved += OnMaprNodePointerMoved;
        border.PointerReleased += OnMaprNodePointerReleased;
        // The new button is passed directly because the visual is not yet registered in
        // _maprNodeElements.
        UpdateMaprCollapseButton(node, collapseButton);

        return border;
    }

    /// <summary>
    /// The Side is stored in Tag. The click captures the node and side at creation time and adds a
    /// child on that side.
    /// </summary>
    private Button CreateMaprPlusButton(MaprPlusButtonRequest request)
    {
        var button = new Button
        {
            Content = "+",
            Width = 24,
            Height = 24,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0x2B, 0x2B, 0x2B)),
            Foreground = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xFF, 0x3B, 0x30)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Tag = request.Side,
        };

        button.Click += (_, _) => AddMaprChild(new MaprAddChildRequest
        {
            Parent = request.Node,
            Side = request.Side,
        });
        return button;
    }

    /// <summary>
    /// Starts hidden; UpdateMaprCollapseButton decides whether it is shown.
    /// </summary>
    private Button CreateMaprCollapseButton(MaprNode node)
    {
        var button = new Button
        {
            Content = "–",
            Width = 24,
            Height = 24,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0x2B, 0x2B, 0x2B)),
            Foreground = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xFF, 0x3B, 0x30)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Visibility = Visibility.Collapsed,
        };

        button.Click += (_, _) => ToggleMaprCollapse(node);
        return button;
    }

    /// <summary>
    /// Places the new child relative to its parent. Left and right children share one Children
    /// count, so they stack downward together.
    /// </summary>
    private void AddMaprChild(MaprAddChildRequest request)
    {
        if (_maprCanvas is null || _maprLinkCanvas is null)
        {
            return;
        }

        var parent = request.Parent;
        var side = request.Side;
        var child = new MaprNode
        {
            ParentId = parent.Id,
        };
        parent.Children.Add(child);

        // 260 is the 240 node width plus a 20 gap.
        var xOffset = side == MaprSide.Right ? 260 : -260;
        // The child is already in Children, hence the minus 1. The first child sits 100 below the
        // parent, the second 180 below and the third 260 below.
        var yOffset = 100 + ((parent.Children.Count - 1) * 80);
        child.Position = OffsetMaprPoint(new MaprPointOffsetRequest
        {
            Source = parent.Position,
            XOffset = xOffset,
            YOffset = yOffset,
        });

        var visual = CreateMaprNodeVisual(new MaprNodeVisualRequest
        {
            Node = child,
            Placeholder = "node",
        });
        _maprCanvas.Children.Add(visual);
        _maprNodeElements[child.Id] = visual;
        Canvas.SetLeft(visual, child.Position.X);
        Canvas.SetTop(visual, child.Position.Y);

        // The link is recorded by parent and child Id before both nodes' links are updated, so the
        // new line receives its endpoints.
        var line = new Line { Stroke = CreateMaprAccentBrush(), StrokeThickness = 2 };
        _maprLinkCanvas.Children.Add(line);
        _maprLinks.Add(new MaprLink(parent.Id, child.Id, line));
        UpdateMaprLinksForNode(parent);
        UpdateMaprLinksForNode(child);
        // A child added under a collapsed parent is hidden with its siblings.
        if (parent.IsCollapsed)
        {
            SetMaprSubtreeVisibility(parent, isVisible: false);
        }

        // The parent now has a child, so its collapse button state is refreshed.
        UpdateMaprCollapseButton(parent, null);
    }

    /// <summary>
    /// Flips the flag first, then shows or hides the subtree to match the new state.
    /// </summary>
    private void ToggleMaprCollapse(MaprNode node)
    {
        node.IsCollapsed = !node.IsCollapsed;
        SetMaprSubtreeVisibility(node, !node.IsCollapsed);
    }

    /// <summary>
    /// For each direct child, sets the visibility of the child's visual and of the link leading
    /// into it, then passes the child on to SetMaprChildSubtreeVisibility with the same value.
    /// </summary>
    private void SetMaprSubtreeVisibility(MaprNode node, bool isVisible)
    {
        foreach (var child in node.Children)
        {
            SetMaprNodeVisibility(new MaprNodeVisibilityRequest
            {
                NodeId = child.Id,
                IsVisible = isVisible,
            });
            SetMaprChildLinkVisibility(new MaprLinkVisibilityRequest
            {
                NodeId = child.Id,
                IsVisible = isVisible,
            });
            SetMaprChildSubtreeVisibility(new MaprSubtreeVisibilityRequest
            {
                Child = child,
                IsVisible = isVisible,
            });
        }
    }

    /// <summary>
    /// An Id with no registered visual is ignored.
    /// </summary>
    private void SetMaprNodeVisibility(MaprNodeVisibilityRequest request)
    {
        if (!_maprNodeElements.TryGetValue(request.NodeId, out var element))
        {
            return;
        }

        element.Visibility = request.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    }
}
