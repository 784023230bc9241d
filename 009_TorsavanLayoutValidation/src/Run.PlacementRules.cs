/*
 * Checks a final drawing against placement rules for laned layouts and content-region rules for
 * outline and preset node kinds, and reports each breach through Bad while charging work to
 * _meter. SinkArrivalCandidates fills the shared _sinkArrival set with forward routes that run
 * against their band's flow. PlacementRules compares that set with the placement record's declared
 * routes, checks their labels and crossings, and, when a record exists, runs SubColumnRules and
 * SinkRowRules. While _sinkArrival is still null, SinkArrivalRoute returns false for every edge,
 * so PlacementRules finds no candidates unless SinkArrivalCandidates has filled the set first. The
 * wave helpers evaluate a cubic Bézier in exact rationals and bound its height over an abscissa
 * range.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
namespace Torsavan.Layout.Validation;

internal sealed partial class Run {
    /// <summary>The point of the wave's cubic at parameter <paramref name="t"/>.</summary>
    internal static (Rat X, Rat Y) Wave(Rat t) {
        // Bernstein form: the weights (1-t)^3, 3(1-t)^2 t, 3(1-t) t^2 and t^3 sum to 1, so t=0
        // returns the first point and t=1 the last. At t=1/2 the weights are 1/8, 3/8, 3/8 and
        // 1/8.
        var (p0, p1, p2, p3) = WavePoints();
        var u = new Rat(1) - t;
        var three = new Rat(3);
        var b0 = u * u * u;
        var b1 = three * u * u * t;
        var b2 = three * u * t * t;
        var b3 = t * t * t;
        return (b0 * p0.X + b1 * p1.X + b2 * p2.X + b3 * p3.X,
                b0 * p0.Y + b1 * p1.Y + b2 * p2.Y + b3 * p3.Y);
    }

    /// <summary>The derivative of the wave's cubic at parameter <paramref name="t"/>.</summary>
    private static (Rat X, Rat Y) WaveSlope(Rat t) {
        // Derivative of the cubic: 3(1-t)^2(P1-P0) + 6(1-t)t(P2-P1) + 3t^2(P3-P2), with the 6
        // written as 3*2. At t=0 it reduces to 3(P1-P0).
        var (p0, p1, p2, p3) = WavePoints();
        var u = new Rat(1) - t;
        var def = new Rat(3);
        var c0 = def * u * u;
        var c1 = def * new Rat(2) * u * t;
        var c2 = def * t * t;
        return (c0 * (p1.X - p0.X) + c1 * (p2.X - p1.X) + c2 * (p3.X - p2.X),
                c0 * (p1.Y - p0.Y) + c1 * (p2.Y - p1.Y) + c2 * (p3.Y - p2.Y));
    }

    /// <summary>
    /// Unit-square control points: the curve starts at x=1 and ends at x=0, so x falls from 1 to 0
    /// between the two end points as t rises, and callers scale the result into a box.
    /// </summary>
    private static ((Rat X, Rat Y) A, (Rat X, Rat Y) B, (Rat X, Rat Y) C, (Rat X, Rat Y) D) WavePoints() =>
        ((new Rat(1), Rat.Of(PresetOutlineTable.DocumentWaveStartY.Value)),
         (Rat.Of(PresetOutlineTable.DocumentControl1X.Value), Rat.Of(PresetOutlineTable.DocumentControl1Y.Value)),
         (Rat.Of(PresetOutlineTable.DocumentControl2X.Value), Rat.Of(PresetOutlineTable.DocumentControl2Y.Value)),
         (new Rat(0), Rat.Of(PresetOutlineTable.DocumentWaveEndY.Value)));

    /// <summary>An upper bound, rational, on the wave outline's height in <paramref name="box"/> over the abscissae <paramref name="a"/> to <paramref name="b"/>.</summary>
    internal static Rat WaveUpperBound(Box box, Rat a, Rat b) {
        // The abscissae are mapped into the unit square of the box. For example, with X1=10, width
        // 20 and a=15, u is 1/4. The final Y is scaled back the same way.
        var x0 = Rat.Of(box.X1);
        var y0 = Rat.Of(box.Y1);
        var width = Rat.Of(X.Sub(box.X2, box.X1));
        var height = Rat.Of(X.Sub(box.Y2, box.Y1));
        var u = (a - x0) / width;
        var v = (b - x0) / width;
        // Bisect the wave's parameter on a 1/4096 grid for the stretch spanning both abscissae,
        // then bound that stretch by its end points and the control points of its sub-cubic.
        const long grid = 4096;
        Rat Fraction(long k) => new(k, grid);
        // Finds the largest grid step whose x is still at least v, assuming x falls as t rises.
        // Rounding mid up lets low advance when high is low+1, so the loop ends.
        long low = 0, high = grid;
        while (low < high) {
            var mid = (low + high + 1) / 2;
            if (Wave(Fraction(mid)).X >= v) low = mid; else high = mid - 1;
        }
        var ceiling = low;
        // Finds the smallest grid step whose x is at most u. Rounding mid down keeps this loop
        // moving toward low.
        low = 0; high = grid;
        while (low < high) {
            var mid = (low + high) / 2;
            if (Wave(Fraction(mid)).X <= u) high = mid; else low = mid + 1;
        }
        // Taking the maximum keeps end at or after start. When both are equal, q is zero and the
        // bound is the Y of that single point.
        var floor = System.Math.Max(low, ceiling);
        var start = Fraction(ceiling);
        var end = Fraction(floor);
        (Rat X, Rat Y) ps = Wave(start), pe = Wave(end);
        // The sub-cubic over [start,end] has inner control heights equal to the end heights plus
        // or minus a third of the span times the slope. The curve stays inside the hull of its
        // four control points, so their largest Y bounds the outline on that stretch.
        var q = (end - start) / new Rat(3);
        var c1 = ps.Y + q * WaveSlope(start).Y;
        var c2 = pe.Y - q * WaveSlope(end).Y;
        var outline = Rat.Max(Rat.Max(ps.Y, pe.Y), Rat.Max(c1, c2));
        return y0 + height * outline;
    }

    /// <summary>
    /// Every node of an outline or preset kind with a text rectangle has that rectangle, on its
    /// drawn box, at least the node margins wide and high, and its drawn box at least the
    /// measured width and height its record assigns.
    /// </summary>
    private void ContentRegions() {
        // Nothing is checked unless outline kinds are admitted.
        if (!OutlineKindsAdmitted) return;
        foreach (var (id, n) in _nodes) {
            if (!IsOutlineKind(n.Request.Kind) && !IsPresetKind(n.Request.Kind)) continue;
            _meter.Charge(1);
            // The rectangle is given as fractions of the box (x1, y1, x2, y2). The outline table
            // is tried first and the preset table second, and kinds with no rectangle are skipped.
            if ((PresetOutlineTable.TextRectangle(n.Request.Kind)
                  ?? PresetKindsTable.TextRectangle(n.Request.Kind)) is not { } rect) continue;
            Rat w = Rat.Of(X.Sub(n.Box.X2, n.Box.X1));
            Rat h = Rat.Of(X.Sub(n.Box.Y2, n.Box.Y1));
            // The text extent is the box size times the rectangle's fractional span. For example,
            // a 100-wide box with a rectangle from 0.1 to 0.9 gives cw = 80.
            Rat cw = w * (Rat.Of(rect.Item3) - Rat.Of(rect.Item1));
            Rat ch = h * (Rat.Of(rect.Item4) - Rat.Of(rect.Item2));
            UniformScale? s = _context.Rung;
            Dyadic sideMargin, endMargin;
            // Margins are enlarged by the rung's scale only when a rung exists and measurement
            // uses the host text-fit basis. Otherwise the plain margins apply.
            if (s is not null && _context.Comparison.Basis == MeasurementBasis.HostTextFit) {
                sideMargin = s.Enlarge(MarginSide); endMargin = s.Enlarge(MarginEnd);
            }
            else { sideMargin = MarginSide; endMargin = MarginEnd; }
            // The text rectangle must hold one margin on each side, so each need is twice the
            // margin.
            Rat needCWExact = Rat.Of(X.Add(sideMargin, sideMargin)), needCHExact = Rat.Of(X.Add(endMargin, endMargin));
            if (cw < needCWExact || ch < needCHExact)
                Bad(ValidationRule.NodeContentRegion,
                    $"node {id} kind {n.Request.Kind}: its text rectangle on the drawn box is {cw} x {ch}, below the node margins {needCWExact} x {needCHExact}", id);
            // Only nodes with a record in the context get this check. It compares the whole drawn
            // box, not the text rectangle, with the measured size.
            if (_context.Nodes.TryGetValue(id, out var record)
                && (Rat.Of(X.Sub(n.Box.X2, n.Box.X1)) < Rat.Of(record.MeasuredWidth)
                    || h < Rat.Of(record.MeasuredHeight)))
                Bad(ValidationRule.NodeContentRegion,
                    $"node {id} kind {n.Request.Kind} is drawn {X.S(X.Sub(n.Box.X2, n.Box.X1))} x {X.S(X.Sub(n.Box.Y2, n.Box.Y1))}, below the content need {X.S(record.MeasuredWidth)} x {X.S(record.MeasuredHeight)} its record assigns through its text rectangle", id);
        }
    }

    /// <summary>The outline-kind admission line, or empty when outline kinds are not admitted.</summary>
    internal string OutlineKindsText() {
        // Returns the line that mentions presets only when preset kinds are admitted and some node
        // actually uses one.
        if (!OutlineKindsAdmitted) return "";
        return PresetKindsAdmitted && HoldsPresetKind() ? OutlineKindsLineWithPresets : OutlineKindsLine;
    }

    private bool HoldsPresetKind() {
        // Returns at the first node whose kind the preset table describes.
        foreach (var n in _nodes.Values) if (PresetKindsTable.Describes(n.Request.Kind)) return true;
        return false;
    }

    /// <summary>True if <paramref name="edge"/> is a forward route that travels against the flow.</summary>
    private bool SinkArrivalRoute(string edge) => _sinkArrival is not null && _sinkArrival.Contains(edge);

    /// <summary>
    /// Returns true for an empty array.
    /// </summary>
    private bool AllSinkArrival(ImmutableArray<string> edges) {
        foreach (var e in edges) if (!SinkArrivalRoute(e)) return false;
        return true;
    }

    /// <summary>The candidate set: forward routes travelling against the flow.</summary>
    private void SinkArrivalCandidates(FinalDrawing d) {
        // Folded drawings, drawings without a departure distance, and free-runs layouts yield no
        // candidates, and _sinkArrival stays null for them.
        if (d.Fold is not null || !_departure.HasValue) return;
        if (_layout == DeclaredLayout.FreeRuns) return;
        foreach (var (e, info) in _routes) {
            _meter.Read();
            if (!info.Usable || !Forward(e) || AroundRoute(e)) continue;
            // Under a laned band, routes whose ends lie in different frames are skipped.
            if (_lanedBand is not null
                && FrameOf(d, info.Request.From.Value) != FrameOf(d, info.Request.To.Value)) continue;
            // The flow direction is taken from the band of the route's source node.
            int sign = BandFlowSign(info.Request.From.Value);
            for (int i = 0; i + 1 < info.Points.Length; i++) {
                _meter.Charge(1);
                // The route qualifies at its first along-flow segment that runs opposite the
                // band's sign. The set is created on first use, sized to the route count, and
                // break keeps each route from being added twice.
                if (AlongFlow(info.Points[i], info.Points[i + 1], out int s) && s != sign) {
                    _sinkArrival ??= InputSized.Set(_meter, _routes.Count, "Run.placement.sinkArrival");
                    InputSized.Add(_sinkArrival, e);
                    break;
                }
            }
        }
    }

    private void PlacementRules(FinalDrawing d) {
        DrawnPlacement? p = d.Placement;
        const ValidationRule sinkRule = ValidationRule.SinkArrivalOutsideFamily;
        // The rule name must match one of the two laned rule names exactly, using ordinal
        // comparison.
        if (p is not null
                && !string.Equals(p.Rule, LanedRolesRule, StringComparison.Ordinal)
                && !string.Equals(p.Rule, LanedRolesTwoRule, StringComparison.Ordinal))
            Bad(ValidationRule.SubColumnOutsideFamily, $"the placement record names the rule {p.Rule}, not laned-roles/1 or laned-roles/2");
        // A placement record cannot appear in a request that has no lanes.
        if (p is not null && _request.Lanes.Count == 0)
            Bad(ValidationRule.SubColumnOutsideFamily, "the placement record is in a lane-free request; this family is laned");
        // In a laned-fold drawing, declared SinkArrival routes are allowed only under the second
        // laned rule.
        if (d.LanedFold is not null && p is not null && !p.SinkArrivals.IsEmpty
                && !string.Equals(p.Rule, LanedRolesTwoRule, StringComparison.Ordinal))
            Bad(sinkRule, $"the placement record declares SinkArrival routes in a laned-fold/1 drawing under {p.Rule}; such a record names laned-roles/2");
        // The set is sized to the record's count, or zero when there is no record, so the later
        // Contains calls still work.
        HashSet<string> declared = InputSized.Set(_meter, p?.SinkArrivals.Length ?? 0, "Run.placement.declared");
        if (p is not null) foreach (string e in p.SinkArrivals) {
            _meter.Charge(1);
            // Each declared route must be listed only once and must be a detected candidate.
            if (!InputSized.Add(declared, e)) Bad(sinkRule, $"the placement record lists {e} twice", e);
            if (!SinkArrivalRoute(e)) Bad(sinkRule, $"the placement record declares {e} a SinkArrival route, and the route does not travel against the flow", e);
        }
        if (_sinkArrival is not null) foreach (string e in _sinkArrival) {
            _meter.Charge(1);
            RouteInfo info = _routes[e];
            string sink = info.Request.To.Value;
            // Under the lines-against-flow relaxation, an undeclared candidate is exempt from
            // every check below. Declared ones are still checked.
            if (Relaxations.LinesAgainstFlow && !declared.Contains(e)) continue;
            if (!declared.Contains(e)) Bad(sinkRule, $"forward route {e} travels against the flow and is not declared a SinkArrival route", e);
            // A true sink is a node that is the source of no request edge.
            if (HasExit(sink)) Bad(sinkRule, $"route {e} travels against the flow into {sink}, which is not a true sink: it has an outgoing edge", e, sink);
            // The label check runs only when the route has a label and a departure distance is
            // set.
            if (_labels.TryGetValue(e, out DrawnLabel? label) && _departure is { } dep) {
                Box box = LabelBox(label);
                var c = info.Points[0];
                bool alongStart = AlongFlow(c, info.Points[1], out var fs);
                bool acrossStart = AlongCross(c, info.Points[1], out var cs);
                var (d0, d1, l0, l1) = CrossFlow(box);
                // The gap runs from the start point to the label's near edge along the first
                // segment's direction: l0 or l1 for along-flow starts, d0 or d1 for across starts.
                // For example, a flow-positive start at 40 with a label at l0=52 gives 12, which
                // must equal the departure exactly. A first segment that is neither along nor
                // across gives -1.
                Dyadic nearExpected = alongStart
                    ? fs > 0 ? X.Sub(l0, FlowOf(c)) : X.Sub(FlowOf(c), l1)
                    : acrossStart ? cs > 0 ? X.Sub(d0, CrossOf(c)) : X.Sub(CrossOf(c), d1)
                    : X.Of(-1);
                // The label must straddle the start point across its first segment. For an
                // along-flow start, the cross coordinate must lie within [d0,d1]; otherwise the
                // flow coordinate must lie within [l0,l1].
                bool onOwn = alongStart ? CrossOf(c) >= d0 && CrossOf(c) <= d1 : FlowOf(c) >= l0 && FlowOf(c) <= l1;
                if (nearExpected != dep || !onOwn)
                    Bad(sinkRule, $"the label of SinkArrival route {e} is not on its first segment with its near edge exactly {X.S(dep)} from {info.Request.From.Value}", e);
            }
        }
        // Each realized crossing that involves a counted SinkArrival route is reported once,
        // naming that route first. Under the relaxation, undeclared routes do not count.
        for (int i = 0; i < Crossings.Count; i++) {
            RealizedCrossing c = Crossings[i];
            _meter.Charge(1);
            bool a = SinkArrivalRoute(c.EdgeA) && (!Relaxations.LinesAgainstFlow || declared.Contains(c.EdgeA));
            bool b = SinkArrivalRoute(c.EdgeB) && (!Relaxations.LinesAgainstFlow || declared.Contains(c.EdgeB));
            if (a || b) Bad(sinkRule, $"SinkArrival route {(a ? c.EdgeA : c.EdgeB)} crosses {(a ? c.EdgeB : c.EdgeA)}", c.EdgeA, c.EdgeB);
        }
        // The sub-column and sink-row rules need a placement record.
        if (p is null) return;
        SubColumnRules(d, p);
        SinkRowRules(p);
    }

    /// <summary>
    /// Linear scan over all request edges, charged per edge.
    /// </summary>
    private bool HasExit(string node) {
        foreach (RequestEdge e in _reqEdges.Values) {
            _meter.Charge(1);
            if (string.Equals(e.From.Value, node, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private void SubColumnRules(FinalDrawing d, DrawnPlacement p) {
        const ValidationRule rule = ValidationRule.SubColumnOutsideFamily;
        // Maps each sideways branch edge, taken from the drawing's role choices, to the decision
        // node that made it.
        Dictionary<string, string> sideways = InputSized.Map<string>(_meter, _reqEdges.Count, "Run.placement.sideways");
        foreach (DrawnRoleChoice c in d.RoleChoices) foreach (string b in c.Sideways) { _meter.Charge(1); InputSized.Put(sideways, b, c.Decision); }
        // columnOf maps each member node to the index of its sub-column. PutNew rejects a second
        // membership, which the next loop reports.
        Dictionary<string, int> columnOf = InputSized.Map<int>(_meter, _reqNodes.Count, "Run.placement.columnOf");
        HashSet<string> created = InputSized.Set(_meter, p.SubColumns.Length, "Run.placement.created");
        for (int i = 0; i < p.SubColumns.Length; i++) {
            DrawnSubColumn c = p.SubColumns[i];
            _meter.Charge(1);
            // Creators must be unique across sub-columns.
            if (!InputSized.Add(created, c.Creator)) Bad(rule, $"two sub-columns name the creator {c.Creator}", c.Creator);
            foreach (string m in c.Members) { _meter.Charge(1); if (!InputSized.PutNew(columnOf, m, i)) Bad(rule, $"node {m} belongs to two sub-columns", m); }
        }
        // Every sideways branch must create a declared sub-column.
        foreach (var (b, decision) in sideways) {
            _meter.Charge(1);
            if (!created.Contains(b)) Bad(rule, $"sideways branch {b} of {decision} creates no declared sub-column", b);
        }
        for (int i = 0; i < p.SubColumns.Length; i++) {
            DrawnSubColumn c = p.SubColumns[i];
            _meter.Charge(1);
            // If the creator is not both a sideways branch and a request edge, the remaining
            // checks for this sub-column are skipped.
            if (!sideways.TryGetValue(c.Creator, out string? decision) || !_reqEdges.TryGetValue(c.Creator, out RequestEdge? edge)) {
                Bad(rule, $"the sub-column created by {c.Creator} names no sideways branch of a laned role record", c.Creator); continue;
            }
            LaneId? dl = _reqNodes[decision].Lane;
            if (dl is null || !string.Equals(dl.Value, c.Lane, StringComparison.Ordinal))
                Bad(rule, $"the sub-column created by {c.Creator} is declared in lane {c.Lane}, not its decision's lane", c.Creator);
            // The first member must be the creator edge's target. Only then is the member list
            // compared with the chain, in order.
            if (c.Members.IsEmpty || !string.Equals(c.Members[0], edge.To.Value, StringComparison.Ordinal))
                Bad(rule, $"the sub-column created by {c.Creator} does not start at its target {edge.To.Value}", c.Creator);
            else {
                List<string> chain = Chain(edge.To.Value);
                if (!SameMembers(chain, c.Members)) Bad(rule, $"the sub-column created by {c.Creator} lists {string.Join(",", c.Members)}; the membership rule gives {string.Join(",", chain)}", c.Creator);
                if (_nodes.TryGetValue(c.Members[0], out NodeInfo? first)) {
                    // Centres are compared as doubled sums, so no halving is needed.
                    Dyadic centre = CrossCentreTwice(first);
                    foreach (string m in c.Members) {
                        _meter.Charge(1);
                        if (!_nodes.TryGetValue(m, out NodeInfo? n)) continue;
                        if (CrossCentreTwice(n) != centre) Bad(rule, $"members {c.Members[0]} and {m} of the sub-column created by {c.Creator} are not on one centre line", m);
                        LaneId? ml = n.Request.Lane;
                        if (ml is null || !string.Equals(ml.Value, c.Lane, StringComparison.Ordinal))
                            Bad(rule, $"member {m} of the sub-column created by {c.Creator} is not in lane {c.Lane}", m);
                    }
                    bool routed = _routes.TryGetValue(c.Creator, out RouteInfo? route) && route.Usable;
                    // Position is checked only when the creator route is usable and its place on
                    // the decision is Left or Right.
                    if (routed
                        && PlanPlace(decision, route!.From) is Side planSide
                        && (planSide == Side.Left || planSide == Side.Right)) {
                        // The anchor is the position of the decision's own sub-column, or 0 when
                        // the decision is in none. For example, a decision in a sub-column at 2
                        // with a left branch expects position 1.
                        long anchor = columnOf.TryGetValue(decision, out int a) ? p.SubColumns[a].Position : 0;
                        long expected = anchor + (PlanPlace(decision, route.From) == Side.Left ? -1 : 1);
                        if (c.Position != expected)
                            Bad(rule, $"the sub-column created by {c.Creator} is declared at position {c.Position}; its creator's column and side put it at {expected}", c.Creator);
                    }
                    // Each sub-column is compared only with earlier ones, so a clashing pair is
                    // reported from the later one's side.
                    for (int j = 0; j < i; j++) {
                        if (string.Equals(p.SubColumns[j].Lane, c.Lane, StringComparison.Ordinal)
                            && p.SubColumns[j].Position == c.Position)
                            Bad(rule, $"the sub-columns created by {p.SubColumns[j].Creator} and {c.Creator} share position {c.Position} in lane {c.Lane}", c.Creator);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lengths must match, and entries must match position by position.
    /// </summary>
    private static bool SameMembers(List<string> expected, ImmutableArray<string> declared) {
        if (expected.Count != declared.Length) return false;
        for (int a = 0; a < expected.Count; a++)
            if (!string.Equals(expected[a], declared[a], StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// The chain starts at the target and walks forward while the current node has exactly one
    /// outgoing edge and the next node has exactly one incoming edge, stays in the target's lane,
    /// and is not yet in the chain. For example, with a→b→c where c has two incoming edges, the
    /// chain is a, b.
    /// </summary>
    private List<string> Chain(string target) {
        List<string> chain = InputSized.List<string>(_meter, _reqNodes.Count + 1, "Run.placement.chain");
        InputSized.Append(chain, target);
        string current = target;
        // The step bound and the Contains test both stop the walk on cycles.
        for (int k = 0; k <= _reqNodes.Count; k++) {
            string? next = null;
            int outgoing = 0;
            foreach (RequestEdge e in _reqEdges.Values) {
                _meter.Charge(1);
                if (string.Equals(e.From.Value, current, StringComparison.Ordinal)) { outgoing++; next = e.To.Value; }
            }
            if (outgoing != 1 || next is null) break;
            int incoming = 0;
            foreach (RequestEdge e in _reqEdges.Values) {
                _meter.Charge(1);
                if (string.Equals(e.To.Value, next, StringComparison.Ordinal)) incoming++;
            }
            if (incoming != 1 || !SameLane(next, target) || chain.Contains(next)) break;
            InputSized.Append(chain, next);
            current = next;
        }
        return chain;
    }

    /// <summary>
    /// d0+d1 is twice the cross-axis centre.
    /// </summary>
    private Dyadic CrossCentreTwice(NodeInfo n) {
        var (d0, d1, l0, l1) = CrossFlow(n.Box);
        return X.Add(d0, d1);
    }

    /// <summary>
    /// Each row record must name a distinct true sink. Its row is then compared with the band-local
    /// row when a laned fold is bound, or otherwise with the grid row when one was rebuilt for that
    /// sink.
    /// </summary>
    private void SinkRowRules(DrawnPlacement p) {
        const ValidationRule rule = ValidationRule.SubColumnOutsideFamily;
        HashSet<string> declared = InputSized.Set(_meter, p.SinkRows.Length, "Run.placement.sinks");
        foreach (DrawnSinkRow row in p.SinkRows) {
            _meter.Charge(1);
            if (!InputSized.Add(declared, row.Sink)) Bad(rule, $"sink {row.Sink} has two row records", row.Sink);
            if (!_reqNodes.ContainsKey(row.Sink) || HasExit(row.Sink))
                Bad(rule, $"the row record names {row.Sink}, which is not a true sink of the request", row.Sink);
            else if (_lanedFoldBound) {
                // Under a laned fold, a sink with no rebuilt band-local row is itself a breach.
                if (_lanedRow is null || !_lanedRow.TryGetValue(row.Sink, out int re))
                    Bad(rule, $"sink {row.Sink} has a row record, and no band-local row was rebuilt for it", row.Sink);
                else if (re != row.Row)
                    Bad(rule, $"sink {row.Sink} is declared on row {row.Row}, and the drawn arrangement puts it on row {re} of its band", row.Sink);
            }
            else if (_gridRow is not null && _gridRow.TryGetValue(row.Sink, out int rebuilt) && rebuilt != row.Row)
                Bad(rule, $"sink {row.Sink} is declared on row {row.Row}, and the drawn arrangement puts it on row {rebuilt}", row.Sink);
        }
    }
}
