/*
 * Checks nodes the request marks loose against the lanes on the stacking axis, then checks the
 * runs they form in the bands before and after the lanes. It first takes the lanes' joint stacking
 * extent. Each loose node must lie wholly before or after that extent, and each lane node within
 * it. Runs are then sorted into one of two outer bands, and each band's thickness sets where the
 * lanes must start and end. Members and labels are centred across their band, links are checked
 * for straightness and sides, and when a departure value is set, spacing along the flow is checked
 * too. Failures go through Bad rather than stopping. The remaining methods walk a polyline's
 * cumulative lengths for multi-way joins.
 */
#pragma warning disable CA1031, CA1308, CA2000, SA1202, SA1204, SA1400, SA1402, SA1517, SA1519, SA1600, SA1601, SA1602, SA1642

namespace Torsavan.Layout.Validation;

using System.Diagnostics.CodeAnalysis;
using Torsavan.Layout.Model;
using Torsavan.Layout.Solver;

/// <summary>The validation of one artifact.</summary>
internal sealed partial class Run
{
    /// <summary>
    /// Returns null when a requested lane has no drawn box or there are no lanes. Otherwise returns
    /// the lanes' stacking-axis extent spanned across the inner rectangle's other axis, whatever
    /// rule failures were reported on the way.
    /// </summary>
    private Box? LooseRules()
    {
        // A null run list is treated as no runs, so the run loops do nothing while node membership
        // and lane edges are still checked.
        var runs = this._looseRuns ?? Array.Empty<LooseRun>();
        var inner = this.InnerRect().Value;
        var (innerLow, innerHigh) = StackOf(inner);
        // Running minimum low and maximum high over every lane; both stay null only when the
        // request has no lanes.
        Dyadic? laneLow = null, laneHigh = null;
        foreach (var lane in this._request.Lanes.Values)
        {
            this._meter.Read();
            // A requested lane with no drawn box ends the whole check with null instead of
            // checking against a partial extent.
            if (!this._lanes.TryGetValue(lane.Id.Value, out var drawn))
            {
                return null;
            }

            var (low, high) = StackOf(LaneBox(drawn));
            laneLow = laneLow is { } ll && ll <= low ? ll : low;
            laneHigh = laneHigh is { } lh && lh >= high ? lh : high;
        }

        if (laneLow is not { } from || laneHigh is not { } to)
        {
            return null;
        }

        // Maps each loose node that clears the lanes to its band: false for before the first lane,
        // true for after the last. Lane nodes and loose nodes failing membership get no entry,
        // which later marks their run as split.
        var inLane = InputSized.Map<bool>(this._meter, this._nodes.Count, "Run.loose.band");
        var errant = 0;
        foreach (var (id, info) in this._nodes)
        {
            this._meter.Charge(1);
            var (low, high) = StackOf(info.Box);
            // Loose nodes need a margin of NodeLane beyond the lane extent, while beyondLanes only
            // needs no overlap. With lanes starting at 100, a node ending at 100 is beyond the
            // lanes but lies before them only if it ends at or below 100 minus NodeLane.
            var beyondBefore = high <= X.Sub(from, NodeLane);
            var beyondAfter = low >= X.Add(to, NodeLane);
            var beyondLanes = high <= from || low >= to;
            // errant counts every node clear of the lanes, loose or not, so a lane node outside
            // the lanes also breaks the count comparison below.
            if (beyondLanes)
            {
                errant++;
            }

            if (info.Request.Loose is not null)
            {
                if (!beyondBefore && !beyondAfter)
                {
                    this.Bad(ValidationRule.LooseMembership, $"loose node {id} spans {X.S(low)} to {X.S(high)} on the stacking axis and the lanes {X.S(from)} to {X.S(to)}; a loose node lies outside every lane, at least 8 from them", id);
                    continue;
                }

                // Only loose nodes that pass membership get a band entry.
                InputSized.Put(inLane, id, beyondAfter);
                continue;
            }

            if (beyondLanes)
            {
                this.Bad(ValidationRule.LooseMembership, $"lane node {id} lies outside every lane, {X.S(low)} to {X.S(high)} on the stacking axis against the lanes {X.S(from)} to {X.S(to)}", id);
            }
        }

        // Counted from the request's nodes; when every loose node lies outside and every lane node
        // inside, errant equals this count.
        var looseCount = 0;
        foreach (var node in this._request.Nodes.Values)
        {
            this._meter.Read();
            if (node.Loose is not null)
            {
                looseCount++;
            }
        }

        if (errant != looseCount)
        {
            this.Bad(ValidationRule.LooseMembership, $"{errant} node(s) lie outside every lane and the request holds {looseCount} loose node(s)");
        }

        // The two outer bands around the lanes. A component lies in the band its members agree on — wholly before the
        // first lane or wholly after the last — and is centred there across the flow while its runs run with it.
        var body = new Dyadic[2];
        // -1 marks a run with no band, either because no member has a band entry or because it is
        // split; every later pass skips such runs.
        var runBand = InputSized.Array<int>(this._meter, runs.Count, "Run.loose.runBand");
        for (var r = 0; r < runs.Count; r++)
        {
            var run = runs[r];
            this._meter.Charge(run.Members.Count + run.Links.Count);
            runBand[r] = -1;
            int? band = null;
            var split = false;
            foreach (var member in run.Members)
            {
                // A member without a band entry is a lane node or a loose node that failed
                // membership; either way the component is not wholly in one band.
                if (!inLane.TryGetValue(member, out var after))
                {
                    split = true;
                    continue;
                }

                var index = after ? 1 : 0;
                if (band is { } b2 && b2 != index)
                {
                    split = true;
                }

                band = index;
            }

            // A run with no member in any band is skipped without a band error and keeps -1.
            if (band is not { } which)
            {
                continue;
            }

            if (split)
            {
                this.Bad(ValidationRule.LooseBand, $"the loose component {string.Join(", ", run.Members)} does not lie in one outer band", run.Members[0]);
                continue;
            }

            runBand[r] = which;
            // An attached component must sit in the band touching its neighbour's lane: band 0
            // needs lane index 0, and band 1 needs the last index, _laneCount − 1.
            if (run.Neighbour is { } neighbour && (which == 0 ? run.NeighbourLane != 0 : run.NeighbourLane != this._laneCount - 1))
            {
                this.Bad(ValidationRule.LooseBand, $"the loose component {string.Join(", ", run.Members)} lies in the band {(which == 0 ? "before the first lane" : "after the last lane")}, which is not next to the lane of its neighbour {neighbour}", run.Members[0], neighbour);
            }

            // Band thickness is the largest stacking-axis extent of any member or link label of
            // any run in that band, not their sum.
            foreach (var member in run.Members)
            {
                var (low, high) = StackOf(this._nodes[member].Box);
                body[which] = X.Max(body[which], X.Sub(high, low));
            }

            foreach (var link in run.Links)
            {
                if (this._labels.TryGetValue(link, out var label))
                {
                    var (low, high) = StackOf(LabelBox(label));
                    body[which] = X.Max(body[which], X.Sub(high, low));
                }
            }
        }

        // The lanes must start at the inner edge when band 0 is empty. Otherwise they start one
        // band thickness plus NodeLane past it; inner low 0 and a band 40 thick require a start of
        // 40 plus NodeLane.
        var innerLaneBefore = body[0].IsZero ? innerLow : X.Add(X.Add(innerLow, body[0]), NodeLane);
        var innerLaneAfter = body[1].IsZero ? innerHigh : X.Sub(X.Sub(innerHigh, body[1]), NodeLane);
        if (from != innerLaneBefore)
        {
            this.Bad(ValidationRule.LooseBand, $"the lanes start at {X.S(from)} on the stacking axis; the band before the first lane is {X.S(body[0])} thick from its content, so they must start at {X.S(innerLaneBefore)}");
        }

        if (to != innerLaneAfter)
        {
            this.Bad(ValidationRule.LooseBand, $"the lanes end at {X.S(to)} on the stacking axis; the band after the last lane is {X.S(body[1])} thick from its content, so they must end at {X.S(innerLaneAfter)}");
        }

        // Each band's centre line sits half its thickness in from the inner rectangle's edge on
        // its side.
        var bandCenter = new[] { X.Add(innerLow, X.Half(body[0])), X.Sub(innerHigh, X.Half(body[1])) };
        for (var r = 0; r < runs.Count; r++)
        {
            if (runBand[r] < 0)
            {
                continue;
            }

            var run = runs[r];
            this._meter.Charge(run.Members.Count + run.Links.Count);
            // Compares doubled values, low + high against twice the centre, so nothing is halved;
            // a centre of 10 accepts a node from 4 to 16, since 4 + 16 = 20.
            var center = X.Add(bandCenter[runBand[r]], bandCenter[runBand[r]]);
            foreach (var member in run.Members)
            {
                var (low, high) = StackOf(this._nodes[member].Box);
                if (X.Add(low, high) != center)
                {
                    this.Bad(ValidationRule.LooseBandPlacement, $"loose node {member} spans {X.S(low)} to {X.S(high)} across; its band's centre line is {X.S(bandCenter[runBand[r]])}", member);
                }
            }

            foreach (var link in run.Links)
            {
                if (this._labels.TryGetValue(link, out var label))
                {
                    var (low, high) = StackOf(LabelBox(label));
                    if (X.Add(low, high) != center)
                    {
                        this.Bad(ValidationRule.LooseBandPlacement, $"the label of band link {link} is not on its band's centre line {X.S(bandCenter[runBand[r]])}", link);
                    }
                }
            }
        }

        // A band component's link to the lane is one straight segment from the lane node's edge to the band node's edge
        // across; a link inside a run is one straight segment from the node's edge to the next node's.
        for (var r = 0; r < runs.Count; r++)
        {
            if (runBand[r] < 0)
            {
                continue;
            }

            var run = runs[r];
            var after = runBand[r] == 1;
            foreach (var attachment in run.Attachments)
            {
                this._meter.Charge(1);
                if (!this._routes.TryGetValue(attachment, out var route))
                {
                    continue;
                }

                // The route may run from the lane neighbour to the member or the reverse;
                // laneFirst swaps which drawn side is expected at each end.
                var laneFirst = string.Equals(route.Request.From.Value, run.Neighbour, StringComparison.Ordinal);
                var innerSide = StackSide(after);
                var outerSide = StackSide(!after);
                var neighbourSide = laneFirst ? innerSide : outerSide;
                var memberSide = laneFirst ? outerSide : innerSide;
                // A segment across the bands keeps the flow-axis coordinate fixed: Y when AcrossX
                // makes X the stacking axis, X otherwise.
                if (route.Points.Length != 2 || (this.AcrossX ? route.Points[0].Y != route.Points[1].Y : route.Points[0].X != route.Points[1].X) || !string.Equals(route.Drawn.FromSide, neighbourSide, StringComparison.Ordinal) || !string.Equals(route.Drawn.ToSide, memberSide, StringComparison.Ordinal))
                {
                    this.Bad(ValidationRule.LooseBandLink, $"attachment {attachment} is not one straight segment from the {neighbourSide} place of {route.Request.From.Value} to the {memberSide} place of {route.Request.To.Value}", attachment);
                }
            }

            // For each consecutive member pair, every run link from the earlier member to the
            // later must be a flow-axis segment leaving at FlowSide(true) and entering at
            // FlowSide(false); links joining them in reverse are not matched.
            for (var pair = 0; pair + 1 < run.Members.Count; pair++)
            {
                this._meter.Charge(run.Links.Count);
                foreach (var link in run.Links)
                {
                    if (!this._routes.TryGetValue(link, out var route) ||
                        !string.Equals(route.Request.From.Value, run.Members[pair], StringComparison.Ordinal) ||
                        !string.Equals(route.Request.To.Value, run.Members[pair + 1], StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var fromSide = this.FlowSide(true);
                    var toSide = this.FlowSide(false);
                    if (route.Points.Length != 2 || (this.AcrossX ? route.Points[0].X != route.Points[1].X : route.Points[0].Y != route.Points[1].Y) || !string.Equals(route.Drawn.FromSide, fromSide, StringComparison.Ordinal) || !string.Equals(route.Drawn.ToSide, toSide, StringComparison.Ordinal))
                    {
                        this.Bad(ValidationRule.LooseBandLink, $"band link {link} is not one straight segment from the {fromSide} place of {run.Members[pair]} to the {toSide} place of {run.Members[pair + 1]}", link);
                    }
                }
            }
        }

        // gap is d + 8 but at least 16, and clearance is d but at least 14. So d = 4 gives gap 16
        // and clearance 14, and d = 20 gives 28 and 20.
        if (this._departure is { } d)
        {
            var gap = X.Max(X.Add(d, X.Of(8L)), X.Of(16L));
            var clearance = X.Max(d, X.Of(14L));
            Dyadic? laneAlong = null;
            Dyadic? laneEnd = null;
            // Only the first lane's flow extent is read; it serves as the flow start and end that
            // header bands are matched against.
            foreach (var (_, lane) in this._lanes)
            {
                var (low, high) = FlowOf(LaneBox(lane));
                laneAlong = low;
                laneEnd = high;
                break;
            }

            if (laneAlong is { } from2 && laneEnd is { } to2)
            {
                var clear = from2;
                var clearEnd = to2;
                foreach (var (_, lane) in this._lanes)
                {
                    // A lane's header band at either end of its flow extent is ground the members cannot reach.
                    this._meter.Charge(1);
                    // A header band flush with the flow start pushes the clear start past it, and
                    // one flush with the flow end pulls the clear end before it. One touching
                    // neither end is ignored.
                    if (lane.HeaderBand is { } header)
                    {
                        var (low, high) = FlowOf(Box.FromXywh(X.F(header.Item1), X.F(header.Item2), X.F(header.Item3), X.F(header.Item4)));
                        if (low == laneAlong)
                        {
                            clear = X.Max(clear, high);
                        }
                        else if (high == laneEnd)
                        {
                            clearEnd = X.Min(clearEnd, low);
                        }
                    }
                }

                // The band body usable by runs is then inset by NodeLane at both ends.
                clear = X.Add(clear, NodeLane);
                clearEnd = X.Sub(clearEnd, NodeLane);

                // The flow-axis span of each run that ties out above.
                var spans = InputSized.Array<(Dyadic Low, Dyadic High)>(this._meter, runs.Count, "Run.loose.spans");
                for (var r = 0; r < runs.Count; r++)
                {
                    if (runBand[r] < 0)
                    {
                        continue;
                    }

                    var run = runs[r];
                    this._meter.Charge(run.Members.Count);
                    for (var pair = 0; pair + 1 < run.Members.Count; pair++)
                    {
                        // The distance between neighbouring members is the axis gap, widened to
                        // fit any link label between them plus clearance on both sides. With gap
                        // 16, clearance 14 and a label 10 long, it is max(16, 10 + 28) = 38, and
                        // the members must be exactly that far apart.
                        var required = gap;
                        foreach (var link in run.Links)
                        {
                            var edge = this._reqEdges[link];
                            if (!string.Equals(edge.From.Value, run.Members[pair], StringComparison.Ordinal) ||
                                !string.Equals(edge.To.Value, run.Members[pair + 1], StringComparison.Ordinal) ||
                                !this._labels.TryGetValue(link, out var label))
                            {
                                continue;
                            }

                            var (low, high) = FlowOf(LabelBox(label));
                            required = X.Max(required, X.Add(X.Sub(high, low), X.Add(clearance, clearance)));
                        }

                        // Measured from the earlier member's flow-axis high to the later one's
                        // low, so members are expected in flow order.
                        var actual = X.Sub(FlowOf(this._nodes[run.Members[pair + 1]].Box).Item1, FlowOf(this._nodes[run.Members[pair]].Box).Item2);
                        if (actual != required)
                        {
                            this.Bad(ValidationRule.LooseBandPlacement, $"members {run.Members[pair]} and {run.Members[pair + 1]} of a loose run are {X.S(actual)} apart along the flow; their link gap is {X.S(required)}", run.Members[pair], run.Members[pair + 1]);
                        }
                    }

                    // A run's span runs from its first member's start to its last member's end and
                    // must lie within clear to clearEnd.
                    spans[r] = (FlowOf(this._nodes[run.Members[0]].Box).Item1, FlowOf(this._nodes[run.Members[^1]].Box).Item2);
                    if (spans[r].Low < clear || spans[r].High > clearEnd)
                    {
                        this.Bad(ValidationRule.LooseBandPlacement, $"the loose run {string.Join(", ", run.Members)} spans {X.S(spans[r].Low)} to {X.S(spans[r].High)} along the flow, outside its band's body {X.S(clear)} to {X.S(clearEnd)}", run.Members[0]);
                    }
                }

                // In each band the attached runs keep the axis gap between them along the flow, and the unattached
                // runs, packed in authored order, are centred in the largest free stretch the attached runs leave.
                for (var which = 0; which < 2; which++)
                {
                    var attached = InputSized.List<(Dyadic Low, Dyadic High, int Run)>(this._meter, runs.Count, "Run.loose.attachedRuns");
                    var unattached = InputSized.List<(Dyadic Low, string Block, int Run)>(this._meter, runs.Count, "Run.loose.unattachedRuns");
                    for (var r = 0; r < runs.Count; r++)
                    {
                        if (runBand[r] != which)
                        {
                            continue;
                        }

                        this._meter.Charge(1);
                        // Runs with a neighbour are attached. The rest are keyed by the flow-axis
                        // coordinate of their first member's authored centre, negated when
                        // LooseFlowSign is not positive, so an ascending sort follows the flow
                        // sign.
                        if (runs[r].Neighbour is not null)
                        {
                            InputSized.Append(attached, (spans[r].Low, spans[r].High, r));
                        }
                        else
                        {
                            var node = this._reqNodes[runs[r].Members[0]];
                            var centre = new P(X.Add(node.Loose!.X, X.Half(node.FloorWidth)), X.Add(node.Loose.Y, X.Half(node.FloorHeight)));
                            var across = this.AcrossX ? centre.Y : centre.X;
                            InputSized.Append(unattached, (this.LooseFlowSign > 0 ? across : -across, runs[r].Members[0], r));
                        }
                    }

                    this._meter.Charge((long)attached.Count * attached.Count);
                    attached.Sort((p, q) => p.Item1.CompareTo(q.Item1));
                    for (var i = 1; i < attached.Count; i++)
                    {
                        // After sorting by start, each attached run must begin at least gap after
                        // the previous one ends.
                        if (X.Sub(attached[i].Item1, gap) < attached[i - 1].Item2)
                        {
                            this.Bad(ValidationRule.LooseBand, $"the attached runs from {runs[attached[i - 1].Run].Members[0]} and {runs[attached[i].Run].Members[0]} are closer than the axis gap {X.S(gap)} in one band", runs[attached[i].Run].Members[0]);
                        }
                    }

                    if (unattached.Count == 0)
                    {
                        continue;
                    }

                    // Free stretches start as the whole band body, and each attached run cuts out
                    // its span widened by gap on both sides. A body of 0 to 200, an attached run
                    // 50 to 80 and gap 16 cut out 34 to 96, leaving 0 to 34 and 96 to 200.
                    var free = InputSized.List<(Dyadic, Dyadic)>(this._meter, attached.Count + 1, "Run.loose.free");
                    InputSized.Append(free, (clear, clearEnd));
                    foreach (var (low, high, _) in attached)
                    {
                        var next = InputSized.List<(Dyadic, Dyadic)>(this._meter, attached.Count + 1, "Run.loose.cut");
                        foreach (var (a, b) in free)
                        {
                            this._meter.Charge(1);
                            var gapLow = X.Sub(low, gap);
                            var gapEnd = X.Add(high, gap);
                            // A stretch the widened span does not overlap survives whole; a shared
                            // end point counts as no overlap.
                            if (gapEnd <= a || gapLow >= b)
                            {
                                InputSized.Append(next, (a, b));
                                continue;
                            }

                            if (gapLow > a)
                            {
                                InputSized.Append(next, (a, gapLow));
                            }

                            if (gapEnd < b)
                            {
                                InputSized.Append(next, (gapEnd, b));
                            }
                        }

                        free = next;
                    }

                    // The attached runs' widened spans cover the whole body, so there is nowhere
                    // to centre the unattached block.
                    if (free.Count == 0)
                    {
                        this.Bad(ValidationRule.LooseBandPlacement, $"an unattached block lies in a band with no free stretch", runs[unattached[0].Run].Members[0]);
                        continue;
                    }

                    // The block lies in the largest free stretch, the earliest one on a tie.
                    var stretch = free[0];
                    // In the example above, 96 to 200, 104 long, wins over 0 to 34.
                    foreach (var s in free)
                    {
                        if (X.Sub(s.Item2, s.Item1) > X.Sub(stretch.Item2, stretch.Item1))
                        {
                            stretch = s;
                        }
                    }

                    this._meter.Charge((long)unattached.Count * unattached.Count);
                    // Ties on the authored coordinate are broken by first member id in ordinal
                    // order, so the packing order is fixed.
                    unattached.Sort((p, q) => p.Low != q.Low ? p.Low.CompareTo(q.Low) : string.CompareOrdinal(p.Block, q.Block));
                    for (var i = 1; i < unattached.Count; i++)
                    {
                        // The sorted unattached runs must be packed exactly gap apart, neither
                        // closer nor farther.
                        var apart = X.Sub(spans[unattached[i].Run].Low, spans[unattached[i - 1].Run].High);
                        if (apart != gap)
                        {
                            this.Bad(ValidationRule.LooseBandPlacement, $"the unattached runs from {unattached[i - 1].Block} and {unattached[i].Block} are {X.S(apart)} apart along the flow; packed in authored order they are the axis gap {X.S(gap)} apart", unattached[i].Block);
                        }
                    }

                    var start = spans[unattached[0].Run].Low;
                    var end = spans[unattached[^1].Run].High;
                    // Centring is checked as start + end equal to the stretch's ends summed. A
                    // block 60 long in 96 to 200 must run 118 to 178, since 118 + 178 = 296 = 96 +
                    // 200.
                    if (X.Add(start, end) != X.Add(stretch.Item1, stretch.Item2) || start < stretch.Item1 || end > stretch.Item2)
                    {
                        this.Bad(ValidationRule.LooseBandPlacement, $"the unattached block {X.S(start)} to {X.S(end)} along the flow is not centred in the largest free stretch of its band, {X.S(stretch.Item1)} to {X.S(stretch.Item2)}", unattached[0].Block);
                    }
                }
            }
        }

        // The lanes' stacking extent, spanning the inner rectangle on the other axis.
        return this.AcrossX
            ? new Box(from, inner.Y1, to, inner.Y2)
            : new Box(inner.X1, from, inner.X2, to);
    }

    /// <summary>Gets the authorized transitions.</summary>
    internal GrowthList<AuthorizedTransition> AuthorizedTransitions { get; private set; }

    /// <summary>Gets a value indicating whether the edge belongs to a multi-way link.</summary>
    private bool InMultiway(string e)
    {
        // False when there is no tree map or the edge is not in it.
        return this._treeOf is not null && this._treeOf.TryGetValue(e, out var info) && info.Multiway;
    }

    /// <summary>Gets the interval of a multi-way join along its stroke: it starts at zero from a source or after the bend trim, ends the terminal length or the bend trim short of the join's length, and is centred on their midpoint.</summary>
    internal static (Dyadic From, Dyadic To, Dyadic Center) MultiwayInterval(Dyadic length, bool fromSource, bool toTarget)
    {
        // For a join 100 long that starts at a source and does not end at a target, from is 0 and
        // to is 100 minus BendTrim, with the centre halfway between.
        var from = fromSource ? X.Zero : BendTrim;
        var to = X.Sub(length, toTarget ? TerminalLength : BendTrim);
        return (from, to, X.Half(X.Add(from, to)));
    }

    /// <summary>Finds the index of the polyline segment holding the distance along it, the segment counted once the distance reaches its end.</summary>
    private int SegmentAt(P[] pts, Dyadic distance)
    {
        var ln = X.Zero;
        for (var i = 0; i + 1 < pts.Length; i++)
        {
            this._meter.Charge(1);
            var end = X.Add(ln, Length(pts[i], pts[i + 1]));
            // The strict comparison puts a distance exactly at a segment's end into the next
            // segment. With points (0,0), (10,0), (10,5), distance 3 gives segment 0, distance 10
            // gives segment 1, and anything past 15 also gives 1, the last.
            if (distance < end)
            {
                return i;
            }

            ln = end;
        }

        return pts.Length - 2;
    }

    /// <summary>Gets the point at a distance along the polyline, clamped to its ends.</summary>
    private P PointAt(P[] pts, Dyadic distance)
    {
        var ln = X.Zero;
        for (var i = 0; i + 1 < pts.Length; i++)
        {
            this._meter.Charge(1);
            var step = Length(pts[i], pts[i + 1]);
            // With <= a corner resolves in the segment ending there, which yields the same point
            // either way. Distance 12 on the polyline above lands in segment 1 and gives (10,2); a
            // distance past the end gives the last point.
            if (distance <= X.Add(ln, step))
            {
                return Toward(pts[i], pts[i + 1], X.Sub(distance, ln));
            }

            ln = X.Add(ln, step);
        }

        return pts[^1];
    }

    /// <summary>Gets the point a distance along the straight segment from the first point toward the second.</summary>
    private static P Toward(P a, P b, Dyadic distance)
    {
        var (dx, dy) = Direction(a, b);
        // Moves distance times each direction component from a, so the result lies on the segment
        // when it runs along one axis.
        return new P(X.Add(a.X, X.Mul(X.Of(dx), distance)), X.Add(a.Y, X.Mul(X.Of(dy), distance)));
    }

    /// <summary>Gets the direction of the segment holding the distance along the polyline, wholly along one axis.</summary>
    private (int Dx, int Dy) DirectionBefore(P[] pts, Dyadic distance)
    {
        var ln = X.Zero;
        for (var i = 0; i + 1 < pts.Length; i++)
        {
            this._meter.Charge(1);
            ln = X.Add(ln, Length(pts[i], pts[i + 1]));
            // Unlike SegmentAt this uses <=, so at a corner it returns the incoming segment's
            // direction while DirectionAfter returns the outgoing one. At distance 10 above, that
            // is the segment along X versus the segment along Y.
            if (distance <= ln)
            {
                return Direction(pts[i], pts[i + 1]);
            }
        }

        // A distance past the end falls back to the last segment's direction.
        return Direction(pts[^2], pts[^1]);
    }

    /// <summary>Gets the direction of the segment taking the distance along the polyline onward, wholly along one axis.</summary>
    private (int Dx, int Dy) DirectionAfter(P[] pts, Dyadic distance)
    {
        var i = this.SegmentAt(pts, distance);
        return Direction(pts[i], pts[i + 1]);
    }

    /// <summary>Gets a value indicating whether the polyline passes through the point where the split point is met.</summary>
    private bool Passes(P[] pts, MultiwaySplitPoint sp)
    {
        // True only on exact equality of the point at the split's distance with the split's
        // recorded point.
        return this.PointAt(pts, sp.Distance) == sp.At;
    }
}
