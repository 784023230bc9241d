namespace Torsavan.Layout.Candidate;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

/// <summary>Reads the candidate's own assigned measurement back and checks it against the drawing it claims, and builds that drawing.</summary>
public static class ReferenceDrawing
{
    /// <summary>What, if anything, is wrong with a reference geometry as a drawing of the request.</summary>
    /// <returns>A reason the geometry is not a drawing of the request, or <see langword="null"/> when it is one.</returns>
    public static string? Unfit(AdmittedContext context, ReferenceGeometry reference) => Unfit(context, reference, captioned: false);

    /// <summary>What, if anything, is wrong with a reference geometry as a drawing of the request.</summary>
    /// <param name="captioned">When true, an edge the request labels may go without a label. An edge the request does not label may still bear none.</param>
    /// <returns>A reason the geometry is not a drawing of the request, or <see langword="null"/> when it is one.</returns>
    public static string? Unfit(AdmittedContext context, ReferenceGeometry reference, bool captioned)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(reference);
        // Staleness is checked first, so a geometry measured at another slide size is rejected
        // before any id is examined.
        if (reference.Stale)
        {
            return "it is stale, its slide size not the request's";
        }

        // Only the first dropped id is reported.
        if (!reference.Dropped.IsEmpty)
        {
            return "it names " + reference.Dropped[0] + ", which the request does not hold";
        }

        ScoringRequest request = context.Request;
        // Later entries with the same id overwrite earlier ones, so the last record for an id is
        // the one checked.
        var nodes = new Dictionary<string, ReferenceNode>(StringComparer.Ordinal);
        foreach (ReferenceNode node in reference.Nodes)
        {
            nodes[node.Id.Value] = node;
        }

        foreach (NodeId id in request.Nodes.Keys)
        {
            if (!nodes.TryGetValue(id.Value, out ReferenceNode? node))
            {
                return "node " + id.Value + " has no box";
            }

            // The font and line count are required only for nodes the request holds. Extra
            // geometry nodes are not inspected here.
            if (node.FontPt is null || node.LineCount is null)
            {
                return "node " + id.Value + " has no font or no line count";
            }
        }

        var lanes = new Dictionary<string, ReferenceLane>(StringComparer.Ordinal);
        foreach (ReferenceLane lane in reference.Lanes)
        {
            lanes[lane.Id.Value] = lane;
        }

        foreach ((LaneId id, RequestLane lane) in request.Lanes)
        {
            if (!lanes.TryGetValue(id.Value, out ReferenceLane? record))
            {
                return "lane " + id.Value + " has no bounds";
            }

            // Only a lane the request labels needs a header band and a header font.
            if (lane.Label is not null && (record.HeaderBand is null || record.HeaderFontPt is null))
            {
                return "lane " + id.Value + " has no header band or no header font";
            }
        }

        var routes = new Dictionary<string, ReferenceRoute>(StringComparer.Ordinal);
        foreach (ReferenceRoute route in reference.Routes)
        {
            routes[route.Id.Value] = route;
        }

        var labels = new Dictionary<string, ReferenceLabel>(StringComparer.Ordinal);
        foreach (ReferenceLabel label in reference.Labels)
        {
            labels[label.Id.Value] = label;
        }

        foreach ((EdgeId id, RequestEdge edge) in request.Edges)
        {
            if (!routes.TryGetValue(id.Value, out ReferenceRoute? route))
            {
                return "edge " + id.Value + " has no route";
            }

            // The ends are compared by node only. The sides a route leaves from and enters by are
            // not checked here.
            if (!string.Equals(route.From.Node.Value, edge.From.Value, StringComparison.Ordinal)
                || !string.Equals(route.To.Node.Value, edge.To.Value, StringComparison.Ordinal))
            {
                return "route " + id.Value + " does not run from " + edge.From.Value + " to " + edge.To.Value;
            }

            if (route.Points.Length < 2)
            {
                return "route " + id.Value + " has fewer than two points";
            }

            bool hasLabel = labels.TryGetValue(id.Value, out ReferenceLabel? label);
            // With captioned set, a label the request gives may be absent. A label the request
            // does not give is refused either way.
            if (edge.Label is not null && !hasLabel && !captioned)
            {
                return "edge " + id.Value + " has no label";
            }

            if (edge.Label is null && hasLabel)
            {
                return "edge " + id.Value + " has a label the request does not give it";
            }

            // A label is checked only for edges the request holds, and labels for unknown edge ids
            // are not looked at.
            if (hasLabel && label!.FontPt is null)
            {
                return "label " + id.Value + " has no font";
            }
        }

