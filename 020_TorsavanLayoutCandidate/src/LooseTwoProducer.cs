using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>loose-bands/2 through the ordinary candidate path of <c>link-compact-lanes/4</c>.</summary>
internal static partial class LooseTwoProducer
{
    private const string NoScene = " names no loose-bands/2 scene on the sizes it is built with";
    private const string OutsideFamily = "loose-bands/2 is built only on an unfolded laned proposal of link-compact-lanes/4";
    private const string FixedTrack = ": the segment's track is fixed to the node itself";

    internal const string OrderRule = "LooseBandOrder";
    private const string InkConflict = "LooseAttachmentInkConflict";
    private const string OrderConflictOutcome = "LooseBandOrderConflict";
    private const string LimitText = "the relation is not a generated row in this version, a construction limit of loose-bands/2's declared family, not a claim that the request is infeasible";
    private const string BackstopText = "the relation is a generated row of the chosen band order, so a breach here is a producer defect";

    internal static AdaptedRequest? BindSlot(AdaptedRequest adapted, ProposalSlot slot, BandView? view,
        string profile, StageBudget b, out string? outcome, out string? detail)
    {
        outcome = null;
        detail = "";
        // When the sizes carry no loose-bands/2 scene, a slot with any attachment or band order is
        // rejected with a reason. An empty slot returns null with no outcome.
        var scene = adapted.Sizes.LooseTwo;
        if (scene is null)
        {
            if (!slot.Attachments.IsEmpty || !slot.BandOrder.IsEmpty)
            {
                // This is the same charge as the scene path below, so the budget cost of a slot
                // does not depend on whether a scene exists.
                b.Charge(1 + slot.Attachments.Length + slot.BandOrder.Length);
                outcome = "LooseAttachmentVector";
                detail = "the slot's attachment vector " + slot.Attachments.ToString()
                    + (slot.BandOrder.IsEmpty ? "" : " with the band order " + slot.BandOrder.ToString())
                    + NoScene;
            }
            return null;
        }
        b.Charge(1 + slot.Attachments.Length + slot.BandOrder.Length);
        // The family is only an unfolded laned proposal of link-compact-lanes/4. A band view,
        // another profile or an empty lane list each refuse the slot.
        if (view is not null || profile != "link-compact-lanes/4" || adapted.Request.Lanes.IsEmpty)
        {
            outcome = "LooseBandOutsideFamily";
            detail = OutsideFamily;
            return null;
        }
        // Departures other than the two conventions return null with no outcome, so such a slot is
        // passed over rather than reported.
        if (slot.D != Convention.DepartureDefault && slot.D != Convention.DepartureTight)
            return null;
        // A scene binds to one proposal only. Rebinding to the identical D, attachments and band
        // order yields null because the sizes already serve that slot; any other slot is a
        // mismatch.
        if (scene.IsBound)
        {
            if (scene.BoundD == slot.D && scene.Attachments == slot.Attachments && scene.BandOrder == slot.BandOrder)
                return null;
            outcome = "LooseAttachmentVector";
            detail = "the sizes carry a scene bound to the attachment vector " + scene.Attachments.ToString()
                + " and the band order " + scene.BandOrder.ToString()
                + ", not to the slot's " + slot.Attachments.ToString() + " and " + slot.BandOrder.ToString();
            return null;
        }
        // On failure, ForProposal hands back the outcome in detailText and the sentence in reason,
        // so the two are stored swapped relative to their names.
        var built = scene.ForProposal(slot.Attachments, slot.BandOrder, slot.D, b, out var detailText,
            out var reason);
        if (built is null)
        {
            outcome = detailText;
            detail = reason;
            return null;
        }
        // A copy of the request carries the bound scene, so the caller's request keeps its unbound
        // sizes.
        return adapted with { Sizes = LooseTwoSizes.Bound(adapted.Sizes, built, b) };
    }

    /// <summary>True when loose node <c>n</c> of this proposal reserves side <c>s</c>.</summary>
    internal static bool Reserves(LooseTwoScene? scene, NodeId n, Side s)
        => scene is not null && scene.Reserves(n, s);

