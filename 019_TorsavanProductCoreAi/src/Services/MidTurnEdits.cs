using Torsavan.Product.Core.Ai.Models.Document;

namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// What the USER changed in the live document between a checkpoint's snapshot and now -
/// a per-element diff. It looks only at the two documents' contents, never at the writer's
/// intent, so robot ops already in <paramref name="now"/> read exactly like user edits -
/// the caller decides what to do with the result.
/// </summary>
internal sealed class MidTurnEdits
{
    // Element kinds, kept as the string literals callers switch on.
    internal const string Node = "node";
    internal const string Edge = "edge";
    internal const string Group = "group";
    internal const string Layout = "layout";

    private readonly Dictionary<string, LogicalNode> _startNodes;
    private readonly Dictionary<string, LogicalEdge> _startEdges;
    private readonly Dictionary<string, LogicalGroup> _startGroups;
    private readonly IReadOnlyList<LogicalEdge> _nowEdges;
    private readonly HashSet<string> _nowNodeIds;
    private readonly HashSet<string> _nowEdgeIds;
    private readonly HashSet<string> _nowGroupIds;
    private readonly HashSet<string> _changedFields = new(StringComparer.Ordinal);
    private readonly HashSet<string> _touched = new(StringComparer.Ordinal);
    private readonly HashSet<string> _removed = new(StringComparer.Ordinal);

    private MidTurnEdits(TorsavanDocument start, TorsavanDocument now)
    {
        // IndexById keeps the first element for a repeated id, so a duplicate id in the checkpoint
        // is diffed only once.
        _startNodes = IndexById(start.Logical.Nodes, n => n.Id);
        _startEdges = IndexById(start.Logical.Edges, e => e.Id);
        _startGroups = IndexById(start.Logical.Groups, g => g.Id);
        _nowEdges = now.Logical.Edges;
        _nowNodeIds = new HashSet<string>(now.Logical.Nodes.Select(n => n.Id), StringComparer.Ordinal);
        _nowEdgeIds = new HashSet<string>(now.Logical.Edges.Select(e => e.Id), StringComparer.Ordinal);
        _nowGroupIds = new HashSet<string>(now.Logical.Groups.Select(g => g.Id), StringComparer.Ordinal);
    }

    // ---------------------------------------------------------------------
    // The one walk over the pair of documents
    // ---------------------------------------------------------------------

    /// <summary>Walks <paramref name="start"/> and <paramref name="now"/> once, recording what the user changed.</summary>
    public static MidTurnEdits Between(TorsavanDocument start, TorsavanDocument now)
    {
        if (start is null) throw new ArgumentNullException(nameof(start));
        if (now is null) throw new ArgumentNullException(nameof(now));

        // The order of the diffs does not matter; each writes separate keys into the shared sets.
        var edits = new MidTurnEdits(start, now);
        edits.DiffNodes(start, now);
        edits.DiffEdges(start, now);
        edits.DiffGroups(now);
        edits.DiffLayout(start.Overrides.Layout, now.Overrides.Layout);
        return edits;
    }

    // ---------------------------------------------------------------------
    // The questions the rules ask
    // ---------------------------------------------------------------------

    /// <summary>Whether the checkpoint's element <paramref name="id"/> is gone from the live document.</summary>
    public bool WasRemoved(string kind, string id) => _removed.Contains(Key(kind, id));

    /// <summary>Whether the checkpoint's element <paramref name="id"/> is in the live document but under other values (identity present, value differs).</summary>
    public bool FieldChanged(string kind, string id, string field) => _changedFields.Contains(Key(kind, id, field));

    /// <summary>Whether the user changed anything on an element that is still present - a restyle, a rename, a regrouping or a new connection.</summary>
    public bool Touched(string kind, string id) => _touched.Contains(Key(kind, id));

    /// <summary>Whether the user added the element id the checkpoint's batch will use (a genuine, mid-turn collision).</summary>
    public bool AddedMidTurn(string kind, string id) => kind switch
    {
        Node => _nowNodeIds.Contains(id) && !_startNodes.ContainsKey(id),
        Edge => _nowEdgeIds.Contains(id) && !_startEdges.ContainsKey(id),
        Group => _nowGroupIds.Contains(id) && !_startGroups.ContainsKey(id),
        _ => false,
    };

