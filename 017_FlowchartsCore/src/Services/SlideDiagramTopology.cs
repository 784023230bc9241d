namespace Flowcharts.Core.Services;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The undirected connectivity structure of a slide's diagram, for reasoning about how a selection splits apart: which components
/// a selection touches, whether two shapes are connected and how.
///
/// A node belongs to exactly one component (nodes nothing connects to are singleton components). Edges whose endpoint is not an
/// added node, and edges from a node to itself, are ignored. Node identity is the exact string (ordinal comparison).
/// </summary>
public sealed class SlideDiagramTopology
{
    private readonly Dictionary<string, int> _componentIndexByNode;
    private readonly List<string> _nodes;
    private readonly List<(string From, string To)> _edges;

    /// <summary>
    /// A shared instance with no nodes; every query on it returns null, 0 or false.
    /// </summary>
    public static SlideDiagramTopology Empty { get; } = Build(Array.Empty<string>(), Array.Empty<(string, string)>());

    /// <summary>
    /// Builds the topology of the graph described by the given nodes and edges.
    /// </summary>
    public static SlideDiagramTopology Build(IEnumerable<string> nodeNames, IEnumerable<(string From, string To)> edges)
    {
        ArgumentNullException.ThrowIfNull(nodeNames);
        ArgumentNullException.ThrowIfNull(edges);

        var nodes = new List<string>();
        var indexByNode = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var name in nodeNames)
        {
            // Empty names and repeats are skipped, so each node gets one index in first-seen
            // order.
            if (string.IsNullOrEmpty(name) || indexByNode.ContainsKey(name))
            {
                continue;
            }

            indexByNode[name] = nodes.Count;
            nodes.Add(name);
        }

        var parent = Enumerable.Range(0, nodes.Count).ToArray();
        var keptEdges = new List<(string, string)>();
        foreach (var (from, to) in edges)
        {
            // Edges touching unknown, empty or identical endpoints are dropped here, so Edges only
            // ever lists edges between distinct added nodes.
            if (string.IsNullOrEmpty(from)
                || string.IsNullOrEmpty(to)
                || !indexByNode.TryGetValue(from, out var fi)
                || !indexByNode.TryGetValue(to, out var ti)
                || fi == ti)
            {
                continue;
            }

            keptEdges.Add((from, to));
            // Union-find merges endpoints regardless of direction, so components are undirected
            // even though edges keep their from/to order.
            Union(parent, fi, ti);
        }

        var rootIndex = new Dictionary<int, int>();
        var grouped = new List<HashSet<string>>();
        var componentIndexByNode = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < nodes.Count; i++)
        {
            // Components are numbered by the first node reached in each, so component order
            // follows node order: nodes [A,B,C] with edge C-A give components {A,C} then {B}.
            var root = Find(parent, i);
            if (!rootIndex.TryGetValue(root, out var componentIndex))
            {
                componentIndex = grouped.Count;
                rootIndex[root] = componentIndex;
                grouped.Add(new HashSet<string>(StringComparer.Ordinal));
            }

            grouped[componentIndex].Add(nodes[i]);
            componentIndexByNode[nodes[i]] = componentIndex;
        }

        return new SlideDiagramTopology(nodes, keptEdges, grouped.Select(m => (IReadOnlySet<string>)m).ToList(), componentIndexByNode);
    }

    private SlideDiagramTopology(
        List<string> nodes,
        List<(string, string)> edges,
        IReadOnlyList<IReadOnlySet<string>> components,
        Dictionary<string, int> componentIndexByNode)
    {
        _nodes = nodes;
        _edges = edges;
        Components = components;
        _componentIndexByNode = componentIndexByNode;
    }

    /// <summary>The connected components, by membership of node names.</summary>
    public IReadOnlyList<IReadOnlySet<string>> Components { get; }

    /// <summary>The nodes of the graph in the order they were given, duplicates removed.</summary>
    public IReadOnlyList<string> Nodes => _nodes;

    /// <summary>The edges (by node names as given) between distinct added nodes, as (from, to).</summary>
    public IReadOnlyList<(string From, string To)> Edges => _edges;

    /// <summary>The component containing the node, or null when the node isn't in the graph.</summary>
    public IReadOnlySet<string>? ComponentOf(string nodeName)
    {
        if (string.IsNullOrEmpty(nodeName))
        {
            return null;
        }
        return !_componentIndexByNode.TryGetValue(nodeName, out var index) ? null : Components[index];
    }

    /// <summary>The size of the component containing the node; 0 when the node isn't in the graph.</summary>
    public int ComponentSize(string nodeName) => ComponentOf(nodeName)?.Count ?? 0;

    /// <summary>Whether the two nodes are in the same component.</summary>
    public bool AreConnected(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }
        return _componentIndexByNode.TryGetValue(a, out var ai)
            && _componentIndexByNode.TryGetValue(b, out var bi)
            && ai == bi;
    }

    /// <summary>The components of at least <paramref name="size"/> nodes.</summary>
    public IEnumerable<IReadOnlySet<string>> ComponentsOfAtLeast(int size) => Components.Where(c => c.Count >= size);

    /// <summary>The sub-topology induced by the nodes that are in both <paramref name="selection"/> and this graph.</summary>
    public SlideDiagramTopology Within(IReadOnlyCollection<string> selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        var inSelection = new HashSet<string>(selection, StringComparer.Ordinal);
        // Filtering _nodes rather than the selection keeps the original node order and drops names
        // the graph doesn't contain.
        var nodes = _nodes.Where(inSelection.Contains);
        // Only edges with both ends selected survive, so a component of the whole graph may split
        // into several here.
        var edges = _edges.Where(e => inSelection.Contains(e.From) && inSelection.Contains(e.To));
        return Build(nodes, edges);
    }

    /// <summary>This graph with an isolated node added (or unchanged when the node is already there).</summary>
    public SlideDiagramTopology WithNode(string nodeName) => Build(_nodes.Append(nodeName), _edges);

    /// <summary>This graph with a directed edge added between the two nodes (connected regardless of direction).</summary>
    public SlideDiagramTopology WithEdge(string a, string b) => Build(_nodes.Append(a).Append(b), _edges.Append((a, b)));

    /// <summary>This graph with the edge between these two nodes removed (either direction); unchanged when there is no such edge.</summary>
    public SlideDiagramTopology WithoutEdge(string a, string b)
    {
        var kept = new List<(string From, string To)>(_edges);
        // Only the first matching edge is removed; a parallel edge between the same pair leaves
        // the nodes connected.
        var removeAt = kept.FindIndex(e => (e.From == a && e.To == b) || (e.From == b && e.To == a));
        if (removeAt < 0)
        {
            // Returning this avoids a rebuild when nothing changed; instances are immutable, so
            // sharing is harmless.
            return this;
        }
        kept.RemoveAt(removeAt);
        return Build(_nodes, kept);
    }

    private static int Find(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            // Path halving: each visited node is pointed at its grandparent, flattening the tree
            // so later finds are shorter.
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    private static void Union(int[] parent, int a, int b)
    {
        var ra = Find(parent, a);
        var rb = Find(parent, b);
        if (ra != rb)
        {
            // Attaches the second root under the first; no rank is kept, and path halving in Find
            // keeps the trees shallow.
            parent[rb] = ra;
        }
    }
}