    /// <summary>The forward (entry, exit) counts a loose node derives from its attached relations.</summary>
    internal static int Entries(LooseTwoScene? scene, NodeId n) => scene?.EndsAt(n).Incoming ?? 0;

    internal static int Exits(LooseTwoScene? scene, NodeId n) => scene?.EndsAt(n).Outgoing ?? 0;

    internal static int Ends(LooseTwoScene? scene, NodeId n)
    {
        // A null scene gives default (0, 0), so Ends is 0.
        var (entries, exits) = scene?.EndsAt(n) ?? default;
        return entries + exits;
    }

    /// <summary>The slot's attachment relations (0 when unscened).</summary>
    internal static int Count(LooseTwoScene? scene) => scene?.Plans.Length ?? 0;

    /// <summary>loose-bands/2 SideDown target placement: the bound scene reserves the source's standard side, the source is a plain node, the target has a single forward entry outside a decision branch, and the other side is free.</summary>
    internal static bool SideDownTargetPlacement(LooseTwoScene? scene, NodeId source, ShapeKind sourceKind, Side standard,
        bool otherSideFree, int targetForwardEntries, bool decisionBranch)
        => scene is { IsBound: true } && scene.Reserves(source, standard) && sourceKind is ShapeKind.Process
            && targetForwardEntries == 1 && !decisionBranch && otherSideFree;

    /// <summary>The standard SideDown placement: the bound scene reserves the source's flow-end (Bottom) side, with the shared conditions on the source and the target.</summary>
    internal static bool StandardSideDownPlacement(LooseTwoScene? scene, NodeId source, ShapeKind sourceKind,
        int targetForwardEntries, bool decisionBranch)
        => scene is { IsBound: true } && scene.Reserves(source, Side.Bottom) && sourceKind is ShapeKind.Process
            && targetForwardEntries == 1 && !decisionBranch;

    /// <summary>The facing-side rule: where <paramref name="source"/> reserves its Left side and not its Right one, the two cross sides swap; every other side stays.</summary>
    internal static Side FacingOrder(LooseTwoScene? scene, NodeId source, Side s)
        => scene is { IsBound: true } && scene.Reserves(source, Side.Left) && !scene.Reserves(source, Side.Right)
            ? (s == Side.Left ? Side.Right : s == Side.Right ? Side.Left : s) : s;

    /// <summary>The down collector's column write at the target's own key. One budget step.</summary>
    internal static void SideColumn(ref Dictionary<NodeId, (NodeId Source, int Sign, Dyadic Reach)>? targets,
        NodeId target, NodeId source, int sign, Dyadic reach, StageBudget b)
    {
        // One step is charged per write, including an overwrite of an earlier entry for the same
        // target.
        b.Step();
        (targets ??= new())[target] = (source, sign, reach);
    }

    /// <summary>The placement constraint's target applicability: the bound scene reserves the target's Top side, with the shared conditions on the source and the target.</summary>
    internal static bool DownSideTargetPlacement(LooseTwoScene? scene, NodeId target, ShapeKind sourceKind,
        int targetForwardEntries, bool decisionBranch)
        => scene is { IsBound: true } && scene.Reserves(target, Side.Top) && sourceKind is ShapeKind.Process
            && targetForwardEntries == 1 && !decisionBranch;

    internal static Dyadic Larger(Dyadic a, Dyadic b) => Max(a, b);

    /// <summary>The down rule's scene-bound provenance keys.</summary>
    internal static string DownSideKey(EdgeId edge) => "loose-bands/2 attachment-aware DownSide target placement " + edge.Value;

    internal static string DownSideNote(NodeId source, Side enter, NodeId target)
        => target.Value + " takes a column of its own beyond " + source.Value + ", entered by its "
            + (enter == Side.Left ? "Left" : "Right") + " side; its Top holds an attachment of this proposal";

    internal static string PlacementKey(EdgeId edge) => "loose-bands/2 attachment-aware SideDown target placement " + edge.Value;

    internal static string PlacementNote(NodeId source, Side leave, NodeId target)
        => source.Value + " leaves its " + (leave == Side.Left ? "Left" : "Right") + " side for " + target.Value
            + ", whose column lies beyond it; its other cross side holds an attachment of this proposal";

