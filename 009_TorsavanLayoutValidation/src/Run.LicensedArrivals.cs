/*
 * Checks four families of route shapes in a final drawing against the request graph: licensed
 * alternate-path arrivals, sibling pair choices, same-row returns and forward jogs. Each checker
 * walks the drawing's licences, pair choices or routes, re-derives geometry in the route's band
 * frame through the helpers CrossFlow, AlongFlow, AlongCross and PlanPlace, and reports failures
 * through its own small wrapper around Bad, which carries one ValidationRule per family. The pair
 * checks use graph helpers over the forward request edges: reachability, longest chain to a sink,
 * in-lane merge chains and a series-parallel reduction. GridRules runs the row, lane-centring and
 * fold-track checks, each only when its input is present.
 */
namespace Torsavan.Layout.Validation;

using System.Collections.Generic;
using System.Collections.Immutable;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

// Rule checks on a final drawing, re-derived from the request, the routes, the
// lanes, the labels and the bands.
internal sealed partial class Run
{
    // ---------------------------------------------------------------------
    // Licensed arrivals.
    //
    // Each StrictAlternatePath licence names a route that runs across, then
    // down with its band's flow, then at most one more run across, and joins
    // two lanes.
    // ---------------------------------------------------------------------
    private void LicensedArrivals(FinalDrawing d, Dyadic dep)
    {
        // With no licences there is nothing to check, and TerminalReach and the lane positions are
        // never computed.
        if (d.Licences.IsEmpty)
        {
            return;
        }

        // reach is the clearance a licensed run down must keep from the target box; around is the
        // floor of D plus half a stroke, used for a far side's first run.
        var reach = TerminalReach();
        var around = X.Add(Floor(dep), HalfStroke);
        // Lane positions are built lazily, at most once per call, on the first licence that
        // reaches the direction test.
        Dictionary<string, int> lanePos = null;

        foreach (var h in d.Licences)
        {
            _meter.Read();
            // Only StrictAlternatePath licences whose route exists and is usable are checked; any
            // other licence is skipped silently rather than reported.
            if (!string.Equals(h.Kind, "StrictAlternatePath", System.StringComparison.Ordinal)
                || !_routes.TryGetValue(h.Bent, out var route) || !route.Usable)
            {
                continue;
            }

            var f = route.Request.From.Value;
            var to = route.Request.To.Value;
            // sign is +1 or -1 for the band's flow direction, so every flow comparison below is
            // written once for both directions.
            var sign = BandFlowSign(f);
            var p = route.Points;

            // First run across, then down with the band's flow, then at most
            // one run across.
            if (p.Length < 3 || p.Length > 4 || !AlongCross(p[0], p[1], out var across)
                || !AlongFlow(p[1], p[2], out var into) || into != sign)
            {
                ArrivalOut(h.Bent, "is not SideDown, LicensedNearSide or LicensedFarSide: its route is not across, then down with its band's flow, then at most one run across");
                continue;
            }

            // Stays 0 for a 3-point route; for a 4-point route it holds the cross direction of the
            // last run.
            var lastRun = 0;
            if (p.Length == 4 && !AlongCross(p[2], p[3], out lastRun))
            {
                ArrivalOut(h.Bent, "has a third segment that does not run across");
                continue;
            }

            var sourceLane = _reqNodes[f].Lane?.Value;
            var targetLane = _reqNodes[to].Lane?.Value;
            // An unlaned end, or both ends in one lane, fails the family; with no two lanes the
            // direction test below has no meaning.
            if (sourceLane == null || targetLane == null || string.Equals(sourceLane, targetLane, System.StringComparison.Ordinal))
            {
                ArrivalOut(h.Bent, "does not join two lanes");
                continue;
            }

            lanePos ??= LanePositions();
            // across must match the sign of the lane position difference. For example, source lane
            // at 1 and target lane at 3 give +1, so the first run must head the positive cross
            // way. A mismatch is reported but the remaining checks still run.
            if (across != System.Math.Sign(lanePos[targetLane] - lanePos[sourceLane]))
            {
                ArrivalOut(h.Bent, "leaves its source away from the target's lane");
            }

            // From the label check below, near and far are the target box's cross extent, and the
            // other two are its low and high flow extent; facing is the flow-start side, low when
            // flow is positive.
            var (near, far, cornerA, cornerB) = CrossFlow(_nodes[to].Box);
            var facing = sign > 0 ? cornerA : cornerB;

            // A 4-point route whose last run goes the same way as its first.
            var sameSide = p.Length == 4 && lastRun == across;
            // A 3-point route ends on its run down, so it must enter the target's flow-start side.
            if (p.Length == 3 && PlanPlace(to, route.To) != Side.Top)
            {
                ArrivalOut(h.Bent, "is drawn SideDown and does not enter the target's flow-start side");
            }

            if (p.Length == 4)
            {
                // p[1] is where the first run across ends and the run down begins, so its cross
                // coordinate is the run down's cross position.
                var run = CrossOf(p[1]);
                // The run down stays clear of the target box by the terminal
                // reach, and a far side's first run stays D plus half a stroke
                // past the facing side.
                var gap = sameSide
                    ? (across > 0 ? X.Sub(near, run) : X.Sub(run, far))
                    : (across > 0 ? X.Sub(run, far) : X.Sub(near, run));
                // Example with across > 0: on the same side, near = 10 and the run at 7 give a gap
                // of 3. On the far side, far = 20 and the run at 24 give a gap of 4. Either gap is
                // compared with reach.
                if (gap < reach)
                {
                    ArrivalOut(h.Bent, $"runs down {X.S(gap)} from the target's box; its run keeps LT, {X.S(reach)}");
                }

                // Distance from the first run's flow position back to the facing side, measured in
                // flow direction. With sign > 0, facing at 30 and p[0] flow at 22 give 8. Only a
                // far-side route must keep around.
                var passed = sign > 0 ? X.Sub(facing, FlowOf(p[0])) : X.Sub(FlowOf(p[0]), facing);
                if (!sameSide && passed < around)
                {
                    ArrivalOut(h.Bent, $"passes {X.S(passed)} over the target's box; a far side's first run keeps D plus half a stroke, {X.S(around)}");
                }
            }

            // The label sits at the minimum source offset beside the first
            // segment, within the label's own flow extent.
            if (_labels.TryGetValue(h.Bent, out var label))
            {
                // The label box is read in the same frame: its cross edges give the offset from
                // the first segment, and its flow extent must contain the segment's start.
                var (nearL, farL, lowL, highL) = CrossFlow(LabelBox(label));
                var minimum = across > 0 ? X.Sub(nearL, CrossOf(p[0])) : X.Sub(CrossOf(p[0]), farL);
                // The offset must equal dep exactly, not merely reach it. For across > 0 it is the
                // label's near edge minus the segment's cross position, so a label starting at 15
                // beside a segment at 12 needs dep = 3.
                if (minimum != dep || FlowOf(p[0]) < lowL || FlowOf(p[0]) > highL)
                {
                    ArrivalOut(h.Bent, "has its label off the minimum source offset on its first segment");
                }
            }

            // The runs after the first keep inside the target's lane by the half-stroke.
            if (_lanes.TryGetValue(targetLane, out var lane))
            {
                // Each segment from the second onward, widened by half a stroke on both cross
                // sides, must lie within the lane's cross extent. A segment along flow has one
                // cross value, so it spans twice the half stroke.
                var (nearA, farA, _, _) = CrossFlow(LaneBox(lane));
                for (var i = 1; i + 1 < p.Length; i++)
                {
                    _meter.Charge(1);
                    var a = X.Sub(X.Min(CrossOf(p[i]), CrossOf(p[i + 1])), HalfStroke);
                    var b = X.Add(X.Max(CrossOf(p[i]), CrossOf(p[i + 1])), HalfStroke);
                    if (a < nearA || b > farA)
                    {
                        ArrivalOut(h.Bent, $"has segment {i} outside the target's lane {targetLane}");
                    }
                }
            }
        }
    }

