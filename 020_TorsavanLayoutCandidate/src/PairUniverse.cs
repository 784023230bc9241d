using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The ordered object pairs the pairwise all-pairs strength applies to, and each pair's
/// omission-table row (pairblocks.md §6.3a).
///
/// One pair universe for every consumer (pairblocks.md §6.1): the sidecar's coverage statement,
/// the scorer's device 1, the §6 pair-block inventory and fixtures, the campaign's §4 coverage,
/// and the fixture's feasibility audit all iterate this enumerator. A private copy in any of
/// them is a correctness failure - two consumers disagreeing about which pairs exist is a
/// silent soundness break, exactly the bug the universe closes.
///
/// Device 1 is a scoring device, not the selection unit (pairblocks.md §4): `Kind` is eager and
/// derived from the fixed relation location established during compilation.
/// </summary>
internal static class PairUniverse
{
    /// <summary>
    /// The pair objects, in the pair order (pairblocks.md §6.3a): per the SPEC.md ObjectKind
    /// declaration positions node < segment < label < lane < body < header < inner, ties by ID.
    /// Each group's order is its ID order: nodes in request order; segments by (edge, step);
    /// labels by edge; lanes, bodies, and headers each in request lane order.
    /// </summary>
    public static ImmutableArray<ObjRef> Objects(Candidate c)
    {
        // The sort below fixes the final order, so these loops only have to add every object once;
        // their own order does not matter.
        var objects = new List<ObjRef>();
        foreach (var n in c.Request.Nodes)
        {
            objects.Add(ObjRef.Node(n.Id));
        }

        // Segment counts come from the candidate's edge words, not the request, so an edge whose
        // word has zero segments adds no segment objects.
        foreach (var ec in c.Edges)
        {
            for (var k = 0; k < ec.Word.Segments; k++)
            {
                objects.Add(ObjRef.Segment(ec.Edge, k));
            }
        }

        foreach (var e in c.Request.Edges)
        {
            // Only labelled edges become label objects, so an edge has at most one label object.
            if (e.HasLabel)
            {
                objects.Add(ObjRef.Label(e.Id));
            }
        }

        foreach (var l in c.Request.Lanes)
        {
            // Every lane always adds both a lane object and a body object; a header object is
            // added only when the lane has a header.
            objects.Add(ObjRef.Lane(l.Id));
            objects.Add(ObjRef.Body(l.Id));
            if (l.HasHeader)
            {
                objects.Add(ObjRef.Header(l.Id));
            }
        }

        // Exactly one inner object is added per candidate, even when the request has no lanes.
        objects.Add(ObjRef.Inner);

        // The pair order: ObjKind is declared in pair order (node < segment < label < lane <
        // body < header < inner), and ObjRef.CompareTo orders by kind then by ID's CompareTo.
        // Note segments sort by (edge, step) - level then ordinal - which is §6.3a's segment
        // order.
        objects.Sort((a, b) => a.CompareTo(b));

        // This wraps the freshly built array without copying it; the array is not kept anywhere
        // else, so the immutable view cannot change.
        return ImmutableCollectionsMarshal.AsImmutableArray(objects.ToArray());
    }