    internal static string StandardPlacementNote(NodeId source, Side leave, NodeId target)
        => source.Value + " leaves its " + (leave == Side.Left ? "Left" : "Right") + " side for " + target.Value
            + ", whose column lies beyond it; its flow-end side holds an attachment of this proposal";

    /// <summary>The clearance scan: every attachment segment against every other node's box and every ordinary label item, and, when the scene groups bands, against the same-band loose boxes and later attachments. The first breach becomes a demand; with <paramref name="all"/> the scan counts witnesses instead. Returns the demand, a why on a fixed track, or the witness count, the pair total and the first witness.</summary>
    internal static (ClearanceDemand? Demand, string? FixedDetail, int Witnesses, int Total, string Summary) Scan(
        LooseTwoScene scene, IReadOnlyList<NodeId> nodes, IReadOnlyDictionary<NodeId, (Dyadic W, Dyadic H)> half,
        IReadOnlyList<StructuralProducer.Item>? items, IReadOnlyDictionary<NodeId, Dyadic> x,
        IReadOnlyDictionary<NodeId, Dyadic> y, Dyadic d, bool all, StageBudget b)
    {
        var witnesses = 0;
        var total = 0;
        var first = "";
        for (var k = 0; k < scene.Plans.Length; k++)
        {
            var plan = scene.Plans[k];
            var (w, h) = half[plan.Neighbour];
            // A Straight plan has one segment and every other template has two, so point indices
            // run 0..segments.
            var segments = Segments(plan);
            for (var i = 0; i < segments; i++)
            {
                b.Step();
                var (ax, ay) = Point(plan, (w, h), i);
                var (bx, by) = Point(plan, (w, h), i + 1);
                var xa = Value(ax, x);
                var xb = Value(bx, x);
                var ya = Value(ay, y);
                var yb = Value(by, y);
                // This tests equal y only. When it holds, the cross half-widths use the stroke and
                // the along-axis ends use the end allowance. When it doesn't, the two swap.
                var vertical = ya == yb;
                var terminal = i + 1 == segments;
                // Only the segment that reaches the port end gets the arrow half-base (3). Every
                // other end gets the half stroke (3/4).
                var end = terminal ? ArrowHalfBase : HalfStroke;
                var lx = Sub(Min(xa, xb), vertical ? HalfStroke : end);
                var ux = Add(Max(xa, xb), vertical ? HalfStroke : end);
                var ly = Sub(Min(ya, yb), vertical ? end : HalfStroke);
                var uy = Add(Max(ya, yb), vertical ? end : HalfStroke);
                var demandTerm = vertical ? ay : ax;
                var demandRun = vertical ? ya : xa;
                var demandAxis = vertical ? Axis.Y : Axis.X;
                // The segment touching the neighbour is the first for an outgoing plan and the
                // last for an incoming one. On that segment the neighbour's own box is skipped,
                // since the stroke starts on it.
                var ordinaryPath = plan.Outgoing ? i == 0 : terminal;
                // On the segment at the neighbour, the neighbour's own box is left out.
                foreach (var other in nodes)
                {
                    b.Step();
                    if (ordinaryPath && other.Equals(plan.Neighbour)) continue;
                    // With all set, total counts only the pairs actually compared, so skipped
                    // pairs are not in the pair total.
                    if (all) total++;
                    var (ow, oh) = half[other];
                    var tx = Sub(Sub(x[other], ow), ux);
                    var gx = Sub(lx, Add(x[other], ow));
                    var ty = Sub(Sub(y[other], oh), uy);
                    var gy = Sub(ly, Add(y[other], oh));
                    // This is the largest of the four signed separations. It is at least d exactly
                    // when the segment envelope clears the box by d on some side. Example: a box
                    // edge at 20 against an envelope edge at 14 gives 6, which breaches when d is
                    // 8.
                    var deficit = Max(Max(tx, gx), Max(ty, gy));
                    if (deficit >= d) continue;
                    var why = Why(plan.Edge, i, other.Value);
                    // In counting mode only the first witness's reason is kept. Without all, the
                    // first breach returns at once.
                    if (all) { if (witnesses++ == 0) first = why; continue; }
                    var runOf = vertical ? y[other] : x[other];
                    var after = demandRun <= runOf;
                    // The demand spaces the term's node from the other node by the other's half
                    // extent, plus d, plus the end allowance. The term's own offset is added when
                    // the run lies before the other node and subtracted otherwise.
                    var gap = Add(Add(Add(vertical ? oh : ow, d), end), after ? demandTerm.Offset : -demandTerm.Offset);
                    return Demand(demandAxis, demandTerm.Node, other, after, CeilInt(gap), why);
                }
                // The ordinary label items' ink.
                foreach (var item in items ?? [])
                {
                    b.Step();
                    // Only items with KindOrder 1 are ordinary label items. Other items never
                    // count toward the pair total.
                    if (item.KindOrder != 1) continue;
                    if (all) total++;
                    var ixLow = Value(item.XLow, x);
                    var ixHigh = Value(item.XHigh, x);
                    var iyLow = Value(item.YLow, y);
                    var iyHigh = Value(item.YHigh, y);
                    var deficit = Max(Max(Sub(ixLow, ux), Sub(lx, ixHigh)), Max(Sub(iyLow, uy), Sub(ly, iyHigh)));
                    if (deficit >= LabelInk) continue;
                    var why = Why(plan.Edge, i, item.Id);
                    if (all) { if (witnesses++ == 0) first = why; continue; }
                    // Comparing twice the run against low plus high tests against the item's
                    // midpoint without halving.
                    var after = vertical ? Twice(demandRun) <= Add(iyLow, iyHigh) : Twice(demandRun) <= Add(ixLow, ixHigh);
                    var itemTerm = vertical ? (after ? item.YLow : item.YHigh) : (after ? item.XLow : item.XHigh);
                    var gap = Add(Add(LabelInk, end), after
                        ? Sub(demandTerm.Offset, itemTerm.Offset) : Sub(itemTerm.Offset, demandTerm.Offset));
                    return Demand(demandAxis, demandTerm.Node, itemTerm.Node, after, CeilInt(gap), why);
                }
                // Same-band loose boxes, ordered by the band order.
                if (scene.GroupDigits == 0) continue;
                var band = scene.Bands[plan.Component];
                var at = scene.OrderRank(plan.Component);
                var nc = y[plan.Neighbour];
                foreach (var box in scene.Boxes)
                {
                    b.Step();
                    if (box.Track.Equals(plan.Neighbour) || scene.Bands[box.Component] != band) continue;
                    if (all) total++;
                    var bc = y[box.Track];
                    var tx = Max(Sub(box.XLow, ux), Sub(lx, box.XHigh));
                    var cy = Max(Sub(Add(bc, box.ChromLow), uy), Sub(ly, Add(bc, box.ChromHigh)));
                    // This is a breach only when the box comes closer than d on both axes. The box
                    // x bounds are absolute, and the y bounds are chromatic offsets from the box
                    // track's y.
                    if (tx >= d || cy >= d) continue;
                    var why = Why(plan.Edge, i, "the loose node " + box.Node.Value);
                    if (all) { if (witnesses++ == 0) first = why; continue; }
                    // On equal rank the box's track goes first. The weight places the whole
                    // offending extent d beyond the earlier track.
                    return at >= scene.OrderRank(box.Component)
                        ? OrderDemand(box.Track, plan.Neighbour, Sub(Add(box.ChromHigh, d), Sub(ly, nc)), why)
                        : OrderDemand(plan.Neighbour, box.Track, Add(Sub(uy, nc), Sub(d, box.ChromLow)), why);
                }
                // Later same-band attachments at other neighbours, the gap inset apart.
                for (var m = k + 1; m < scene.Plans.Length; m++)
                {
                    var lo = scene.Plans[m];
                    b.Step();
                    // Plans at the same neighbour are not compared, because their order cannot be
                    // set by separating tracks.
                    if (lo.Neighbour.Equals(plan.Neighbour) || scene.Bands[lo.Component] != band) continue;
                    var (lw, lh) = half[lo.Neighbour];
                    var lc = y[lo.Neighbour];
                    var lsegments = Segments(lo);
                    for (var j = 0; j < lsegments; j++)
                    {
                        b.Step();
                        if (all) total++;
                        var env = Envelope(Point(lo, (lw, lh), j), Point(lo, (lw, lh), j + 1),
                            j + 1 == lsegments, x, y);
                        var tx = Max(Sub(env.Ax0, ux), Sub(lx, env.Ax1));
                        var cy = Max(Sub(env.Ay0, uy), Sub(ly, env.Ay1));
                        // Attachments are kept InkGap (8) apart, more than the d used for boxes.
                        if (tx >= InkGap || cy >= InkGap) continue;
                        var why = Why(plan.Edge, i, "the attachment " + lo.Edge.Value + "#" + Inv.S(j));
                        if (all) { if (witnesses++ == 0) first = why; continue; }
                        // The weights use y relative to each neighbour's centre, so the demand
                        // holds however the neighbours later move.
                        return at >= scene.OrderRank(lo.Component)
                            ? OrderDemand(lo.Neighbour, plan.Neighbour, Sub(Add(Sub(env.Ay1, lc), InkGap), Sub(ly, nc)), why)
                            : OrderDemand(plan.Neighbour, lo.Neighbour, Add(Sub(uy, nc), Sub(InkGap, Sub(env.Ay0, lc))), why);
                    }
                }
            }
        }
        return (null, null, witnesses, total, first);
    }

