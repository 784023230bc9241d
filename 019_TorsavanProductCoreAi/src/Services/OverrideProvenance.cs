/*
 * Rebuilds the provenance map of an override tree after a batch. Earlier stamps from both trees
 * are carried over while their element still has an override entry in the result. Then each node,
 * edge and layout field whose value differs between the two trees gets the batch's actor and
 * intent. A field that differs but is null in the result loses its stamp instead. Nodes and edges
 * present only in before are never walked, so their stamps fall away through the key filter alone.
 */
using Torsavan.Product.Core.Ai.Models.Document;

namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// Diffs an override tree and stamps <see cref="FieldProvenance"/> onto every
/// changed (element, prop) key.
/// </summary>
/// <remarks>
/// Existing provenance keys are kept only when they refer to an element still present in
/// the RESULT tree, so provenance tracks minted state, not requested state.
/// </remarks>
public static class OverrideProvenance
{
    /// <param name="before">Override tree before the batch - the diff baseline.</param>
    /// <param name="after">Override tree as minted - stamped for changed fields.</param>
    /// <param name="actor">Stamped onto changed fields.</param>
    /// <param name="intent">Stamped onto changed fields; may be <c>null</c>.</param>
    public static Overrides StampChangedFields(
        Overrides before,
        Overrides after,
        string actor,
        string? intent)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Keys are compared ordinally, and the after tree filters both carry-over passes.
        var stamped = new Dictionary<string, FieldProvenance>(StringComparer.Ordinal);
        if (before.Provenance is { } beforeMap)
        {
            foreach (var (key, prov) in beforeMap)
            {
                if (KeyRefersToLiveElement(key, after))
                    stamped[key] = prov;
            }
        }

        // This pass runs second, so an entry in after's map replaces a before entry under the same
        // key.
        if (after.Provenance is { } afterMap)
        {
            foreach (var (key, prov) in afterMap)
            {
                if (KeyRefersToLiveElement(key, after))
                    stamped[key] = prov;
            }
        }

        // One shared instance is stamped onto every field this batch changed.
        var stamp = new FieldProvenance(actor, intent);

        // Only nodes with an override entry in the result are walked. A node missing from before
        // is compared against null, so each non-null field on it is stamped as new.
        foreach (var (nodeId, nodeOverride) in after.Nodes)
        {
            var beforeNode = before.Nodes.GetValueOrDefault(nodeId);
            StampIf(stamped, ProvenanceKeys.Node(nodeId, nameof(NodeOverride.Fill)),
                beforeNode?.Fill, nodeOverride.Fill, stamp);
            StampIf(stamped, ProvenanceKeys.Node(nodeId, nameof(NodeOverride.Stroke)),
                beforeNode?.Stroke, nodeOverride.Stroke, stamp);
            StampIf(stamped, ProvenanceKeys.Node(nodeId, nameof(NodeOverride.FontColor)),
                beforeNode?.FontColor, nodeOverride.FontColor, stamp);
            StampIf(stamped, ProvenanceKeys.Node(nodeId, nameof(NodeOverride.FontSize)),
                beforeNode?.FontSize, nodeOverride.FontSize, stamp);
            StampIf(stamped, ProvenanceKeys.Node(nodeId, nameof(NodeOverride.FontFamily)),
                beforeNode?.FontFamily, nodeOverride.FontFamily, stamp);
            StampIf(stamped, ProvenanceKeys.Node(nodeId, nameof(NodeOverride.StrokeWidth)),
                beforeNode?.StrokeWidth, nodeOverride.StrokeWidth, stamp);
            StampIf(stamped, ProvenanceKeys.Node(nodeId, nameof(NodeOverride.BorderRadius)),
                beforeNode?.BorderRadius, nodeOverride.BorderRadius, stamp);
            StampIf(stamped, ProvenanceKeys.Node(nodeId, nameof(NodeOverride.Position)),
                beforeNode?.Position, nodeOverride.Position, stamp);
            StampIf(stamped, ProvenanceKeys.Node(nodeId, nameof(NodeOverride.Size)),
                beforeNode?.Size, nodeOverride.Size, stamp);
        }

