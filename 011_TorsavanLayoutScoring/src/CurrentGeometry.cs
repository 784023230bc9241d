using System.Linq;
using System.Text.Json;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// <c>current-geometry/1</c> &#8212; the <c>references.currentGeometry</c> reference. It is the
/// geometry the host currently reads on the slide. It is taken as a preference for the flow order
/// and never as a pin.
/// </summary>
public static class CurrentGeometry
{
    /// <summary>What this module means by its own id.</summary>
    public const string Version = "current-geometry/1";

    /// <summary>
    /// The wire shape of the reference, as a self-describing string.
    /// </summary>
    public const string Binding = "current-geometry/1 (references.currentGeometry is the slide as the host reads it now: nodes "
        + "{nodeId, box, fontPt, lineCount}, lanes {laneId, bounds, headerBand, headerFontPt}, routes {edgeId, from {nodeId, side}, to {nodeId, side}, points} and "
        + "labels {edgeId, box, fontPt}, in slide points on the request's slide, and an optional slideSize; a preference, never a pin, and never a size; an element "
        + "naming an id the intent does not hold is dropped and named; an id twice is DuplicateId, a node box of zero width or height ZeroExtent, a negative box "
        + "NegativeSize; a slideSize other than the request's makes the reference stale: kept and named, never used)";

    /// <summary>
    /// Gives each request node's rank along the flow axis, lower nearer the sources. The rank comes
    /// from the node's own box. When the node has no box of its own, it comes from the box the
    /// non-stale reference measured for it.
    /// <c>null</c> when no node has a box.
    /// </summary>
    internal static Dictionary<string, int>? UpstreamRanks(ScoringRequest request)
    {
        // The boxes this reference measured, keyed by node. A stale reference measured a diagram this
        // request is not laying out, so it contributes nothing and each node keeps only its own box.
        Dictionary<string, ReferenceBox>? measured = null;
        ReferenceGeometry? reference = request.References?.CurrentGeometry;
        // A stale reference is ignored entirely, so ranks then come only from the nodes' own
        // boxes.
        if (reference is not null && !reference.Stale)
        {
            measured = new(reference.Nodes.Length, StringComparer.Ordinal);
            foreach (var node in reference.Nodes)
            {
                // A node id measured twice keeps the last box.
                measured[node.Id.Value] = node.Box;
            }
        }

        var boxes = new List<(string Node, ReferenceBox Box)>(request.Nodes.Count);
        foreach (var node in request.Nodes.Values)
        {
            ReferenceBox? box = null;
            // A measured node the request does not hold is never looked up here, so it cannot
            // receive a rank.
            if (measured is not null && measured.TryGetValue(node.Id.Value, out ReferenceBox? m))
            {
                box = m;
            }
            // The node's own box wins over the measured one; the measured box only fills in for
            // nodes that have none.
            ReferenceBox? drawn = node.Box ?? box;
            if (drawn is not null)
            {
                boxes.Add((node.Id.Value, drawn));
            }
        }

        return UpstreamRanks(boxes, request.Map.Direction);
    }

    /// <summary>
    /// The flow-axis ranks of the nodes a reference measured. <c>null</c> when there is no
    /// reference, when it is stale, or when it measures no node.
    /// </summary>
    public static Dictionary<string, int>? UpstreamRanks(ReferenceGeometry? reference, FlowDirection direction)
    {
        if (reference is not null && !reference.Stale)
        {
            return UpstreamRanks([.. reference.Nodes.Select(n => (n.Id.Value, n.Box))], direction);
        }
        return null;
    }

    /// <summary>
    /// Each box's rank along the flow axis, ascending toward the sinks. Ties are broken by id
    /// ascending, so the result does not depend on the producer's iteration order.
    ///
    /// <para>The key is the box's center on the flow axis. It is negated where the flow runs up or
    /// left. A box whose key cannot be formed is left unranked. <c>null</c> when there are no
    /// boxes.</para>
    /// </summary>
    public static Dictionary<string, int>? UpstreamRanks(
        IReadOnlyList<(string Node, ReferenceBox Box)> boxes,
        FlowDirection direction)
    {
        // Twice the center, so the key stays exact; the guarded operations only fail on overflow.
        static bool Vertical(FlowDirection direction) =>
            direction == FlowDirection.TopDown || direction == FlowDirection.BottomUp;
        static bool MirrorsSpine(FlowDirection direction) =>
            direction == FlowDirection.BottomUp || direction == FlowDirection.RightLeft;

        // No boxes gives null rather than an empty map; boxes that all fail to key give an empty
        // map instead.
        if (boxes.Count == 0)
        {
            return null;
        }
        bool vertical = Vertical(direction);
        bool negate = MirrorsSpine(direction);
        var keyed = new List<(Dyadic Key, string Node)>(boxes.Count);
        foreach ((string Node, ReferenceBox Box) in boxes)
        {
            // The key is twice the center (2*start + extent), which keeps it exact without
            // halving; e.g. X=10, Width=4 gives 24, not 12. A box whose doubling or sum overflows
            // is dropped and gets no rank.
            if ((vertical ? Box.Y : Box.X).TryScaleByPowerOfTwo(1, out Dyadic start)
                && Dyadic.TryAdd(start, vertical ? Box.Height : Box.Width, out Dyadic center))
            {
                // Negating for Up and Left makes the ascending sort still run from sources toward
                // sinks, so a box higher on the slide ranks later when the flow runs up.
                keyed.Add((negate ? -center : center, Node));
            }
        }
        // Equal keys fall back to ordinal id order, so two nodes centered on the same line always
        // get the same ranks whatever order the boxes arrived in.
        keyed.Sort(static (p, q) => p.Key != q.Key ? p.Key.CompareTo(q.Key) : string.CompareOrdinal(p.Node, q.Node));
        var ranks = new Dictionary<string, int>(keyed.Count, StringComparer.Ordinal);
        for (int i = 0; i < keyed.Count; i++)
        {
            // Ranks are dense positions 0..n-1 in sorted order; equal keys still get distinct
            // ranks. A node id given twice keeps the later rank.
            ranks[keyed[i].Node] = i;
        }
        return ranks;
    }
}