    /// <summary>The demand of a band-order breach on the chromatic axis, the earlier track before the later one.</summary>
    private static (ClearanceDemand? Demand, string? FixedDetail, int Witnesses, int Total, string Summary) OrderDemand(
        NodeId earlier, NodeId later, Dyadic w, string why)
        => (new ClearanceDemand(Axis.Y, earlier.Value, later.Value, CeilInt(w), "loose-bands/2 band order: " + why),
            null, 0, 0, "");

    /// <summary>The band order's rows: one generated edge per (earlier, later) pair under the band order's rule.</summary>
    internal static void OrderRows(LooseTwoScene scene, DifferenceSystem<string, string> sys,
        IReadOnlyDictionary<NodeId, Variable> v, StageBudget b)
    {
        // A scene without band-order rows adds nothing.
        if (scene is null || scene.OrderRows.IsEmpty) return;
        foreach (var (earlier, later, weight) in scene.OrderRows)
        {
            b.Step();
            // Each row constrains later against earlier by the row's weight and is tagged with
            // OrderRule. OrderConflict relies on that tag to spot these rows.
            sys.AddConstraint(v[earlier], v[later], weight, new ConstraintProvenance<string, string>(
                OrderRule, [earlier.Value, later.Value], false));
        }
    }

    /// <summary>A rejected system: when the witnessing walk meets a band-order row, the band order is refused.</summary>
    internal static void OrderConflict(Conflict<string, string> conflict, string cycle, StageBudget b)
    {
        // The first band-order row met on the witnessing walk throws, so the failure names the
        // band order even when lane rows also take part. A walk without such a row returns
        // quietly.
        foreach (var c in conflict.Walk)
        {
            b.Step();
            if (string.Equals(c.Provenance.Rule, OrderRule, StringComparison.Ordinal))
                throw new StructuralProducer.Failure(OrderConflictOutcome, "the band order's rows close a positive cycle with the lane rows: " + cycle);
        }
    }