    /// <summary>
    /// One pair's omission-table row (pairblocks.md §6.3a), keyed on its unordered kind pair.
    /// Segment pairs of two edges sharing a tree resolve through the tree rows first; parallel
    /// segments in one named gap then map to the same-gap row.
    /// </summary>
    public static PairRow Row(
        Candidate c,
        ObjRef a,
        ObjRef b,
        IReadOnlyDictionary<SegmentRef, string> gapOf)
    {
        var req = c.Request;
        // This decides only the node-inner row: with no lanes the inner region contains the nodes.
        var anyLanes = req.Lanes.Length > 0;

        // The nested choice statement of §6.3a, literally: an object pair selects one row;
        // a segment pair with incident steps then selects one refinement.
        switch (a.Kind, b.Kind)
        {
            // Cases list only kind pairs whose first kind is not later in the pair order. Rows
            // always passes the earlier object first, so a reversed pair falls through to the
            // default and throws.
            case (ObjKind.Node, ObjKind.Node):
                return PairRow.NodeNode;
            case (ObjKind.Node, ObjKind.Segment):
            {
                var node = (NodeId)a.Id;
                var s = (SegmentRef)b.Id;
                var e = req.Edge(s.Edge);
                // First throws if the segment's edge has no choice in the candidate; the step
                // count is taken from the word, the same source Objects used.
                var steps = c.Edges.First(x => x.Edge.Equals(s.Edge)).Word.Segments;
                // && binds tighter than ||. The pair is incident when step 0 leaves the From node
                // or the last step enters the To node. For a self-loop both ends match the same
                // node.
                return s.K == 0 && e.From.Equals(node) || s.K == steps - 1 && e.To.Equals(node)
                    ? PairRow.NodeSegmentIncident
                    : PairRow.NodeSegmentOther;
            }
            case (ObjKind.Node, ObjKind.Label):
                return PairRow.NodeLabel;
            case (ObjKind.Node, ObjKind.Lane):
                // SameLane is false for a node with no lane, so such a node pairs with every lane
                // as the other-lane row.
                return SameLane(req, node: a, laneObject: b) ? PairRow.NodeOwnLane : PairRow.NodeOtherLane;
            case (ObjKind.Node, ObjKind.LaneBody):
                return SameLane(req, node: a, laneObject: b) ? PairRow.NodeOwnBody : PairRow.NodeOtherBody;
            case (ObjKind.Node, ObjKind.Header):
                return SameLane(req, node: a, laneObject: b) ? PairRow.NodeOwnHeader : PairRow.NodeOtherHeader;
            case (ObjKind.Node, ObjKind.Inner):
                return anyLanes ? PairRow.NodeInnerWithLanes : PairRow.NodeInnerNoLanes;
            case (ObjKind.Segment, ObjKind.Segment):
            {
                var s = (SegmentRef)a.Id;
                var t = (SegmentRef)b.Id;
                var sameEdge = s.Edge.Equals(t.Edge);
                // Consecutive means adjacent steps of one edge, e.g. K 3 and 4. K 2 and 4 of the
                // same edge fall through to the gap and same-route rows.
                if (sameEdge && Math.Abs(s.K - t.K) == 1)
                {
                    return PairRow.SegmentSegmentConsecutive;
                }

                // The junction rows (treeinvariants.md III.8, pairblocks.md §6.3a): unrelated
                // edges whose words carry a tree-junction transition. Any carrier - fork,
                // bus, or line - junctions; first matching tree wins (III.9). Checked before
                // the gap rows, a documented deviation: trees are built so co-members share
                // tracks, so member pairs never also share a gap.
                if (!sameEdge && !c.Trees.IsEmpty)
                {
                    // Tree rows apply only to segments of two different edges; a null result lets
                    // the pair fall through to the gap rows.
                    var tree = TreeRow(c, s, t);
                    if (tree.HasValue)
                    {
                        return tree.Value;
                    }
                }

                var stepS = StepOf(c, s);
                var stepT = StepOf(c, t);
                // Segments on different axes can never take the same-gap row.
                var perpendicular = stepS.Axis != stepT.Axis;
                // Both segments must have a gap name. A segment missing from gapOf never shares a
                // gap, even with a segment that also has none.
                if (!perpendicular
                    && gapOf.TryGetValue(s, out var gapS)
                    && gapOf.TryGetValue(t, out var gapT)
                    && string.Equals(gapS, gapT, StringComparison.Ordinal))
                {
                    return PairRow.SegmentSegmentSameGap;
                }

                return sameEdge
                    ? PairRow.SegmentSegmentSameRouteOther
                    : perpendicular ? PairRow.SegmentSegmentPerpendicular : PairRow.SegmentSegmentParallelOtherGap;
            }
            case (ObjKind.Segment, ObjKind.Label):
            {
                var s = (SegmentRef)a.Id;
                var l = (LabelRef)b.Id;

                // Split-family overlap (treeinvariants.md §7.7, pairblocks.md §6.3a): a
                // labelled edge sharing a decision-split tree's spine with another member's
                // label. Checked before the carrier row - the sharing, not the carriage, is
                // the separation decision.
                if (!s.Edge.Equals(l.Edge))
                {
                    // A shared split applies only across two different edges; the same edge is
                    // handled by the carrier check below.
                    var split = SplitOf(c, s.Edge, l.Edge);
                    var anchored = split is not null
                        && s.K == split.AnchorSegment(c.Edges.First(x => x.Edge.Equals(s.Edge)));
                    if (anchored)
                    {
                        return PairRow.TreeLabelShared;
                    }
                }

                // The carrier row needs the label's entry in c.Labels. With no entry, even a
                // segment of the label's own edge gets the other row.
                var label = c.Labels.FirstOrDefault(x => x.Edge.Equals(l.Edge));
                return label is not null && s.Edge.Equals(l.Edge) && s.K == label.Carrier
                    ? PairRow.SegmentLabelCarrier
                    : PairRow.SegmentLabelOther;
            }
            case (ObjKind.Segment, ObjKind.Lane or ObjKind.LaneBody):
                return PairRow.SegmentLaneBoundary;
            case (ObjKind.Segment, ObjKind.Header):
                return PairRow.SegmentHeader;
            case (ObjKind.Segment, ObjKind.Inner):
                return PairRow.SegmentInner;
            case (ObjKind.Label, ObjKind.Label):
            {
                // Split members' labels separated on the shared spine (treeinvariants.md
                // §7.7): two carriers stacked on one axis-run are the width blocker its text
                // solve cannot beat.
                var l = (LabelRef)a.Id;
                var m = (LabelRef)b.Id;
                var split = SplitOf(c, l.Edge, m.Edge);
                // Two label objects always belong to different edges (one label per edge), so
                // SplitOf's same-edge guard never hides a split here.
                return split is not null ? PairRow.TreeLabelShared : PairRow.LabelLabel;
            }
            case (ObjKind.Label, ObjKind.Lane or ObjKind.LaneBody):
                return PairRow.LabelLaneBoundary;
            case (ObjKind.Label, ObjKind.Header):
                return PairRow.LabelHeader;
            case (ObjKind.Label, ObjKind.Inner):
                return PairRow.LabelInner;
            case (ObjKind.Lane, ObjKind.Lane):
            {
                // Neighbours are judged by position in the request's lane order, e.g. indexes 2
                // and 3, not by ID order.
                var i = req.LaneIndex((LaneId)a.Id);
                var j = req.LaneIndex((LaneId)b.Id);
                return Math.Abs(i - j) == 1 ? PairRow.LaneLaneNeighbours : PairRow.LaneLaneOther;
            }
            case (ObjKind.Lane, ObjKind.LaneBody):
                return LaneOf(a).Equals(LaneOf(b)) ? PairRow.LaneOwnBody : PairRow.LaneOtherBody;
            case (ObjKind.Lane, ObjKind.Header):
                return LaneOf(a).Equals(LaneOf(b)) ? PairRow.LaneOwnHeader : PairRow.LaneOtherHeader;
            case (ObjKind.Lane, ObjKind.Inner):
                return PairRow.LaneInner;
            case (ObjKind.LaneBody, ObjKind.LaneBody):
                return PairRow.BodyBody;
            case (ObjKind.LaneBody, ObjKind.Header):
                return LaneOf(a).Equals(LaneOf(b)) ? PairRow.BodyOwnHeader : PairRow.BodyOtherHeader;
            case (ObjKind.LaneBody, ObjKind.Inner):
                return PairRow.BodyInner;
            case (ObjKind.Header, ObjKind.Header):
                return PairRow.HeaderHeader;
            case (ObjKind.Header, ObjKind.Inner):
                return PairRow.HeaderInner;
            default:
                throw new InvalidOperationException($"pair not in pair order: {a}, {b}"); // enumeration order precludes it
        }
    }

