/*
 * Plain data holders for a saved mind map. The nodes sit in one flat list, and the hierarchy is
 * rebuilt by following each node's ParentId.
 */
using System;
using System.Collections.Generic;

namespace ValbeRia.Views;

internal sealed class MaprNodeState
{
    public string Text { get; set; } = string.Empty;
    public Guid Id { get; set; }
    /// <summary>
    /// A null value means the node has no parent in this list.
    /// </summary>
    public Guid? ParentId { get; set; }
    /// <summary>
    /// Saved canvas position of the node, stored together with its collapsed flag so that a reload
    /// restores the layout.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public bool IsCollapsed { get; set; }
}

internal sealed class MaprMindMapState
{
    public Guid MindMapId { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid? RootId { get; set; }
    public List<MaprNodeState> Nodes { get; set; } = new();
}
