namespace Torsavan.Layout.Search;

using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

using static NudgeCensus;
using static NudgeJogs;

using Jogs = NudgeJogs.Applied;

/// <summary>
/// Straightens endpoint corners by moving a block. For each planned block, the block slides along the
/// first jog of its first planned end until its centre lines up with that jog's bend. Each planned end
/// then leaves straight from the block side that faces its next point. Other routes at the block keep
/// their ends attached by the same shift. Ids and order are left as written.
/// </summary>
internal static class NudgeCorners
{
    internal const string Version = "nudge-corners/1";

    /// <summary>
    /// Apply the plan to this drawing. Returns the drawing with the moved blocks and rewritten routes.
    /// Returns null when there is no plan, the ids are not plain, or an end cannot be straightened exactly.
    /// </summary>
    /// <param name="direction">
    /// The composition's flow. A block is moved when its first jog lies along the flow's axis.
    /// </param>
    /// <param name="forward">
    /// The forward edges as (from, to) pairs. Null takes each route's own from/to.
    /// </param>
    internal static Jogs? Apply(MaterializedDrawing drawing, IReadOnlyList<NudgeCensus.Candidate> plan,
        FlowDirection direction, IReadOnlyList<(NodeId From, NodeId To)>? forward = null)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(plan);
        // No plan means no change, and ids that are not plain are refused before any lookup by
        // string id.
        if (plan.Count == 0 || !PlainIds(drawing)) return null;

        HashSet<string> sources = new(StringComparer.Ordinal), targets = new(StringComparer.Ordinal);
        if (forward is { } pairs)
            foreach ((NodeId from, NodeId to) in pairs)
            {
                // Sources and targets are named from the block's side of the edge: the block a
                // forward edge reaches is a source, and the block it leaves is a target.
                sources.Add(to.Value);
                targets.Add(from.Value);
            }
        else
            foreach (DrawnRoute32 route in drawing.Routes)
            {
                sources.Add(route.To.Value);
                targets.Add(route.From.Value);
            }

        // Top-to-bottom and bottom-to-top flows run vertically.
        bool vfree = direction is
            FlowDirection.TopDown or FlowDirection.BottomUp;

        Dictionary<string, List<(float, float)>> points = new(StringComparer.Ordinal);
        Dictionary<string, (PhysicalPlace, PhysicalPlace)> sides = new(StringComparer.Ordinal);
        foreach (DrawnRoute32 route in drawing.Routes)
        {
            points[route.Id.Value] = [.. route.Points];
            sides[route.Id.Value] = (route.FromSide, route.ToSide);
        }

        Dictionary<string, Box32> boxes = new(StringComparer.Ordinal);
        foreach (DrawnNode32 node in drawing.Nodes) boxes[node.Id.Value] = node.Box;
        List<string> detail = new(plan.Count);