    /// <summary>The tree row for two unrelated segments the current trees route (treeinvariants.md III.8). First tree (declaration order) with both edges as members wins.</summary>
    private static PairRow? TreeRow(Candidate c, SegmentRef s, SegmentRef t)
    {
        foreach (var tree in c.Trees)
        {
            // A tree is considered only when both edges are members. The first such tree that
            // yields a row wins; a tree yielding null passes to the next tree.
            if (!tree.Members.Contains(s.Edge) || !tree.Members.Contains(t.Edge))
            {
                continue;
            }

            var row = TreeRow(c, tree, s, t);
            if (row.HasValue)
            {
                return row;
            }
        }

        return null;
    }

    /// <summary>
    /// The decision-split tree (treeinvariants.md §7.4) whose spine both edges share, if
    /// any. Fork families never carry a shared segment (IV.3/IV.7), so a hit is a split.
    /// </summary>
    private static TreeChoice? SplitOf(Candidate c, EdgeId e, EdgeId f)
    {
        // An edge never forms a split with itself; with no trees there is nothing to search.
        if (c.Trees.IsEmpty || e.Equals(f))
        {
            return null;
        }

        foreach (var tree in c.Trees)
        {
            // The family match is an exact, case-sensitive string comparison.
            if (tree.Family == "decision-split/1" && tree.Members.Contains(e) && tree.Members.Contains(f))
            {
                return tree;
            }
        }

        return null;
    }