    private void ArrivalOut(string edge, string why)
    {
        // Every arrival failure is reported under one rule, with the licensed edge as the only
        // affected id.
        Bad(ValidationRule.LicensedArrivalOutsideFamily, $"licensed branch {edge} {why}", new[] { edge });
    }

    // ---------------------------------------------------------------------
    // Sibling pairs.
    //
    // Each pair choice binds pair-wave/1, names two distinct decisions in one
    // band, and records a side for each that its drawn branches follow.
    // ---------------------------------------------------------------------
    private void PairChoices(FinalDrawing d)
    {
        if (d.PairChoices.IsEmpty)
        {
            return;
        }

        // Whether the forward skeleton reduces fully is computed only once, and only when some
        // choice passes the first two checks.
        bool? seriesParallel = null;
        foreach (var pc in d.PairChoices)
        {
            _meter.Read();
            // A wrong rule or a repeated decision ends the check of that choice; the later checks
            // each report but do not stop it.
            if (!string.Equals(pc.Rule, "pair-wave/1", System.StringComparison.Ordinal))
            {
                PairOut(pc, $"binds rule {pc.Rule}, not pair-wave/1");
                continue;
            }

            if (string.Equals(pc.First, pc.Second, System.StringComparison.Ordinal))
            {
                PairOut(pc, "names one decision twice");
                continue;
            }

            seriesParallel ??= SeriesParallelResidue();
            // SeriesParallelResidue returns false when reduction leaves nothing at a real node, so
            // a fully reducible skeleton is reported here.
            if (!seriesParallel.Value)
            {
                PairOut(pc, "is in a request whose forward skeleton is series-parallel, outside shared-exits/1");
            }

            var f = d.Fold;
            // Band membership is compared only when the drawing has a fold; without one every
            // decision counts as one band.
            if (f != null && BandIndexOf(f, pc.First) != BandIndexOf(f, pc.Second))
            {
                PairOut(pc, "has its decisions in two bands");
            }

            // Both sides are checked independently, so one choice can report problems for both of
            // its decisions.
            PairDecision(pc, pc.First, pc.FirstSide);
            PairDecision(pc, pc.Second, pc.SecondSide);
        }
    }