    /// <summary>The reason sentence of one witness.</summary>
    private static string Why(EdgeId edge, int segment, string beside) => "ink of " + edge.Value + "#" + Inv.S(segment) + " beside " + beside;

    private static (ClearanceDemand? Demand, string? FixedDetail, int Witnesses, int Total, string Summary) Demand(
        Axis axis, NodeId track, NodeId other, bool after, Dyadic w, string why)
    {
        // Demands name variables, which must be distinct; a breach of a track's own run by a box on the same column is fixed.
        if (track is not null && other is not null && track.Equals(other))
            return (null, why + FixedTrack, 0, 0, "");
        // The first node of a demand is the one placed first. When the run lies after, the term's
        // node leads; otherwise the other node leads.
        return (after ? new ClearanceDemand(axis, track?.Value, other?.Value, w, why)
            : new ClearanceDemand(axis, other?.Value, track?.Value, w, why), null, 0, 0, "");
    }

    private static int Segments(LooseTwoPlan plan) => plan.Template == AttachmentTemplate.Straight ? 1 : 2;

    /// <summary>A segment endpoint's affine point along the relation's corner sequence, in the relation's direction.</summary>
    private static (StructuralProducer.Term X, StructuralProducer.Term Y) Point(LooseTwoPlan plan,
        (Dyadic W, Dyadic H) nb, int i)
    {
        var n = plan.Neighbour;
        var segments = Segments(plan);
        // k counts from the neighbour's end, so an incoming plan walks the same corner list in
        // reverse. For a two-segment incoming plan, i = 0 maps to k = 2, which is the port.
        var k = plan.Outgoing ? i : segments - i;
        // The port end has an absolute x (a null node, so only PortCross counts) and a y of Delta
        // from the neighbour.
        if (k == segments) return (new(null, plan.PortCross), new(n, plan.Delta));
        if (plan.Template == AttachmentTemplate.Straight)
            return (new(n, plan.NeighbourSide == Side.Right ? nb.W : -nb.W), new(n, Dyadic.Zero));
        // A corner plan starts at the neighbour's Bottom for FlowEnd and at its Top otherwise. It
        // then turns at the neighbour's x and Delta.
        if (k == 0) return (new(n, Dyadic.Zero), new(n, plan.Template == AttachmentTemplate.FlowEnd ? nb.H : -nb.H));
        return (new(n, Dyadic.Zero), new(n, plan.Delta));
    }