        foreach (NudgeCensus.Candidate candidate in plan)
        {
            if (candidate.Ends.Count == 0 || !boxes.TryGetValue(candidate.Node, out Box32 box)) return null;
            (string line, bool start) = candidate.Ends[0];
            List<(float X, float Y)> first = From(points[line], start);
            if (first.Count < 3) return null;
            // The first segment must be strictly horizontal or strictly vertical; a diagonal or
            // zero-length segment gives the same answer to both tests and is rejected.
            bool vertical = first[0].X == first[1].X;
            if (vertical == (first[0].Y == first[1].Y)) return null;

            (float X, float Y) delta;
            // A block is moved when it is both a source and a target, or when its first jog runs
            // along the flow's axis; otherwise it is left as written and its routes stay
            // untouched.
            if (sources.Contains(candidate.Node) && targets.Contains(candidate.Node) || vertical == vfree)
            {
                // Slide the block along the jog until its centre lines up with the jog's bend.
                float shift = vertical
                    ? first[1].Y - (box.Y + box.Height / 2f)
                    : first[1].X - (box.X + box.Width / 2f);
                // A zero shift means the corner already lines up, which is treated as a plan that
                // cannot be applied, and the whole result is null.
                if (shift == 0f) return null;
                delta = vertical ? (0, shift) : (shift, 0);

                // Each planned end now leaves straight from the side that faces its next point.
                box = box with { X = box.X + delta.X, Y = box.Y + delta.Y };
                float cx = box.X + box.Width / 2f, cy = box.Y + box.Height / 2f;
                HashSet<string> carried = new(StringComparer.Ordinal);
                foreach ((string line2, bool start2) in candidate.Ends)
                {
                    List<(float X, float Y)> pathc = From(points[line2], start2);
                    // Each route may be straightened once per block; listing the same route twice
                    // would rewrite an already rewritten path.
                    if (pathc.Count < 3 || carried.Contains(line2)) return null;
                    // After the move every planned end must bend exactly at the new centre line;
                    // an end whose bend sits elsewhere cannot be straightened by this same shift.
                    if (vertical
                        ? pathc[0].X != pathc[1].X || pathc[1].Y != cy
                        : pathc[0].Y != pathc[1].Y || pathc[1].X != cx) return null;
                    int side = vertical
                        ? Math.Sign(pathc[2].X - pathc[1].X)
                        : Math.Sign(pathc[2].Y - pathc[1].Y);
                    if (side == 0) return null;
                    PhysicalPlace from = vertical ? (side > 0 ? PhysicalPlace.Right : PhysicalPlace.Left)
                        : (side > 0 ? PhysicalPlace.Bottom : PhysicalPlace.Top);
                    (float X, float Y) corner = from switch
                    {
                        PhysicalPlace.Right => (box.X + box.Width, cy),
                        PhysicalPlace.Left => (box.X, cy),
                        PhysicalPlace.Bottom => (cx, box.Y + box.Height),
                        _ => (cx, box.Y),
                    };
                    // The new corner must still lie before the third point in the direction of
                    // travel; a block side at or past that point would fold the route back on
                    // itself.
                    if ((vertical ? pathc[2].X - corner.X : pathc[2].Y - corner.Y) * side <= 0) return null;
                    List<(float X, float Y)> rerouted = [corner, .. pathc.Skip(2)];
                    // The corner on the block side replaces both the old endpoint and the bend, so
                    // the route loses one point; the path is turned back to its stored direction.
                    points[line2] = From(rerouted, start2);
                    sides[line2] = start2
                        ? (from, sides[line2].Item2)
                        : (sides[line2].Item1, from);
                    carried.Add(line2);
                }
                // Routes at the block that were not straightened follow it by the same shift.
                foreach (DrawnRoute32 route in drawing.Routes)
                {
                    if (carried.Contains(route.Id.Value)) continue;
                    bool pickedUp = string.Equals(route.From.Value, candidate.Node, StringComparison.Ordinal);
                    bool dropped = string.Equals(route.To.Value, candidate.Node, StringComparison.Ordinal);
                    // A route that both starts and ends at this block would need its two ends
                    // shifted differently, so the whole plan is refused.
                    if (pickedUp && dropped) return null;
                    if (!pickedUp && !dropped) continue;
                    // Only the end touching the block is shifted; From orients the path so that
                    // end comes first.
                    List<(float X, float Y)>? shifted = Shift(From(points[route.Id.Value], pickedUp), delta);
                    if (shifted is null) return null;
                    points[route.Id.Value] = From(shifted, pickedUp);
                }
                boxes[candidate.Node] = box;
                // Example: a block moved up by 12.5 on a vertical jog is listed as its id followed
                // by "dy -12.5".
                detail.Add(FormattableString.Invariant($"{candidate.Node} {(vertical ? "dy" : "dx")} {Math.Round(vertical ? delta.Y : delta.X, 2, MidpointRounding.ToEven):+0.##;-0.##}"));
            }
        }

        // The model, rewritten: boxes, points and sides in place, everything else as written.
        ImmutableArray<DrawnNode32>.Builder nodes = ImmutableArray.CreateBuilder<DrawnNode32>(drawing.Nodes.Length);
        foreach (DrawnNode32 node in drawing.Nodes) nodes.Add(node with { Box = boxes[node.Id.Value] });
        ImmutableArray<DrawnRoute32>.Builder routes = ImmutableArray.CreateBuilder<DrawnRoute32>(drawing.Routes.Length);
        int segments = 0;
        double absolute = 0;
        foreach (DrawnRoute32 route in drawing.Routes)
        {
            List<(float X, float Y)> path = points[route.Id.Value];
            (PhysicalPlace fromSide, PhysicalPlace toSide) = sides[route.Id.Value];
            routes.Add(route with { Points = [.. path], FromSide = fromSide, ToSide = toSide });
            // Change in bend count per route: removing the first point and replacing the bend with
            // a corner drops one point, so a straightened end adds -1 here.
            segments += path.Count - 2 - (route.Points.Length - 2);
            absolute += Length(path) - Length(route.Points);
        }
        // The geometry JSON is rewritten alongside the typed model so both describe the same
        // boxes, points and sides; a missing nodes or routes array throws here.
        JsonObject parsed = JsonNode.Parse(drawing.GeometryJson)!.AsObject();
        foreach (JsonNode? node in parsed["nodes"]!.AsArray())
        {
            Box32 box = boxes[(string)node!["nodeId"]!];
            node["box"]!["x"] = box.X;
            node["box"]!["y"] = box.Y;
        }
        foreach (JsonNode? route in parsed["routes"]!.AsArray())
        {
            string id = (string)route!["edgeId"]!;
            JsonArray array = [];
            foreach ((float x, float y) in points[id]) array.Add(new JsonObject { ["x"] = x, ["y"] = y });
            route["points"] = array;
            (PhysicalPlace from, PhysicalPlace to) = sides[id];
            route["from"]!["side"] = from.ToString();
            route["to"]!["side"] = to.ToString();
        }
        MaterializedDrawing result = drawing with
        {
            Nodes = nodes.MoveToImmutable(),
            Routes = routes.MoveToImmutable(),
            GeometryJson = parsed.ToJsonString(),
        };
        return new(result, segments, absolute, string.Join(", ", detail));
    }
}