    /// <summary>
    /// Within one fork tree: shared spine, coincident, touching, or non-adjacent
    /// (treeinvariants.md IV.3, IV.5, III.8). Because every v1 route goes leg -> spine ->
    /// leg, two distinct members are never both adjacent to the same element - so the three
    /// relational cases are forced by the arm signs and ordinal alone (IV.5's note).
    /// </summary>
    private static PairRow? TreeRow(Candidate c, TreeChoice tree, SegmentRef s, SegmentRef t)
    {
        var es = c.Edges.First(x => x.Edge.Equals(s.Edge));
        var et = c.Edges.First(x => x.Edge.Equals(t.Edge));
        // Multiway trees use their own rows and skip the family, bus and fork rules below.
        if (tree.Multiway)
        {
            return MultiwayRow(c, tree, s, t, es, et);
        }

        // A tree with a family: its spine is the anchor segment shared by every member;
        // a non-straight member's peel segment touching the spine, or another peel, is a
        // junction contact.
        if (tree.Family is not null)
        {
            var aAnchor = s.K == tree.AnchorSegment(es);
            var bAnchor = t.K == tree.AnchorSegment(et);
            if (aAnchor && bAnchor)
            {
                return PairRow.TreeSpineShared;
            }

            // Every member other than Straight counts as a trunk, so the straight member's peel
            // segment never makes contact.
            var sTrunk = !s.Edge.Equals(tree.Straight);
            var tTrunk = !t.Edge.Equals(tree.Straight);
            var aPeel = sTrunk && s.K == tree.PeelSegment(es);
            var bPeel = tTrunk && t.K == tree.PeelSegment(et);
            // Contact is peel against anchor in either order, or peel against peel; anchor against
            // anchor already returned above.
            if ((aPeel && bAnchor) || (bPeel && aAnchor) || (bPeel && aPeel))
            {
                return PairRow.TreeJunctionContact;
            }

            return null;
        }

        // The explicit spine route: members whose spines sit on the section share it exactly
        // (SD:xy) - bus always, process forks at the join section; and process-fork stems
        // share (SD:d) at symmetric gap widths, exactly sidealigned.
        if (tree.Bus || tree.ProcessFork)
        {
            // Example: a process fork that is not side-aligned has its joint only at step 2 of a
            // three-segment word. A bus has its joint at step 0.
            var anchorStep = tree.ProcessFork ? 2 : 0; // the joint-column step
            var alignedSteps = tree.SideAligned ? 2 : 3; // both stems symmetric (SD:m narrows)
            var aJoint = es.Word.Segments == alignedSteps && s.K == anchorStep;
            var bJoint = et.Word.Segments == alignedSteps && t.K == anchorStep;
            if (aJoint || bJoint)
            {
                // Exactly one joint segment makes contact; when both are joints the pair gets no
                // tree row.
                return aJoint != bJoint ? PairRow.TreeJunctionContact : null;
            }

            // Every other pair in a bus or process fork shares the spine.
            return PairRow.TreeSpineShared;
        }

        var aAnchor2 = s.K == tree.AnchorSegment(es);
        var bAnchor2 = t.K == tree.AnchorSegment(et);
        if (aAnchor2 && bAnchor2)
        {
            return PairRow.TreeSpineShared;
        }

        // Coaxial adjacency (SD:j): a peel segment against the other member's spine, by
        // member order; the join flag reverses the order (:m).
        var aLevel = tree.Members.IndexOf(s.Edge);
        // Both edges are members, as the caller checks, so neither level is -1.
        var bLevel = tree.Members.IndexOf(t.Edge);
        if (s.K == tree.PeelSegment(es) && bAnchor2 && CoAxial(tree.Join, aLevel, bLevel))
        {
            return PairRow.TreeJunctionContact;
        }

        if (t.K == tree.PeelSegment(et) && aAnchor2 && CoAxial(tree.Join, bLevel, aLevel))
        {
            return PairRow.TreeJunctionContact;
        }

        return null;
    }