    internal static ImmutableArray<(NodeId Neighbour, Dyadic X0, Dyadic X1,
        ImmutableArray<NodeId> Attachments)>? AttachedExtents(LooseTwoScene? scene,
        Dyadic d, StageBudget b)
        => scene?.AttachedExtents(d, b);

    /// <summary>Why a scan pair met no lane row: a same-band pair at distinct neighbours of a grouped scene is a generated row, so its breach is a producer defect; every other pair is a construction limit.</summary>
    private static string Limit(LooseTwoScene scene, LooseTwoPlan plan, NodeId neighbour, int component)
        => scene.GroupDigits > 0 && !neighbour.Equals(plan.Neighbour)
            && scene.Bands[component] == scene.Bands[plan.Component] ? BackstopText : LimitText;

    /// <summary>One segment's envelope under the placed endpoints: the half stroke across, the arrow half-base at a terminal end.</summary>
    private static (Dyadic Ax0, Dyadic Ax1, Dyadic Ay0, Dyadic Ay1) Envelope(
        (StructuralProducer.Term X, StructuralProducer.Term Y) a, (StructuralProducer.Term X, StructuralProducer.Term Y) b,
        bool terminal, IReadOnlyDictionary<NodeId, Dyadic> x, IReadOnlyDictionary<NodeId, Dyadic> y)
        => Envelope((Value(a.X, x), Value(a.Y, y)), (Value(b.X, x), Value(b.Y, y)), terminal);

    private static (Dyadic Ax0, Dyadic Ax1, Dyadic Ay0, Dyadic Ay1) Envelope(
        (Dyadic X, Dyadic Y) a, (Dyadic X, Dyadic Y) b, bool terminal)
    {
        var vertical = a.Y == b.Y;
        var end = terminal ? ArrowHalfBase : HalfStroke;
        return (Sub(Min(a.X, b.X), vertical ? HalfStroke : end), Add(Max(a.X, b.X), vertical ? HalfStroke : end),
            Sub(Min(a.Y, b.Y), vertical ? end : HalfStroke), Add(Max(a.Y, b.Y), vertical ? end : HalfStroke));
    }

    private static Dyadic Gap((Dyadic Ax0, Dyadic Ax1, Dyadic Ay0, Dyadic Ay1) p, (Dyadic Ax0, Dyadic Ax1, Dyadic Ay0, Dyadic Ay1) q)
        => Max(Max(Sub(q.Ax0, p.Ax1), Sub(p.Ax0, q.Ax1)), Max(Sub(q.Ay0, p.Ay1), Sub(p.Ay0, q.Ay1)));

