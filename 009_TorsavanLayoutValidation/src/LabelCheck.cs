using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

/// <summary>
/// The decision-return-labels rule: a labelled natural return out of a decision into another lane carries its label on
/// the BackSide construction, centred across its first segment, its near edge exactly D beyond the decision's flow-start side.
/// </summary>
internal static class ReturnLabelCheck
{
    internal static string TextFor(AdmittedContext context, ValidationCapability capability)
    {
        // Both return-label texts are appended only under the labels class, and each only where
        // its reading is bound.
        return !ValidationCapabilities.Fourth(capability)
            ? ""
            : (context.ReturnLabels is null ? "" : "; decision-return-labels/1: a labelled natural return into another lane in any clean shape, its label on its own segment (owner rule C-054)")
            + (context.ProcessLabels is null ? "" : "; process-return-labels/1: a labelled natural return out of another kind only where the authority lists it, on the corridor, the BackSide construction or the folded source run, its label D beyond the source");
    }

    /// <summary>
    /// The verdict on one labelled natural return into another lane, prefixed with the edge; <see langword="null"/> where
    /// the label sits where the binding admits it.
    /// </summary>
    internal static string? Failure(
        string edge, AdmittedContext context, bool folded, bool decision, FlowDirection direction, Dyadic? departure,
        P[] points, DrawnLabel label, Box source)
    {
        var why = Why(edge, context, folded, decision, direction, departure, points, label, source);
        return why is null ? null : "natural return " + edge + ": " + why;
    }

    /// <summary>The line's verdict: decision exits on decision-return-labels/1 alone; the process
    /// exits the authority lists on process-return-labels/1 alone.</summary>
    private static string? Why(
        string edge, AdmittedContext context, bool folded, bool decision, FlowDirection direction, Dyadic? departure,
        P[] points, DrawnLabel label, Box source)
    {
        if (!decision)
        {
            // A non-decision source is judged by the process authority alone; the decision binding
            // is never consulted for it.
            var unauthorized = ProcessReturnLabelCheck.Unauthorized(edge, context);
            if (unauthorized is null)
            {
                return folded
                    ? "a labelled natural return into another lane is not admitted on a folded drawing"
                    : BackSide(direction, departure, points, label, source);
            }

            return unauthorized;
        }

        var reading = context.ReturnLabels;
        // The binding text must match exactly, character for character; any rewording of it
        // refuses every labelled cross-lane return.
        return reading is null || !reading.Derived
            || !string.Equals(reading.Binding, "decision-return-labels/1 (a natural return out of a Decision into another lane may carry its label on the BackSide construction alone: the return leaves the decision's flow-start side, runs against the flow along the decision's own column inside the source lane to the target's row, then crosses into the target's side facing the source lane; the label lies on that first segment, centred across it, its near edge exactly D beyond the decision's flow-start side, the segment at least D plus the label's flow extent plus 4.75 long, the label inside the source lane with 4 pt to its borders and at least D from every node outline; ordinary unfolded stages only; SideBack, UnderBack, folded stages and other sources keep a cross-lane return's label refused)", StringComparison.Ordinal)
            ? "a labelled natural return into another lane is admitted only under decision-return-labels/1, which the context does not bind with its derived edges"
            : folded
                ? "a labelled natural return into another lane is not admitted on a folded drawing"
                : BackSide(direction, departure, points, label, source);
    }