    private void PairOut(DrawnPairChoice pc, string why)
    {
        Bad(ValidationRule.PairChoiceOutsideFamily, $"pair ({pc.First}, {pc.Second}) {why}", new[] { pc.First, pc.Second });
    }

    private void PairDecision(DrawnPairChoice pc, string d, string side)
    {
        _meter.Charge(1);
        // Only "Normal" and "Mirror" are accepted; normal then selects which cross side the deeper
        // branch must use.
        var normal = string.Equals(side, "Normal", System.StringComparison.Ordinal);
        if (!normal && !string.Equals(side, "Mirror", System.StringComparison.Ordinal))
        {
            PairOut(pc, $"records side {side} for {d}");
            return;
        }

        if (!_reqNodes.TryGetValue(d, out var decision) || !string.Equals(decision.Kind, "2", System.StringComparison.Ordinal))
        {
            PairOut(pc, $"names {d}, which is not a decision");
            return;
        }

        // Exactly two forward out-edges of the decision, to two distinct
        // targets in the decision's own lane.
        RequestEdge e0 = null, e1 = null;
        var outs = 0;
        // Counts forward out-edges of d whose target shares d's lane. e0 keeps the first match and
        // e1 the last, so with three matches the middle one is dropped, but outs then rejects the
        // case anyway.
        foreach (var e in _reqEdges.Values)
        {
            _meter.Charge(1);
            if (string.Equals(e.From.Value, d, System.StringComparison.Ordinal) && Forward(e.Id.Value)
                && SameLane(d, e.To.Value))
            {
                outs++;
                if (e0 == null)
                {
                    e0 = e;
                }
                else
                {
                    e1 = e;
                }
            }
        }

        if (outs != 2 || e0 == null || e1 == null || string.Equals(e0.To.Value, e1.To.Value, System.StringComparison.Ordinal))
        {
            PairOut(pc, $"has decision {d} without exactly two forward branches to two targets in its own lane");
            return;
        }

        // Reachability is tested both ways, because either target lying on the other's forward
        // path fails the pair.
        if (ForwardReaches(e0.To.Value, e1.To.Value) || ForwardReaches(e1.To.Value, e0.To.Value))
        {
            PairOut(pc, $"has decision {d} under R1s: one target reaches the other");
        }

        // This is reported as well as, not instead of, the reachability problem, and the side
        // checks still follow.
        if (TeeMergeOf(d, e0, e1))
        {
            PairOut(pc, $"has decision {d} with R1t's merge");
        }

        // The deeper branch is the one with the longer forward chain to a sink;
        // ties go to the smaller edge id.
        var dist0 = ToSinkOf(e0.To.Value);
        var dist1 = ToSinkOf(e1.To.Value);
        var deep = dist0 > dist1 || (dist0 == dist1 && string.CompareOrdinal(e0.Id.Value, e1.Id.Value) < 0) ? e0 : e1;

        // Each branch is drawn straight from a cross side of the decision into
        // its target's facing side, and the sides follow the record: Normal
        // sends the deeper target Pacific, Mirror sends it Atlantic.
        for (var i = 0; i < 2; i++)
        {
            var e = i == 0 ? e0 : e1;
            if (!_routes.TryGetValue(e.Id.Value, out var r) || !r.Usable)
            {
                PairOut(pc, $"has branch {e.Id.Value} without a usable route");
                continue;
            }

            var place = PlanPlace(d, r.From);
            var target = PlanPlace(e.To.Value, r.To);
            // A branch must be a single straight segment leaving d's left or right side and
            // entering the opposite side of its target.
            if (r.Points.Length != 2 || place is not (Side.Left or Side.Right) || target != (place == Side.Left ? Side.Right : Side.Left))
            {
                PairOut(pc, $"has branch {e.Id.Value} not drawn straight from a cross side of {d} into its target's facing side");
                continue;
            }

            // With Normal the deep branch must leave on the right and the other on the left;
            // Mirror swaps both. For example, under Normal a deep branch drawn on the left makes
            // the left-hand comparison false, which differs from normal = true, so it is reported.
            if ((e == deep ? place == Side.Right : place == Side.Left) != normal)
            {
                PairOut(pc, $"records {side} for {d}, and its branch {e.Id.Value} is drawn on plan {place}");
            }
        }

        // The decision draws no forward branch at its flow-end side.
        foreach (var kv in _routes)
        {
            var k = kv.Key;
            var r = kv.Value;
            _meter.Charge(1);
            // Every usable forward route from d is checked here, including routes outside the two
            // in-lane branches, so any forward exit at the flow-end side fails the pair.
            if (r.Usable && string.Equals(r.Request.From.Value, d, System.StringComparison.Ordinal) && Forward(k))
            {
                var place = PlanPlace(d, r.From);
                if (place == Side.Bottom)
                {
                    PairOut(pc, $"has a forward branch {k} at the flow place of {d}");
                }
            }
        }
    }