    /// <summary>The scene's attachment plans, band-order rows and gap runs as one sentence, charged at entry.</summary>
    internal static string Describe(LooseTwoScene scene, StageBudget b)
    {
        // The whole description is charged once at entry, in proportion to its rows, before any
        // text is built.
        b.Charge(1 + scene.Plans.Length + scene.OrderRows.Length + scene.GapRuns.Length);
        var s = "vector " + scene.Attachments.ToString() + ":";
        foreach (var p in scene.Plans)
            s += " " + p.Edge.Value + " " + Template(p.Template) + " at " + p.Neighbour.Value + " "
                + SideName(p.NeighbourSide) + " offset " + p.Delta.ToFractionString() + ";";
        // With an order length of 0, the sentence stops after the plans.
        if (scene.OrderLength == 0) return s;
        s += " band order " + scene.BandOrder.ToString() + ":";
        foreach (var (lo, hi, weight) in scene.OrderRows)
            s += " " + lo.Value + " before " + hi.Value + " by " + weight.ToFractionString() + ";";
        foreach (var gap in scene.GapRuns)
            s += " " + scene.Analysis.Components[gap].Members[0].Value + " in gap " + Inv.S(scene.GapOf(gap)) + " of band " + Inv.S(scene.Bands[gap]) + ";";
        return s;
    }

    private static string Template(AttachmentTemplate t) => t == AttachmentTemplate.Straight ? "Straight"
        : t == AttachmentTemplate.FlowEnd ? "FlowEnd" : "FlowStart";

    private static string SideName(Side s) => s == Side.Left ? "Left" : s == Side.Right ? "Right" : s == Side.Top ? "Top" : "Bottom";

    /// <summary>A weight of the deterministic sort: n times the bit length of n - 1.</summary>
    private static long SortWork(int n) => n <= 1 ? 0L : (long)n * (32 - System.Numerics.BitOperations.LeadingZeroCount((uint)(n - 1)));

    private static Dyadic Value(StructuralProducer.Term t, IReadOnlyDictionary<NodeId, Dyadic> v)
        => Add(t.Node is null ? Dyadic.Zero : v[t.Node], t.Offset);

    private static Dyadic Add(Dyadic a, Dyadic b)
    {
        Dyadic s = default;
        // Every sum here is checked. Leaving the Dyadic domain fails the stage rather than
        // wrapping.
        return Dyadic.TryAdd(a, b, out s) ? s : throw new StructuralProducer.Failure(
            "DomainExceeded", "a loose-bands/2 value left the Dyadic domain");
    }

    private static Dyadic Sub(Dyadic a, Dyadic b) => Add(a, -b);

    private static Dyadic Twice(Dyadic a) => Add(a, a);

    private static Dyadic Min(Dyadic a, Dyadic b) => a <= b ? a : b;

    private static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;

    /// <summary>The least integer at or above a value.</summary>
    private static Dyadic CeilInt(Dyadic v)
    {
        // An exponent of 0 or more is already an integer.
        if (v.Exponent >= 0) return v;
        var scale = BigInteger.One << -v.Exponent;
        var q = BigInteger.DivRem(v.Mantissa, scale, out var r);
        // BigInteger.DivRem truncates toward zero, so only a positive remainder rounds up.
        // Example: 5/4 gives q 1 and r 1, so the result is 2. For -5/4, q is -1 and r is -1, so
        // the result stays -1.
        if (r.Sign > 0) q += 1;
        return Dyadic.Create(q, 0);
    }

    /// <summary>
    /// This is 3 × 2^-2 = 3/4.
    /// </summary>
    private static readonly Dyadic HalfStroke = Dyadic.Create(3, -2);
    private static readonly Dyadic ArrowHalfBase = Dyadic.FromInteger(3);
    private static readonly Dyadic LabelInk = Dyadic.FromInteger(4);

    private static readonly Dyadic InkGap = Dyadic.FromInteger(8);
}
