/*
 * Checks a drawn layout against the scoring request and, if it passes, converts it into plan-frame
 * structures. It works through nodes, then routes, then labels, then lanes. Each phase refuses
 * undeclared, duplicated, missing or font-changed items by recording a reason through refusal.Set
 * and stopping at the first problem. Routes come after nodes because their end points are checked
 * against node boxes that are already converted. All arithmetic runs through the shared Exact
 * instance, whose Failed flag is checked once after every box is converted. The output collections
 * are sorted ordinally by id, so the plan does not depend on the order of items in the drawing.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

internal static class Admission
{
    /// <summary>
    /// Passes a null size origin, so whether the authored floor check applies is left to
    /// SizeOrigin.IsMinimum with null.
    /// </summary>
    public static bool TryAdmit(
        ScoringRequest request,
        FinalDrawing drawing,
        Exact exact,
        Refusal refusal,
        out PlanDrawing? plan) =>
        TryAdmit(request, drawing, exact, refusal, sizeOrigin: null, out plan);

    public static bool TryAdmit(
        ScoringRequest request,
        FinalDrawing drawing,
        Exact exact,
        Refusal refusal,
        string? sizeOrigin,
        out PlanDrawing? plan)
    {
        // plan stays null on every refusal path and is assigned only after all checks pass.
        plan = null;
        var map = request.Map;
        // Font records keep their ids so each kind can be sorted on its own before they are
        // joined.
        var nodeFonts = new List<(NodeId Id, FontRecord Font)>();
        var edgeFonts = new List<(EdgeId Id, FontRecord Font)>();
        var laneFonts = new List<(LaneId Id, FontRecord Font)>();
        // Nodes are filled first because the route phase looks up nodes[spec.From] and
        // nodes[spec.To] for the end-point checks.
        var nodes = new Dictionary<NodeId, PlanNode>(NodeId.Ordinal);
        Dictionary<EdgeId, PlanRoute> routes;
        Dictionary<EdgeId, PlanLabel> labels;
        Dictionary<LaneId, PlanLane> lanes;

        foreach (var drawn in drawing.Nodes)
        {
            if (!request.Nodes.TryGetValue(drawn.Id, out var spec))
            {
                return refusal.Set(ScoreRejection.UnknownNodeId,
                    "the drawing has undeclared node '" + drawn.Id.Value + "'");
            }
            if (nodes.ContainsKey(drawn.Id))
            {
                return refusal.Set(ScoreRejection.DuplicateId, "node '" + drawn.Id.Value + "' is drawn twice");
            }
            // Fonts must match exactly; a scaled font is refused rather than tolerated.
            if (drawn.FontPt != spec.FontPt)
            {
                return refusal.Set(ScoreRejection.FontChanged,
                    $"node '{drawn.Id.Value}' font {drawn.FontPt} differs from authored {spec.FontPt}");
            }
            // The floor check runs only when SizeOrigin.IsMinimum says so for this policy, and it
            // compares slide units before conversion. For example, a floor width of 40 and a drawn
            // width of 39.5 is refused.
            if (SizeOrigin.IsMinimum(sizeOrigin, spec.SizePolicyKind) &&
                (drawn.Box.Width < spec.FloorWidth || drawn.Box.Height < spec.FloorHeight))
            {
                return refusal.Set(ScoreRejection.BoxBelowAuthoredFloor,
                    "node '" + drawn.Id.Value + "' box is smaller than its authored floor");
            }
            // Corner sums that leave the Dyadic domain are not refused here; they mark exact as
            // failed, which is checked at the end.
            var box = ToPlan(map, drawn.Box, exact);
            // The centre is half of MinX plus MaxX; a box spanning 10 to 30 gives 20. EndOnNode
            // uses these centres for outline kinds.
            var cx = exact.Half(exact.Add(box.MinX, box.MaxX));
            var cy = exact.Half(exact.Add(box.MinY, box.MaxY));
            nodes.Add(drawn.Id, new PlanNode(drawn.Id, box, cx, cy, drawn.FontPt, drawn.LineCount, spec.Lane));
            nodeFonts.Add((drawn.Id, new FontRecord("node", drawn.Id.Value, spec.FontPt, drawn.FontPt)));
        }

        // Every declared node must be drawn; the first absent one is reported in request key
        // order.
        foreach (var id in request.Nodes.Keys)
        {
            if (!nodes.ContainsKey(id))
            {
                return refusal.Set(ScoreRejection.MissingNode, "node '" + id.Value + "' is not drawn");
            }
        }

        routes = new Dictionary<EdgeId, PlanRoute>(EdgeId.Ordinal);
        foreach (var drawn in drawing.Routes)
        {
            if (!request.Edges.TryGetValue(drawn.Id, out var spec))
            {
                return refusal.Set(ScoreRejection.UnknownEdgeId,
                    "the drawing routes undeclared edge '" + drawn.Id.Value + "'");
            }
            if (routes.ContainsKey(drawn.Id))
            {
                return refusal.Set(ScoreRejection.DuplicateId, "edge '" + drawn.Id.Value + "' has two routes");
            }
            // A route drawn To to From is refused even though it joins the same two nodes.
            if (!NodeId.Ordinal.Equals(drawn.FromNode, spec.From) ||
                !NodeId.Ordinal.Equals(drawn.ToNode, spec.To))
            {
                return refusal.Set(ScoreRejection.RouteEndpointMismatch,
                    $"route '{drawn.Id.Value}' runs {drawn.FromNode.Value} -> {drawn.ToNode.Value}, " +
                    $"but the edge is {spec.From.Value} -> {spec.To.Value}");
            }
            // Short-circuits, so an invalid FromSide leaves ToSide unparsed. TryPlanSide has
            // already recorded the refusal, so this only returns false.
            if (!TryPlanSide(map, drawn.FromSide, drawn.Id, refusal, out var fromSide) ||
                !TryPlanSide(map, drawn.ToSide, drawn.Id, refusal, out var toSide))
            {
                return false;
            }
            // Two points are the minimum for one segment and for distinct start and end checks.
            if (drawn.Points.Count < 2)
            {
                return refusal.Set(ScoreRejection.RouteTooShort,
                    $"route '{drawn.Id.Value}' has {drawn.Points.Count} point(s)");
            }
            // Points are mapped to the plan frame first, so orthogonality and reversal are judged
            // on plan axes.
            var points = ImmutableArray.ToImmutableArray(
                drawn.Points.Select(map.ToPlan));
            if (!TryCheckShape(drawn.Id, points, refusal))
            {
                return false;
            }
            // This depends on the node phase having stored a PlanNode for every declared node, so
            // the lookup into nodes finds the end node.
            if (!EndOnNode(request.Nodes[spec.From].Kind, nodes[spec.From], fromSide, points[0]))
            {
                return refusal.Set(ScoreRejection.RouteEndNotOnNode,
                    $"route '{drawn.Id.Value}' does not start on the {drawn.FromSide} side of node '{spec.From.Value}'");
            }
            if (!EndOnNode(request.Nodes[spec.To].Kind, nodes[spec.To], toSide, points[points.Length - 1]))
            {
                return refusal.Set(ScoreRejection.RouteEndNotOnNode,
                    $"route '{drawn.Id.Value}' does not end on the {drawn.ToSide} side of node '{spec.To.Value}'");
            }
            routes.Add(drawn.Id, new PlanRoute(drawn.Id, spec.From, spec.To, fromSide, toSide, points));
        }

        foreach (var id in request.Edges.Keys)
        {
            if (!routes.ContainsKey(id))
            {
                return refusal.Set(ScoreRejection.MissingRoute, "edge '" + id.Value + "' has no route");
            }
        }

        labels = new Dictionary<EdgeId, PlanLabel>(EdgeId.Ordinal);
        foreach (var drawn in drawing.Labels)
        {
            if (!request.Edges.TryGetValue(drawn.Id, out var spec))
            {
                return refusal.Set(ScoreRejection.UnknownEdgeId,
                    "the drawing labels undeclared edge '" + drawn.Id.Value + "'");
            }
            // A label is allowed only on an edge with an authored label font; that font is bound
            // as authored for the comparison below.
            if (spec.LabelFontPt is not Dyadic authored)
            {
                return refusal.Set(ScoreRejection.UnexpectedLabel,
                    "edge '" + drawn.Id.Value + "' has no authored label");
            }
            if (labels.ContainsKey(drawn.Id))
            {
                return refusal.Set(ScoreRejection.DuplicateId, "edge '" + drawn.Id.Value + "' has two labels");
            }
            if (drawn.FontPt != authored)
            {
                return refusal.Set(ScoreRejection.FontChanged,
                    $"label of '{drawn.Id.Value}' font {drawn.FontPt} differs from authored {authored}");
            }
            labels.Add(drawn.Id, new PlanLabel(drawn.Id, ToPlan(map, drawn.Box, exact), drawn.FontPt));
            edgeFonts.Add((drawn.Id, new FontRecord("label", drawn.Id.Value, authored, drawn.FontPt)));
        }

        // This is the reverse check: every edge with an authored label font must have received a
        // label box.
        foreach (var spec in request.Edges.Values)
        {
            if (spec.LabelFontPt is not null && !labels.ContainsKey(spec.Id))
            {
                return refusal.Set(ScoreRejection.MissingLabel,
                    "edge '" + spec.Id.Value + "' has an authored label but no label box");
            }
        }

        lanes = new Dictionary<LaneId, PlanLane>(LaneId.Ordinal);
        foreach (var drawn in drawing.Lanes)
        {
            if (!request.Lanes.TryGetValue(drawn.Id, out var spec))
            {
                return refusal.Set(ScoreRejection.UnknownLaneId,
                    "the drawing has undeclared lane '" + drawn.Id.Value + "'");
            }
            if (lanes.ContainsKey(drawn.Id))
            {
                return refusal.Set(ScoreRejection.DuplicateId, "lane '" + drawn.Id.Value + "' is drawn twice");
            }
            // With an authored header font, the drawn lane must carry an equal one, and a missing
            // drawn font counts as changed. Without one, any drawn header font is accepted.
            if (spec.HeaderFontPt is Dyadic authored &&
                (drawn.HeaderFontPt is not Dyadic font || font != authored))
            {
                return refusal.Set(ScoreRejection.FontChanged,
                    $"header font of lane '{drawn.Id.Value}' differs from authored {authored}");
            }
            // A font record is kept only when both fonts exist, so lanes without header fonts add
            // nothing to the font list.
            if (spec.HeaderFontPt is Dyadic authoredFont && drawn.HeaderFontPt is Dyadic drawnFont)
            {
                laneFonts.Add((drawn.Id, new FontRecord("header", drawn.Id.Value, authoredFont, drawnFont)));
            }
            lanes.Add(drawn.Id, new PlanLane(
                drawn.Id,
                ToPlan(map, drawn.Bounds, exact),
                drawn.Header is { } header ? ToPlan(map, header, exact) : default(Rect<Plan>?),
                drawn.HeaderFontPt));
        }

        foreach (var id in request.Lanes.Keys)
        {
            if (!lanes.ContainsKey(id))
            {
                return refusal.Set(ScoreRejection.MissingLane, "lane '" + id.Value + "' is not drawn");
            }
        }

        // A single check covers overflow from any node, label or lane conversion in every phase;
        // on failure no plan is built.
        if (exact.Failed)
        {
            return refusal.Set(ScoreRejection.ArithmeticDomainExceeded,
                "a box corner or centre left the Dyadic domain");
        }
        // Font order is all lane headers, then labels, then nodes, with each group sorted
        // ordinally by id.
        var fonts = new List<FontRecord>();
        fonts.AddRange(laneFonts.OrderBy(f => f.Id, LaneId.Ordinal).Select(f => f.Font));
        fonts.AddRange(edgeFonts.OrderBy(f => f.Id, EdgeId.Ordinal).Select(f => f.Font));
        fonts.AddRange(nodeFonts.OrderBy(f => f.Id, NodeId.Ordinal).Select(f => f.Font));
        // Routes, labels and lanes become id-sorted arrays, while nodes stay a read-only view of
        // the dictionary for lookup by id.
        plan = new PlanDrawing(
            nodes.AsReadOnly(),
            ImmutableArray.ToImmutableArray(routes.Values.OrderBy(r => r.Id, EdgeId.Ordinal)),
            ImmutableArray.ToImmutableArray(labels.Values.OrderBy(l => l.Id, EdgeId.Ordinal)),
            ImmutableArray.ToImmutableArray(lanes.Values.OrderBy(l => l.Id, LaneId.Ordinal)),
            ImmutableArray.ToImmutableArray(fonts));
        return true;
    }

    /// <summary>
    /// A slide box is an origin plus a size, so the far corner is the origin plus the size; X 5
    /// with Width 10 gives 15. The rectangle is built in the slide frame and mapped as a whole, so
    /// the plan min and max come from map.ToPlan.
    /// </summary>
    private static Rect<Plan> ToPlan(FrameMap map, SlideBox b, Exact exact)
    {
        var min = new Pt<Slide>(b.X, b.Y);
        var max = new Pt<Slide>(exact.Add(b.X, b.Width), exact.Add(b.Y, b.Height));
        return map.ToPlan(Rect<Slide>.Spanning(min, max));
    }

    /// <summary>
    /// The side text must be exactly one of four case-sensitive names. PlaceMap then translates
    /// that physical place into a plan side for this map.
    /// </summary>
    private static bool TryPlanSide(FrameMap map, string text, EdgeId edge, Refusal refusal, out Side side)
    {
        side = default;
        var place = text switch
        {
            "Left" => PhysicalPlace.Left,
            "Right" => PhysicalPlace.Right,
            "Top" => PhysicalPlace.Top,
            "Bottom" => PhysicalPlace.Bottom,
            _ => (PhysicalPlace?)null,
        };
        if (place is not PhysicalPlace p)
        {
            return refusal.Set(ScoreRejection.UnknownSide, $"route '{edge.Value}' names side '{text}'");
        }
        // A known physical name can still fail if the map gives it no plan side, which is refused
        // with the same rejection kind.
        return PlaceMap.ToPlan(map, p).TryGetValue(out side) ||
            refusal.Set(ScoreRejection.UnknownSide, $"route '{edge.Value}' side '{text}' has no plan side");
    }

    /// <summary>
    /// For each consecutive pair of points, this requires distinct points, an axis-aligned segment
    /// and no immediate turn back.
    /// </summary>
    private static bool TryCheckShape(EdgeId id, ImmutableArray<Pt<Plan>> points, Refusal refusal)
    {
        for (int i = 0; i + 1 < points.Length; i++)
        {
            var a = points[i];
            var b = points[i + 1];
            // Catching repeats first means the direction at point i compares two nonzero
            // directions, because the previous pair was already checked distinct.
            if (a == b)
            {
                return refusal.Set(ScoreRejection.ZeroLengthSegment,
                    $"route '{id.Value}' repeats point {i} as point {i + 1}");
            }
            if (a.X != b.X && a.Y != b.Y)
            {
                return refusal.Set(ScoreRejection.NonOrthogonalSegment, $"route '{id.Value}' segment {i} is diagonal");
            }
            if (i > 0)
            {
                var before = Geometry.Direction(points[i - 1], a);
                var after = Geometry.Direction(a, b);
                // Reversal means both direction signs flip. For points (0,0), (10,0), (5,0),
                // before is (1,0) and after is (-1,0), so it is refused. A straight continuation,
                // with (1,0) followed by (1,0), is allowed.
                if (before.Item1 == -after.Item1 && before.Item2 == -after.Item2)
                {
                    return refusal.Set(ScoreRejection.RouteReversal,
                        $"route '{id.Value}' reverses at point {i}");
                }
            }
        }
        return true;
    }

    // A route end lies on the named side of its node's box. For outline kinds it may also
    // lie on the centre line between that side of the box and the node's centre.
    private static bool EndOnNode(string kind, PlanNode node, Side side, Pt<Plan> p)
    {
        // Any route end on the named side of the box is accepted regardless of node kind.
        if (OnSide(node.Box, side, p))
        {
            return true;
        }
        // Only outline kinds get the extra allowance along the centre line.
        if (!OutlineKinds.IsOutlineKind(kind))
        {
            return false;
        }
        // For a box spanning x 0 to 20 and y 0 to 10, the centre is (10,5). Side Top then accepts
        // (10,y) for y from 0 to 5, which reaches inward to the centre.
        return side switch
        {
            Side.Top => p.X == node.CentreX && node.Box.MinY <= p.Y && p.Y <= node.CentreY,
            Side.Bottom => p.X == node.CentreX && node.CentreY <= p.Y && p.Y <= node.Box.MaxY,
            Side.Left => p.Y == node.CentreY && node.Box.MinX <= p.X && p.X <= node.CentreX,
            Side.Right => p.Y == node.CentreY && node.CentreX <= p.X && p.X <= node.Box.MaxX,
            _ => false,
        };
    }

    /// <summary>
    /// Range ends are inclusive, so a corner such as (MinX,MinY) lies on both Top and Left.
    /// </summary>
    private static bool OnSide(Rect<Plan> box, Side side, Pt<Plan> p) =>
        side switch
        {
            Side.Top => p.Y == box.MinY && box.MinX <= p.X && p.X <= box.MaxX,
            Side.Bottom => p.Y == box.MaxY && box.MinX <= p.X && p.X <= box.MaxX,
            Side.Left => p.X == box.MinX && box.MinY <= p.Y && p.Y <= box.MaxY,
            Side.Right => p.X == box.MaxX && box.MinY <= p.Y && p.Y <= box.MaxY,
            _ => false,
        };
}