    /// <summary>
    /// The BackSide shape: two segments, the first against the flow along the source's column from the midpoint of its
    /// flow-start side, the second across the lanes; the label centred across the first segment with its near edge
    /// exactly D beyond the flow-start side, the segment long enough for D, the label and the bend trim.
    /// </summary>
    private static string? BackSide(FlowDirection direction, Dyadic? departure, P[] points, DrawnLabel label, Box source)
    {
        if (!departure.HasValue)
        {
            return "the drawing declares no D";
        }

        var d = departure.Value;
        // Three points are exactly the two BackSide segments; anything else refuses before the
        // geometry is read.
        if (points.Length != 3)
        {
            return "the labelled natural return has " + (points.Length - 1).ToString() + " segment(s); the BackSide construction has two";
        }

        var vertical = direction is FlowDirection.TopDown or FlowDirection.BottomUp;
        // +1 when the flow runs toward increasing coordinates; "against the flow" then means the
        // flow coordinate falls.
        var towardEnd = direction is FlowDirection.TopDown or FlowDirection.LeftRight ? 1 : -1;
        Dyadic Flow(P point) => vertical ? point.Y : point.X;
        Dyadic Cross(P point) => vertical ? point.X : point.Y;
        var points0 = points[0];
        var points1 = points[1];
        var points2 = points[2];
        var first = points1;
        var start = points0;
        var flow = X.Sub(Flow(first), Flow(start));
        if (Cross(first) != Cross(start) || (towardEnd > 0 ? flow >= X.Zero : flow <= X.Zero))
        {
            return "the first segment does not run against the flow along the source's column";
        }

        if (Flow(points2) != Flow(first) || Cross(points2) == Cross(first))
        {
            return "the second segment does not run across the lanes";
        }

        // The flow-start side is the source edge facing away from the flow: top for top-to-bottom,
        // bottom for bottom-to-top.
        var flowStart = towardEnd > 0
            ? vertical ? source.Y1 : source.X1
            : vertical ? source.Y2 : source.X2;
        var side = vertical ? X.Add(source.X1, source.X2) : X.Add(source.Y1, source.Y2);
        // Doubled coordinates keep the midpoint exact: the start's cross value times two must
        // equal the source's two side edges summed.
        if (Flow(start) != flowStart || X.Add(Cross(start), Cross(start)) != side)
        {
            return "the return does not leave the midpoint of the source's flow-start side";
        }

        var footprint = Box.FromXywh(X.F(label.X), X.F(label.Y), X.F(label.Width), X.F(label.Height));
        Dyadic crossLow, crossHigh, flowLow, flowHigh;
        if (vertical)
        {
            crossLow = footprint.X1;
            crossHigh = footprint.X2;
            flowLow = footprint.Y1;
            flowHigh = footprint.Y2;
        }
        else
        {
            crossLow = footprint.Y1;
            crossHigh = footprint.Y2;
            flowLow = footprint.X1;
            flowHigh = footprint.X2;
        }

        if (X.Add(crossLow, crossHigh) != X.Add(Cross(start), Cross(start)))
        {
            return "the label is not centred across the first segment";
        }

        var near = towardEnd > 0 ? flowHigh : flowLow;
        // For top-to-bottom with the source top at 100 and D 12, the label's bottom must sit at
        // exactly 88.
        var expected = towardEnd > 0 ? X.Sub(Flow(start), d) : X.Add(Flow(start), d);
        if (near != expected)
        {
            return "the label's near edge lies at " + X.S(near) + " on the flow axis, not exactly D = " + X.S(d) + " beyond the source's flow-start side at " + X.S(Flow(start));
        }

        var firstFlow = towardEnd > 0 ? X.Sub(Flow(start), Flow(first)) : X.Sub(Flow(first), Flow(start));
        // With D 12 and a label 20 tall the first segment needs at least 12 + 20 + 4.75 = 36.75.
        var needed = X.Add(X.Add(d, X.Sub(flowHigh, flowLow)), BendTrim);
        return firstFlow >= needed ? null
            : "the first segment is " + X.S(firstFlow) + " long and must hold D, the label's flow extent and the 4.75 bend trim, "
                + X.S(needed);
    }

    /// <summary>The 4.75 bend trim.</summary>
    private static readonly Dyadic BendTrim = X.Frac(19L, 2);
}

/// <summary>
/// The process-return-labels audit: a labelled natural return whose source is not a decision is admitted only where the
/// authority lists it. In-lane and unfolded, the label sits centred across the corridor, its near edge exactly D beyond
/// the source's flow-start side and its far edge clear of the corridor's end bend; in a folded band it sits on the source
/// run, centred on the source's midline, its near edge exactly D beyond the source's side.
/// </summary>
internal static class ProcessReturnLabelCheck
{
    internal static string? Unauthorized(string edge, AdmittedContext context)
    {
        var reading = context.ProcessLabels;
        // Besides the exact binding text, the edge itself must be among the derived edges, so
        // authority is granted per return.
        return reading is null || !reading.Derived
            || !string.Equals(reading.Binding, "process-return-labels/1 (a natural return whose source is not a Decision may carry its label on the carriers a Decision's return label uses, at the same exact position: in-lane and unfolded, on AroundSide, OuterCorridor and OuterCorridorTop, centred across the corridor, its near edge exactly D beyond the source's flow-start side and its far edge at least 7 before the corridor's end bend into the last segment (4.75 on OuterCorridorTop), the flow solve holding D, the label and that clearance before solving and the corridor moved out, before the cross solve, until the label clears every item of its track whose flow extent comes near it by its half cross extent plus D to a node, 4 to a label, 4.75 to a stroke and 7 to a terminal segment; into another lane and unfolded, on the BackSide construction alone, as decision-return-labels/1 draws it; in-lane in a fold/2 band, on the source run, centred on the source's row with its near edge exactly D beyond the source's cross side and no node of the track beside the label's whole flow band; the label adds no site and changes no port role; SideBack, UnderBack, folded cross-lane returns, laned folds and lane-serpentine columns keep such a label refused)", StringComparison.Ordinal)
            || !reading.Edges.Contains(edge)
                ? "a labelled natural return out of another kind than a Decision is admitted only under process-return-labels/1, whose derived edges the context does not bind with this return among them"
                : null;
    }

