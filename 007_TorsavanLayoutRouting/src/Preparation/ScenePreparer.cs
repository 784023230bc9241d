/*
 * Turns a RoutingProblem into an immutable Scene. Ids are sorted through OrdinalLookup,
 * coordinates are converted into exact types, and records are derived for rows, lanes, bands,
 * edges, fixed routes, arrowheads, labels and port occupancy. Every stage first charges the
 * MeterGate, either with AdmitBulk followed by one Tick per step or with a direct Charge, before
 * doing its work. The stages depend on each other in order: nodes must exist before row and lane
 * intervals, band membership and edges are computed, and fixed routes must exist before their
 * endpoints are entered into port occupancy.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Preparation;

internal static class ScenePreparer
{
    /// <summary>
    /// Meter units charged per item by AdmitBulk. NodeUnits is also the rate for headers, keepouts,
    /// arrowheads and labels.
    /// </summary>
    private const long NodeUnits = 64;
    private const long EdgeUnits = 32;
    private const long FixedPointUnits = 48;

    public static Scene Prepare(RoutingProblem problem, MeterGate gate)
    {
        ArgumentNullException.ThrowIfNull(problem);
        ArgumentNullException.ThrowIfNull(gate);

        var frame = new FlowFrame(problem.Flow);
        var pool = ExactRect.FromRect(problem.Pool);
        // The value Find returns indexes arrays laid out in input order, such as nodeCanonical and
        // canonicalRows.
        var nodeLookup = OrdinalLookup.Build(gate, CollectIds(gate, problem.Nodes.Length, i => problem.Nodes[i].Id));
        var nodeOrder = nodeLookup.OrderedPositions;
        var nodeCanonical = new int[nodeOrder.Length];
        var nodeSortAdmission = gate.AdmitBulk(nodeOrder.Length, 1);
        // Inverts OrderedPositions so nodeCanonical maps an input position to its sorted index.
        // For example, an OrderedPositions of [2,0,1] yields nodeCanonical [1,2,0].
        for (var ordered = 0; ordered < nodeOrder.Length; ordered++)
        {
            nodeSortAdmission.Tick();
            nodeCanonical[nodeOrder[ordered]] = ordered;
        }

        var laneLookup = OrdinalLookup.Build(gate, CollectIds(gate, problem.Lanes.Length, i => problem.Lanes[i].Id));
        var bandAdmission = gate.AdmitBulk(problem.Bands.Length, 1);
        var bands = new FoldBand[problem.Bands.Length];
        // Each band is stored at its own Index rather than at its input position, so later lookups
        // by band number go straight to the array.
        foreach (var band in problem.Bands)
        {
            bandAdmission.Tick();
            bands[band.Index] = band;
        }

        var rowsAdmission = gate.AdmitBulk(MeterGate.Add(problem.Rows.Length, problem.Nodes.Length), 1);
        var bandRows = new BandRows[bands.Length];
        // Row sets are keyed by their Band. Bands that have no rows keep a null entry, and the
        // loop below skips them.
        foreach (var rows in problem.Rows)
        {
            rowsAdmission.Tick();
            bandRows[rows.Band] = rows;
        }
        var canonicalRows = new int[problem.Nodes.Length];
        // A node that appears in no row keeps -1, which SceneNode receives as its row index.
        Array.Fill(canonicalRows, -1);
        var rowDocuments = new List<(int Band, int Position, ImmutableArray<int> Range)>();
        // Rows are numbered globally, band by band and then by position within a band, so
        // rowDocuments.Count is the next row's index. Each range holds sorted node indices, not
        // input positions.
        for (var band = 0; band < bandRows.Length; band++)
        {
            var rows = bandRows[band];
            if (rows is null)
            {
                continue;
            }

            for (var position = 0; position < rows.Rows.Length; position++)
            {
                var ids = rows.Rows[position];
                gate.Charge(MeterGate.Add(ids.Length, 1), 1);
                var builder = ImmutableArray.CreateBuilder<int>(ids.Length);
                foreach (var id in ids)
                {
                    var canonical = nodeLookup.Find(gate, id);
                    canonicalRows[canonical] = rowDocuments.Count;
                    builder.Add(nodeCanonical[canonical]);
                }

                rowDocuments.Add((band, position, builder.MoveToImmutable()));
            }
        }

        var nodeAdmission = gate.AdmitBulk(nodeOrder.Length, NodeUnits);
        var nodesBuilder = ImmutableArray.CreateBuilder<SceneNode>(nodeOrder.Length);
        // Nodes are built in sorted order, so a SceneNode's Index equals its position in nodes.
        // Lane and row data are still looked up through the input position nodeOrder[canonical].
        for (var canonical = 0; canonical < nodeOrder.Length; canonical++)
        {
            nodeAdmission.Tick();
            var node = problem.Nodes[nodeOrder[canonical]];
            // A node without a lane gets -1, which excludes it from every lane's member scan
            // below.
            var lane = node.Lane is null ? -1 : laneLookup.Find(gate, node.Lane);
            var rect = ExactRect.FromBox(node.Box);
            var corners = ImmutableArray.Create(
                ExactPoint.FromPoint(node.Left),
                ExactPoint.FromPoint(node.Right),
                ExactPoint.FromPoint(node.Top),
                ExactPoint.FromPoint(node.Bottom));
            nodesBuilder.Add(new SceneNode(canonical, node, lane, canonicalRows[nodeOrder[canonical]], rect, Shapes.NodeOutline(node.Kind, rect), corners));
        }
        var nodes = nodesBuilder.MoveToImmutable();

        gate.Charge(rowDocuments.Count, 1);
        var rowsBuilder = ImmutableArray.CreateBuilder<SceneRow>(rowDocuments.Count);
        for (var rowIndex = 0; rowIndex < rowDocuments.Count; rowIndex++)
        {
            var (band, position, range) = rowDocuments[rowIndex];
            gate.Charge(range.Length, 4);
            // The row's flow-axis extent starts from its first node and widens to cover all of
            // them. For example, rects spanning [0,10] and [5,20] give [0,20].
            var start = nodes[range[0]].Rect.Min(frame.FlowAxis);
            var end = nodes[range[0]].Rect.Max(frame.FlowAxis);
            foreach (var index in range)
            {
                start = RouterDyadic.Min(start, nodes[index].Rect.Min(frame.FlowAxis));
                end = RouterDyadic.Max(end, nodes[index].Rect.Max(frame.FlowAxis));
            }

            rowsBuilder.Add(new SceneRow(rowIndex, band, position, range, new ExactInterval(start, end)));
        }
        var sceneRows = rowsBuilder.MoveToImmutable();

        // Each lane scans every node, so the admission covers one tick per lane plus one per node
        // visited: Lanes × (Nodes + 1).
        var laneConstructionAdmission = gate.AdmitBulk(MeterGate.Multiply(problem.Lanes.Length, MeterGate.Add(nodes.Length, 1)), 1);
        var lanesBuilder = ImmutableArray.CreateBuilder<SceneLane>(problem.Lanes.Length);
        for (var lane = 0; lane < problem.Lanes.Length; lane++)
        {
            laneConstructionAdmission.Tick();
            var raw = problem.Lanes[lane];
            var rect = ExactRect.FromBox(raw.Bounds);
            // Members are collected in sorted node order. The cross-axis span is seeded from the
            // first member, and a lane with no members keeps the zero interval.
            var members = ImmutableArray.CreateBuilder<int>();
            var start = RouterDyadic.Zero;
            var end = RouterDyadic.Zero;
            foreach (var node in nodes)
            {
                laneConstructionAdmission.Tick();
                if (node.LaneIndex != lane)
                {
                    continue;
                }

                var nodeStart = node.Rect.Min(frame.CrossAxis);
                var nodeEnd = node.Rect.Max(frame.CrossAxis);
                if (members.Count == 0)
                {
                    start = nodeStart;
                    end = nodeEnd;
                }
                else
                {
                    start = RouterDyadic.Min(start, nodeStart);
                    end = RouterDyadic.Max(end, nodeEnd);
                }

                members.Add(node.Index);
            }

            // Two cross-axis intervals are kept: the lane's declared bounds and the span actually
            // covered by its member nodes.
            lanesBuilder.Add(new SceneLane(lane, raw, rect, ExactInterval.Of(rect, frame.CrossAxis), members.ToImmutable(), new ExactInterval(start, end)));
        }
        var lanes = lanesBuilder.MoveToImmutable();

        var headerAdmission = gate.AdmitBulk(problem.HeaderBands.Length, NodeUnits);
        var headersBuilder = ImmutableArray.CreateBuilder<SceneHeader>(problem.HeaderBands.Length);
        for (var index = 0; index < problem.HeaderBands.Length; index++)
        {
            headerAdmission.Tick();
            var raw = problem.HeaderBands[index];
            // The lane lookup result is used as a lane index, matching the input order in which
            // lanes were built above.
            headersBuilder.Add(new SceneHeader(index, raw, laneLookup.Find(gate, raw.LaneId), ExactRect.FromBox(raw.Bounds)));
        }
        var headers = headersBuilder.MoveToImmutable();

        var keepoutAdmission = gate.AdmitBulk(problem.Keepouts.Length, NodeUnits);
        var keepoutsBuilder = ImmutableArray.CreateBuilder<SceneKeepout>(problem.Keepouts.Length);
        for (var index = 0; index < problem.Keepouts.Length; index++)
        {
            keepoutAdmission.Tick();
            var raw = problem.Keepouts[index];
            keepoutsBuilder.Add(new SceneKeepout(index, raw, ExactRect.FromRect(raw.Bounds)));
        }
        var keepouts = keepoutsBuilder.MoveToImmutable();

        // Each band scans all nodes and all rows, so the admission is Bands × (Nodes + Rows + 1)
        // ticks.
        var bandAssignmentAdmission = gate.AdmitBulk(MeterGate.Multiply(bands.Length, MeterGate.Add(MeterGate.Add(nodes.Length, sceneRows.Length), 1)), 1);
        var bandsBuilder = ImmutableArray.CreateBuilder<SceneBand>(bands.Length);
        foreach (var band in bands)
        {
            bandAssignmentAdmission.Tick();
            var nodeIndices = ImmutableArray.CreateBuilder<int>();
            foreach (var node in nodes)
            {
                bandAssignmentAdmission.Tick();
                if (node.Band == band.Index)
                {
                    nodeIndices.Add(node.Index);
                }
            }

            var rowIndices = ImmutableArray.CreateBuilder<int>();
            foreach (var row in sceneRows)
            {
                bandAssignmentAdmission.Tick();
                if (row.Band == band.Index)
                {
                    rowIndices.Add(row.Index);
                }
            }

            // The band's sign is passed through frame.LocalSign, which makes it relative to the
            // flow frame before edges copy it.
            bandsBuilder.Add(new SceneBand(band, frame.LocalSign(band.Sign), nodeIndices.ToImmutable(), rowIndices.ToImmutable()));
        }
        var bandRecords = bandsBuilder.MoveToImmutable();

        // Edges get their own sorted order. An edge's index in edges is its sorted position, not
        // its input position.
        var edgeCanonical = CollectIds(gate, problem.Edges.Length, i => problem.Edges[i].Id);
        var edgeLookup = OrdinalLookup.Build(gate, edgeCanonical);
        var edgeAdmission = gate.AdmitBulk(edgeLookup.OrderedPositions.Length, EdgeUnits);
        var edgesBuilder = ImmutableArray.CreateBuilder<SceneEdge>(edgeLookup.OrderedPositions.Length);
        for (var ordered = 0; ordered < edgeLookup.OrderedPositions.Length; ordered++)
        {
            edgeAdmission.Tick();
            var edge = problem.Edges[edgeLookup.OrderedPositions[ordered]];
            // Find followed by nodeCanonical turns an endpoint id into an index into the sorted
            // nodes array.
            var source = nodes[nodeCanonical[nodeLookup.Find(gate, edge.From)]];
            var target = nodes[nodeCanonical[nodeLookup.Find(gate, edge.To)]];
            // An edge takes its band and local sign from its source node.
            var band = bandRecords[source.Band];
            var labelCrossBand = edge.LabelCrossBand is Interval bandChoice
                ? ExactInterval.FromInterval(bandChoice)
                : (ExactInterval?)null;
            // The boolean flags record, in order: a decision-node source on an edge that is not a
            // natural return, endpoints sharing a row index, and endpoints sharing a lane index.
            edgesBuilder.Add(new SceneEdge(
                ordered,
                edge,
                source.Index,
                target.Index,
                source.Band,
                band.LocalSign,
                source.Kind == NodeKind.Decision && !edge.NaturalReturn,
                source.RowIndex == target.RowIndex,
                source.LaneIndex == target.LaneIndex,
                labelCrossBand,
                EffectiveReturnLanesOf(edge, source, target, lanes)));
        }
        var edges = edgesBuilder.MoveToImmutable();

        gate.Charge(problem.Fixed.Routes.Length, 1);
        var routesBuilder = ImmutableArray.CreateBuilder<FixedRouteInk>(problem.Fixed.Routes.Length);
        for (var index = 0; index < problem.Fixed.Routes.Length; index++)
        {
            var route = problem.Fixed.Routes[index];
            // The admission charges FixedPointUnits for each of the n points; its ticks, one per
            // point and one per segment, only poll the meter.
            var pointAdmission = gate.AdmitBulk(route.Points.Length, FixedPointUnits);
            var fromNode = nodeCanonical[nodeLookup.Find(gate, route.From)];
            var toNode = nodeCanonical[nodeLookup.Find(gate, route.To)];
            var pointsBuilder = ImmutableArray.CreateBuilder<ExactPoint>(route.Points.Length);
            foreach (var point in route.Points)
            {
                pointAdmission.Tick();
                pointsBuilder.Add(ExactPoint.FromPoint(point));
            }
            var points = pointsBuilder.MoveToImmutable();
            // A route of n points yields n - 1 segments. For example, 3 points give segments 0 and
            // 1, where segment 0 has no predecessor and segment 1 has no successor; these are the
            // two flags passed to TryCreate.
            var segmentCount = points.Length - 1;
            var segments = ImmutableArray.CreateBuilder<RouteSegment>(segmentCount);
            var shapes = ImmutableArray.CreateBuilder<ConvexShape>(segmentCount);
            var bounds = default(ExactRect);
            for (var segment = 0; segment < segmentCount; segment++)
            {
                pointAdmission.Tick();
                if (!RouteSegment.TryCreate(segment, points[segment], points[segment + 1], segment > 0, segment < segmentCount - 1, out var created))
                {
                    throw new InvalidOperationException("Fixed routes must be validated before preparation.");
                }

                segments.Add(created);
                var shape = Shapes.SegmentInk(created.Start, created.End, CapStyle.Square, CapStyle.Square);
                shapes.Add(shape);
                // The first segment replaces the default bounds, and later segments union into it.
                // A route with fewer than two points keeps default(ExactRect).
                bounds = segment == 0 ? shape.Bounds : bounds.Union(shape.Bounds);
            }

            var sourceBand = nodes[fromNode].Band;
            var targetBand = nodes[toNode].Band;
            // A route whose endpoints lie in different bands gets -1 instead of a band.
            var commonBand = sourceBand == targetBand ? sourceBand : -1;
            routesBuilder.Add(new FixedRouteInk(index, route, fromNode, toNode, commonBand, points, segments.MoveToImmutable(), shapes.MoveToImmutable(), bounds));
        }
        var routes = routesBuilder.MoveToImmutable();

        var arrowAdmission = gate.AdmitBulk(problem.Fixed.Arrowheads.Length, NodeUnits);
        var arrowsBuilder = ImmutableArray.CreateBuilder<FixedArrowShape>(problem.Fixed.Arrowheads.Length);
        for (var index = 0; index < problem.Fixed.Arrowheads.Length; index++)
        {
            arrowAdmission.Tick();
            var raw = problem.Fixed.Arrowheads[index];
            var vertices = ImmutableArray.CreateBuilder<ExactPoint>(raw.Triangle.Length);
            foreach (var point in raw.Triangle)
            {
                vertices.Add(ExactPoint.FromPoint(point));
            }

            // The arrowhead triangle's vertices are converted to exact points and wrapped as a
            // convex shape for overlap tests.
            arrowsBuilder.Add(new FixedArrowShape(index, raw, ConvexShape.FromVertices(vertices.MoveToImmutable())));
        }
        var arrowShapes = arrowsBuilder.MoveToImmutable();

        var labelAdmission = gate.AdmitBulk(problem.Fixed.Labels.Length, NodeUnits);
        var labelsBuilder = ImmutableArray.CreateBuilder<FixedLabelBox>(problem.Fixed.Labels.Length);
        for (var index = 0; index < problem.Fixed.Labels.Length; index++)
        {
            labelAdmission.Tick();
            var raw = problem.Fixed.Labels[index];
            labelsBuilder.Add(new FixedLabelBox(index, raw, ExactRect.FromBox(raw.Box)));
        }
        var labels = labelsBuilder.MoveToImmutable();

        // The admission covers each declared port, two endpoints per route, and the four side
        // slots per node.
        var portAdmission = gate.AdmitBulk(MeterGate.Add(MeterGate.Add(problem.Fixed.OccupiedPorts.Length, MeterGate.Multiply(routes.Length, 2)), MeterGate.Multiply(nodes.Length, 4)), 1);
        // Occupancy has four slots per node, one per side, and -1 means the slot is free. Declared
        // ports are entered before route endpoints, so they claim slots first.
        var occupancy = new int[nodes.Length * 4];
        Array.Fill(occupancy, -1);
        var occupiedDocuments = ImmutableArray.CreateBuilder<OccupiedPortInfo>();
        for (var index = 0; index < problem.Fixed.OccupiedPorts.Length; index++)
        {
            portAdmission.Tick();
            var raw = problem.Fixed.OccupiedPorts[index];
            var nodeIndex = nodeCanonical[nodeLookup.Find(gate, raw.NodeId)];
            // Declared entries are flagged true, so Occupy always records them.
            Occupy(occupancy, occupiedDocuments, new OccupiedPortInfo(nodeIndex, raw.Side, raw.EdgeId, raw.Use, true));
        }
        foreach (var route in routes)
        {
            portAdmission.Tick();
            // A route's exit and entry ends are entered with the flag false, so they are dropped
            // when their slot is already taken.
            Occupy(occupancy, occupiedDocuments, new OccupiedPortInfo(route.FromNode, route.Source.FromSide, route.EdgeId, PortUse.Exit, false));
            Occupy(occupancy, occupiedDocuments, new OccupiedPortInfo(route.ToNode, route.Source.ToSide, route.EdgeId, PortUse.Entry, false));
        }

        return new Scene(
            problem,
            frame,
            pool,
            nodes,
            edges,
            keepouts,
            lanes,
            headers,
            bandRecords,
            sceneRows,
            routes,
            arrowShapes,
            labels,
            occupiedDocuments.ToImmutable(),
            ImmutableArray.Create(occupancy));
    }

    /// <summary>
    /// Records a port use and points its node-side slot at the first entry that claimed it. For
    /// example, node 2 on side index 1 uses slot 2 * 4 + 1 = 9.
    /// </summary>
    private static void Occupy(int[] occupancy, ImmutableArray<OccupiedPortInfo>.Builder occupied, OccupiedPortInfo entry)
    {
        var slot = entry.NodeIndex * 4 + entry.Side.Index();
        // An undeclared entry on a slot that is already taken is discarded entirely.
        if (occupancy[slot] >= 0 && !entry.Declared)
        {
            return;
        }

        // A declared entry on a taken slot is still appended, but the slot keeps pointing at the
        // earlier entry.
        if (occupancy[slot] < 0)
        {
            occupancy[slot] = occupied.Count;
        }

        occupied.Add(entry);
    }

    /// <summary>
    /// Copies count ids through the accessor, charging one meter unit per id, so that
    /// OrdinalLookup.Build receives a plain array.
    /// </summary>
    private static string[] CollectIds(MeterGate gate, int count, Func<int, string> idAt)
    {
        var admission = gate.AdmitBulk(count, 1);
        var ids = new string[count];
        for (var i = 0; i < count; i++)
        {
            admission.Tick();
            ids[i] = idAt(i);
        }

        return ids;
    }

    /// <summary>
    /// Explicit return lanes on the edge take precedence. Otherwise lanes are derived only for
    /// natural-return edges whose source lies in a lane.
    /// </summary>
    private static EffectiveReturnLanes? EffectiveReturnLanesOf(RouterEdge edge, SceneNode from, SceneNode to, ImmutableArray<SceneLane> lanes)
    {
        if (edge.ReturnLanes is { } explicitLanes)
        {
            return new EffectiveReturnLanes(
                ExactInterval.FromInterval(explicitLanes.Source),
                explicitLanes.CrossLane,
                explicitLanes.Target is { } target ? ExactInterval.FromInterval(target) : (ExactInterval?)null);
        }

        if (!edge.NaturalReturn || from.LaneIndex < 0)
        {
            return null;
        }

        // The return counts as multi-lane when the target has no lane or sits in a different lane.
        // A target interval is given only when the target has a lane. For example, source lane 0
        // with target lane 2 gives true and lanes[2].Cross; target lane -1 gives true and null;
        // target lane 0 gives false and null.
        var multiLane = to.LaneIndex < 0 || to.LaneIndex != from.LaneIndex;
        var target2 = multiLane && to.LaneIndex >= 0 ? lanes[to.LaneIndex].Cross : (ExactInterval?)null;
        return new EffectiveReturnLanes(lanes[from.LaneIndex].Cross, multiLane, target2);
    }
}