    /// <summary>
    /// Whether the checkpoint's edge <paramref name="edgeId"/> is gone and a NEW user edge
    /// between the same two elements is in its place - a reshaped connection. The old id is
    /// gone but the connection survives under a fresh id.
    /// </summary>
    public bool EdgeWasReshaped(string edgeId)
    {
        // True only for an edge that existed at the checkpoint and is gone now; a missing id
        // returns false.
        if (!_startEdges.TryGetValue(edgeId, out var start) || !WasRemoved(Edge, edgeId))
            return false;
        // Direction is ignored: A→B replaced by a new B→A edge still counts as reshaped. Any new
        // edge qualifies, including robot ones.
        return _nowEdges.Any(e => !_startEdges.ContainsKey(e.Id)
            && ((e.From == start.From && e.To == start.To) || (e.From == start.To && e.To == start.From)));
    }

    /// <summary>The node's label at the checkpoint, or <c>null</c> when it did not exist then.</summary>
    public string? NodeLabelAtStart(string id) => _startNodes.TryGetValue(id, out var node) ? node.Label : null;

    /// <summary>
    /// A human handle for the subject at a checkpoint - node label / edge label / group
    /// label - or <c>null</c> when the id does not exist then.
    /// </summary>
    public string? SubjectAtStart(string kind, string id) => kind switch
    {
        Node => NodeLabelAtStart(id),
        Edge => _startEdges.TryGetValue(id, out var edge) ? EdgeSubject(edge, NodeLabelAtStart) : null,
        Group => _startGroups.TryGetValue(id, out var group) ? group.Label : null,
        _ => null,
    };

    /// <summary>Names an edge by its label, or by its endpoints when it has none.</summary>
    public static string? EdgeSubject(LogicalEdge edge, Func<string, string?> nodeLabel)
    {
        // A whitespace-only label falls back to the endpoints.
        if (!string.IsNullOrWhiteSpace(edge.Label)) return edge.Label;

        var from = nodeLabel(edge.From);
        var to = nodeLabel(edge.To);
        // Only one endpoint missing gives e.g. "Start → ?"; both missing gives null.
        return from is null && to is null ? null : $"{from ?? "?"} → {to ?? "?"}";
    }

    // ---------------------------------------------------------------------
    // The walk's parts
    // ---------------------------------------------------------------------

    private void DiffNodes(TorsavanDocument start, TorsavanDocument now)
    {
        var nowNodes = IndexById(now.Logical.Nodes, n => n.Id);
        var startNeighbours = Neighbours(start.Logical.Edges);
        var nowNeighbours = Neighbours(now.Logical.Edges);

        foreach (var (id, node) in _startNodes)
        {
            if (!nowNodes.TryGetValue(id, out var liveNode))
            {
                _removed.Add(Key(Node, id));
                continue;
            }

            var touched = false;
            touched |= Compare(Node, id, "label", node.Label, liveNode.Label);
            touched |= Compare(Node, id, "kind", node.Kind, liveNode.Kind);
            touched |= Compare(Node, id, "groupId", node.GroupId, liveNode.GroupId);
            // Fill lives in the overrides, not the logical node, so a missing override reads as
            // null and adding one counts as a change.
            touched |= Compare(Node, id, "fill", FillOf(start, id), FillOf(now, id));

            // A new connection counts as a change on the node, because the node is now part of
            // a path the checkpoint did not author.
            var neighboursBefore = startNeighbours.TryGetValue(id, out var before) ? before : null;
            // Only added neighbours count; losing a connection does not mark the node touched.
            if (nowNeighbours.TryGetValue(id, out var after)
                && after.Any(n => neighboursBefore?.Contains(n) != true))
            {
                touched = true;
            }

            if (touched) _touched.Add(Key(Node, id));
        }
    }