    // Whether the forward skeleton, closed by a virtual source and sink, keeps
    // an edge at a real node after parallel and series reductions run to
    // saturation.
    private bool SeriesParallelResidue()
    {
        // Builds a working copy of the forward graph in parallel arrays, with live marking edges
        // still present, and closes it with a virtual source and sink.
        var n = _reqNodes.Count;
        // Every forward edge, plus at most one source and one sink edge per node.
        var cap = _reqEdges.Count + 2 * n;
        var from = InputSized.Array<string>(_meter, cap, "Run.pairs.residue.from");
        var to = InputSized.Array<string>(_meter, cap, "Run.pairs.residue.to");
        var live = InputSized.Array<bool>(_meter, cap, "Run.pairs.residue.alive");
        var hasIn = InputSized.Set(_meter, n, "Run.pairs.residue.in");
        var hasOut = InputSized.Set(_meter, n, "Run.pairs.residue.out");
        var count = 0;
        // hasIn and hasOut record which nodes already have forward edges, so that only real
        // sources and sinks are joined to the virtual ends.
        foreach (var e in _reqEdges.Values)
        {
            _meter.Charge(1);
            if (Forward(e.Id.Value))
            {
                (from[count], to[count], live[count]) = (e.From.Value, e.To.Value, true);
                count++;
                InputSized.Add(hasOut, e.From.Value);
                InputSized.Add(hasIn, e.To.Value);
            }
        }

        foreach (var id in _reqNodes.Keys)
        {
            _meter.Charge(1);
            if (!hasIn.Contains(id))
            {
                (from[count], to[count], live[count]) = ("\x01" + "source", id, true);
                count++;
            }

            if (!hasOut.Contains(id))
            {
                (from[count], to[count], live[count]) = (id, "\x01" + "sink", true);
                count++;
            }
        }

        // Parallel edges merge, then a node with one edge in and one edge out
        // is bypassed; repeat until nothing changes.
        var changed = true;
        // Example: with edges a→b, a→c, b→d and c→d, the virtual ends add source→a and d→sink.
        // Bypassing b and c leaves two a→d edges, which merge; bypassing a and then d leaves only
        // source→sink. Nothing touches a real node, so the result is false.
        while (changed)
        {
            changed = false;
            for (var i = 0; i < count; i++)
            {
                // The inner loop stops once edge i is dead, and later duplicates are killed in
                // place of earlier ones, so one copy of each edge stays live.
                for (var j = i + 1; j < count && live[i]; j++)
                {
                    _meter.Charge(1);
                    if (live[j] && string.Equals(from[i], from[j], System.StringComparison.Ordinal) && string.Equals(to[i], to[j], System.StringComparison.Ordinal))
                    {
                        live[j] = false;
                        changed = true;
                    }
                }
            }

            // Only real nodes are bypassed; the virtual source and sink are never removed.
            foreach (var v in _reqNodes.Keys)
            {
                var into = 0;
                var out_ = 0;
                var viaIn = -1;
                var viaOut = -1;
                for (var i = 0; i < count; i++)
                {
                    _meter.Charge(1);
                    if (!live[i])
                    {
                        continue;
                    }

                    if (string.Equals(to[i], v, System.StringComparison.Ordinal))
                    {
                        into++;
                        viaIn = i;
                    }

                    if (string.Equals(from[i], v, System.StringComparison.Ordinal))
                    {
                        out_++;
                        viaOut = i;
                    }
                }

                // The in-edge is redirected to the out-edge's target and the out-edge dies, which
                // removes v from the live graph. changed forces another round so that the new edge
                // can meet parallels.
                if (into == 1 && out_ == 1)
                {
                    to[viaIn] = to[viaOut];
                    live[viaOut] = false;
                    changed = true;
                }
            }
        }

        // Only an edge with a real node at one end counts; a lone source-to-sink edge is not
        // residue.
        for (var i = 0; i < count; i++)
        {
            if (live[i] && (_reqNodes.ContainsKey(from[i]) || _reqNodes.ContainsKey(to[i])))
            {
                return true;
            }
        }

        return false;
    }