        return null;
    }

    /// <summary>Whether the geometry's boxes, fonts, line counts and header bands match the assigned measurement.</summary>
    /// <param name="reference">The geometry the candidate assigned: its boxes, its lanes, its points, its labels.</param>
    /// <param name="assigned">The admitted measurement the drawing was built against.</param>
    /// <param name="shrink">Applied to each assigned size before it is compared.</param>
    /// <param name="precision">The tolerance box sizes are compared at.</param>
    /// <param name="fontPrecision">The tolerance font sizes are compared at.</param>
    /// <param name="bandPrecision">The tolerance a header band's thickness is compared at. It defaults to <paramref name="precision"/>.</param>
    /// <returns>Whether every size matches within its tolerance.</returns>
    public static bool SizesMatch(ReferenceGeometry reference, AdmittedContext assigned, Func<Dyadic, Dyadic> shrink, double precision, double fontPrecision, double? bandPrecision = null)
    {
        // Shrink is applied to the assigned size, not the drawn one, so the tolerance is measured
        // against the assigned measurement after shrinking.
        bool Near(Dyadic laidOut, Dyadic given, double within) => Math.Abs(D(shrink(laidOut)) - D(given)) <= within;
        double band = bandPrecision ?? precision;
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(assigned);
        ArgumentNullException.ThrowIfNull(shrink);
        (Dictionary<string, MeasurementRecord> nodes, Dictionary<string, MeasurementRecord> labels, Dictionary<string, MeasurementRecord> bands) = Records(assigned);
        foreach (ReferenceNode node in reference.Nodes)
        {
            // A geometry node with no assigned record, or whose record lacks a width or a height,
            // fails. Request nodes absent from the geometry are not checked here; that check
            // belongs to Unfit.
            if (!nodes.TryGetValue(node.Id.Value, out MeasurementRecord? record)
                || record.Width is not Dyadic width || record.Height is not Dyadic height)
            {
                return false;
            }

            if (!Near(width, node.Box.Width, precision) || !Near(height, node.Box.Height, precision))
            {
                return false;
            }

            // Line counts must be equal exactly. A null count on the geometry differs from any
            // count the record holds.
            if (node.FontPt is not Dyadic fontPt || !Near(record.FontSizePt, fontPt, fontPrecision) || node.LineCount != record.LineCount)
            {
                return false;
            }
        }

        foreach (ReferenceLabel label in reference.Labels)
        {
            if (!labels.TryGetValue(label.Id.Value, out MeasurementRecord? record)
                || record.Width is not Dyadic width || record.Height is not Dyadic height)
            {
                return false;
            }

            if (!Near(width, label.Box.Width, precision) || !Near(height, label.Box.Height, precision))
            {
                return false;
            }

            if (label.FontPt is not Dyadic fontPt || !Near(record.FontSizePt, fontPt, fontPrecision))
            {
                return false;
            }
        }

        foreach (ReferenceLane lane in reference.Lanes)
        {
            // A header font with no band record fails, while a band with no font is never compared
            // here.
            if (lane.HeaderFontPt is Dyadic font && (!bands.TryGetValue(lane.Id.Value, out MeasurementRecord? header) || !Near(header.FontSizePt, font, fontPrecision)))
            {
                return false;
            }

            ReferenceBox? box = lane.HeaderBand;
            // The band may lie either way, so the thickness is checked against both its width and
            // its height. The test fails only when neither matches. A lane with no band record or
            // no thickness passes this check.
            if (box is not null && bands.TryGetValue(lane.Id.Value, out MeasurementRecord? record) && record.Thickness is Dyadic thickness && !Near(thickness, box.Width, band) && !Near(thickness, box.Height, band))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The drawing the reference geometry describes, built from the candidate's own points and boxes and the assigned measurement; <see langword="null"/> when a record or a side is missing.
    /// </summary>
    /// <param name="departure">Where the run's clock starts.</param>
    /// <param name="freeRuns">Give each node a free run of its own, its direction judged from the routes the analysis does not find returning.</param>
    /// <param name="bandPrecision">When given, a header band drawn within this of the assigned thickness is settled to that thickness on the lane's header side.</param>
    public static MaterializedDrawing? Build(ReferenceGeometry reference, AdmittedContext assigned, Func<Dyadic, float> at, Dyadic departure, bool freeRuns = false, double? bandPrecision = null)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(assigned);
        ArgumentNullException.ThrowIfNull(at);
        (Dictionary<string, MeasurementRecord> nodes, Dictionary<string, MeasurementRecord> labels, Dictionary<string, MeasurementRecord> bands) = Records(assigned);
        var nodeRecords = ImmutableArray.CreateBuilder<DrawnNode32>(reference.Nodes.Length);
        foreach (ReferenceNode node in reference.Nodes)
        {
            if (!nodes.TryGetValue(node.Id.Value, out MeasurementRecord? record)
                || record.Width is not Dyadic width || record.Height is not Dyadic height)
            {
                return null;
            }

            // The position comes from the geometry through at, but the size comes from the
            // assigned record. A drawn box therefore always carries the measured width and height,
            // whatever size the geometry gave it.
            nodeRecords.Add(new(node.Id, new(at(node.Box.X), at(node.Box.Y), F(width), F(height)), record.FontSizePt, record.LineCount));
        }

        var routeRecords = ImmutableArray.CreateBuilder<DrawnRoute32>(reference.Routes.Length);
        foreach (ReferenceRoute route in reference.Routes)
        {
            // A route whose side names anything other than Left, Right, Top or Bottom abandons the
            // whole drawing.
            if (Side(route.From.Side) is not PhysicalPlace fromSide || Side(route.To.Side) is not PhysicalPlace toSide)
            {
                return null;
            }

            var points = ImmutableArray.CreateBuilder<(float, float)>(route.Points.Length);
            foreach ((Dyadic x, Dyadic y) in route.Points)
            {
                points.Add((at(x), at(y)));
            }

            routeRecords.Add(new(route.Id, route.From.Node, fromSide, route.To.Node, toSide, points.MoveToImmutable()));
        }

        var labelRecords = ImmutableArray.CreateBuilder<DrawnLabel32>(reference.Labels.Length);
        foreach (ReferenceLabel label in reference.Labels)
        {
            if (!labels.TryGetValue(label.Id.Value, out MeasurementRecord? record)
                || record.Width is not Dyadic width || record.Height is not Dyadic height)
            {
                return null;
            }

            labelRecords.Add(new(label.Id, new(at(label.Box.X), at(label.Box.Y), F(width), F(height)), record.FontSizePt));
        }

        var order = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (LaneId id in assigned.Request.Lanes.Keys)
        {
            // The index is the lane's position in the request's key enumeration, so lane order
            // follows that enumeration.
            order[id.Value] = order.Count;
        }

        var laneRecords = ImmutableArray.CreateBuilder<DrawnLane32>(reference.Lanes.Length);
        // Lanes are emitted in the request's lane order. A lane the request does not hold sorts
        // last under int.MaxValue, and OrderBy keeps such lanes in their reference order.
        foreach (ReferenceLane lane in reference.Lanes.OrderBy(l => order.TryGetValue(l.Id.Value, out int at) ? at : int.MaxValue))
        {
            Dyadic? headerSize = null;
            if (lane.HeaderBand is not null)
            {
                if (!bands.TryGetValue(lane.Id.Value, out MeasurementRecord? header))
                {
                    return null;
                }

                headerSize = header.FontSizePt;
            }

            Box32 Box(ReferenceBox b) => new(at(b.X), at(b.Y), at(b.Width), at(b.Height));
            Box32 bounds = Box(lane.Bounds);
            // Settling happens only here, for lanes that have a band, and only when bandPrecision
            // is given. Otherwise the band is drawn exactly as the geometry places it.
            Box32 drawn(ReferenceBox band) => SettledBand(lane.Id, bounds, Box(band), bands, bandPrecision, assigned);
            laneRecords.Add(new(lane.Id, bounds, lane.HeaderBand is null ? null : drawn(lane.HeaderBand), headerSize));
        }

        FreeRecord? free = null;
        if (freeRuns)
        {
            // Only the routes the analysis does not find returning are judged; when the analysis stops on its budget there are none.
            HashSet<string>? returns = Returns(assigned);
            var own = new List<DrawnRoute32>(routeRecords.Count);
            foreach (DrawnRoute32 route in routeRecords)
            {
                // When the analysis stops on its budget, the set is null and no route is kept.
                // Every node then takes the first direction in its flow's preference.
                if (returns is not null && !returns.Contains(route.Id.Value))
                {
                    own.Add(route);
                }
            }

            var runs = ImmutableArray.CreateBuilder<FreeRun>(nodeRecords.Count);
            foreach (DrawnNode32 node in nodeRecords)
            {
                // Each run holds a single node, named by that node's own id.
                runs.Add(new(node.Id.Value, RunDirection(node.Box, own, assigned.Direction), [node.Id.Value]));
            }

            free = new("free-placement/1", runs.MoveToImmutable());
        }

        return Materializer.Reference(nodeRecords.MoveToImmutable(), routeRecords.MoveToImmutable(), labelRecords.MoveToImmutable(), laneRecords.MoveToImmutable(), departure, free);
    }

    /// <summary>
    /// The edges the structural analysis of the request finds returning, or <see langword="null"/> when the analysis stops on its budget.
    /// </summary>
    private static HashSet<string>? Returns(AdmittedContext context)
    {
        ScoringRequest request = context.Request;
        // Nodes and edges are sorted ordinally, so the analysis sees the same input whatever order
        // the request's dictionaries enumerate in.
        List<NodeId> nodes = [.. request.Nodes.Keys.OrderBy(n => n, NodeId.Ordinal)];
        List<(EdgeId Id, NodeId From, NodeId To)> edges = [.. request.Edges.Values.OrderBy(e => e.Id, EdgeId.Ordinal).Select(e => (e.Id, e.From, e.To))];
        try
        {
            return
            [
                .. StructuralAnalyzer.Analyze(
                    nodes,
                    edges,
                    new(2305843009213693951, default),
                    () => CurrentGeometry.UpstreamRanks(request)).Returns.Select(r => r.Edge.Value),
            ];
        }
        catch (StageBudget.StopException)
        {
            return null;
        }
    }

    /// <summary>The first direction, in the flow's order of preference, that no forward route blocks at the node; the flow's own direction when every one is blocked.</summary>
    private static string RunDirection(Box32 box, List<DrawnRoute32> forward, Torsavan.Layout.Model.Frames.FlowDirection flow)
    {
        // The flow's direction comes first, then the two directions across it, and the reverse
        // comes last. Any flow not named here is treated as Right.
        string[] preference = flow switch
        {
            Torsavan.Layout.Model.Frames.FlowDirection.TopDown => ["Down", "Right", "Left", "Up"],
            Torsavan.Layout.Model.Frames.FlowDirection.BottomUp => ["Up", "Right", "Left", "Down"],
            Torsavan.Layout.Model.Frames.FlowDirection.RightLeft => ["Left", "Down", "Up", "Right"],
            _ => ["Right", "Down", "Up", "Left"],
        };
        foreach (string direction in preference)
        {
            if (Moves(box, direction, forward))
            {
                return direction;
            }
        }

        // When every direction is blocked, the flow's own direction is used.
        return preference[0];
    }

    /// <summary>Whether no forward route has a segment across the box's span that runs against the direction.</summary>
    private static bool Moves(Box32 box, string direction, List<DrawnRoute32> forward)
    {
        bool vertical = direction is "Down" or "Up";
        int sign = direction is "Down" or "Right" ? 1 : -1;
        double boxAt = vertical ? box.X : box.Y;
        double boxPerp = vertical ? box.Y : box.X;
        double boxAlong = vertical ? (double)box.X + box.Width : (double)box.Y + box.Height;
        double boxPerpEnd = vertical ? (double)box.Y + box.Height : (double)box.X + box.Width;
        foreach (DrawnRoute32 route in forward)
        {
            for (int i = 0; i + 1 < route.Points.Length; i++)
            {
                (float Item1, float Item2) a = route.Points[i], b = route.Points[i + 1];
                // For a vertical direction, a segment counts only if it shares its x and changes
                // y. A zero-length segment never counts, so it can neither block nor allow a
                // direction.
                bool segmentVertical = vertical ? a.Item1 == b.Item1 && a.Item2 != b.Item2 : a.Item2 == b.Item2 && a.Item1 != b.Item1;
                if (!segmentVertical)
                {
                    continue;
                }

                double at = vertical ? a.Item1 : a.Item2;
                double segFrom = vertical ? Math.Min(a.Item2, b.Item2) : Math.Min(a.Item1, b.Item1);
                double segTo = vertical ? Math.Max(a.Item2, b.Item2) : Math.Max(a.Item1, b.Item1);
                // Only segments lying within the box's extent on one axis and overlapping its span
                // on the other count. The overlap test is strict, so a segment that only touches
                // an edge of the span is ignored.
                if (at < boxAt || at > boxAlong
                    || !(segTo > boxPerp) || !(segFrom < boxPerpEnd))
                {
                    continue;
                }

                // A segment that crosses the box but runs opposite to the direction's sign blocks
                // it. With direction Right (sign 1), a horizontal segment from x 40 to x 10 over
                // the box gives Sign(-30) = -1, so Right is refused.
                if (Math.Sign((vertical ? (double)b.Item2 : b.Item1) - (vertical ? (double)a.Item2 : a.Item1)) != sign)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static (Dictionary<string, MeasurementRecord> Nodes, Dictionary<string, MeasurementRecord> Labels, Dictionary<string, MeasurementRecord> Bands) Records(AdmittedContext context)
    {
        var nodes = new Dictionary<string, MeasurementRecord>(StringComparer.Ordinal);
        var labels = new Dictionary<string, MeasurementRecord>(StringComparer.Ordinal);
        var bands = new Dictionary<string, MeasurementRecord>(StringComparer.Ordinal);
        foreach (MeasurementRecord record in context.Records)
        {
            // Records of any other kind are ignored. Within a kind, the last record for an id
            // wins.
            if (record.Kind == CarrierKind.Node)
            {
                nodes[record.Id] = record;
            }
            else if (record.Kind == CarrierKind.EdgeLabel)
            {
                labels[record.Id] = record;
            }
            else if (record.Kind == CarrierKind.LaneHeader)
            {
                bands[record.Id] = record;
            }
        }

        return (nodes, labels, bands);
    }

    private static PhysicalPlace? Side(string side) => side switch
    {
        "Left" => PhysicalPlace.Left,
        "Right" => PhysicalPlace.Right,
        "Top" => PhysicalPlace.Top,
        "Bottom" => PhysicalPlace.Bottom,
        _ => null,
    };

    /// <summary>
    /// The value is computed as mantissa × 2^exponent. For example, mantissa 3 with exponent -1
    /// gives 1.5.
    /// </summary>
    private static double D(Dyadic d) => Math.ScaleB((double)d.Mantissa, d.Exponent);
    private static float F(Dyadic d) => (float)D(d);

    /// <summary>Whether the drawn thickness is within the band's tolerance of the assigned thickness.</summary>
    private static bool Fits(float drawnThickness, ref BandThickness band) => Math.Abs(drawnThickness - band.Thickness) <= band.Within;

    /// <summary>Where a band of the assigned thickness starts so that it ends exactly at the far side of the span, or <see langword="null"/> when that start cannot be held exactly.</summary>
    private static float? FarStart(float start, float extent, ref BandThickness band)
    {
        double end = (double)start + extent;
        float settled = (float)(end - band.Thickness);
        // The start is kept only if adding the thickness back in double lands exactly on the
        // span's end; float rounding of the start could otherwise leave the band a hair short of
        // or past the far side.
        if ((double)settled + band.Thickness != end)
        {
            return null;
        }

        return settled;
    }

    private readonly record struct BandThickness(float Thickness, double Within);

    /// <summary>The header band as drawn, settled to the assigned thickness on the lane's header side when the drawn thickness lies within the band precision of it.</summary>
    private static Box32 SettledBand(Torsavan.Layout.Model.Identity.LaneId lane, Box32 bounds, Box32 drawn, Dictionary<string, MeasurementRecord> bands, double? bandPrecision, AdmittedContext assigned)
    {
        if (bandPrecision is not double within
            || !bands.TryGetValue(lane.Value, out MeasurementRecord? record)
            || record.Thickness is not Dyadic thickness
            || !assigned.Request.Lanes.TryGetValue(lane, out RequestLane? requestLane))
        {
            return drawn;
        }

        var band = new BandThickness(F(thickness), within);
        switch (requestLane.HeaderSide)
        {
            // Top and Left bands keep their origin, so only the thickness changes. Bottom and
            // Right bands must also move their start so that they still end at the lane's far
            // edge.
            case "Top" when Fits(drawn.Height, ref band):
                drawn = drawn with { Height = band.Thickness };
                return drawn;
            case "Left" when Fits(drawn.Width, ref band):
                drawn = drawn with { Width = band.Thickness };
                return drawn;
            case "Bottom" when Fits(drawn.Height, ref band) && FarStart(bounds.Y, bounds.Height, ref band) is float top:
                drawn = drawn with { Y = top, Height = band.Thickness };
                return drawn;
            case "Right" when Fits(drawn.Width, ref band) && FarStart(bounds.X, bounds.Width, ref band) is float left:
                drawn = drawn with { X = left, Width = band.Thickness };
                return drawn;
        }

        // An unknown header side, or a thickness outside the tolerance, leaves the band as drawn.
        return drawn;
    }
}
