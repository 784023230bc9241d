/*
 * Plans and builds one lane-serpentine layout. Plan reads the request into per-lane node lists,
 * each target's incoming non-return edges, out-degrees, label gaps between edge ends, the room
 * along the flow and each lane's least column count; a request it cannot take sets Limit and still
 * returns Done, and a budget stop returns Interrupted. Construct then takes one offered plan: it
 * solves a difference system for flow positions, walks the columns left to right across the lanes,
 * routes every edge by its kind, checks that every route point is binary32-exact and binds the
 * result. Construct reads the edge order, label gaps and room that Plan fills, so Plan must run
 * first.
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

/// <summary>The lane-serpentine unit's plan (the lanes' nodes, the room and each lane's least
/// column count) and its construction of one offered plan.</summary>
public sealed partial class LaneSerpentineUnit
{
    /// <summary>Reads the request into the walk's inputs; a request the walk cannot take sets
    /// <see cref="Limit"/>.</summary>
    public FoldStepEnd Plan(StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(b);
        // The budget is kept in a field as well as used here.
        _walk = b;
        try
        {
            b.Enter(StagePhase.FoldPrepass);
            int lanes = _req.Lanes.Length;
            if (lanes == 0)
            {
                // With no lanes there is nothing to fold, so the walk is closed off through Limit
                // rather than a throw.
                Limit = "LaneSerpentineOutsideFamily: the request has no lanes";
                return FoldStepEnd.Done;
            }
            var byLane = new List<NodeId>[lanes];
            for (int l = 0; l < lanes; l++) byLane[l] = new List<NodeId>();
            // Nodes enter their lane's list in _order's order, and that order is what LaneNodes
            // keeps.
            foreach (var n in _order)
            {
                b.Step();
                _laneOf[n] = _req.LaneIndex(_req.Node(n).Lane);
                byLane[_laneOf[n]].Add(n);
                _into[n] = new List<EdgeSpec>();
            }
            LaneNodes = [.. byLane.Select(l => l.ToImmutableArray())];
            // Edges sorted by ordinal id give a fixed order to every later loop over _byId, here
            // and in Construct, so equal requests plan alike.
            _byId = [.. _req.Edges.OrderBy(e => e.Id, EdgeId.Ordinal)];
            foreach (var e in _byId)
            {
                b.Step();
                // Return edges are not counted as arrivals at their target or as departures from
                // their source.
                if (_returns.ContainsKey(e.Id)) continue;
                _into[e.To].Add(e);
                _outDegree[e.From] = _outDegree.GetValueOrDefault(e.From) + 1;
            }
            // A labelled edge keeps its two ends a centred label gap apart when they share a column.
            foreach (var e in _byId)
                if (e.HasLabel)
                {
                    // The gap is stored for both orders of the pair, because a column's sign
                    // decides which end sits above.
                    var g = StructuralProducer.CentredGap(_d, LabelOf(e.Id).Height, GapAlternative.Gmin);
                    _pairGap[(e.From, e.To)] = g;
                    _pairGap[(e.To, e.From)] = g;
                }
            var inner = _map.ToPlan(_a.Sizes.Inner);
            // The room is the inner height less the tallest header and an inset at each end; for
            // example, inner 0 to 100, header 10 and inset 4 give 100 − 10 − 8 = 82.
            _room = Sub(Sub(Sub(inner.MaxY, inner.MinY), Header()), Add(Inset, Inset));
            _least = new int[lanes];
            for (int l = 0; l < lanes; l++)
            {
                // The least column count: the lane's nodes stacked with node gaps must fit that many
                // columns of the room.
                var total = Zero;
                foreach (var n in LaneNodes[l])
                {
                    b.Step();
                    var h = Add(HalfOf(n).Height, HalfOf(n).Height);
                    // A node taller than the room fits no column at all, so no column count could
                    // help.
                    if (h > _room)
                    {
                        Limit = "LaneColumnExceedsBody: node " + n.Value + " is " + h.ToFractionString()
                            + " along the flow, above the room " + _room.ToFractionString();
                        return FoldStepEnd.Done;
                    }
                    total = Add(total, h);
                }
                // An empty lane needs no columns; any other lane needs at least one.
                int least = LaneNodes[l].Length == 0 ? 0 : 1;
                // Each added column removes one node gap from the need and adds one room to what
                // fits, and this is a total bound, not a packing. For example, three nodes of
                // height 30, gap 5 and room 82 give a total of 90; one column fits 82 against 90 +
                // 10 = 100, so two columns, fitting 164 against 95, are the least.
                while (least < LaneNodes[l].Length)
                {
                    b.Step();
                    var fits = Zero;
                    for (int k = 0; k < least; k++) fits = Add(fits, _room);
                    var need = total;
                    for (int k = least; k < LaneNodes[l].Length; k++) need = Add(need, NodeGap);
                    if (need <= fits) break;
                    least++;
                }
                _least[l] = least;
            }
            Summary = "lanes " + string.Join(",", Enumerable.Range(0, lanes).Select(l => Inv.S(LaneNodes[l].Length) + " node(s) in at least " + Inv.S(_least[l]) + " column(s)"))
                + "; room " + _room.ToFractionString();
            return FoldStepEnd.Done;
        }
        catch (StageBudget.StopException)
        {
            // A stop raised by the budget anywhere in the prepass ends the step as interrupted.
            return FoldStepEnd.Interrupted;
        }
    }

    /// <summary>The tallest lane header, zero when no lane has one.</summary>
    private Dyadic Header() => _req.Lanes.Where(l => l.HasHeader).Select(l => _a.Sizes.HeaderThickness[l.Id])
        .DefaultIfEmpty(Zero).Aggregate((p, q) => Max(p, q));

    private (Dyadic Width, Dyadic Height) LabelOf(EdgeId e)
    {
        // Label sizes are converted into the planning frame before use.
        var s = _map.ToPlan(_a.Sizes.Labels[e]);
        return (s.Width, s.Height);
    }

    /// <summary>Lays the plan out: the flow positions from the column difference system, the
    /// columns side by side in their lanes, every edge by its construction (a column link or
    /// return inside a column, a hand-off across columns at one level, an H-V-H plan through a
    /// corridor beside the target column), and binds the result.</summary>
    private ProposalEnvelope Construct(LaneSerpentinePlan p, GapAlternative gap, StageBudget b,
        SortedDictionary<string, string> diag)
    {
        var inner = _map.ToPlan(_a.Sizes.Inner);
        var header = Header();
        bool flowEnd = _req.HeadersAtFlowEnd;
        int lanes = p.Lanes.Length;
        var chosen = p.Lanes.ToArray();
        // Locating the last lane gives, for every node, its global column, lane, index in the
        // lane, member position and the column's sign.
        var (where, _) = Locate(lanes - 1, chosen, b);
        var templated = p.Templates.ToHashSet();

        // ---- Flow positions ----
        var sys = new DifferenceSystem<string, string>("O", StringComparer.Ordinal);
        var origin = sys.Variables[0];
        var v = new Dictionary<NodeId, Variable>();
        foreach (var n in where.Keys.OrderBy(n => n, NodeId.Ordinal))
        {
            b.Step();
            v[n] = sys.AddVariable("n:" + n.Value);
            // Each node's centre is held at least its half height from the origin, so its top face
            // stays inside the top of the room.
            sys.AddConstraint(origin, v[n], HalfOf(n).Height, W("Room", n.Value));
        }
        // An H-V-H edge between columns keeps its two ends at least this far apart along the flow,
        // the later end being the target when the target column's sign is positive.
        var hop = Max(Add(_d, Inset), NodeGap);
        foreach (var e in _byId)
        {
            b.Step();
            var f = where[e.From];
            var t = where[e.To];
            // Edges within one column are ordered by the column constraints below, not here.
            if (f.Column == t.Column) continue;
            if (templated.Contains(e.Id))
            {
                if (t.Sign > 0) sys.AddConstraint(v[e.From], v[e.To], hop, W("HVH", e.Id.Value));
                else sys.AddConstraint(v[e.To], v[e.From], hop, W("HVH", e.Id.Value));
            }
            else
            {
                // Two zero constraints in opposite directions hold a hand-off's ends at one level,
                // so its route can be a single straight segment.
                sys.AddConstraint(v[e.From], v[e.To], Zero, W("Level", e.Id.Value));
                sys.AddConstraint(v[e.To], v[e.From], Zero, W("Level", e.Id.Value));
            }
        }
        foreach (var lane in chosen)
            foreach (var col in lane)
                for (int m = 1; m < col.Members.Length; m++)
                {
                    b.Step();
                    var above = col.Members[m - 1];
                    var below = col.Members[m];
                    // Neighbours joined by a labelled edge keep the larger of the node gap and the
                    // centred label gap.
                    var g = _pairGap.TryGetValue((above, below), out var pair) ? Max(NodeGap, pair) : NodeGap;
                    var need = Add(Add(HalfOf(above).Height, g), HalfOf(below).Height);
                    // A column's sign sets its direction: positive stacks members down the flow in
                    // member order, otherwise up.
                    if (col.Sign > 0) sys.AddConstraint(v[above], v[below], need, W("Column", above.Value + "," + below.Value));
                    else sys.AddConstraint(v[below], v[above], need, W("Column", below.Value + "," + above.Value));
                }
        var flow = SolveOrRefuse(sys, b, "flow");
        // When headers sit at the flow end, the top of the room is not pushed down by the header.
        var top = flowEnd ? Add(inner.MinY, Inset) : Add(Add(inner.MinY, header), Inset);
        var Y = new Dictionary<NodeId, Dyadic>();
        var span = Zero;
        foreach (var (n, variable) in v)
        {
            Y[n] = Add(top, flow.Value(variable));
            // The span is the furthest bottom face measured from the top, and it must not exceed
            // the room found in Plan.
            span = Max(span, Add(flow.Value(variable), HalfOf(n).Height));
        }
        if (span > _room)
            throw new Refused("LaneColumnSpanExceedsRoom", "the columns span " + span.ToFractionString() + " along the flow, above the room " + _room.ToFractionString());

        // ---- Columns across the pool ----
        var corridors = new Dictionary<EdgeId, (int Column, Side Side, int Slot)>();
        var slots = new Dictionary<(int, Side), int>();
        // Each H-V-H edge takes the next slot on the side of its target column facing its source,
        // slots being numbered per column and side in edge-id order.
        foreach (var e in _byId.Where(e => templated.Contains(e.Id)))
        {
            var t = where[e.To];
            var side = t.Column < where[e.From].Column ? Side.Left : Side.Right;
            int slot = slots.GetValueOrDefault((t.Column, side));
            slots[(t.Column, side)] = slot + 1;
            corridors[e.Id] = (t.Column, side, slot);
        }
        var columnGap = Max(NodeGap, Add(Add(_d, _d), ArrowHalf));
        var X = new Dictionary<NodeId, Dyadic>();
        var borders = new Dyadic[lanes + 1];
        var colLeft = new List<Dyadic>();
        var colRight = new List<Dyadic>();
        borders[0] = inner.MinX;
        int column = 0;
        for (int l = 0; l < lanes; l++)
        {
            // The cursor walks across each lane: between columns it adds the column gap or a wider
            // label gap, then one _d per left corridor slot, the column's widest half twice, and
            // one _d per right slot.
            var cursor = Add(borders[l], Inset);
            for (int k = 0; k < chosen[l].Length; k++, column++)
            {
                b.Step();
                // The gap is added only between columns of one lane; at a lane border the insets
                // on both sides separate the columns.
                if (k > 0) cursor = Add(cursor, WidestLabelBetween(column - 1, column, where, columnGap));
                var half = chosen[l][k].Members.Select(n => HalfOf(n).Width).DefaultIfEmpty(Zero).Aggregate((x, y) => Max(x, y));
                for (int s = 0; s < slots.GetValueOrDefault((column, Side.Left)); s++) cursor = Add(cursor, _d);
                colLeft.Add(cursor);
                var centre = Add(cursor, half);
                foreach (var n in chosen[l][k].Members) X[n] = centre;
                cursor = Add(centre, half);
                colRight.Add(cursor);
                for (int s = 0; s < slots.GetValueOrDefault((column, Side.Right)); s++) cursor = Add(cursor, _d);
            }
            borders[l + 1] = Add(cursor, Inset);
        }
        // Columns wider than the pool are refused; otherwise the last border is moved out to the
        // pool's edge.
        if (borders[lanes] > inner.MaxX)
            throw new Refused("LaneColumnsExceedPool", "the columns need " + Sub(borders[lanes], inner.MinX).ToFractionString()
                + " across, above the pool's " + Sub(inner.MaxX, inner.MinX).ToFractionString());
        // The last lane takes the pool's slack, so the lanes fill the pool.
        borders[lanes] = inner.MaxX;

        // ---- Edges ----
        var routes = new Dictionary<EdgeId, List<(Dyadic, Dyadic)>>();
        var labels = new Dictionary<EdgeId, (Dyadic, Dyadic, Dyadic, Dyadic, int, Dyadic)>();
        var plans = new Dictionary<EdgeId, EdgeBuild>();
        var edges = new List<LaneColumnsEdge?>();
        foreach (var e in _byId)
        {
            b.Step();
            var f = where[e.From];
            var t = where[e.To];
            Dyadic Face(NodeId n, Side s) => s switch
            {
                Side.Top => Sub(Y[n], HalfOf(n).Height),
                Side.Bottom => Add(Y[n], HalfOf(n).Height),
                Side.Left => Sub(X[n], HalfOf(n).Width),
                _ => Add(X[n], HalfOf(n).Width),
            };
            LaneColumnsCorridor? corridor = null;
            var crossings = new List<LaneColumnsCrossing?>();
            if (f.Column == t.Column)
            {
                // An edge within one column runs straight along the flow at the source's centre
                // line, face to face.
                var kind = _returns.ContainsKey(e.Id) ? Kind.Return : Kind.Column;
                var (fs, ts) = Places(e, f, t, false);
                plans[e.Id] = new EdgeBuild(kind, fs, ts);
                var (y0, y1) = (Face(e.From, fs), Face(e.To, ts));
                routes[e.Id] = [(X[e.From], y0), (X[e.From], y1)];
                if (e.HasLabel)
                {
                    var (w, h) = LabelOf(e.Id);
                    var mid = Half(Add(y0, y1));
                    // The label sits _d to the side of the vertical segment, centred on its
                    // midpoint.
                    labels[e.Id] = (Add(X[e.From], _d), Add(Add(X[e.From], _d), w), Sub(mid, Half(h)), Add(mid, Half(h)), 0, Add(_d, Half(w)));
                }
            }
            else if (corridors.TryGetValue(e.Id, out var c))
            {
                var (fs, ts) = Places(e, f, t, true);
                plans[e.Id] = new EdgeBuild(Kind.AcrossAlongAcross, fs, ts, c.Column, c.Side == Side.Left);
                var steps = Zero;
                // Slot s lies (s + 1) × _d outside the column's edge, inside the space the column
                // walk reserved for that side.
                for (int s = 0; s <= c.Slot; s++) steps = Add(steps, _d);
                var x = c.Side == Side.Right ? Add(colRight[c.Column], steps) : Sub(colLeft[c.Column], steps);
                // The route leaves the source across at its level, runs along the corridor and
                // enters the target across at the target's level.
                routes[e.Id] = [(Face(e.From, fs), Y[e.From]), (x, Y[e.From]), (x, Y[e.To]), (Face(e.To, ts), Y[e.To])];
                corridor = new LaneColumnsCorridor(_req.Lanes[t.Lane].Id, t.Index, c.Side == Side.Right ? "right" : "left");
            }
            else
            {
                var (fs, ts) = Places(e, f, t, false);
                plans[e.Id] = new EdgeBuild(Kind.HandOff, fs, ts);
                var (x0, x1) = (Face(e.From, fs), Face(e.To, ts));
                // Because both ends were held level, two points make the whole hand-off.
                routes[e.Id] = [(x0, Y[e.From]), (x1, Y[e.To])];
                if (e.HasLabel)
                {
                    var (w, h) = LabelOf(e.Id);
                    var mid = Half(Add(x0, x1));
                    // The label sits _d above the hand-off's level, centred between the two faces.
                    labels[e.Id] = (Sub(mid, Half(w)), Add(mid, Half(w)), Sub(Sub(Y[e.From], _d), h), Sub(Y[e.From], _d), 1, Add(_d, Half(h)));
                }
                // The hand-off crosses every column gap between its two columns.
                for (int g = Math.Min(f.Column, t.Column); g < Math.Max(f.Column, t.Column); g++)
                    crossings.Add(new LaneColumnsCrossing(_req.Lanes[LaneOfColumn(g, chosen)].Id, g, g + 1));
            }
            edges.Add(new LaneColumnsEdge(e.Id, Construction(plans[e.Id].Kind), corridor, [.. crossings]));
        }
        foreach (var r in routes.Values)
            foreach (var (x, y) in r)
                if (!IsBinary32(x) || !IsBinary32(y))
                    throw new Refused("NonRepresentableOutput", x.ToFractionString() + "," + y.ToFractionString() + " is not binary32-exact");
        var columns = new List<LaneColumnsColumn?>();
        for (int l = 0; l < lanes; l++)
            for (int k = 0; k < chosen[l].Length; k++)
                columns.Add(new LaneColumnsColumn(_req.Lanes[l].Id, k, chosen[l][k].Sign, [.. chosen[l][k].Members.Select(n => (NodeId?)n)]));
        // The note records the plan, tier, span, borders and gap alternative for diagnosis.
        Note(diag, "lane-serpentine", "plan " + p + "; tier " + Inv.S(Tier) + "; span " + span.ToFractionString()
            + "; borders " + string.Join(",", borders.Select(x => x.ToFractionString())) + "; gap " + gap);
        return Bind(X, Y, routes, labels, borders, plans, new LaneColumnsChoice([.. columns], [.. edges]), b,
            inner, header, flowEnd);
    }

    /// <summary>The gap between two neighbouring columns: the column gap, or more where a
    /// labelled hand-off runs between them.</summary>
    private Dyadic WidestLabelBetween(int left, int right,
        Dictionary<NodeId, (int Column, int Lane, int Index, int Member, int Sign)> where, Dyadic columnGap)
    {
        // Any labelled edge whose columns lie on both sides of this gap widens it to the label's
        // width plus _d on each side.
        var g = columnGap;
        foreach (var e in _byId)
        {
            if (!e.HasLabel) continue;
            var (f, t) = (where[e.From].Column, where[e.To].Column);
            if (Math.Min(f, t) <= left && Math.Max(f, t) >= right && f != t)
                g = Max(g, Add(LabelOf(e.Id).Width, Add(_d, _d)));
        }
        return g;
    }

    /// <summary>
    /// Columns are numbered across all lanes; subtracting each lane's column count finds the owner.
    /// With lanes of 2 and 3 columns, column 3 is lane 1; a column past the end falls to the last
    /// lane.
    /// </summary>
    private static int LaneOfColumn(int column, ImmutableArray<LaneColumnPlan>[] chosen)
    {
        for (int l = 0; l < chosen.Length; l++)
        {
            if (column < chosen[l].Length) return l;
            column -= chosen[l].Length;
        }
        return chosen.Length - 1;
    }

    /// <summary>
    /// Any kind other than the three named ones is reported as h-v-h.
    /// </summary>
    private static string Construction(Kind kind) => kind switch
    {
        Kind.Column => "column",
        Kind.Return => "return",
        Kind.HandOff => "hand-off",
        _ => "h-v-h",
    };
}