    // Whether target is reachable from start along forward edges.
    private bool ForwardReaches(string start, string target)
    {
        // Breadth-first search. seen guarantees each node is enqueued at most once, so the node
        // count plus one bounds the queue. start counts as reaching itself.
        var seen = InputSized.Set(_meter, _reqNodes.Count, "Run.pairs.reach.seen");
        var queue = InputSized.Array<string>(_meter, _reqNodes.Count + 1, "Run.pairs.reach.queue");
        var head = 0;
        var tail = 0;
        queue[tail++] = start;
        InputSized.Add(seen, start);
        while (head < tail)
        {
            var n = queue[head++];
            if (string.Equals(n, target, System.StringComparison.Ordinal))
            {
                return true;
            }

            foreach (var e in _reqEdges.Values)
            {
                _meter.Charge(1);
                if (Forward(e.Id.Value) && string.Equals(e.From.Value, n, System.StringComparison.Ordinal) && InputSized.Add(seen, e.To.Value))
                {
                    queue[tail++] = e.To.Value;
                }
            }
        }

        return false;
    }

    // The longest forward chain hanging off a node, memoised.
    private int ToSinkOf(string n)
    {
        // The memo map is created on first use and kept in the _toSink field, so values persist
        // between calls on this instance.
        if (_toSink == null)
        {
            _toSink = InputSized.Map<int>(_meter, _reqNodes.Count, "Run.pairs.toSink");
        }

        if (_toSink.TryGetValue(n, out var known))
        {
            return known;
        }

        // A node with no forward out-edge scores 0; otherwise the score is one more than the best
        // successor's. For a→b→c plus a→c this gives c = 0, b = 1 and a = 2.
        var best = 0;
        foreach (var e in _reqEdges.Values)
        {
            _meter.Charge(1);
            if (Forward(e.Id.Value) && string.Equals(e.From.Value, n, System.StringComparison.Ordinal))
            {
                best = System.Math.Max(best, ToSinkOf(e.To.Value) + 1);
            }
        }

        InputSized.Put(_toSink, n, best);
        return best;
    }

