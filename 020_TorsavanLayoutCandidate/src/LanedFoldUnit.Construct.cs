/*
 * Plans and builds the laned fold layout: Plan checks a request, measures the flow room left in
 * the pool and marks which positions in the canonical node order may be cut into bands, and
 * Construct lays out one composition of those cuts. Construct reads the room that Plan stores, so
 * Plan must run first. Construct runs in stages: band signs, lane-by-band regions, row numbers,
 * one shape per forward edge, row positions from a difference system, sub-columns packed across
 * the pool, then routes and labels, before binding the result. Both methods step the stage budget
 * throughout; Plan turns a budget stop into Interrupted, while Construct reports an unworkable
 * composition by throwing Refused.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>The laned fold unit's plan (the legal cuts, their turn costs, the edge intervals and
/// the room) and its construction of one composition.</summary>
public sealed partial class LanedFoldUnit
{
    /// <summary>Reads the request into the cut family; a request the unit cannot take sets
    /// <see cref="Limit"/>.</summary>
    public FoldStepEnd Plan(StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(b);
        try
        {
            b.Enter(StagePhase.FoldPrepass);
            // A rejected request still ends with Done, not Interrupted: the reason is kept in
            // Limit and no cut family is built.
            if (_req.Lanes.Length == 0) { Limit = "LanedFoldOutsideFamily: the request has no lanes"; return FoldStepEnd.Done; }
            if (_n < 2) { Limit = "BranchRegionExceedsBand: fewer than two nodes, so no cut exists"; return FoldStepEnd.Done; }
            if (Jogs && JoggedPlanLimit(b) is { } jogged) { Limit = jogged; return FoldStepEnd.Done; }
            var inner = _map.ToPlan(_a.Sizes.Inner);
            // The room is the inner height less the tallest header and one inset at each end; with
            // MinY 0, MaxY 100, a header of 10 and an inset of 4 it is 100 - 10 - 8 = 82.
            _room = Sub(Sub(Sub(inner.MaxY, inner.MinY), Header()), Add(Inset, Inset));
            // Entry q stands for a cut between positions q-1 and q, so entry 0 stays false and
            // every interior cut starts out legal.
            _legal = new bool[_n];
            _turns = new int[_n];
            for (int q = 1; q < _n; q++) _legal[q] = true;
            var intervals = new List<(int, int, bool)>();
            foreach (var e in _forward)
            {
                b.Step();
                int from = _pos[e.From], to = _pos[e.To];
                // A forward edge is one interval; one that runs back in the canonical order must be
                // cut, so it turns between bands.
                intervals.Add((Math.Min(from, to), Math.Max(from, to), to < from));
                // Each forward edge adds one turn to every cut inside its span; an edge from
                // position 2 to position 5 adds one to cuts 3, 4 and 5.
                for (int q = Math.Min(from, to) + 1; q <= Math.Max(from, to); q++) _turns[q]++;
            }
            _intervals = [.. intervals];
            // No cut splits a loop or a three-way block.
            foreach (var e in _req.Edges.Where(e => _returns.Contains(e.Id)))
                for (int q = Math.Min(_pos[e.From], _pos[e.To]) + 1; q <= Math.Max(_pos[e.From], _pos[e.To]); q++)
                {
                    // Every cut inside a return edge's span becomes illegal, so that edge's two
                    // ends stay in one band.
                    b.Step();
                    _legal[q] = false;
                }
            foreach (var block in _blocks)
                for (int q = block.Low + 1; q <= block.High && q < _n; q++)
                {
                    // The q < _n bound keeps the index in range when a block ends at the last
                    // position.
                    b.Step();
                    _legal[q] = false;
                }
            // With five nodes, three of them legal cuts and a room of 82, this reads "3 legal
            // cut(s) of 4; room 82".
            Summary = Inv.S(Enumerable.Range(1, _n - 1).Count(q => _legal[q])) + " legal cut(s) of " + Inv.S(_n - 1)
                + "; room " + _room.ToFractionString();
            return FoldStepEnd.Done;
        }
        catch (StageBudget.StopException)
        {
            // A budget stop leaves whatever has been written so far and reports Interrupted rather
            // than a limit.
            return FoldStepEnd.Interrupted;
        }
    }

    /// <summary>The tallest lane header, zero when no lane has one.</summary>
    private Dyadic Header() => _req.Lanes.Where(l => l.HasHeader).Select(l => _a.Sizes.HeaderThickness[l.Id])
        .DefaultIfEmpty(Zero).Aggregate((p, q) => Max(p, q));

    /// <summary>Lays one composition out. Each lane holds one sub-column per band, side by side in
    /// band order; bands alternate in sign, band 0 read with the flow. A node's row in its band
    /// follows its in-band forward predecessors: one row past a same-lane one, level with another
    /// lane's. Same-lane in-band edges are columns (or sink arrivals), other in-band edges hand off
    /// at one level (or jog), and edges into the next band join it straight at one level (or go
    /// end-around). The rows are solved as a difference system along the flow.</summary>
    private ProposalEnvelope Construct(LanedComposition c, GapAlternative gap, StageBudget b,
        SortedDictionary<string, string> diag, bool forceArrivals, bool selective = false)
    {
        ResetJogs();
        var cuts = c.Cuts;
        int k = c.K, lanes = _req.Lanes.Length;
        var signs = new int[k];
        // Band 0 reads with the flow (+1); a band reached through a "serpentine" form flips the
        // previous sign and any other form keeps it, so two serpentine forms give +, -, +.
        for (int i = 0; i < k; i++) signs[i] = i == 0 ? 1 : c.Forms[i - 1] == "serpentine" ? -signs[i - 1] : signs[i - 1];
        var bandOf = _order.ToDictionary(n => n, n => BandAt(cuts, _pos[n]));
        var regions = new Dictionary<(int Lane, int Band), List<NodeId>>();
        foreach (var n in _order)
        {
            b.Step();
            // Members are added in canonical order, which is the order later used to stack a
            // region's column constraints and its sub-column.
            var key = (LaneAt(n), bandOf[n]);
            if (!regions.TryGetValue(key, out var members)) regions[key] = members = new List<NodeId>();
            members.Add(n);
        }

        // ---- Sink arrivals ----
        var taking = new HashSet<NodeId>();
        if (forceArrivals)
            foreach (var e in _forward) { b.Step(); if (TakesArrivals(e, cuts, b)) taking.Add(e.To); }
        // In selective mode KeepNeededArrivals may remove sinks from the forced set before any
        // edge is assigned to one.
        if (selective) KeepNeededArrivals(taking, cuts, b);
        var arrivals = new Dictionary<NodeId, List<EdgeSpec>>();
        // An edge into a taking sink counts as an arrival only if it also passes TakesArrivals
        // itself; any other edge into that sink gets an ordinary shape.
        foreach (var e in _forward)
            if (taking.Contains(e.To) && TakesArrivals(e, cuts, b))
            {
                if (!arrivals.TryGetValue(e.To, out var list)) arrivals[e.To] = list = new List<EdgeSpec>();
                list.Add(e);
            }

        // ---- Rows ----
        var row = new Dictionary<NodeId, int>();
        var lastInRegion = new Dictionary<(int, int), NodeId>();
        foreach (var n in _order)
        {
            b.Step();
            int r = 0;
            foreach (var e in _forward)
            {
                if (!e.To.Equals(n) || !row.TryGetValue(e.From, out var before) || bandOf[e.From] != bandOf[n]) continue;
                // A predecessor later in the canonical order has no row yet and is skipped. With a
                // same-lane predecessor at row 2 and an other-lane one at row 4, r becomes max(3,
                // 4) = 4.
                r = Math.Max(r, LaneAt(e.From) == LaneAt(n) ? before + 1 : before);
            }
            var region = (LaneAt(n), bandOf[n]);
            // A node also sits at least one row below the previous member of its region, so rows
            // strictly increase down a region.
            if (lastInRegion.TryGetValue(region, out var above)) r = Math.Max(r, row[above] + 1);
            // A sink taking arrivals sits past every row of its band: its arrivals come back to it
            // against the band's direction.
            if (arrivals.ContainsKey(n))
                r = Math.Max(r, row.Where(kv => bandOf[kv.Key] == bandOf[n]).Select(kv => kv.Value + 1).DefaultIfEmpty(0).Max());
            row[n] = r;
            lastInRegion[region] = n;
        }

        // ---- Edge shapes ----
        var plans = new Dictionary<EdgeId, EdgeBuild>();
        var ends = new Dictionary<(NodeId, Side), EdgeId>();
        // A positive result means the target lies in a later lane, or, in the same lane, a later
        // band; it picks the Right side over the Left.
        int LaneSide(NodeId from, NodeId to) => LaneAt(to) != LaneAt(from) ? LaneAt(to) - LaneAt(from) : bandOf[to] - bandOf[from];
        foreach (var e in _forward.OrderBy(e => e.Id, EdgeId.Ordinal))
        {
            b.Step();
            int band = bandOf[e.From], sign = signs[band];
            EdgeBuild plan;
            // Arrivals enter the sink's far face (Bottom in a positive band, Top in a negative
            // one); a same-lane source leaves Right, another lane's source leaves toward the
            // sink's lane.
            if (arrivals.ContainsKey(e.To) && arrivals[e.To].Contains(e))
                plan = LaneAt(e.From) == LaneAt(e.To)
                    ? new EdgeBuild(Shape.SinkStraight, Side.Right, sign > 0 ? Side.Bottom : Side.Top)
                    : new EdgeBuild(Shape.SinkTurn, LaneSide(e.From, e.To) > 0 ? Side.Right : Side.Left, sign > 0 ? Side.Bottom : Side.Top);
            else if (bandOf[e.To] == band && LaneAt(e.From) == LaneAt(e.To))
            {
                if (!PlainColumn(e, b))
                    throw new Refused("LaneColumnBlocked", "edge " + e.Id.Value + " runs along its lane past another node of its band");
                // A column leaves the source's face along the band's direction and enters the
                // target's opposite face.
                plan = new EdgeBuild(Shape.Column, sign > 0 ? Side.Bottom : Side.Top, sign > 0 ? Side.Top : Side.Bottom);
            }
            else
            {
                var across = LaneSide(e.From, e.To) > 0;
                // Inside one band the edge is a hand-off; into another band it is a straight join.
                // It leaves the side facing the target and enters the side facing back.
                var join = new EdgeBuild(bandOf[e.To] == band ? Shape.HandOff : Shape.StraightJoin,
                    across ? Side.Right : Side.Left, across ? Side.Left : Side.Right);
                // With jogs enabled a hand-off may become a jog and a straight join an end-around.
                plan = !Jogs ? join
                    : join.Shape == Shape.HandOff ? JogOrHandOff(e, join, sign, ends, b)
                    : TurnOrEndAround(e, join, cuts, signs, b);
            }
            // Each side of a node holds at most one edge end; a second claim on the same node and
            // side refuses the whole composition.
            if (!ends.TryAdd((e.From, plan.From), e.Id) || !ends.TryAdd((e.To, plan.To), e.Id))
                throw new Refused("LaneSideTaken", "edge " + e.Id.Value + " needs a side of " + e.From.Value + " or " + e.To.Value + " that another edge takes");
            plans[e.Id] = plan;
        }
        // Any return edge ends construction, since the loop throws on its first element.
        foreach (var e in _req.Edges.Where(e => _returns.Contains(e.Id)))
            throw new Refused("NaturalReturnNotConstructed", "return " + e.Id.Value + " is not constructed inside a laned band");
        JogRows(plans, row, regions, bandOf, arrivals, b);

        // ---- Flow ----
        var sys = new DifferenceSystem<string, string>("O", StringComparer.Ordinal);
        var origin = sys.Variables[0];
        var rowVar = new Dictionary<(int Band, int Row), Variable>();
        // Nodes are visited by band and then row, so one variable is made per distinct (band,
        // row), and every node on that row shares it.
        foreach (var n in _order.OrderBy(n => (bandOf[n], row[n])))
        {
            b.Step();
            var key = (bandOf[n], row[n]);
            if (!rowVar.ContainsKey(key)) rowVar[key] = sys.AddVariable("r:" + Inv.S(key.Item1) + "." + Inv.S(key.Item2));
            // Each node ties its row to the origin by its half height, so the tallest node on a
            // row governs how far it sits from the origin.
            sys.AddConstraint(origin, rowVar[key], HalfOf(n).Height, W("Room", n.Value));
        }
        foreach (var lane in regions)
            for (int m = 1; m < lane.Value.Count; m++)
            {
                b.Step();
                var above = lane.Value[m - 1];
                var below = lane.Value[m];
                var link = _forward.FirstOrDefault(e => e.From.Equals(above) && e.To.Equals(below));
                // The separation is half the upper node, a gap, and half the lower node; the gap
                // is the link's own when a forward edge joins them, otherwise the larger of _d +
                // Inset and NodeGap. Halves of 10 and 6 with a gap of 8 need 24.
                var need = Add(Add(HalfOf(above).Height, link is null ? Max(Add(_d, Inset), NodeGap) : LinkGap(link)), HalfOf(below).Height);
                var (u, w) = (rowVar[(bandOf[above], row[above])], rowVar[(bandOf[below], row[below])]);
                // In a positive band the lower member follows the upper along the flow; in a
                // negative band the constraint is reversed.
                if (signs[lane.Key.Band] > 0) sys.AddConstraint(u, w, need, W("Column", above.Value + "," + below.Value));
                else sys.AddConstraint(w, u, need, W("Column", below.Value + "," + above.Value));
            }
        foreach (var (id, plan) in plans)
        {
            b.Step();
            var e = _req.Edge(id);
            var (u, w) = (rowVar[(bandOf[e.From], row[e.From])], rowVar[(bandOf[e.To], row[e.To])]);
            // Two opposite zero constraints hold both ends on one level; when both rows already
            // share a variable nothing is added.
            if (plan.Shape is Shape.HandOff or Shape.StraightJoin && u != w)
            {
                sys.AddConstraint(u, w, Zero, W("Level", id.Value));
                sys.AddConstraint(w, u, Zero, W("Level", id.Value));
            }
            else if (plan.Shape == Shape.Jog) JogFlow(sys, u, w, e, signs[bandOf[e.From]]);
            else if (plan.Shape == Shape.EndAround) EndAroundFlow(sys, rowVar, e, signs[bandOf[e.From]], bandOf, row, b);
        }
        // Stacked flow is used when Stacks is set; otherwise the system is solved directly and an
        // unsolvable one refuses.
        var flow = Stacks ? StackedFlow(sys, rowVar, regions, plans, row, bandOf, b, diag) : SolveOrRefuse(sys, b, "flow");
        ReadChannels(flow);
        var inner = _map.ToPlan(_a.Sizes.Inner);
        var header = Header();
        bool flowEnd = _req.HeadersAtFlowEnd;
        // With headers at the flow end, nodes start one inset from the pool's edge; otherwise they
        // start below the tallest header as well.
        var top = flowEnd ? Add(inner.MinY, Inset) : Add(Add(inner.MinY, header), Inset);
        var y = _order.ToDictionary(n => n, n => Add(top, flow.Value(rowVar[(bandOf[n], row[n])])));
        // Channel offsets come from the same solve as the rows, so they shift by the same top.
        if (_channels is not null) foreach (var id in _channels.Keys.ToList()) _channels[id] = Add(top, _channels[id]);
        var span = NodeSpan(flow, sys, rowVar, row, bandOf, b);
        // The span is checked against the room Plan computed, not against the pool height again.
        if (span > _room)
            throw new Refused("FlowSpanExceedsRoom", "the node span " + span.ToFractionString() + " exceeds the room " + _room.ToFractionString());
        if (SpanBound) SpanBoundCheck(y, b);

        // ---- Sub-columns across the pool ----
        var labelled = _req.Edges.Where(e => e.HasLabel && plans.TryGetValue(e.Id, out var p) && p.Shape is not (Shape.Column or Shape.SinkStraight))
            .Select(e => Add(LabelOf(e.Id).Width, Add(_d, _d))).DefaultIfEmpty(Zero).Aggregate((p, q) => Max(p, q));
        // The gap between sub-columns is the largest of the node gap, room for an arrowhead with
        // _d on both sides, and the widest counted label.
        var subGap = Max(Max(NodeGap, Add(Add(_d, _d), ArrowHalf)), labelled);
        var x = new Dictionary<NodeId, Dyadic>();
        var borders = new Dyadic[lanes + 1];
        var subColumns = new List<LanedFoldRegion>();
        borders[0] = inner.MinX;
        for (int l = 0; l < lanes; l++)
        {
            // A lane starts one inset past its left border; a lane with no regions ends two insets
            // past it.
            var cursor = Add(borders[l], Inset);
            int sub = 0;
            for (int band = 0; band < k; band++)
            {
                if (!regions.TryGetValue((l, band), out var members)) continue;
                b.Step();
                if (sub > 0) cursor = Add(cursor, subGap);
                // A sub-column is as wide as its widest member, and every member is centred on the
                // same x.
                var half = members.Select(n => HalfOf(n).Width).Aggregate((p, q) => Max(p, q));
                var centre = Add(cursor, half);
                foreach (var n in members) x[n] = centre;
                cursor = Add(centre, half);
                subColumns.Add(new LanedFoldRegion(_req.Lanes[l].Id, band, sub++, [.. members]));
            }
            borders[l + 1] = Add(cursor, Inset);
        }
        if (borders[lanes] > inner.MaxX)
            throw new Refused("LanedFoldExceedsPool", "the sub-columns need " + Sub(borders[lanes], inner.MinX).ToFractionString()
                + " across, above the pool's " + Sub(inner.MaxX, inner.MinX).ToFractionString());
        // Once the width fits, the last border is moved to the pool's right edge, so the last lane
        // takes the leftover width.
        borders[lanes] = inner.MaxX;

        // ---- Routes and labels ----
        var routes = new Dictionary<EdgeId, List<(Dyadic X, Dyadic Y)>>();
        var labels = new Dictionary<EdgeId, (Dyadic FLo, Dyadic FHi, Dyadic PLo, Dyadic PHi, int Side, Dyadic Gap)>();
        Dyadic Face(NodeId n, Side s) => s switch
        {
            Side.Top => Sub(y[n], HalfOf(n).Height),
            Side.Bottom => Add(y[n], HalfOf(n).Height),
            Side.Left => Sub(x[n], HalfOf(n).Width),
            _ => Add(x[n], HalfOf(n).Width),
        };
        foreach (var (id, plan) in plans.OrderBy(kv => kv.Key, EdgeId.Ordinal))
        {
            b.Step();
            var e = _req.Edge(id);
            switch (plan.Shape)
            {
                case Shape.Jog:
                case Shape.EndAround:
                    // Jogs and end-arounds get both their route and any label from JogRoute, so
                    // the label code below is skipped.
                    JogRoute(e, plan, x, y, signs, bandOf, routes, labels);
                    continue;
                case Shape.Column:
                    routes[id] = [(x[e.From], Face(e.From, plan.From)), (x[e.To], Face(e.To, plan.To))];
                    break;
                case Shape.SinkStraight:
                case Shape.SinkTurn:
                {
                    // Beside the sink's column, on the source's side, past the sink by the tail
                    // reach, then back into the sink's far face against the band's direction.
                    var beyond = signs[bandOf[e.To]] > 0 ? Add(Face(e.To, plan.To), TailReach) : Sub(Face(e.To, plan.To), TailReach);
                    var side = plan.From == Side.Left ? Add(Face(e.To, Side.Right), _d) : Sub(Face(e.To, Side.Left), _d);
                    // A same-lane arrival always runs up the sink's right side, whatever side its
                    // source leaves.
                    if (plan.Shape == Shape.SinkStraight) side = Add(Face(e.To, Side.Right), _d);
                    routes[id] = [(Face(e.From, plan.From), y[e.From]), (side, y[e.From]), (side, beyond), (x[e.To], beyond), (x[e.To], Face(e.To, plan.To))];
                    break;
                }
                default:
                    routes[id] = [(Face(e.From, plan.From), y[e.From]), (Face(e.To, plan.To), y[e.To])];
                    break;
            }
            if (!e.HasLabel) continue;
            var (lw, lh) = LabelOf(id);
            var pts = routes[id];
            // A vertical first segment gets its label just right of it, centred on the segment
            // (side 0); otherwise the label sits _d above the segment, centred on it (side 1).
            if (pts[0].X == pts[1].X)
            {
                var mid = Half(Add(pts[0].Y, pts[1].Y));
                labels[id] = (Add(pts[0].X, _d), Add(Add(pts[0].X, _d), lw), Sub(mid, Half(lh)), Add(mid, Half(lh)), 0, Add(_d, Half(lw)));
            }
            else
            {
                var mid = Half(Add(pts[0].X, pts[1].X));
                labels[id] = (Sub(mid, Half(lw)), Add(mid, Half(lw)), Sub(Sub(pts[0].Y, _d), lh), Sub(pts[0].Y, _d), 1, Add(_d, Half(lh)));
            }
        }
        // Any route point not exact as a binary32 value refuses the composition, with its
        // coordinates in the message.
        foreach (var r in routes.Values)
            foreach (var (px, py) in r)
                if (!IsBinary32(px) || !IsBinary32(py))
                    throw new Refused("NonRepresentableOutput", px.ToFractionString() + "," + py.ToFractionString() + " is not binary32-exact");

        // ---- The record ----
        var bands = Enumerable.Range(0, k).Select(i => new LanedFoldBand(i, signs[i], i == 0 ? "none" : c.Forms[i - 1],
            [.. _order.Where(n => bandOf[n] == i)])).ToList();
        var rows = row.GroupBy(kv => (bandOf[kv.Key], kv.Value)).OrderBy(g => g.Key)
            .Select(g => new LanedFoldRow(g.Key.Item1, g.Key.Value, [.. g.Select(kv => kv.Key).OrderBy(n => n, NodeId.Ordinal)])).ToList();
        // Every band-crossing edge is recorded as a turn; any shape other than an end-around is
        // reported as "straight-join".
        var turns = plans.Where(kv => bandOf[_req.Edge(kv.Key).From] != bandOf[_req.Edge(kv.Key).To])
            .OrderBy(kv => kv.Key, EdgeId.Ordinal)
            .Select(kv => new LanedFoldTurn(kv.Key, bandOf[_req.Edge(kv.Key).From], bandOf[_req.Edge(kv.Key).To],
                kv.Value.Shape == Shape.EndAround ? "end-around" : "straight-join")).ToList();
        var record = new LanedFoldChoice([.. bands], [.. subColumns], [.. rows], [.. turns]);
        Note(diag, "laned-fold", "composition " + c + "; signs " + string.Join(",", signs.Select(s => s > 0 ? "+" : "-"))
            + "; span " + span.ToFractionString() + "; gap " + gap
            + (arrivals.Count > 0 ? "; sink arrivals at " + string.Join(",", arrivals.Keys.OrderBy(n => n, NodeId.Ordinal).Select(n => n.Value)) : ""));
        // The last border, already widened to the pool edge, goes out with the nodes, routes and
        // labels.
        return Bind(x, y, routes, labels, borders, plans, record, b, inner, header, flowEnd, null, null, null);
    }
}