    private void DiffEdges(TorsavanDocument start, TorsavanDocument now)
    {
        var nowEdges = IndexById(now.Logical.Edges, e => e.Id);

        foreach (var (id, edge) in _startEdges)
        {
            if (!nowEdges.TryGetValue(id, out var live))
            {
                // A removed edge gets no field keys, only the removed key.
                _removed.Add(Key(Edge, id));
                continue;
            }

            var touched = false;
            touched |= Compare(Edge, id, "from", edge.From, live.From);
            touched |= Compare(Edge, id, "to", edge.To, live.To);
            touched |= Compare(Edge, id, "label", edge.Label, live.Label);
            // Anchor changes are recorded as changed fields but do not mark the edge touched.
            Compare(Edge, id, "fromAnchor", edge.FromAnchor, live.FromAnchor);
            Compare(Edge, id, "toAnchor", edge.ToAnchor, live.ToAnchor);

            var overrideBefore = EdgeOverrideOf(start, id);
            var overrideAfter = EdgeOverrideOf(now, id);
            touched |= Compare(Edge, id, "color", overrideBefore?.Color, overrideAfter?.Color);
            touched |= Compare(Edge, id, "style", overrideBefore?.Style, overrideAfter?.Style);
            touched |= Compare(Edge, id, "arrowEnd", overrideBefore?.ArrowEnd, overrideAfter?.ArrowEnd);

            if (touched) _touched.Add(Key(Edge, id));
        }
    }

    /// <summary>
    /// Only start groups are walked; groups the user added show up through AddedMidTurn, not here.
    /// </summary>
    private void DiffGroups(TorsavanDocument now)
    {
        var nowGroups = IndexById(now.Logical.Groups, g => g.Id);

        foreach (var (id, group) in _startGroups)
        {
            if (!nowGroups.TryGetValue(id, out var live))
            {
                _removed.Add(Key(Group, id));
                continue;
            }

            var touched = false;
            touched |= Compare(Group, id, "label", group.Label, live.Label);
            touched |= Compare(Group, id, "kind", group.Kind, live.Kind);
            touched |= Compare(Group, id, "parentGroupId", group.ParentGroupId, live.ParentGroupId);
            touched |= Compare(Group, id, "orient", group.Orient, live.Orient);
            touched |= Compare(Group, id, "hdrPos", group.HdrPos, live.HdrPos);
            if (touched) _touched.Add(Key(Group, id));
        }
    }

    private void DiffLayout(LayoutOverride? before, LayoutOverride? after)
    {
        // Layout settings are document-wide, so they are recorded unscoped rather than per element.
        Compare(Layout, string.Empty, "algorithm", before?.Algorithm, after?.Algorithm);
        Compare(Layout, string.Empty, "direction", before?.Direction, after?.Direction);
    }

    /// <summary>Records <paramref name="field"/> as changed only when the values differ; returns whether they did.</summary>
    private bool Compare(string kind, string id, string field, string? before, string? after)
    {
        // Null and empty differ: a label going from null to "" is a change.
        if (string.Equals(before, after, StringComparison.Ordinal)) return false;

        _changedFields.Add(Key(kind, id, field));
        return true;
    }

    private static string? FillOf(TorsavanDocument doc, string nodeId)
        => doc.Overrides.Nodes.TryGetValue(nodeId, out var node) ? node.Fill : null;

    private static EdgeOverride? EdgeOverrideOf(TorsavanDocument doc, string edgeId)
        => doc.Overrides.Edges.TryGetValue(edgeId, out var edge) ? edge : null;

    private static Dictionary<string, HashSet<string>> Neighbours(IReadOnlyList<LogicalEdge> edges)
    {
        var byNode = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Both directions are added, so a self-loop yields the node as its own neighbour.
        void Add(string nodeId, string other)
        {
            if (!byNode.TryGetValue(nodeId, out var set)) byNode[nodeId] = set = new HashSet<string>(StringComparer.Ordinal);
            set.Add(other);
        }

        foreach (var edge in edges)
        {
            Add(edge.From, edge.To);
            Add(edge.To, edge.From);
        }

        return byNode;
    }

    private static Dictionary<string, T> IndexById<T>(IEnumerable<T> items, Func<T, string> id)
    {
        var byId = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var item in items) byId.TryAdd(id(item), item);
        return byId;
    }

    /// <summary>
    /// The unit-separator character keeps kind, id and field apart even when an id contains
    /// ordinary punctuation.
    /// </summary>
    private static string Key(string kind, string id) => $"{kind}\u001F{id}";
    private static string Key(string kind, string id, string field) => $"{kind}\u001F{id}\u001F{field}";
}