    private bool ReturnTouches(string n)
    {
        // True when any edge that is not forward starts or ends at n.
        foreach (var e in _reqEdges.Values)
        {
            _meter.Charge(1);
            if (!Forward(e.Id.Value) && (string.Equals(e.From.Value, n, System.StringComparison.Ordinal) || string.Equals(e.To.Value, n, System.StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }

    private int ForwardEntries(string n)
    {
        // Counts forward edges entering n; ChainEnd and TeeMergeOf use the count to tell chain
        // nodes, which have one, from merges, which have two or more.
        var k = 0;
        foreach (var e in _reqEdges.Values)
        {
            _meter.Charge(1);
            if (Forward(e.Id.Value) && string.Equals(e.To.Value, n, System.StringComparison.Ordinal))
            {
                k++;
            }
        }

        return k;
    }

    // The end of the decision's forward in-lane single-branch chain, if one reaches
    // a multiple merge.
    private string ChainEnd(string d, string start)
    {
        var v = start;
        // Each step advances one node, so the node count plus one bounds the walk and stops it
        // from running forever on a cycle.
        for (var step = 0; step <= _reqNodes.Count; step++)
        {
            // A chain node must stay in d's lane, touch no return edge, and have exactly one
            // forward way in.
            if (!SameLane(v, d) || ReturnTouches(v) || ForwardEntries(v) != 1)
            {
                return null;
            }

            string w = null;
            var k = 0;
            foreach (var e in _reqEdges.Values)
            {
                _meter.Charge(1);
                if (Forward(e.Id.Value) && string.Equals(e.From.Value, v, System.StringComparison.Ordinal))
                {
                    k++;
                    w = e.To.Value;
                }
            }

            // A node with no forward exit, or with more than one, ends the chain without a merge.
            if (k != 1 || w == null)
            {
                return null;
            }

            // The first successor entered by two or more forward edges is the merge; the walk does
            // not test its lane or return edges here.
            if (ForwardEntries(w) >= 2)
            {
                return w;
            }

            v = w;
        }

        return null;
    }

    // R1t's condition: two paths from d merge at a node of d's lane.
    private bool TeeMergeOf(string d, RequestEdge e0, RequestEdge e1)
    {
        var m0 = ChainEnd(d, e0.To.Value);
        var m1 = ChainEnd(d, e1.To.Value);
        // Both branches must end at the same merge, which is not d itself, lies in d's lane,
        // touches no return edge and has exactly two forward entries.
        return m0 != null && string.Equals(m0, m1, System.StringComparison.Ordinal)
            && !string.Equals(m0, d, System.StringComparison.Ordinal)
            && SameLane(m0, d) && !ReturnTouches(m0) && ForwardEntries(m0) == 2;
    }

    // ---------------------------------------------------------------------
    // Same-row returns: a 4-point route that runs with its band's flow, across,
    // then back against the flow, between two boxes on one row.
    //
    // A route drawn this way without a licence is reported; a licensed one is
    // held to one row, one lane, one band, the flow-end sides, and a corridor
    // of D plus half a stroke beyond the lower box.
    // ---------------------------------------------------------------------
    private void SameRowReturns(FinalDrawing d, Dyadic dep)
    {
        // With no natural-return set the whole check is skipped, including the report of
        // unlicensed routes.
        if (_natural == null)
        {
            return;
        }

        var around = X.Add(Floor(dep), HalfStroke);
        foreach (var kv in _routes)
        {
            var edge = kv.Key;
            var route = kv.Value;
            _meter.Read();
            if (!route.Usable || route.Points.Length != 4)
            {
                continue;
            }

            var p = route.Points;
            var from = route.Request.From.Value;
            var to = route.Request.To.Value;
            var sign = BandFlowSign(from);
            // Only 4-point usable routes whose first segment runs with the band's flow are
            // considered further.
            if (!AlongFlow(p[0], p[1], out var first) || first != sign)
            {
                continue;
            }

            // A route not in _natural is reported only when it fully matches a same-row return:
            // across, then back against flow, at both flow-end sides, within one band. It is
            // skipped when lines may run against flow.
            if (!_natural.Contains(edge))
            {
                if (Relaxations.LinesAgainstFlow || !AlongCross(p[1], p[2], out _)
                    || !AlongFlow(p[2], p[3], out var back) || back != -sign)
                {
                    continue;
                }

                if (PlanPlace(from, route.From) != Side.Bottom || PlanPlace(to, route.To) != Side.Bottom)
                {
                    continue;
                }

                if (d.Fold != null && BandIndexOf(d.Fold, from) != BandIndexOf(d.Fold, to))
                {
                    continue;
                }

                ReturnOut(edge, $"is drawn as a same-row return, but {to} does not dominate {from} on the original graph");
                continue;
            }

            if (!AlongCross(p[1], p[2], out _) || !AlongFlow(p[2], p[3], out var ret) || ret != -sign)
            {
                ReturnOut(edge, "is not +Y, across, -Y in its band's frame");
                continue;
            }

            var src = _nodes[from].Box;
            var dst = _nodes[to].Box;
            var (_, _, lowS, highS) = CrossFlow(src);
            var (_, _, lowD, highD) = CrossFlow(dst);
            // Comparing low plus high compares the boxes' flow centres without halving. For
            // example, 10 + 30 and 12 + 28 both give 40, so they are on one row.
            if (X.Add(lowS, highS) != X.Add(lowD, highD))
            {
                ReturnOut(edge, $"joins {from} and {to}, which are not on one row");
            }

            if (!SameLane(from, to))
            {
                ReturnOut(edge, "joins two lanes");
            }

            var fold = d.Fold;
            if (fold != null && BandIndexOf(fold, from) != BandIndexOf(fold, to))
            {
                ReturnOut(edge, "joins two bands");
            }

            if (PlanPlace(from, route.From) != Side.Bottom || PlanPlace(to, route.To) != Side.Bottom)
            {
                ReturnOut(edge, "does not leave and enter the flow-end sides");
            }

            // Any other usable route that leaves from or arrives at either end's flow-end side
            // conflicts with this return, which needs those sides for itself.
            foreach (var kv2 in _routes)
            {
                var other = kv2.Key;
                var r2 = kv2.Value;
                _meter.Charge(1);
                if (string.Equals(other, edge, System.StringComparison.Ordinal) || !r2.Usable)
                {
                    continue;
                }

                var f2 = r2.Request.From.Value;
                var t2 = r2.Request.To.Value;
                if (string.Equals(f2, from, System.StringComparison.Ordinal) || string.Equals(f2, to, System.StringComparison.Ordinal))
                {
                    if (PlanPlace(f2, r2.From) == Side.Bottom)
                    {
                        ReturnOut(edge, $"shares the flow-end side of {f2} with {other}");
                    }
                }

                if (!string.Equals(t2, from, System.StringComparison.Ordinal) && !string.Equals(t2, to, System.StringComparison.Ordinal))
                {
                    continue;
                }

                if (PlanPlace(t2, r2.To) == Side.Bottom)
                {
                    ReturnOut(edge, $"shares the flow-end side of {t2} with {other}");
                }
            }

            // A route listed in _treeOf is reported, because a same-row return may not be a tree
            // member.
            if (_treeOf != null && _treeOf.ContainsKey(edge))
            {
                ReturnOut(edge, "is a tree member");
            }

            // beyond is the farther flow edge of the two boxes in flow direction, and the route's
            // run across at p[1] must clear it. With sign > 0, highs of 40 and 44 and a run at 60
            // give a corridor of 16.
            var beyond = sign > 0 ? X.Max(highS, highD) : X.Min(lowS, lowD);
            var flow = FlowOf(p[1]);
            var corridor = sign > 0 ? X.Sub(flow, beyond) : X.Sub(beyond, flow);
            if (corridor < around)
            {
                ReturnOut(edge, $"has its corridor {X.S(corridor)} beyond the lower box; it keeps D plus half a stroke, {X.S(around)}");
            }
        }
    }

    private void ReturnOut(string id, string why)
    {
        Bad(ValidationRule.SameRowReturnOutsideFamily, $"same-row return {id} {why}", new[] { id });
    }

    // ---------------------------------------------------------------------
    // Forward jogs: a 4-point forward route with exactly one run across, kept
    // off every other box and label.
    // ---------------------------------------------------------------------
    private void ForwardJogs(FinalDrawing d, Dyadic dep)
    {
        // around is the clearance every segment keeps from other boxes and labels.
        var around = X.Add(Floor(dep), HalfStroke);

        foreach (var kv in _routes)
        {
            var edge = kv.Key;
            var route = kv.Value;
            _meter.Read();
            // Only usable 4-point forward routes are considered, and tree members are left to
            // other checks.
            if (!Forward(edge) || !route.Usable || route.Points.Length != 4)
            {
                continue;
            }

            if (_treeOf != null && _treeOf.ContainsKey(edge))
            {
                continue;
            }

            var p = route.Points;
            var from = route.Request.From.Value;
            var to = route.Request.To.Value;
            // A route not shaped flow, across, flow is not a jog and is skipped; direction is
            // judged below.
            if (!AlongFlow(p[0], p[1], out var a)
                || !AlongCross(p[1], p[2], out _)
                || !AlongFlow(p[2], p[3], out var c))
            {
                continue;
            }

            var fold = d.Fold;
            if (fold != null && BandIndexOf(fold, from) != BandIndexOf(fold, to))
            {
                continue;
            }

            // Routes whose ends fall in different bands, by fold or by _lanedBand, are skipped,
            // because jogs are checked within a band.
            if (_lanedBand != null && _lanedBand.TryGetValue(from, out var bandOf)
                && _lanedBand.TryGetValue(to, out var bandTo) && bandOf != bandTo)
            {
                continue;
            }

            var sign = BandFlowSign(from);
            // When lines may run against flow, an against-flow route is skipped as not a jog;
            // otherwise it is reported.
            if (Relaxations.LinesAgainstFlow && (a != sign || c != sign))
            {
                continue;
            }

            if (a != sign || c != sign)
            {
                JogOut(edge, "has a flow segment against its band's sign");
            }

            // Unless branch bends are relaxed, a route from a node of kind "2" cannot be drawn as
            // a jog.
            if (!Relaxations.BranchBends && _reqNodes.TryGetValue(from, out var fromNode)
                && string.Equals(fromNode.Kind, "2", System.StringComparison.Ordinal))
            {
                JogOut(edge, "is a decision branch");
            }

            // Leaves at the source's flow-end side, arrives at the target's
            // flow-start side.
            if (PlanPlace(from, route.From) != Side.Bottom || PlanPlace(to, route.To) != Side.Top)
            {
                JogOut(edge, "does not leave the source's flow-end side into the target's flow-start side");
            }

            // The first segment keeps D from its source's border.
            if (Length(p[0], p[1]) < Floor(dep))
            {
                JogOut(edge, "has a first segment shorter than D");
            }

            // The last segment keeps its protected arrival run from the border.
            if (Length(p[2], p[3]) < LastSegment)
            {
                JogOut(edge, "has a last segment shorter than the protected arrival");
            }

            // No segment runs closer than D plus half a stroke to a box other
            // than its own ends' or to any label.
            for (var i = 0; i < 3; i++)
            {
                foreach (var other in _nodes)
                {
                    var n = other.Key;
                    var o = other.Value;
                    _meter.Charge(1);
                    if (i == 0 && string.Equals(n, from, System.StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (i == 2 && string.Equals(n, to, System.StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (SegmentNear(p[i], p[i + 1], o.Box, around))
                    {
                        JogOut(edge, $"runs closer than D plus half a stroke to node {n} on segment {i}");
                    }
                }

                foreach (var lab in _labels)
                {
                    var lid = lab.Key;
                    var l = lab.Value;
                    _meter.Charge(1);
                    if (SegmentNear(p[i], p[i + 1], LabelBox(l), around))
                    {
                        JogOut(edge, $"runs closer than D plus half a stroke to the label of {lid} on segment {i}");
                    }
                }
            }
        }
    }

    private void JogOut(string id, string why)
    {
        Bad(ValidationRule.ForwardJogOutsideFamily, $"forward jog {id} {why}", new[] { id });
    }

    // Whether an axis-parallel segment overlaps the box's extent along its own
    // axis and lies closer than the clearance to it across that axis.
    private static bool SegmentNear(P p, P q, Box b, Dyadic clearance)
    {
        // Equal Y means a horizontal segment; any other segment is taken as vertical, so a
        // diagonal one is tested as vertical.
        if (p.Y == q.Y)
        {
            var lowX = X.Min(p.X, q.X);
            var highX = X.Max(p.X, q.X);
            if (highX < b.X1 || lowX > b.X2)
            {
                return false;
            }

            // The larger of the two signed gaps is the distance to the box, and it is negative
            // when the segment lies inside the box. Example: Y1 = 10, Y2 = 20, segment at y = 25
            // and clearance 6 give max(-15, 5) = 5, which is under 6, so the segment is near.
            return X.Max(X.Sub(b.Y1, p.Y), X.Sub(p.Y, b.Y2)) < clearance;
        }

        var lowY = X.Min(p.Y, q.Y);
        var highY = X.Max(p.Y, q.Y);
        if (highY < b.Y1 || lowY > b.Y2)
        {
            return false;
        }

        return X.Max(X.Sub(b.X1, p.X), X.Sub(p.X, b.X2)) < clearance;
    }

    private void GridRules(FinalDrawing d)
    {
        // Row checks run only when no layout was declared, that is, when _layout equals its
        // default; lane centring runs only when there are lanes, and track checks only when there
        // is a fold.
        if (_layout == default(DeclaredLayout))
        {
            GridRows(d);
        }

        if (_lanes.Count > 0)
        {
            LaneCentring();
        }

        var fold = d.Fold;
        if (fold != null)
        {
            FoldTracks(fold);
        }
    }
}