    /// <summary>
    /// Example with join false: peel at level 1 and pass at level 3 gives true; join true reverses
    /// this to pass &lt; peel.
    /// </summary>
    private static bool CoAxial(bool join, int peel, int pass)
        => join ? pass < peel : pass > peel;

    /// <summary>
    /// The multiway tree's rows (treeinvariants.md IV.3, IV.5, §7.6; pairblocks.md §6.3a,
    /// B-6G.3): the spine is the shared trunk; per arm, a fixturing bend against its own
    /// (possibly zero-length) member segment is contact and the next segment parallel; an
    /// arm's third member segment against another member's second touches when that member
    /// comes later on the arm. Cross-arm pairs of later segments never meet by construction.
    /// </summary>
    private static PairRow? MultiwayRow(Candidate c, TreeChoice tree, SegmentRef s, SegmentRef t, EdgeChoice es, EdgeChoice et)
    {
        if (s.K == 0 && t.K == 0)
        {
            return PairRow.TreeSpineShared; // the shared trunk
        }

        var aArm = MultiwayArm(es);
        var bArm = MultiwayArm(et);
        if (s.K == 1 && t.K == 1)
        {
            // Second segments on the same arm conflict; on opposite arms they only touch.
            return aArm == bArm ? PairRow.TreeParallelConflict : PairRow.TreeParallelTouch;
        }

        if ((s.K == 1 && t.K == 0) || (s.K == 0 && t.K == 1))
        {
            return PairRow.TreeJunctionContact; // the fixturing bend on its own segment
        }

        if (aArm != bArm)
        {
            // Cross-arm pairs past the first two segments get no tree row.
            return null; // cross-arm later segments never meet (III.8 coverage)
        }

        // Same-arm pair: one member's third segment against the other's second is contact
        // when the second's member comes later on the arm; any other pairing is exempt.
        if (s.K == 2 && t.K == 1 && MultiwayPosition(c, tree, et) > MultiwayPosition(c, tree, es))
        {
            return PairRow.TreeJunctionContact;
        }

        if (t.K == 2 && s.K == 1 && MultiwayPosition(c, tree, es) > MultiwayPosition(c, tree, et))
        {
            return PairRow.TreeJunctionContact;
        }

        return null;
    }

    /// <summary>The arm sign a multiway member word carries (its step 1; 0 when degenerate).</summary>
    private static int MultiwayArm(EdgeChoice e)
        => e.Word.Segments >= 2 ? e.Word.Steps[1].Sign : 0;

