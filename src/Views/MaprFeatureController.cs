/*
 * Draws and edits mind maps on two WinUI canvases: node visuals go on one canvas and the
 * connecting lines on a second link canvas. Every node is tracked in three places that must stay
 * in step: the MaprNode tree, the element stored by node id, and a MaprLink for each parent-child
 * pair. Adding, dragging and collapsing nodes change those structures and then reposition lines or
 * toggle visibility. Switching mind maps saves the visible tree as MaprNodeState records keyed by
 * mind map id, then rebuilds the canvases from the saved records or starts a fresh root. Saved
 * state can be exported with BuildMindMapStates and replaced with ApplyMindMapStates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using ValbeRia.ViewModels;
using Windows.Foundation;

namespace ValbeRia.Views
{
    // Encapsulates all Mapr mind map behavior so the main page stays small.
    internal sealed class MaprFeatureController
    {
        // Controller-specific node model.
        private sealed class MaprNode
        {
            // Each node gets its own identity so mind map state can be saved and restored.
            public Guid Id { get; set; } = Guid.NewGuid();
            /// <summary>
            /// Null only for the root; restored nodes are re-attached to their parent's Children
            /// through this id.
            /// </summary>
            public Guid? ParentId { get; set; }
            public string Text { get; set; } = string.Empty;
            /// <summary>
            /// Top-left corner of the node's visual on the canvas, kept equal to Canvas.Left/Top
            /// whenever a node is placed or dragged.
            /// </summary>
            public Point Position { get; set; }
            public bool IsCollapsed { get; set; }
            /// <summary>
            /// Filled by AddMaprChild or, on restore, by WireMaprChildren; its count drives child
            /// placement and whether the collapse button shows.
            /// </summary>
            public List<MaprNode> Children { get; } = new();
        }

        /// <summary>
        /// One connector per parent-child pair; the ids locate both node visuals so the line ends
        /// can be recomputed after either node moves.
        /// </summary>
        private sealed class MaprLink
        {
            public MaprLink(Guid parentId, Guid childId, Line line)
            {
                ParentId = parentId;
                ChildId = childId;
                Line = line;
            }

            public Guid ParentId { get; }
            public Guid ChildId { get; }
            public Line Line { get; }
        }

        private enum MaprSide
        {
            Left,
            Right
        }

        private readonly MainPageViewModel _viewModel;
        private readonly Canvas _maprCanvas;
        private readonly Canvas _maprLinkCanvas;
        /// <summary>
        /// Maps node id to its Border; the Border's Tag holds the MaprNode, which is how saving and
        /// dragging get back to the model.
        /// </summary>
        private readonly Dictionary<Guid, FrameworkElement> _maprNodeElements = new();
        private readonly List<MaprLink> _maprLinks = new();
        /// <summary>
        /// Saved layout of each mind map, keyed by mind map id; the map currently drawn is written
        /// here only by SaveCurrentState.
        /// </summary>
        private readonly Dictionary<Guid, MaprMindMapState> _maprMindMapStates = new();
        private MaprNode? _maprRoot;
        private MaprNode? _draggingMaprNode;
        /// <summary>
        /// Pointer position on the canvas when a drag began.
        /// </summary>
        private Point _maprDragStart;
        /// <summary>
        /// Node position when the drag began; each move adds the pointer delta to this value.
        /// </summary>
        private Point _maprNodeDragStart;
        private bool _maprInitialized;
        /// <summary>
        /// Id of the mind map whose nodes are on the canvas now; SaveCurrentState does nothing
        /// until LoadSelectedState has set it.
        /// </summary>
        private Guid? _currentMaprMindMapId;

        public MaprFeatureController(MainPageViewModel viewModel, Canvas maprCanvas, Canvas maprLinkCanvas)
        {
            _viewModel = viewModel;
            _maprCanvas = maprCanvas;
            _maprLinkCanvas = maprLinkCanvas;
        }

        // Initializes the Mapr surface and creates the root node.
        public void InitializeSurface()
        {
            // Repeat calls return here, so the SizeChanged handler is subscribed only once.
            if (_maprInitialized)
            {
                return;
            }

            // The flag is set only after this check, so a call made while a canvas is missing can
            // be retried later.
            if (!HasMaprSurfaces())
            {
                return;
            }

            _maprInitialized = true;
            _maprCanvas.SizeChanged += OnMaprCanvasSizeChanged;
            EnsureMaprRoot();
        }

        public void HandleMindMapSelectionChanged()
        {
            // Saving must come first: LoadSelectedState replaces _currentMaprMindMapId, and
            // loading first would store the old canvas under the new map's id.
            SaveCurrentState();
            LoadSelectedState();
        }

        public void SaveCurrentState()
        {
            if (!_currentMaprMindMapId.HasValue || _maprRoot == null)
            {
                return;
            }

            // Reads every node that has a visual, hidden ones under a collapsed branch included,
            // because collapsing changes only Visibility and never removes elements.
            List<MaprNodeState> nodeStates = _maprNodeElements.Values
                .Select(element => element.Tag as MaprNode)
                .Where(node => node != null)
                .Select(node => new MaprNodeState
                {
                    Id = node!.Id,
                    ParentId = node.ParentId,
                    Text = node.Text,
                    X = node.Position.X,
                    Y = node.Position.Y,
                    IsCollapsed = node.IsCollapsed
                })
                .ToList();

            // Replaces any earlier snapshot for this map.
            _maprMindMapStates[_currentMaprMindMapId.Value] = new MaprMindMapState
            {
                MindMapId = _currentMaprMindMapId.Value,
                RootId = _maprRoot.Id,
                Nodes = nodeStates
            };
        }

        public void LoadSelectedState()
        {
            if (_viewModel.SelectedMaprMindMap == null)
            {
                return;
            }

            // Set before drawing, so the next SaveCurrentState writes to this map.
            _currentMaprMindMapId = _viewModel.SelectedMaprMindMap.Id;

            if (_maprMindMapStates.TryGetValue(_currentMaprMindMapId.Value, out MaprMindMapState? state) && state.Nodes.Count > 0)
            {
                BuildMaprFromState(state);
            }
            else
            {
                // A map with no saved entry, or one saved before it was drawn (no nodes), gets a
                // fresh root whose text is the map's name.
                ResetSurfaceForMindMap();
            }
        }

        public List<MaprMindMapState> BuildMindMapStates()
        {
            // Includes unsaved edits of the displayed map before exporting.
            SaveCurrentState();
            // One entry per map in the view model, in its order; a map never drawn gets a null
            // RootId and an empty node list.
            return _viewModel.MaprMindMaps
                .Select(map => new MaprMindMapState
                {
                    MindMapId = map.Id,
                    Name = map.Name,
                    RootId = _maprMindMapStates.TryGetValue(map.Id, out MaprMindMapState? state) ? state.RootId : null,
                    Nodes = _maprMindMapStates.TryGetValue(map.Id, out state) ? state.Nodes : new List<MaprNodeState>()
                })
                .ToList();
        }

        public void ApplyMindMapStates(IEnumerable<MaprMindMapState> states)
        {
            // Replaces all saved layouts without redrawing; the canvas changes only on the next
            // LoadSelectedState. When two states share a MindMapId, the later one wins.
            _maprMindMapStates.Clear();
            foreach (MaprMindMapState state in states)
            {
                _maprMindMapStates[state.MindMapId] = state;
            }
        }

        // Repositions the root node when the canvas size becomes available.
        private void OnMaprCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_maprRoot == null || !_maprNodeElements.TryGetValue(_maprRoot.Id, out FrameworkElement? rootElement))
            {
                return;
            }

            // Only a root that still sits at (0,0) is moved, which happens when CenterRootNode ran
            // before layout gave the canvas a size. Later resizes leave a placed or dragged root
            // alone. Example: an 800x600 canvas puts the root at (280, 270).
            if (_maprRoot.Position == default(Point))
            {
                Point rootPosition = new Point(Math.Max(0, e.NewSize.Width / 2 - 120), Math.Max(0, e.NewSize.Height / 2 - 30));
                _maprRoot.Position = rootPosition;
                Canvas.SetLeft(rootElement, rootPosition.X);
                Canvas.SetTop(rootElement, rootPosition.Y);
                UpdateMaprLinksForNode(_maprRoot);
            }
        }

        private void EnsureMaprRoot()
        {
            // Returns when a root already exists, so ResetSurfaceForMindMap must null _maprRoot
            // before calling this.
            if (_maprCanvas == null || _maprRoot != null)
            {
                return;
            }

            _maprRoot = new MaprNode();
            FrameworkElement rootElement = CreateMaprNodeVisual(_maprRoot, "system name (node)");
            _maprCanvas.Children.Add(rootElement);
            _maprNodeElements[_maprRoot.Id] = rootElement;
            // Before the first layout, ActualWidth and ActualHeight are 0, so this places the root
            // at (0,0) and OnMaprCanvasSizeChanged centers it later.
            CenterRootNode();
        }

        // Restarts the Mapr surface for a mind map that has no saved state yet.
        private void ResetSurfaceForMindMap()
        {
            if (_maprCanvas == null || _maprLinkCanvas == null)
            {
                return;
            }

            // Both canvases and both lookups are cleared together so no line or element is left
            // from the previous map.
            _maprCanvas.Children.Clear();
            _maprLinkCanvas.Children.Clear();
            _maprNodeElements.Clear();
            _maprLinks.Clear();
            _maprRoot = null;
            EnsureMaprRoot();
            if (_maprRoot != null && _viewModel.SelectedMaprMindMap != null)
            {
                // The root visual was created with empty text, so the TextBox is updated as well;
                // its TextChanged handler writes the same value back to the node.
                _maprRoot.Text = _viewModel.SelectedMaprMindMap.Name;
                UpdateMaprRootText();
            }
        }

        private void BuildMaprFromState(MaprMindMapState state)
        {
            if (!HasMaprSurfaces())
            {
                return;
            }

            // The steps run in a fixed order. The root must be known before visuals are built,
            // because the placeholder depends on it. Every element must be registered before links
            // are positioned, since UpdateMaprLinksForNode needs both ends. Collapse states are
            // applied last so that links and buttons exist.
            ClearMaprSurface();

            Dictionary<Guid, MaprNode> nodes = CreateNodesFromState(state);
            WireMaprChildren(nodes);
            _maprRoot = ResolveMaprRoot(state, nodes);
            CreateNodeElements(nodes);
            CreateNodeLinks(nodes);
            ApplyNodeVisualStates(nodes);
        }

        private void UpdateMaprRootText()
        {
            if (_maprRoot == null || !_maprNodeElements.TryGetValue(_maprRoot.Id, out FrameworkElement? element))
            {
                return;
            }

            // Relies on the Border > Grid > TextBox structure built in CreateMaprNodeVisual and
            // takes the first TextBox in the grid.
            if (element is Border border && border.Child is Grid grid)
            {
                TextBox? textBox = grid.Children.OfType<TextBox>().FirstOrDefault();
                if (textBox != null)
                {
                    textBox.Text = _maprRoot.Text;
                }
            }
        }

        private void CenterRootNode()
        {
            if (!HasMaprSurfaces())
            {
                return;
            }

            if (!TryGetRootElement(out FrameworkElement? rootElement))
            {
                return;
            }

            // A Border's Height is NaN unless set, so the fallbacks apply. The 240 matches the
            // Width that CreateMaprNodeVisual sets. Example: on an 800x600 canvas the root goes to
            // (280, 270), and Math.Max keeps it at 0 or more on a small canvas.
            double width = double.IsNaN(rootElement!.Width) || rootElement.Width == 0 ? 240 : rootElement.Width;
            double height = double.IsNaN(rootElement.Height) || rootElement.Height == 0 ? 60 : rootElement.Height;
            Point position = new Point(Math.Max(0, _maprCanvas.ActualWidth / 2 - width / 2), Math.Max(0, _maprCanvas.ActualHeight / 2 - height / 2));
            _maprRoot!.Position = position;
            Canvas.SetLeft(rootElement, position.X);
            Canvas.SetTop(rootElement, position.Y);
        }

        private FrameworkElement CreateMaprNodeVisual(MaprNode node, string placeholder)
        {
            // Each node is a bordered text field with placeholder explaining its purpose.
            var border = new Border
            {
                Background = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0x1A, 0x1A, 0x1A)),
                BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xFF, 0x3B, 0x30)),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(10),
                Width = 240
            };

            // Four columns: left plus, stretching text box, right plus, collapse.
            // FindMaprCollapseButton depends on the collapse button being the last Button added.
            var grid = new Grid
            {
                ColumnSpacing = 8
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Button leftPlus = CreateMaprPlusButton(node, MaprSide.Left);
            Button rightPlus = CreateMaprPlusButton(node, MaprSide.Right);
            Button collapseButton = CreateMaprCollapseButton(node);

            var textBox = new TextBox
            {
                Text = node.Text,
                PlaceholderText = placeholder,
                Background = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0x21, 0x21, 0x21)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 4, 8, 4)
            };
            // Keeps node.Text current on every keystroke, so saving reads the model and not the
            // TextBox.
            textBox.TextChanged += (_, __) => node.Text = textBox.Text;

            Grid.SetColumn(leftPlus, 0);
            Grid.SetColumn(textBox, 1);
            Grid.SetColumn(rightPlus, 2);
            Grid.SetColumn(collapseButton, 3);

            grid.Children.Add(leftPlus);
            grid.Children.Add(textBox);
            grid.Children.Add(rightPlus);
            grid.Children.Add(collapseButton);

            border.Child = grid;
            // The Tag links the visual back to its node for the drag handler and for
            // SaveCurrentState.
            border.Tag = node;

            // Drag interactions allow moving nodes without changing hierarchy.
            border.PointerPressed += OnMaprNodePointerPressed;
            border.PointerMoved += OnMaprNodePointerMoved;
            border.PointerReleased += OnMaprNodePointerReleased;

            // The button is passed in directly because the element is not yet registered in
            // _maprNodeElements, so FindMaprCollapseButton could not find it.
            UpdateMaprCollapseButton(node, collapseButton);

            return border;
        }

        private Button CreateMaprPlusButton(MaprNode node, MaprSide side)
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
                Tag = side
            };
            button.Click += (_, __) => AddMaprChild(node, side);
            return button;
        }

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
                Visibility = Visibility.Collapsed
            };
            button.Click += (_, __) => ToggleMaprCollapse(node);
            return button;
        }

        // Adds a child node on the given side of its parent and links it.
        private void AddMaprChild(MaprNode parent, MaprSide side)
        {
            // A child can only be added while both canvases exist, because it needs a node visual
            // and a link line.
            if (_maprCanvas == null || _maprLinkCanvas == null)
            {
                return;
            }

            var child = new MaprNode
            {
                ParentId = parent.Id
            };
            // Added before the offset is computed, so the new child's own position in Children
            // sets its vertical offset.
            parent.Children.Add(child);

            // Children on both sides share one count, so each new child sits lower no matter which
            // side it joins. Example: parent at (280,270), third child on the right: 100 + 2*80 =
            // 260, giving (540, 530). The same child on the left goes to (20, 530).
            int horizontalOffset = side == MaprSide.Right ? 260 : -260;
            int verticalOffset = 100 + ((parent.Children.Count - 1) * 80);
            child.Position = new Point(parent.Position.X + horizontalOffset, parent.Position.Y + verticalOffset);

            FrameworkElement element = CreateMaprNodeVisual(child, "node");
            _maprCanvas.Children.Add(element);
            _maprNodeElements[child.Id] = element;
            Canvas.SetLeft(element, child.Position.X);
            Canvas.SetTop(element, child.Position.Y);

            var line = new Line
            {
                Stroke = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xFF, 0x3B, 0x30)),
                StrokeThickness = 2
            };
            _maprLinkCanvas.Children.Add(line);
            _maprLinks.Add(new MaprLink(parent.Id, child.Id, line));

            // Both ends are refreshed, which positions the new line.
            UpdateMaprLinksForNode(parent);
            UpdateMaprLinksForNode(child);
            // A child added under a collapsed parent is hidden with its siblings.
            if (parent.IsCollapsed)
            {
                SetMaprSubtreeVisibility(parent, false);
            }

            // The parent's button may now show, because it appears once a node has three children.
            UpdateMaprCollapseButton(parent);
        }

        private void ToggleMaprCollapse(MaprNode node)
        {
            node.IsCollapsed = !node.IsCollapsed;
            // The node itself stays visible; only its descendants and their incoming lines change.
            SetMaprSubtreeVisibility(node, !node.IsCollapsed);
            UpdateMaprCollapseButton(node);
        }

        private void SetMaprSubtreeVisibility(MaprNode node, bool isVisible)
        {
            // For each child, the child and its incoming line are set, then the recursion decides
            // how deep to go.
            foreach (MaprNode child in node.Children)
            {
                SetMaprNodeVisibility(child, isVisible);
                SetMaprChildLinkVisibility(child, isVisible);
                PropagateSubtreeVisibility(child, isVisible);
            }
        }

        private bool HasMaprSurfaces()
        {
            return _maprCanvas != null && _maprLinkCanvas != null;
        }

        private bool TryGetRootElement(out FrameworkElement? element)
        {
            element = null;
            if (_maprRoot == null)
            {
                return false;
            }

            return _maprNodeElements.TryGetValue(_maprRoot.Id, out element);
        }

        private void ClearMaprSurface()
        {
            _maprCanvas.Children.Clear();
            _maprLinkCanvas.Children.Clear();
            _maprNodeElements.Clear();
            _maprLinks.Clear();
        }

        /// <summary>
        /// ToDictionary throws ArgumentException if two saved nodes share an Id.
        /// </summary>
        private static Dictionary<Guid, MaprNode> CreateNodesFromState(MaprMindMapState state)
        {
            return state.Nodes.Select(nodeState => new MaprNode
            {
                Id = nodeState.Id,
                ParentId = nodeState.ParentId,
                Text = nodeState.Text,
                Position = new Point(nodeState.X, nodeState.Y),
                IsCollapsed = nodeState.IsCollapsed
            })
                .ToDictionary(node => node.Id);
        }

        /// <summary>
        /// A node whose ParentId has no match in the saved set is left without a parent entry.
        /// Children order follows the order of state.Nodes.
        /// </summary>
        private static void WireMaprChildren(Dictionary<Guid, MaprNode> nodes)
        {
            foreach (MaprNode node in nodes.Values)
            {
                if (node.ParentId.HasValue && nodes.TryGetValue(node.ParentId.Value, out MaprNode? parent))
                {
                    parent.Children.Add(node);
                }
            }
        }

        /// <summary>
        /// Falls back to the first restored node when RootId is missing or unknown, and returns
        /// null for an empty map.
        /// </summary>
        private static MaprNode? ResolveMaprRoot(MaprMindMapState state, Dictionary<Guid, MaprNode> nodes)
        {
            if (state.RootId.HasValue && nodes.TryGetValue(state.RootId.Value, out MaprNode? root))
            {
                return root;
            }

            return nodes.Values.FirstOrDefault();
        }

        private void CreateNodeElements(Dictionary<Guid, MaprNode> nodes)
        {
            foreach (var node in nodes.Values)
            {
                // Compares against _maprRoot, which BuildMaprFromState resolves before calling
                // this.
                string placeholder = node.Id == _maprRoot?.Id ? "system name (node)" : "node";
                FrameworkElement element = CreateMaprNodeVisual(node, placeholder);
                _maprCanvas.Children.Add(element);
                _maprNodeElements[node.Id] = element;
                Canvas.SetLeft(element, node.Position.X);
                Canvas.SetTop(element, node.Position.Y);
            }
        }

        private void CreateNodeLinks(Dictionary<Guid, MaprNode> nodes)
        {
            foreach (var node in nodes.Values)
            {
                // Only the root has no parent; every other node gets exactly one line to its
                // parent.
                if (!node.ParentId.HasValue)
                {
                    continue;
                }

                var line = new Line
                {
                    Stroke = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xFF, 0x3B, 0x30)),
                    StrokeThickness = 2
                };
                _maprLinkCanvas.Children.Add(line);
                _maprLinks.Add(new MaprLink(node.ParentId.Value, node.Id, line));
            }
        }

        private void ApplyNodeVisualStates(Dictionary<Guid, MaprNode> nodes)
        {
            foreach (var node in nodes.Values)
            {
                // Every element is registered by now, so each call can place lines on both ends.
                UpdateMaprLinksForNode(node);
                UpdateMaprCollapseButton(node);
                if (node.IsCollapsed)
                {
                    // Hides the descendants of a node that was saved as collapsed. The collapsed
                    // node itself stays visible.
                    SetMaprSubtreeVisibility(node, false);
                }
            }
        }

        // Shows or hides a node visual based on current collapse state.
        private void SetMaprNodeVisibility(MaprNode node, bool isVisible)
        {
            if (_maprNodeElements.TryGetValue(node.Id, out FrameworkElement? element))
            {
                element.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // Hides or shows the link that connects a node to its parent.
        private void SetMaprChildLinkVisibility(MaprNode node, bool isVisible)
        {
            foreach (MaprLink link in _maprLinks.Where(link => link.ChildId == node.Id))
            {
                link.Line.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // Recursively applies visibility to a subtree, keeping collapsed subtrees hidden.
        private void PropagateSubtreeVisibility(MaprNode node, bool isVisible)
        {
            // Hiding goes all the way down, whatever the collapse state of the nodes below.
            if (!isVisible)
            {
                SetMaprSubtreeVisibility(node, false);
                return;
            }

            // When showing, a collapsed node is made visible but keeps its own descendants hidden.
            // Example: expanding A shows its collapsed child B, while B's children stay hidden.
            if (node.IsCollapsed)
            {
                return;
            }

            SetMaprSubtreeVisibility(node, true);
        }

        private void UpdateMaprCollapseButton(MaprNode node, Button? collapseButton = null)
        {
            collapseButton ??= FindMaprCollapseButton(node.Id);
            if (collapseButton == null)
            {
                return;
            }

            // The button shows only once a node has three or more children. "+" means collapsed
            // and "–" means expanded.
            collapseButton.Visibility = node.Children.Count >= 3 ? Visibility.Visible : Visibility.Collapsed;
            collapseButton.Content = node.IsCollapsed ? "+" : "–";
        }

        private Button? FindMaprCollapseButton(Guid nodeId)
        {
            if (_maprNodeElements.TryGetValue(nodeId, out FrameworkElement? element)
                && element is Border border
                && border.Child is Grid grid)
            {
                // The collapse button is the last Button added to the grid, after both plus
                // buttons.
                return grid.Children.OfType<Button>().LastOrDefault();
            }

            return null;
        }

        private void OnMaprNodePointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Presses that start in the text box or a button are left to those controls, so typing
            // and clicking never start a drag.
            if (e.OriginalSource is TextBox || e.OriginalSource is Button)
            {
                return;
            }

            if (sender is not Border border || border.Tag is not MaprNode node)
            {
                return;
            }

            _draggingMaprNode = node;
            _maprDragStart = e.GetCurrentPoint(_maprCanvas).Position;
            _maprNodeDragStart = node.Position;
            // Capturing the pointer keeps move and release events coming to this Border even when
            // the pointer leaves it during a fast drag.
            border.CapturePointer(e.Pointer);
            e.Handled = true;
        }

        private void OnMaprNodePointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (_draggingMaprNode == null || _maprCanvas == null)
            {
                return;
            }

            Point currentPoint = e.GetCurrentPoint(_maprCanvas).Position;
            // Working from the offset to the press point keeps the grab point under the pointer.
            // Example: press at (100,100) on a node at (280,270); moving to (130,90) places the
            // node at (310,260).
            Point delta = new Point(currentPoint.X - _maprDragStart.X, currentPoint.Y - _maprDragStart.Y);
            Point newPosition = new Point(_maprNodeDragStart.X + delta.X, _maprNodeDragStart.Y + delta.Y);
            _draggingMaprNode.Position = newPosition;

            if (_maprNodeElements.TryGetValue(_draggingMaprNode.Id, out FrameworkElement? element))
            {
                Canvas.SetLeft(element, newPosition.X);
                Canvas.SetTop(element, newPosition.Y);
            }

            // Only the dragged node moves; its children stay in place, and the lines to its parent
            // and children are redrawn.
            UpdateMaprLinksForNode(_draggingMaprNode);
        }

        private void OnMaprNodePointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                border.ReleasePointerCaptures();
            }
            // Clearing this ends the drag, because the move handler returns when it is null.
            _draggingMaprNode = null;
        }

        private void UpdateMaprLinksForNode(MaprNode node)
        {
            // Refreshes every line where the node is either the parent or the child.
            foreach (MaprLink link in _maprLinks.Where(link => link.ParentId == node.Id || link.ChildId == node.Id))
            {
                // A line is positioned only when both end elements are registered; otherwise it
                // keeps its current coordinates.
                if (_maprNodeElements.TryGetValue(link.ParentId, out FrameworkElement? parentElement) && _maprNodeElements.TryGetValue(link.ChildId, out FrameworkElement? childElement))
                {
                    Point parentCenter = GetMaprNodeCenter(parentElement);
                    Point childCenter = GetMaprNodeCenter(childElement);
                    link.Line.X1 = parentCenter.X;
                    link.Line.Y1 = parentCenter.Y;
                    link.Line.X2 = childCenter.X;
                    link.Line.Y2 = childCenter.Y;
                }
            }
        }

        private static Point GetMaprNodeCenter(FrameworkElement element)
        {
            double left = Canvas.GetLeft(element);
            double top = Canvas.GetTop(element);
            // Before layout, ActualWidth and ActualHeight are 0, so the node size fallbacks stand
            // in. Example: a node at (280,270) gives a center of (400, 300).
            double width = element.ActualWidth == 0 ? 240 : element.ActualWidth;
            double height = element.ActualHeight == 0 ? 60 : element.ActualHeight;
            return new Point(left + width / 2, top + height / 2);
        }
    }
}
