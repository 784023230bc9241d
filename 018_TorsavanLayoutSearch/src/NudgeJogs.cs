namespace Torsavan.Layout.Search;

using Torsavan.Layout.Candidate;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Post-pass that applies a nudge census plan: each census candidate moves one node rigidly
/// along one axis and its touching edges stretch to follow, so each jog on a touching edge
/// collapses.
/// </summary>
internal static class NudgeJogs
{
    internal const string Version = "nudge-jogs/1";

    internal sealed record Applied(
        MaterializedDrawing Drawing,
        int BendsDelta,
        double LengthDelta,
        string Moves);

    /// <summary>
    /// Applies the census plan in order and returns null when the plan is empty, an id is not
    /// plain, a route touching a moved node is a self-loop on it, or such a route cannot follow
    /// the move.
    /// </summary>
    internal static Applied? Apply(
        MaterializedDrawing drawing, IReadOnlyList<NudgeCensus.Candidate> plan)
    {
        ArgumentNullException.ThrowIfNull(drawing, nameof(drawing));
        ArgumentNullException.ThrowIfNull(plan, nameof(plan));
        // Plain ids are required up front; a failure returns null rather than throwing, just like
        // an infeasible move.
        if (plan.Count == 0 || !PlainIds(drawing))
        {
            return null;
        }

        // Current polylines and boxes, updated move by move.
        var points = new Dictionary<string, List<(float X, float Y)>>(StringComparer.Ordinal);
        foreach (var route in drawing.Routes)
        {
            points[route.Id.Value] = [.. route.Points];
        }

        var boxes = new Dictionary<string, Box32>(StringComparer.Ordinal);
        foreach (var node in drawing.Nodes)
        {
            boxes[node.Id.Value] = node.Box;
        }

        var moves = new List<string>(plan.Count);
        foreach (var candidate in plan)
        {
            var (firstEdge, firstAtSource) = candidate.Ends[0];
            var pa = From(points[firstEdge], firstAtSource);
            // The offset is the jog on the first listed end: the vector from its second interior
            // point back to the first, as seen from the moved node. Every other end of this
            // candidate is assumed to carry the same jog.
            var (dx, dy) = (pa[2].X - pa[1].X, pa[2].Y - pa[1].Y);
            var box = boxes[candidate.Node];
            boxes[candidate.Node] = box with { X = box.X + dx, Y = box.Y + dy };

            var touched = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (edge, atSource) in candidate.Ends)
            {
                touched.Add(edge);
                // The end point moves by the offset and the jog's two interior points drop out.
                var pe = From(points[edge], atSource);
                // The packed route is one point shorter than the jog route: the first point is
                // moved and points 1 and 2 are removed. This needs at least three points.
                var packed = new List<(float X, float Y)>(pe.Count - 1)
                {
                    (pe[0].X + dx, pe[0].Y + dy)
                };
                packed.AddRange(pe.Skip(3));
                points[edge] = From(packed, atSource);
            }

            // Other routes touching the moved node follow it.
            foreach (var route in drawing.Routes)
            {
                if (touched.Contains(route.Id.Value))
                {
                    continue;
                }

                var first = string.Equals(route.From.Value, candidate.Node, StringComparison.Ordinal);
                var second = string.Equals(route.To.Value, candidate.Node, StringComparison.Ordinal);
                // A self-loop would have both ends shifted, which the single-end repair cannot
                // handle, so the whole plan is dropped.
                if (first && second)
                {
                    return null;
                }

                if (!first && !second)
                {
                    continue;
                }

                var shifted = Shift(From(points[route.Id.Value], first), (dx, dy));
                if (shifted is null)
                {
                    return null;
                }

                points[route.Id.Value] = From(shifted, first);
            }

            // The move is recorded as, for example, "n3 dy +12.5", rounded to two decimals with an
            // invariant culture.
            moves.Add($"{candidate.Node} {(candidate.Axis == 'v' ? "dy" : "dx")} " +
                $"{Math.Round((candidate.Axis == 'v' ? dy : dx), 2, MidpointRounding.ToEven).ToString("+0.##;-0.##", System.Globalization.CultureInfo.InvariantCulture)}");
        }

        var newNodes = ImmutableArray.CreateBuilder<DrawnNode32>(drawing.Nodes.Length);
        foreach (var node in drawing.Nodes)
        {
            newNodes.Add(node with { Box = boxes[node.Id.Value] });
        }

        var newRoutes = ImmutableArray.CreateBuilder<DrawnRoute32>(drawing.Routes.Length);
        var bends = 0;
        double length = 0;
        foreach (var route in drawing.Routes)
        {
            var packed = points[route.Id.Value];
            newRoutes.Add(route with { Points = [.. packed] });
            // Each polyline has two end points, so its bend count is Count-2; only the difference
            // is summed.
            bends += (packed.Count - 2) - (route.Points.Length - 2);
            length += Length(packed) - Length(route.Points);
        }

        // The stored JSON is rewritten from the same boxes and polylines, so it matches the
        // updated records. Every node and edge id in it must be present in the drawing.
        var geometry = JsonNode.Parse(drawing.GeometryJson)!.AsObject();
        foreach (var node in geometry["nodes"]!.AsArray())
        {
            var box = boxes[(string)node!["nodeId"]!];
            node["box"]!["x"] = JsonValue.Create(box.X);
            node["box"]!["y"] = JsonValue.Create(box.Y);
        }

        foreach (var route in geometry["routes"]!.AsArray())
        {
            var packed = points[(string)route!["edgeId"]!];
            var array = new JsonArray();
            foreach (var (x, y) in packed)
            {
                array.Add(new JsonObject { ["x"] = JsonValue.Create(x), ["y"] = JsonValue.Create(y) });
            }

            route["points"] = array;
        }

        return new Applied(drawing with
        {
            Nodes = newNodes.MoveToImmutable(),
            Routes = newRoutes.MoveToImmutable(),
            GeometryJson = geometry.ToJsonString()
        }, bends, length, string.Join(", ", moves));
    }

