namespace Torsavan.Layout.Search;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;

/// <summary>
/// Node and edge positions follow the ordinal order of the stable identifiers they name, never the
/// request's file order, so a position means the same thing however the request was ordered.
/// Building the graph is charged to the meter once for every node, edge and lane, plus one.
/// </summary>
internal sealed class Graph
{
    public Graph(DomainRequest request, SearchMeter m)
    {
        Request = request;
        m.Charge(request.Nodes.Length + request.Edges.Length + request.Lanes.Length + 1);
        // Sorting by the ordinal comparer is what makes a position independent of request order; a
        // different comparer would renumber every node and edge.
        Nodes = [.. request.Nodes.Select(n => n.Id).OrderBy(n => n, NodeId.Ordinal)];
        Edges = [.. request.Edges.OrderBy(e => e.Id, EdgeId.Ordinal)];
        Index = new Dictionary<NodeId, int>(NodeId.Ordinal);
        for (var i = 0; i < Nodes.Length; i++)
            Index[Nodes[i]] = i;
        // A lane lookup below zero is clamped to lane 0, so every node has a lane index in range.
        LaneOf = [.. Nodes.Select(n => Math.Max(0, request.LaneIndex(request.Node(n).Lane)))];
        Out = [.. Nodes.Select(_ => new List<int>())];
        In = [.. Nodes.Select(_ => new List<int>())];
        // Each node's lists hold edge positions in ordinal edge order, because edges are visited
        // in that order.
        for (var e = 0; e < Edges.Length; e++)
        {
            Out[Index[Edges[e].From]].Add(e);
            In[Index[Edges[e].To]].Add(e);
        }
        // At least one lane is reported even when the request declares none, matching the clamp to
        // lane 0.
        LaneCount = Math.Max(1, request.Lanes.Length);
    }

    /// <summary>
    /// Keeps only the nodes <paramref name="keep"/> accepts and the edges between two kept nodes.
    /// The charge still counts the whole request.
    /// </summary>
    public Graph(DomainRequest request, SearchMeter m, Func<NodeId, bool> keep)
    {
        Request = request;
        m.Charge(request.Nodes.Length + request.Edges.Length + request.Lanes.Length + 1);
        Nodes = [.. request.Nodes.Select(n => n.Id).Where(keep).OrderBy(n => n, NodeId.Ordinal)];
        // An edge survives only when both ends are kept; otherwise the Index lookups below would
        // miss.
        Edges = [.. request.Edges.Where(e => keep(e.From) && keep(e.To)).OrderBy(e => e.Id, EdgeId.Ordinal)];
        Index = new Dictionary<NodeId, int>(NodeId.Ordinal);
        for (var i = 0; i < Nodes.Length; i++)
            Index[Nodes[i]] = i;
        LaneOf = [.. Nodes.Select(n => Math.Max(0, request.LaneIndex(request.Node(n).Lane)))];
        Out = [.. Nodes.Select(_ => new List<int>())];
        In = [.. Nodes.Select(_ => new List<int>())];
        for (var e = 0; e < Edges.Length; e++)
        {
            Out[Index[Edges[e].From]].Add(e);
            In[Index[Edges[e].To]].Add(e);
        }
        LaneCount = Math.Max(1, request.Lanes.Length);
    }

    public DomainRequest Request { get; }

    /// <summary>Node identifiers in ordinal order; a node's position is its index here.</summary>
    public ImmutableArray<NodeId> Nodes { get; }

    /// <summary>Edges in ordinal order of their identifiers.</summary>
    public ImmutableArray<EdgeSpec> Edges { get; }

    public Dictionary<NodeId, int> Index { get; }

    public ImmutableArray<int> LaneOf { get; }

    public int LaneCount { get; }

    public ImmutableArray<List<int>> Out { get; }

    public ImmutableArray<List<int>> In { get; }

    /// <summary>
    /// Maps an edge position to the position of its source node; To does the same for the target.
    /// </summary>
    public int From(int e) => Index[Edges[e].From];

    public int To(int e) => Index[Edges[e].To];
}
