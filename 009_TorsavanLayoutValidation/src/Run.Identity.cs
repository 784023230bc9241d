/*
 * Matches the drawn nodes, routes, labels and lanes to the request by id and fills the _nodes,
 * _routes, _labels and _lanes maps. Each kind takes two passes. The first walks the drawing,
 * refusing unknown ids and duplicates and checking fonts. The second walks the request and reports
 * anything left undrawn. Lanes reads _lanes and _nodes, so it needs Identity to have run first.
 * Every loop step is read from or charged to the meter.
 */
using System;
using System.Collections.Generic;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    // ---- identity: completeness and identity, texts and fonts -----------------------------------------

    /// <summary>
    /// Binds the drawing to the request: every request node, edge, label and lane drawn exactly
    /// once and nothing else, each at its assigned font; the bound nodes, routes, labels and lanes
    /// are what every later rule reads. A route whose end node is not drawn is kept unusable.
    /// </summary>
    private void Identity(FinalDrawing d)
    {
        // Runs ahead of every lookup into _reqNodes, _reqEdges and _reqLanes below.
        RequestMaps();
        _nodes = InputSized.Map<NodeInfo>(_meter, d.Nodes.Length, "Run.identity.nodes");
        foreach (var n in d.Nodes)
        {
            _meter.Read();
            // An unknown id is reported and skipped, so nothing outside the request enters _nodes.
            if (!_reqNodes.TryGetValue(n.Id, out var request))
            {
                Bad(ValidationRule.Identity, "node " + n.Id + " is drawn but is not a node of the request", n.Id);
                continue;
            }
            // The first drawing of an id stays bound; later copies are reported and dropped, so
            // every later rule sees only the first.
            if (_nodes.ContainsKey(n.Id))
            {
                Bad(ValidationRule.Identity, "node " + n.Id + " is drawn twice", n.Id);
                continue;
            }
            // Fonts are compared exactly, and only when the context holds a record for the node; a
            // node without a record passes unchecked.
            if (_context.Nodes.TryGetValue(n.Id, out var record) && X.F(n.FontPt) != record.FontSizePt)
                Bad(ValidationRule.Identity, "node " + n.Id + " is drawn at font " + F(n.FontPt) + "; its text is assigned " + X.S(record.FontSizePt), n.Id);
            var box = Box.FromXywh(X.F(n.X), X.F(n.Y), X.F(n.Width), X.F(n.Height));
            // A decision is drawn as the diamond through its side midpoints; every other kind is
            // measured as its full box.
            var diamond = string.Equals(request.Kind, "2", StringComparison.Ordinal);
            // Only the exact kind string "2" gives the diamond; any other spelling is measured as
            // its box.
            var outline = diamond ? Diamond(box) : box.Poly();
            InputSized.Put(_nodes, n.Id, new NodeInfo(n, request, box, outline, diamond, PlacesOf(n, request.Kind, box)));
        }
        // Unknown or duplicate drawings never fill this gap: only ids bound in _nodes count as
        // drawn.
        foreach (var id in _reqNodes.Keys)
        {
            _meter.Charge(1);
            if (!_nodes.ContainsKey(id)) Bad(ValidationRule.Identity, "node " + id + " of the request is not drawn", id);
        }

        _routes = InputSized.Map<RouteInfo>(_meter, d.Routes.Length, "Run.identity.routes");
        foreach (var r in d.Routes)
        {
            _meter.Read();
            // A route for an id outside the request's edges is refused and never bound.
            if (!_reqEdges.TryGetValue(r.EdgeId, out var edge))
            {
                Bad(ValidationRule.Identity, "route " + r.EdgeId + " is drawn but is not an edge of the request", r.EdgeId);
                continue;
            }
            // As with nodes, the first drawn route for an edge wins.
            if (_routes.ContainsKey(r.EdgeId))
            {
                Bad(ValidationRule.Identity, "route " + r.EdgeId + " is drawn twice", r.EdgeId);
                continue;
            }
            // Wrong end nodes are reported, but the route is still bound, because this check does
            // not skip.
            if (!string.Equals(r.FromNode, edge.From.Value, StringComparison.Ordinal) || !string.Equals(r.ToNode, edge.To.Value, StringComparison.Ordinal))
                Bad(ValidationRule.Identity, "route " + r.EdgeId + " is drawn from " + r.FromNode + " to " + r.ToNode + "; the edge runs from "
                    + edge.From.Value + " to " + edge.To.Value, r.EdgeId);
            // An unparsable place drops the route entirely, so the request-edge pass below also
            // reports the edge as having no route.
            if (!PlaceF32.TryParse(r.FromSide, out var from) || !PlaceF32.TryParse(r.ToSide, out var to))
            {
                Bad(ValidationRule.Identity, "route " + r.EdgeId + " names the places " + r.FromSide + " and " + r.ToSide + "; a place is Left, Right, Top or Bottom", r.EdgeId);
                continue;
            }
            var points = new P[r.Points.Length];
            for (var i = 0; i < points.Length; i++) points[i] = Pt(r.Points[i].X, r.Points[i].Y);
            // The charge follows the point count, so an empty point list charges nothing here.
            _meter.Charge(points.Length);
            // The node pass has already finished, so this sees the final node map. A route whose
            // end node was drawn twice is still usable, because the first drawing was bound.
            var usable = _nodes.ContainsKey(edge.From.Value) && _nodes.ContainsKey(edge.To.Value);
            InputSized.Put(_routes, r.EdgeId, new RouteInfo(r, edge, points, from, to, usable));
        }
        foreach (var (id, edge) in _reqEdges)
        {
            _meter.Charge(1);
            if (!_routes.ContainsKey(id)) Bad(ValidationRule.Identity, "edge " + id + " of the request has no route", id);
        }

        _labels = InputSized.Map<DrawnLabel>(_meter, d.Labels.Length, "Run.identity.labels");
        foreach (var l in d.Labels)
        {
            _meter.Read();
            // An unknown id and an edge without a request label get the same refusal. Labels are
            // matched against the request edges, not _routes, so a label binds even when its route
            // was dropped.
            if (!_reqEdges.TryGetValue(l.EdgeId, out var edge) || edge.Label is null)
            {
                Bad(ValidationRule.Identity, "a label is drawn for " + l.EdgeId + ", which is not a labelled edge of the request", l.EdgeId);
                continue;
            }
            // PutNew refuses an id already present, which keeps the first label drawn for an edge.
            if (!InputSized.PutNew(_labels, l.EdgeId, l))
            {
                Bad(ValidationRule.Identity, "the label of " + l.EdgeId + " is drawn twice", l.EdgeId);
                continue;
            }
            if (_context.Labels.TryGetValue(l.EdgeId, out var record) && X.F(l.FontPt) != record.FontSizePt)
                Bad(ValidationRule.Identity, "the label of " + l.EdgeId + " is drawn at font " + F(l.FontPt) + "; its text is assigned " + X.S(record.FontSizePt), l.EdgeId);
        }
        foreach (var (id, edge) in _reqEdges)
        {
            _meter.Charge(1);
            // Only edges that carry a request label need a drawn one.
            if (edge.Label is not null && !_labels.ContainsKey(id)) Bad(ValidationRule.Identity, "the label of edge " + id + " is not drawn", id);
        }

        _lanes = InputSized.Map<DrawnLane>(_meter, d.Lanes.Length, "Run.identity.lanes");
        foreach (var l in d.Lanes)
        {
            _meter.Read();
            // Only membership matters here; the request lane itself is read later by Lanes.
            if (!_reqLanes.ContainsKey(l.Id))
            {
                Bad(ValidationRule.Identity, "lane " + l.Id + " is drawn but is not a lane of the request", l.Id);
                continue;
            }
            if (!InputSized.PutNew(_lanes, l.Id, l))
            {
                Bad(ValidationRule.Identity, "lane " + l.Id + " is drawn twice", l.Id);
                continue;
            }
            // The header font is checked only when the context has a record and the lane was drawn
            // with a header font; a lane without HeaderFontPt escapes the check.
            if (_context.Headers.TryGetValue(l.Id, out var record) && l.HeaderFontPt is { } font && X.F(font) != record.FontSizePt)
                Bad(ValidationRule.Identity, "the header of lane " + l.Id + " is drawn at font " + F(font) + "; its text is assigned " + X.S(record.FontSizePt), l.Id);
        }
        foreach (var id in _reqLanes.Keys)
        {
            _meter.Charge(1);
            if (!_lanes.ContainsKey(id)) Bad(ValidationRule.Identity, "lane " + id + " of the request is not drawn", id);
        }
    }

    /// <summary>The diamond through a box's side midpoints, clockwise from the top.</summary>
    private static P[] Diamond(Box b)
    {
        // For example, a box from (0,0) to (10,4) gives the center (5,2) and the diamond (5,0),
        // (10,2), (5,4), (0,2).
        var cx = X.Half(X.Add(b.X1, b.X2));
        var cy = X.Half(X.Add(b.Y1, b.Y2));
        return [new P(cx, b.Y1), new P(b.X2, cy), new P(cx, b.Y2), new P(b.X1, cy)];
    }

    // ---- lanes ----------------------------------------------------------------------------------------

    /// <summary>
    /// Lanes lie in authored order, each beginning on the stacking axis where the one before it
    /// ends; a headed lane's band sits on its header side across the whole lane at the assigned
    /// thickness and is at least its minimum cross extent long; every laned node lies 8 inside its
    /// lane and 8 clear of the lane's header band.
    /// </summary>
    private void Lanes()
    {
        var order = InputSized.Array<RequestLane>(_meter, _reqLanes.Count, "Run.lanes.order");
        var at = 0;
        foreach (var l in _reqLanes.Values) { _meter.Charge(1); order[at++] = l; }
        // Lanes are sorted by AuthoredOrder, with a missing order treated as long.MaxValue so
        // those lanes go last, and ties are broken by ordinal id. For example, orders 2, none and
        // 1 sort as 1, 2, none.
        Sorting.Sort(_meter, order, Comparer<RequestLane>.Create((a, b) =>
            a.AuthoredOrder.GetValueOrDefault(long.MaxValue) != b.AuthoredOrder.GetValueOrDefault(long.MaxValue)
                ? a.AuthoredOrder.GetValueOrDefault(long.MaxValue).CompareTo(b.AuthoredOrder.GetValueOrDefault(long.MaxValue))
                : string.CompareOrdinal(a.Id.Value, b.Id.Value)));
        var bodies = InputSized.Map<Box>(_meter, order.Length, "Run.lanes.bodies");
        // Holds the last drawn lane in order. It is reset when a lane is not drawn, so the pair
        // around the gap is not compared across it.
        string? previous = null;
        foreach (var request in order)
        {
            _meter.Charge(1);
            var id = request.Id.Value;
            if (!_lanes.TryGetValue(id, out var lane))
            {
                previous = null;
                continue;
            }
            var box = LaneBox(lane);
            // Adjacency is exact equality on the stacking axis, so a gap and an overlap both fail.
            if (previous is not null && CrossFlow(LaneBox(_lanes[previous])).Cross2 != CrossFlow(box).Cross1)
                Bad(ValidationRule.LaneOrder, "lane " + id + " " + box + " does not begin where lane " + previous + " "
                    + LaneBox(_lanes[previous]) + " ends on the stacking axis; lanes lie adjacent in authored order", id, previous);
            previous = id;
            // Each lane's body, the lane box less its header band, is stored for the node check
            // below.
            InputSized.Put(bodies, id, HeaderBandOf(request, lane, box));
        }

        foreach (var (id, node) in _nodes)
        {
            _meter.Charge(1);
            // A node with no lane, or whose lane was not drawn, has no body and is skipped.
            if (node.Request.Lane is not { } laneId || !bodies.TryGetValue(laneId.Value, out var body)) continue;
            // The body shrinks by NodeLane on every side; for example, a body from x 0 to 100
            // leaves room from NodeLane to 100 minus NodeLane.
            var inner = new Box(X.Add(body.X1, NodeLane), X.Add(body.Y1, NodeLane), X.Sub(body.X2, NodeLane), X.Sub(body.Y2, NodeLane));
            if (!inner.Contains(node.Box))
                Bad(ValidationRule.NodeInLane, "node " + id + " " + node.Box + " is not 8 inside lane " + laneId.Value
                    + " and 8 clear of its header band: the room left is " + inner, id, laneId.Value);
        }
    }

    /// <summary>Checks one lane's header band and returns the lane's body, the lane box less the
    /// band.</summary>
    private Box HeaderBandOf(RequestLane request, DrawnLane lane, Box box)
    {
        var id = request.Id.Value;
        // A lane with no header text must draw no band, and its body is the whole lane box.
        if (request.HeaderText is null)
        {
            if (lane.HeaderBand is not null)
                Bad(ValidationRule.HeaderBand, "lane " + id + " draws a header band but has no header", id);
            return box;
        }
        // When the band is missing, the whole box is returned, so nodes in the lane are measured
        // against the full lane.
        if (lane.HeaderBand is not { } drawn)
        {
            Bad(ValidationRule.HeaderBand, "lane " + id + " has a header but draws no header band", id);
            return box;
        }
        var band = Box.FromXywh(X.F(drawn.X), X.F(drawn.Y), X.F(drawn.Width), X.F(drawn.Height));
        // Enum.TryParse also accepts numeric strings that name no member, hence the IsDefined
        // test; matching is case-sensitive, so "top" is refused.
        if (!Enum.TryParse(request.HeaderSide, ignoreCase: false, out PhysicalPlace side) || !Enum.IsDefined(side))
        {
            Bad(ValidationRule.HeaderBand, "lane " + id + " names the header side '" + request.HeaderSide + "'", id);
            return box;
        }
        var horizontal = side is PhysicalPlace.Top or PhysicalPlace.Bottom;
        var thickness = horizontal ? X.Sub(band.Y2, band.Y1) : X.Sub(band.X2, band.X1);
        // The expected band spans the whole lane, flush with the named side. It takes the drawn
        // band's own thickness, so this tests position and span, and the assigned thickness is
        // compared separately.
        var expected = side switch
        {
            PhysicalPlace.Top => new Box(box.X1, box.Y1, box.X2, X.Add(box.Y1, thickness)),
            PhysicalPlace.Bottom => new Box(box.X1, X.Sub(box.Y2, thickness), box.X2, box.Y2),
            PhysicalPlace.Left => new Box(box.X1, box.Y1, X.Add(box.X1, thickness), box.Y2),
            _ => new Box(X.Sub(box.X2, thickness), box.Y1, box.X2, box.Y2),
        };
        // On a miss the record is null, and the assigned thickness falls back to the request's
        // HeaderBandPt; if both are null, thickness goes unchecked.
        _context.Headers.TryGetValue(id, out var record);
        var assigned = record?.Thickness ?? request.HeaderBandPt;
        if (band != expected || assigned is { } t && t != thickness)
            Bad(ValidationRule.HeaderBand, "the header band of lane " + id + " is " + band + "; at its " + side + " side across the lane "
                + box + " it is " + expected + (assigned is { } a ? " at the assigned thickness " + X.S(a) : ""), id);
        // This is measured from the drawn band; the minimum is checked only when the context
        // record gives one.
        var length = horizontal ? X.Sub(band.X2, band.X1) : X.Sub(band.Y2, band.Y1);
        if (record?.MinimumCrossExtent is { } minimum && length < minimum)
            Bad(ValidationRule.HeaderCrossExtent, "the header band of lane " + id + " is " + X.S(length) + " long along its side; its minimum cross extent is " + X.S(minimum), id);
        // The body is cut at the drawn band's inner edge, not the expected one, so a misplaced
        // band still shapes the body. For example, with Top, a lane from y 0 to 200 and a band
        // from y 0 to 30 leave the body y 30 to 200.
        return side switch
        {
            PhysicalPlace.Top => new Box(box.X1, band.Y2, box.X2, box.Y2),
            PhysicalPlace.Bottom => new Box(box.X1, box.Y1, box.X2, band.Y1),
            PhysicalPlace.Left => new Box(band.X2, box.Y1, box.X2, box.Y2),
            _ => new Box(box.X1, box.Y1, band.X1, box.Y2),
        };
    }
}