    /// <summary>The number of members before `e` in the tree's member order that lie on the same arm as `e` (treeinvariants.md IV.5).</summary>
    private static int MultiwayPosition(Candidate c, TreeChoice tree, EdgeChoice e)
    {
        // This counts only earlier members on e's arm. If e is not a member, the loop finishes and
        // the count covers all members on that arm.
        var position = 0;
        var arm = MultiwayArm(e);
        foreach (var member in tree.Members)
        {
            if (member.Equals(e.Edge))
            {
                return position;
            }

            foreach (var me in c.Edges)
            {
                if (me.Edge.Equals(member) && MultiwayArm(me) == arm)
                {
                    position++;
                }
            }
        }

        return position;
    }

    /// <summary>
    /// One pair's fixed relation location (pairblocks.md §3.2), established once at
    /// compilation. Rows not listed fall back to Separation when they need a separation
    /// choice, otherwise Implied.
    /// </summary>
    public static RelationKind FixedRelation(PairRow r) => r switch
    {
        PairRow.NodeNode or PairRow.SegmentSegmentSameGap => RelationKind.Separation,
        PairRow.NodeSegmentIncident or PairRow.SegmentSegmentConsecutive => RelationKind.Incidence,
        PairRow.SegmentLabelCarrier => RelationKind.Carrier,
        PairRow.NodeOwnBody or PairRow.NodeInnerNoLanes or PairRow.SegmentInner
            or PairRow.LabelInner or PairRow.LaneOwnHeader or PairRow.LaneInner => RelationKind.Containment,
        PairRow.LaneLaneNeighbours => RelationKind.Adjacency,
        PairRow.SegmentLaneBoundary or PairRow.LabelLaneBoundary => RelationKind.NoRelation,
        _ => PairRows.NeedsSeparationChoice(r) ? RelationKind.Separation : RelationKind.Implied,
    };

    /// <summary>
    /// Every pair in one candidate, in the universe's pair order (pairblocks.md §6.3a) - for
    /// the scorer's device 1 and the §6 inventory. Gap-membership rows resolve the two legs'
    /// gap names (the named-tracks model: two legs in one gap share one grid line); a segment
    /// keeps the first gap naming it (pairblocks.md §3.1).
    /// </summary>
    internal static IEnumerable<(ObjRef a, ObjRef b, PairRow row)> Rows(Candidate c)
    {
        // TryAdd keeps the first gap that names a segment; later gaps listing it are ignored.
        var gapOf = new Dictionary<SegmentRef, string>();
        foreach (var g in c.Gaps)
        {
            foreach (var member in g.Order)
            {
                gapOf.TryAdd(member, g.Name);
            }
        }

        var objects = Objects(c);
        // Each unordered pair is yielded once, earlier object first, so n objects give n(n-1)/2
        // rows, e.g. 5 objects give 10 rows.
        for (var i = 0; i < objects.Length; i++)
        {
            for (var j = i + 1; j < objects.Length; j++)
            {
                yield return (objects[i], objects[j], Row(c, objects[i], objects[j], gapOf));
            }
        }
    }

    /// <summary>
    /// This throws if the edge has no choice in the candidate or if K is outside the word's steps.
    /// </summary>
    internal static Step StepOf(Candidate c, SegmentRef s)
        => c.Edges.First(e => e.Edge.Equals(s.Edge)).Word.Steps[s.K];

    /// <summary>An object's lane: a header's owning lane, otherwise the object's own lane ID.</summary>
    private static LaneId LaneOf(ObjRef o)
        => o.Kind == ObjKind.Header ? ((HeaderRef)o.Id).Lane : (LaneId)o.Id;

    /// <summary>
    /// A node without a lane is never in the same lane as anything.
    /// </summary>
    private static bool SameLane(DomainRequest req, ObjRef node, ObjRef laneObject)
        => req.Node((NodeId)node.Id).Lane is { } lane && lane.Equals(LaneOf(laneObject));
}