    /// <summary>
    /// The in-lane process return: the corridor on an unfolded drawing, the source run on a folded one; every failure
    /// is prefixed with the edge.
    /// </summary>
    internal static string? InLane(
        string edge, AdmittedContext context, bool folded, FlowDirection direction, Dyadic? departure, P[] points,
        DrawnLabel label, Box source)
    {
        var failure = Unauthorized(edge, context);
        if (failure is null)
        {
            if (departure.HasValue)
            {
                var d = departure.Value;
                failure = folded ? SourceRun(d, points, label, source) : Corridor(d, direction, points, label, source);
            }
            else
            {
                failure = "the drawing declares no D";
            }
        }

        return failure is null ? null : "natural return " + edge + ": " + failure;
    }

    /// <summary>
    /// The corridor: the first segment leaves a cross side of the source across the flow, the second runs against the
    /// flow along the corridor; the label is centred across the corridor, D beyond the source's flow-start side, and
    /// clear of the end bend.
    /// </summary>
    private static string? Corridor(
        Dyadic d, FlowDirection direction, P[] points, DrawnLabel label, Box source)
    {
        // Four points end with the arrow segment directly, five add a bend, which selects the 7 or
        // the 4.75 clearance below.
        if (points.Length is not (4 or 5))
        {
            return "the labelled natural return has " + (points.Length - 1).ToString() + " segment(s); its corridor construction has three or four";
        }

        Dyadic Flow(P point) => direction is FlowDirection.TopDown or FlowDirection.BottomUp ? point.Y : point.X;
        Dyadic Cross(P point) => direction is FlowDirection.TopDown or FlowDirection.BottomUp ? point.X : point.Y;
        var towardEnd = direction is FlowDirection.TopDown or FlowDirection.LeftRight ? 1 : -1;
        var points2 = points[0];
        var points3 = points[1];
        var last = points[2];
        var second = points3;
        var start = points2;
        var sourceSide = direction is FlowDirection.TopDown or FlowDirection.BottomUp
            ? X.Add(source.Y1, source.Y2)
            : X.Add(source.X1, source.X2);
        var sourceFlow = direction is FlowDirection.TopDown or FlowDirection.BottomUp
            ? X.Add(source.X1, source.X2)
            : X.Add(source.Y1, source.Y2);
        // The start's doubled flow value equals the source's doubled flow midline, so the return
        // leaves a cross side at its centre.
        if (X.Add(Flow(start), Flow(start)) != sourceSide || Flow(second) != Flow(start))
        {
            return "the return does not leave a cross side of the source on its flow midline across the flow";
        }

        var beyond = X.Sub(X.Add(Cross(second), Cross(second)), sourceFlow);
        var across = X.Sub(X.Add(Cross(start), Cross(start)), sourceFlow);
        // The second point must lie further from the source's centre line than the start and on
        // the same side, so the first segment heads outward.
        if (X.Abs(beyond) <= X.Abs(across) || beyond.Sign != across.Sign)
        {
            return "the first segment does not run away from the source across the flow";
        }

        var flow = X.Sub(Flow(last), Flow(second));
        if (Cross(last) != Cross(second) || (towardEnd > 0 ? flow >= X.Zero : flow <= X.Zero))
        {
            return "the second segment does not run against the flow along the corridor";
        }

        var footprint = Box.FromXywh(X.F(label.X), X.F(label.Y), X.F(label.Width), X.F(label.Height));
        Dyadic crossLow, crossHigh, flowLow, flowHigh;
        if (direction is FlowDirection.TopDown or FlowDirection.BottomUp)
        {
            crossLow = footprint.X1;
            crossHigh = footprint.X2;
            flowLow = footprint.Y1;
            flowHigh = footprint.Y2;
        }
        else
        {
            crossLow = footprint.Y1;
            crossHigh = footprint.Y2;
            flowLow = footprint.X1;
            flowHigh = footprint.X2;
        }

        if (X.Add(crossLow, crossHigh) != X.Add(Cross(second), Cross(second)))
        {
            return "the label is not centred across the corridor";
        }

        var flowStart = towardEnd > 0
            ? direction is FlowDirection.TopDown or FlowDirection.BottomUp ? source.Y1 : source.X1
            : direction is FlowDirection.TopDown or FlowDirection.BottomUp ? source.Y2 : source.X2;
        var near = towardEnd > 0 ? flowHigh : flowLow;
        var expected = towardEnd > 0 ? X.Sub(flowStart, d) : X.Add(flowStart, d);
        if (near != expected)
        {
            return "the label's near edge lies at " + X.S(near) + " on the flow axis, not exactly D = " + X.S(d) + " beyond the source's flow-start side at " + X.S(flowStart);
        }

        var far = towardEnd > 0 ? flowLow : flowHigh;
        var clearance = towardEnd > 0 ? X.Sub(far, Flow(last)) : X.Sub(Flow(last), far);
        // A four-point route turns at its end bend straight into the last segment and keeps 7; a
        // five-point route keeps the 4.75 bend trim.
        var trim = points.Length == 4 ? ArrowTrim : BendTrim;
        return clearance >= trim ? null
            : "the label's far edge lies " + X.S(clearance) + " before the corridor's end bend; it keeps " + X.S(trim);
    }