        foreach (var (edgeId, edgeOverride) in after.Edges)
        {
            var beforeEdge = before.Edges.GetValueOrDefault(edgeId);
            StampIf(stamped, ProvenanceKeys.Edge(edgeId, nameof(EdgeOverride.Color)),
                beforeEdge?.Color, edgeOverride.Color, stamp);
            StampIf(stamped, ProvenanceKeys.Edge(edgeId, nameof(EdgeOverride.StrokeWidth)),
                beforeEdge?.StrokeWidth, edgeOverride.StrokeWidth, stamp);
            StampIf(stamped, ProvenanceKeys.Edge(edgeId, nameof(EdgeOverride.Style)),
                beforeEdge?.Style, edgeOverride.Style, stamp);
            StampIf(stamped, ProvenanceKeys.Edge(edgeId, nameof(EdgeOverride.ArrowStart)),
                beforeEdge?.ArrowStart, edgeOverride.ArrowStart, stamp);
            StampIf(stamped, ProvenanceKeys.Edge(edgeId, nameof(EdgeOverride.ArrowEnd)),
                beforeEdge?.ArrowEnd, edgeOverride.ArrowEnd, stamp);
            StampIf(stamped, ProvenanceKeys.Edge(edgeId, nameof(EdgeOverride.LabelColor)),
                beforeEdge?.LabelColor, edgeOverride.LabelColor, stamp);
            // Waypoint lists are compared point by point through WaypointsEqual rather than with a
            // single Equals call on the lists.
            StampIfWaypoints(stamped, ProvenanceKeys.Edge(edgeId, nameof(EdgeOverride.Waypoints)),
                beforeEdge?.Waypoints, edgeOverride.Waypoints, stamp);
        }

        // Layout fields are compared even when either tree has no layout override, because a
        // missing layout reads as null on that side.
        StampIf(stamped, ProvenanceKeys.Layout(nameof(LayoutOverride.Algorithm)),
            before.Layout?.Algorithm, after.Layout?.Algorithm, stamp);
        StampIf(stamped, ProvenanceKeys.Layout(nameof(LayoutOverride.Direction)),
            before.Layout?.Direction, after.Layout?.Direction, stamp);

        // The with expression copies after, keeping its nodes, edges and layout and swapping only
        // its provenance for the rebuilt map.
        return after with { Provenance = stamped };
    }

    private static void StampIf(
        Dictionary<string, FieldProvenance> map,
        string key,
        object? before,
        object? after,
        FieldProvenance stamp)
    {
        // Equal values, including both null, leave any carried-over stamp in place, so an
        // unchanged field keeps whoever set it earlier.
        if (Equals(before, after))
            return;

        if (after is null)
        {
            // The override was cleared, so its provenance goes too.
            map.Remove(key);
            return;
        }

        // Overwrites any carried-over entry, so the latest batch that changed the field owns it.
        map[key] = stamp;
    }

    private static void StampIfWaypoints(
        Dictionary<string, FieldProvenance> map,
        string key,
        IReadOnlyList<LayoutEdgePoint>? before,
        IReadOnlyList<LayoutEdgePoint>? after,
        FieldProvenance stamp)
    {
        if (WaypointsEqual(before, after))
            return;

        if (after is null)
        {
            map.Remove(key);
            return;
        }

        map[key] = stamp;
    }

    private static bool WaypointsEqual(IReadOnlyList<LayoutEdgePoint>? a, IReadOnlyList<LayoutEdgePoint>? b)
    {
        // This check covers the same instance and both null. After it, one null side or a
        // different count means the lists changed.
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null || a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            // Order matters: the same points in another order count as a change.
            if (!Equals(a[i], b[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// A key is read as a prefix, an element id, then a final dot and a field name, and the id is
    /// the text between the prefix and the last dot. For node:n1.Fill the last dot is at index 7,
    /// giving id n1, which must have an entry in after.Nodes. Because the last dot is used,
    /// node:a.b.Fill yields id a.b.
    /// </summary>
    private static bool KeyRefersToLiveElement(string key, Overrides after)
    {
        const string nodePrefix = "node:";
        const string edgePrefix = "edge:";

        if (key.StartsWith(nodePrefix, StringComparison.Ordinal))
        {
            var tail = key.LastIndexOf('.');
            // No dot at all (LastIndexOf gives -1), or a dot directly after the prefix, yields no
            // element id, so the key is kept rather than dropped.
            if (tail <= nodePrefix.Length)
                return true;

            var elementId = key[nodePrefix.Length..tail];
            return after.Nodes.ContainsKey(elementId);
        }

        if (key.StartsWith(edgePrefix, StringComparison.Ordinal))
        {
            var tail = key.LastIndexOf('.');
            if (tail <= edgePrefix.Length)
                return true;

            var elementId = key[edgePrefix.Length..tail];
            return after.Edges.ContainsKey(elementId);
        }

        // Keys that are neither node nor edge keys are always kept.
        return true;
    }
}