    /// <summary>
    /// True when every node and edge id consists only of ASCII letters, digits, '-', '.' and '_'.
    /// </summary>
    internal static bool PlainIds(MaterializedDrawing drawing)
    {
        return drawing.Nodes.All(n => IsPlainId(n.Id.Value)) && drawing.Routes.All(r => IsPlainId(r.Id.Value));
    }

    internal static bool IsPlainId(string id)
    {
        // OR-ing with 0x20 folds ASCII upper case to lower case, so a single range test covers
        // both cases.
        return id.All(ch => (char)(ch | 0x20u) is >= 'a' and <= 'z' || ch is >= '0' and <= '9' or '-' or '.' or '_');
    }

    internal static double Length(IReadOnlyList<(float X, float Y)> p)
    {
        double total = 0;
        for (var i = 0; i + 1 < p.Count; i++)
        {
            // Length is measured Manhattan-style, which equals the true length for orthogonal
            // segments.
            total += Math.Abs(p[i + 1].X - p[i].X) + Math.Abs(p[i + 1].Y - p[i].Y);
        }

        return total;
    }

    /// <summary>
    /// Reverses a copy when the route is seen from its target end, so callers always treat index 0
    /// as the end at the moved node. Applying it twice restores the original order.
    /// </summary>
    internal static List<(float X, float Y)> From(List<(float X, float Y)> p, bool first)
    {
        var list = new List<(float X, float Y)>(p);
        if (!first)
        {
            list.Reverse();
        }

        return list;
    }

    /// <summary>
    /// Shifts the first point of a polyline by the offset and repairs the following leg so the
    /// route stays orthogonal. null = the move cannot be realised for this route.
    /// </summary>
    internal static List<(float X, float Y)>? Shift(List<(float X, float Y)> p, (float X, float Y) off)
    {
        // A nonzero X offset marks a move that travels horizontally, and such a move keeps
        // vertical legs intact. The flag therefore names the leg that still needs repair.
        var vertical = off.X is not 0f;
        var list = new List<(float X, float Y)>(p)
        {
            [0] = (p[0].X + off.X, p[0].Y + off.Y)
        };
        // If the first leg already runs along the move, shifting the end point alone keeps it
        // orthogonal.
        if (vertical ? p[0].Y == p[1].Y : p[0].X == p[1].X)
        {
            return list;
        }

        if (p.Count is 2)
        {
            // A straight two-point route that the move would tilt gets a step: it runs
            // perpendicular from the new start to the midpoint, crosses, then continues to the old
            // end. For example, (0,0)-(10,0) shifted by (0,4) becomes (0,4),(5,4),(5,0),(10,0).
            var mid = vertical ? (p[0].Y + p[1].Y) / 2f : (p[0].X + p[1].X) / 2f;
            return vertical
                ? [list[0], (list[0].X, mid), (p[1].X, mid), p[1]]
                : [list[0], (mid, list[0].Y), (mid, p[1].Y), p[1]];
        }

        // Otherwise the corner point moves too, so the first leg stays parallel to itself and the
        // next leg absorbs the shift.
        list[1] = (p[1].X + off.X, p[1].Y + off.Y);
        var delta = vertical ? Math.Abs(p[2].X - list[1].X) : Math.Abs(p[2].Y - list[1].Y);
        if (delta is 0f)
        {
            // The shifted leg now lines up with the next point: the two collapsed points drop
            // out, unless the following leg turns back against the shifted one.
            if (p.Count is < 4)
            {
                return null;
            }

            // When the shifted leg meets the next point, both points drop out only if the leg
            // after them keeps going the same way as the shifted one; a turn back would overlap,
            // so the route is rejected.
            var towards = vertical ? Math.Sign(p[3].Y - p[2].Y) : Math.Sign(p[3].X - p[2].X);
            var from = vertical ? Math.Sign(list[1].Y - list[0].Y) : Math.Sign(list[1].X - list[0].X);
            if (towards != from)
            {
                return null;
            }

            list.RemoveRange(1, 2);
            return list;
        }

        // A nearly vanishing remaining offset would leave a degenerate segment.
        return delta < 0.01f ? null : list;
    }
}