    /// <summary>
    /// The in-lane return along the source run (folded drawings): a straight first segment that turns at its end, the
    /// label centred on the source's midline at D beyond its side and the bend trim before the turn.
    /// </summary>
    private static string? SourceRun(Dyadic d, P[] points, DrawnLabel label, Box source)
    {
        if (points.Length < 3)
        {
            return "the labelled natural return has " + (points.Length - 1).ToString() + " segment(s); its source run turns into a corridor";
        }

        var points1 = points[0];
        var points2 = points[1];
        var after = points[2];
        var second = points2;
        var start = points1;
        // The run's axis comes from the points, not the flow direction, since a folded band may
        // run either way.
        var horizontal = start.Y == second.Y && start.X != second.X;
        if (!horizontal && (start.X != second.X || start.Y == second.Y))
        {
            return "the first segment is not straight";
        }

        if (horizontal ? after.X != second.X || after.Y == second.Y : after.Y != second.Y || after.X == second.X)
        {
            return "the return does not turn at the end of its source run";
        }

        var sourceSide = horizontal ? X.Add(source.Y1, source.Y2) : X.Add(source.X1, source.X2);
        if (X.Add(horizontal ? start.Y : start.X, horizontal ? start.Y : start.X) != sourceSide)
        {
            return "the return does not leave the source on its midline";
        }

        // True when the run heads toward increasing coordinates, which picks the source side the
        // run leaves from.
        var sign = horizontal ? second.X > start.X : second.Y > start.Y;
        var flowStart = horizontal
            ? sign ? source.X2 : source.X1
            : sign ? source.Y2 : source.Y1;
        var footprint = Box.FromXywh(X.F(label.X), X.F(label.Y), X.F(label.Width), X.F(label.Height));
        Dyadic runLow, runHigh, acrossLow, acrossHigh;
        if (horizontal)
        {
            runLow = footprint.X1;
            runHigh = footprint.X2;
            acrossLow = footprint.Y1;
            acrossHigh = footprint.Y2;
        }
        else
        {
            runLow = footprint.Y1;
            runHigh = footprint.Y2;
            acrossLow = footprint.X1;
            acrossHigh = footprint.X2;
        }

        var sourceAcross = horizontal ? start.Y : start.X;
        if (X.Add(acrossLow, acrossHigh) != X.Add(sourceAcross, sourceAcross))
        {
            return "the label is not centred across the source run";
        }

        // For a rightward run leaving a source whose right edge is 200 with D 12, the label's left
        // edge must be exactly 212.
        var near = sign ? runLow : runHigh;
        var expected = sign ? X.Add(flowStart, d) : X.Sub(flowStart, d);
        if (near != expected)
        {
            return "the label's near edge lies at " + X.S(near) + ", not exactly D = " + X.S(d) + " beyond the source's side at " + X.S(flowStart);
        }

        var beyond = horizontal ? second.X : second.Y;
        var clearance = sign ? X.Sub(beyond, runHigh) : X.Sub(runLow, beyond);
        return clearance >= BendTrim ? null
            : "the label's far edge lies " + X.S(clearance) + " before the source run's bend; it keeps 4.75";
    }

    /// <summary>The 4.75 bend trim.</summary>
    private static readonly Dyadic BendTrim = X.Frac(19L, 2);

    /// <summary>The 7 clearance before the corridor's end bend.</summary>
    private static readonly Dyadic ArrowTrim = X.Of(7L);
}
