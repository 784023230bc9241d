using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json.Nodes;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

public static class PlacementRules
{
    /// <summary>
    /// The version goes into every PlacementCheck so that stored results can be matched to this
    /// rule set.
    /// </summary>
    public const string Version = "placement-rules/1";

    // The drawn boxes are float32 copies of the reading's pixel arithmetic, so the equality
    // the reading takes over doubles gets far more room here.
    private const float Eps = 0.01f;
    /// <summary>
    /// This tolerance is never used in this file.
    /// </summary>
    private const double AuditTolerance = 0.5;

    public static PlacementCheck? Check(AdmittedContext context, MaterializedDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(drawing);
        var request = context.Request;
        var nodeKeys = request.Nodes.Keys.OrderBy(n => n, NodeId.Ordinal).ToList();
        var edgeEnds = request.Edges.Values.OrderBy(e => e.Id, EdgeId.Ordinal)
            .Select(e => (e.Id, e.From, e.To)).ToList();
        // The returns come from the structural analysis.
        // A budget too small to finish the analysis draws no conclusion about placement.
        StructuralAnalysis analysis;
        try
        {
            // The analysis gets a very large fixed budget, so a stop exception means the analysis
            // could not finish at all, not that a tuning limit was hit.
            analysis = StructuralAnalyzer.Analyze(nodeKeys, edgeEnds, new StageBudget(long.MaxValue / 4), () =>
                CurrentGeometry.UpstreamRanks(request));
        }
        catch (StageBudget.StopException)
        {
            return null;
        }

        return new Reading(request, analysis, drawing).Count();
    }

    /// <summary>
    /// How many nodes rule 5 examines over one admitted request and one drawing;
    /// 0 when the structural analysis does not finish.
    /// </summary>
    public static int Corners(AdmittedContext context, MaterializedDrawing drawing)
    {
        var check = Check(context, drawing);
        // Single throws if the counts do not include exactly one rule "5" entry.
        return check == null ? 0 : check.Counts.Single(c => c.Rule == "5").Hits;
    }

    /// <summary>
    /// Whether the bend total exceeds the other bend total by at most a fifth of the
    /// line count.
    /// </summary>
    public static bool WithinBendsCap(long bends, long otherBends, int lines)
    {
        // Multiplying by 5 instead of dividing keeps the cap exact in integers. With 12 lines and
        // a difference of 2 bends, 10 <= 12 holds; a difference of 3 gives 15 > 12 and fails.
        return (bends - otherBends) * 5 <= lines;
    }

    /// <summary>
    /// Collects the tree arms of a geometry record: merge-tree members and the groups,
    /// branches, sites and members of the incoming and multiway partitions.
    /// </summary>
    private static void TreeArms(JsonObject g, HashSet<string> into)
    {
        foreach (JsonNode cluster in g["mergeTrees"]?.AsArray() ?? new JsonArray())
            foreach (JsonNode id in cluster["members"]?.AsArray() ?? new JsonArray())
                into.Add((string)id!);
        foreach (var key in new[] { "incomingPartitions", "multiwayPartitions" })
            foreach (JsonNode site in g[key]?.AsArray() ?? new JsonArray())
            {
                foreach (JsonNode group in site["groups"]?.AsArray() ?? new JsonArray())
                    foreach (JsonNode id in group["members"]?.AsArray() ?? new JsonArray())
                        into.Add((string)id!);
                foreach (JsonNode branch in site["branches"]?.AsArray() ?? new JsonArray())
                    into.Add((string)branch!["edgeId"]!);
                foreach (JsonNode group in site["sites"]?.AsArray() ?? new JsonArray())
                    foreach (JsonNode id in group["members"]?.AsArray() ?? new JsonArray())
                        into.Add((string)id!);
                foreach (JsonNode id in site["members"]?.AsArray() ?? new JsonArray())
                    into.Add((string)id!);
            }
    }

    /// <summary>
    /// The drawing's total route corners, the routes (tree arms left out) that bend more
    /// than the least their endpoints admit, and the labels whose route carries them on
    /// some segment other than the first.
    /// </summary>
    public static (int Corners, int Excess, int Carriers) RouteTerms(MaterializedDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        var g = JsonNode.Parse(drawing.GeometryJson)!.AsObject();
        var arms = new HashSet<string>(StringComparer.Ordinal);
        TreeArms(g, arms);
        if (g["uniformScale"]?["drawing"]?.AsObject() is { } inner)
            TreeArms(inner, arms);
        var box = new Dictionary<NodeId, Box32>();
        foreach (var node in drawing.Nodes) box[node.Id] = node.Box;
        int corners = 0, carriers = 0, excess = 0;
        foreach (var route in drawing.Routes)
            corners += route.Points.Length - 2;
        // Per unordered pair of drawn endpoints, the least bend count of the pair's boxes
        // is the allowance; a later route between boxes in line may take two bends.
        foreach (var grp in drawing.Routes.Where(r =>
                     !r.From.Equals(r.To) && box.ContainsKey(r.From) && box.ContainsKey(r.To))
                     .GroupBy(r => string.CompareOrdinal(r.From.Value, r.To.Value) < 0
                         ? (r.From.Value, r.To.Value) : (r.To.Value, r.From.Value)))
        {
            var drawn = grp.ToList();
            // Shortest geometry first.
            drawn.Sort((x, y) => x.Points.Length.CompareTo(y.Points.Length));
            // The allowance comes from the first route's endpoints. Every route in the group joins
            // the same two boxes, so either orientation gives the same least count.
            int least = LeastBends(box[drawn[0].From], box[drawn[0].To]);
            for (int i = 0; i < drawn.Count; i++)
            {
                if (arms.Contains(drawn[i].Id.Value)) continue;
                // When the pair's boxes sit in line (least 0), only the first route drawn between
                // them is held to zero bends; every later one may take two. Because the list is
                // sorted by point count, the shortest route is the one held to the strict
                // allowance.
                if (drawn[i].Points.Length - 2 > (least == 0 && i > 0 ? 2 : least)) excess++;
            }
        }
        var byEdge = drawing.Routes.ToDictionary(r => r.Id);
        foreach (var label in drawing.Labels)
            if (byEdge.TryGetValue(label.Id, out var r)
                && r.Points.Length > 2 && Carrier(r.Points, label.Box) > 0)
                carriers++;
        return (corners, excess, carriers);
    }

    /// <summary>
    /// The fewest bends a placement between these two boxes admits: 0 in line, else 1
    /// when one end's centre projects past the other's span, else 2.
    /// </summary>
    private static int LeastBends(Box32 a, Box32 b)
    {
        bool Outside(float v, float lo, float size) => v < lo - Eps || v > lo + size + Eps;
        var ax = a.X + a.Width / 2f; var ay = a.Y + a.Height / 2f;
        var bx = b.X + b.Width / 2f; var by = b.Y + b.Height / 2f;
        // When the centres share a row or a column, within Eps, a straight route is possible.
        if (MathF.Abs(ax - bx) < Eps || MathF.Abs(ay - by) < Eps) return 0;
        // One bend fits when b's centre lies beyond a's horizontal span and a's centre lies beyond
        // b's vertical span. The elbow point (bx, ay) then sits outside both boxes.
        if (Outside(bx, a.X, a.Width) && Outside(ay, b.Y, b.Height)) return 1;
        if (Outside(ax, b.X, b.Width) && Outside(by, a.Y, a.Height)) return 1;
        return 2;
    }

    /// <summary>
    /// The index of the first polyline segment that runs through the box, or -1 when
    /// none does.
    /// </summary>
    private static int Carrier(ImmutableArray<ValueTuple<float, float>> points, Box32 box)
    {
        for (int i = 0; i + 1 < points.Length; i++)
        {
            var p = points[i];
            var q = points[i + 1];
            // A segment with equal y counts as horizontal, and any other segment is treated as
            // vertical. Diagonal segments are therefore measured against the x axis.
            bool horizontal = p.Item2 == q.Item2;
            float at = horizontal ? p.Item2 : p.Item1;
            float crossLo = horizontal ? box.Y : box.X;
            float crossHi = horizontal ? box.Y + box.Height : box.X + box.Width;
            float alongLo = horizontal ? box.X : box.Y;
            float alongHi = horizontal ? box.X + box.Width : box.Y + box.Height;
            float from = horizontal ? Math.Min(p.Item1, q.Item1) : Math.Min(p.Item2, q.Item2);
            float to = horizontal ? Math.Max(p.Item1, q.Item1) : Math.Max(p.Item2, q.Item2);
            // The overlap along the segment must be strictly positive, so a segment that only
            // touches the box's edge end-on does not carry it. The cross test is inclusive, so a
            // segment lying on the box border does count.
            if (at >= crossLo && at <= crossHi && Math.Max(from, alongLo) < Math.Min(to, alongHi))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// How many forward pairs lie against the flow: pairs in one recorded fold band,
    /// lane column or free-placement run whose sign is negative.
    /// </summary>
    public static int AgainstReading(MaterializedDrawing drawing,
        IEnumerable<(NodeId From, NodeId To)> forward, FlowDirection direction)
        => AgainstReading(drawing, forward, direction, false);

    /// <summary>
    /// The same count; with <paramref name="byGeometry"/> a pair not already counted also
    /// counts when one of its drawn routes travels against the expected sign. With
    /// <paramref name="kinds"/> on a drawing without lanes, negative bands that are steered
    /// (horizontal fold bands, turned runs) are left to the route check.
    /// </summary>
    public static int AgainstReading(MaterializedDrawing drawing,
        IEnumerable<(NodeId From, NodeId To)> forward, FlowDirection direction, bool byGeometry,
        bool kinds = false)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(forward);
        var g = JsonNode.Parse(drawing.GeometryJson)!.AsObject();
        // Records nested under uniformScale.drawing take over from the top level completely; the
        // outer record is not read at all when the inner one exists.
        var inner = g["uniformScale"]?["drawing"]?.AsObject() ?? g;
        var bandOf = new Dictionary<string, (string Band, int Sign)>(StringComparer.Ordinal);
        // The steered set exists only when kinds is asked for and the drawing has no lanes.
        // Otherwise it stays null, and every negative band counts directly.
        HashSet<string>? steered = kinds && drawing.Lanes.IsDefaultOrEmpty
            ? new HashSet<string>(StringComparer.Ordinal) : null;
        foreach (var key in new[] { "fold", "lanedFold" })
        {
            foreach (JsonNode band in inner[key]?["bands"]?.AsArray() ?? new JsonArray())
            {
                var label = key + ":" + (int)band!["index"]!;
                // Fold bands count as steered only under a horizontal flow. In a vertical flow a
                // negative fold band always counts against.
                if (steered != null && key == "fold" && direction is FlowDirection.LeftRight or FlowDirection.RightLeft)
                    steered.Add(label);
                foreach (JsonNode node in band["nodes"]?.AsArray() ?? new JsonArray())
                    bandOf[(string)node!] = (label, (int)band["sign"]!);
            }
        }
        // Lane columns: each column is a band with its own flow sign.
        foreach (JsonNode column in inner["laneColumns"]?["columns"]?.AsArray() ?? new JsonArray())
            foreach (JsonNode member in column["members"]?.AsArray() ?? new JsonArray())
                bandOf[(string)member!] = ("column:" + (string)column["lane"]! + ":" + (int)column["index"]!,
                    (int)column["sign"]!);
        // Free placement's runs: same shape, the run id the band label.
        foreach (JsonNode run in inner["freePlacement"]?["runs"]?.AsArray() ?? new JsonArray())
        {
            var bandKey = "run:" + (string)run!["runId"]!;
            var dir = (string)run["direction"]!;
            if (steered != null && TurnedAsRow(dir, direction))
                steered.Add(bandKey);
            foreach (JsonNode member in run["members"]?.AsArray() ?? new JsonArray())
                bandOf[(string)member!] = (bandKey, RunSign(dir, direction));
        }
        int against = 0;
        Dictionary<ValueTuple<string, string>, List<DrawnRoute32>>? byPair = null;
        if (byGeometry)
        {
            byPair = new Dictionary<ValueTuple<string, string>, List<DrawnRoute32>>();
            foreach (DrawnRoute32 route in drawing.Routes)
            {
                // Routes are keyed by ordered (From, To), so a route drawn in the opposite
                // direction does not match the forward pair.
                if (!byPair.TryGetValue((route.From.Value, route.To.Value), out var bends))
                    byPair[(route.From.Value, route.To.Value)] = bends = [];
                bends.Add(route);
            }
        }
        bool flowIsY = direction is FlowDirection.TopDown or FlowDirection.BottomUp;
        int expected = direction is FlowDirection.TopDown or FlowDirection.LeftRight ? 1 : -1;
        foreach (var (v, w) in forward)
        {
            bool hasV = bandOf.TryGetValue(v.Value, out var bv);
            bool hasW = bandOf.TryGetValue(w.Value, out var bw);
            bool same = hasV && hasW && string.Equals(bv.Band, bw.Band, StringComparison.Ordinal);
            if (same && bv.Sign < 0)
            {
                // A steered negative band is not counted here. It falls through to the route check
                // below, which applies only when byGeometry is set.
                if (steered?.Contains(bv.Band) != true) { against++; continue; }
            }
            // Pairs with one end banded and the other not are never checked by geometry.
            if (byPair != null && hasV == hasW)
            {
                if (!hasV || same)
                {
                    // Inside a negative band the expected travel direction flips, so a route that
                    // follows the band's own sign is not counted.
                    var sign = expected * (same ? bv.Sign : 1);
                    if (byPair.TryGetValue((v.Value, w.Value), out var bends))
                        foreach (var route in bends)
                            if (TravelsAgainst(route.Points, flowIsY, sign)) { against++; break; }
                }
            }
        }
        return against;
    }

    /// <summary>
    /// Whether the drawing reads against the stated flow direction.
    /// </summary>
    public static bool ReadsAgainst(MaterializedDrawing drawing,
        IEnumerable<(NodeId From, NodeId To)> forward, FlowDirection direction)
        => Orientation(drawing, forward, direction).Item1;

    /// <summary>
    /// The orientation verdict together with the number of source nodes placed more than
    /// a quarter of the way down the flow.
    /// </summary>
    public static (bool Reads, int OrderScore) Orientation(MaterializedDrawing drawing,
        IEnumerable<(NodeId From, NodeId To)> forward, FlowDirection direction)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(forward);
        var drawn = drawing.Nodes;
        int n = drawn.Length;
        if (n == 0) return (false, 0);
        bool y = direction is FlowDirection.TopDown or FlowDirection.BottomUp;
        double sign = direction is FlowDirection.TopDown or FlowDirection.LeftRight ? 1d : -1d;
        var ids = new Dictionary<string, int>(n, StringComparer.Ordinal);
        var cx = new double[n];
        var cy = new double[n];
        for (int i = 0; i < n; i++)
        {
            var box = drawn[i].Box;
            ids[drawn[i].Id.Value] = i;
            cx[i] = box.X + box.Width / 2d;
            cy[i] = box.Y + box.Height / 2d;
        }
        var rel = new double[n];
        for (int i = 0; i < n; i++) rel[i] = sign * (y ? cy[i] : cx[i]);
        var edges = new List<(int, int)>();
        foreach (var (v, w) in forward)
            if (ids.TryGetValue(v.Value, out int s) && ids.TryGetValue(w.Value, out int t) && s != t)
                edges.Add((s, t));
        // Forward pairs along, against or across the flow.
        int agree = 0, contrary = 0, neutral = 0;
        foreach (var (s, t) in edges)
        {
            double d = rel[t] - rel[s];
            // A difference of 1 px or less either way counts as neutral, not as agreement or
            // contradiction.
            if (d > 1d) agree++;
            else if (d < -1d) contrary++;
            else neutral++;
        }
        // Depth: longest forward path from the root nodes.
        var children = new List<int>[n];
        for (int i = 0; i < n; i++) children[i] = [];
        var indegree = new int[n];
        var hasIn = new bool[n];
        var hasOut = new bool[n];
        foreach (var (s, t) in edges)
        {
            children[s].Add(t);
            indegree[t]++;
            hasIn[t] = true;
            hasOut[s] = true;
        }
        var depth = new int[n];
        var queue = new Queue<int>();
        for (int i = 0; i < n; i++)
            if (indegree[i] == 0) queue.Enqueue(i);
        // This is Kahn's order, so depth is the longest path from the indegree-0 nodes. Nodes on a
        // cycle are never dequeued; they keep depth 0 unless a node outside the cycle raised it.
        while (queue.Count > 0)
        {
            int v = queue.Dequeue();
            foreach (int u in children[v])
            {
                depth[u] = Math.Max(depth[u], depth[v] + 1);
                if (--indegree[u] == 0) queue.Enqueue(u);
            }
        }
        // Where the source nodes sit along the flow, 0 at its start and 1 at its end.
        double lo = double.MaxValue, hi = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            lo = Math.Min(lo, rel[i]);
            hi = Math.Max(hi, rel[i]);
        }
        double span = hi - lo;
        double sum = 0d;
        int sources = 0;
        for (int i = 0; i < n; i++)
            if (hasOut[i] && !hasIn[i])
            {
                sum += span > 0d ? (rel[i] - lo) / span : 0d;
                sources++;
            }
        // Rounding to two places before the > 0.5 test means a mean of 0.504 reads as 0.5 and
        // passes.
        double sourceMean = sources > 0 ? Math.Round(sum / sources, 2, MidpointRounding.ToEven) : 0d;
        FlowDirection[] readings = [FlowDirection.TopDown, FlowDirection.BottomUp, FlowDirection.LeftRight, FlowDirection.RightLeft];
        // Monotonicity of position against depth (Kendall τ-b).
        double Kendall(double[] values)
        {
            long concordant = 0, discordant = 0, depthTies = 0, valueTies = 0;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    double dd = depth[i] - depth[j];
                    double dv = values[i] - values[j];
                    // Pairs tied on both depth and position count in neither tie term, as tau-b
                    // requires.
                    if (dd == 0d && dv == 0d) continue;
                    if (dd == 0d) depthTies++;
                    else if (dv == 0d) valueTies++;
                    else if (dd > 0d == dv > 0d) concordant++;
                    else discordant++;
                }
            double denominator = Math.Sqrt((double)(concordant + discordant + depthTies)
                                           * (concordant + discordant + valueTies));
            // With no usable pairs, for example a single node or all ties, tau defaults to 1,
            // meaning full agreement.
            return denominator > 0d ? (concordant - discordant) / denominator : 1d;
        }
        var tauY = Kendall(cy);
        var tauX = Kendall(cx);
        double Tau(FlowDirection d) => d switch
        {
            FlowDirection.TopDown => tauY, FlowDirection.BottomUp => -tauY,
            FlowDirection.LeftRight => tauX, _ => -tauX,
        };
        double own = Math.Round(Tau(direction), 2, MidpointRounding.ToEven);
        var best = direction;
        // The candidates are compared at six places so that float noise cannot make an equal
        // direction win. Ties keep the stated direction because it is seeded first and only a
        // strictly greater score replaces it.
        double bestScore = Math.Round(Tau(direction), 6, MidpointRounding.ToEven);
        foreach (var q in readings)
        {
            double s = Math.Round(Tau(q), 6, MidpointRounding.ToEven);
            if (s > bestScore) { best = q; bestScore = s; }
        }
        int late = 0;
        for (int i = 0; i < n; i++)
            if (hasOut[i] && !hasIn[i] && span > 0d && (rel[i] - lo) / span > 0.25) late++;
        bool turned = (best is FlowDirection.TopDown or FlowDirection.BottomUp) != y;
        bool reads;
        // The detailed test is tried only for drawings that already look well oriented: a positive
        // own tau, at least 40% of pairs agreeing, sources in the first half of the flow, and no
        // free run across the flow. Any other drawing reads against at once.
        if (own > 0d && contrary <= agree && agree * 10 >= (agree + neutral + contrary) * 4
            && !(sourceMean > 0.5) && !FreeRunsAcross(drawing, direction))
        {
            // A well oriented drawing is still judged against only when another direction beats
            // its own tau by at least 0.3, its own tau stays under 0.3 (0.2 or less when lanes
            // exist and the best direction is on the other axis), and more than one pair runs
            // contrary.
            reads = best != direction && Tau(best) - own >= 0.3 && own < 0.3
                && (!(!drawing.Lanes.IsDefaultOrEmpty && turned) || own <= 0.2)
                && contrary > 1;
        }
        else
        {
            reads = true;
        }
        return (reads, late);
    }

    /// <summary>
    /// Whether a free-placement run of more than one member runs neither along nor back
    /// against the flow.
    /// </summary>
    private static bool FreeRunsAcross(MaterializedDrawing drawing, FlowDirection direction)
    {
        var g = JsonNode.Parse(drawing.GeometryJson)!.AsObject();
        var inner = g["uniformScale"]?["drawing"]?.AsObject() ?? g;
        var along = direction switch
        {
            FlowDirection.TopDown => "Down", FlowDirection.BottomUp => "Up",
            FlowDirection.LeftRight => "Right", _ => "Left",
        };
        var back = direction switch
        {
            FlowDirection.TopDown => "Up", FlowDirection.BottomUp => "Down",
            FlowDirection.LeftRight => "Left", _ => "Right",
        };
        foreach (JsonNode run in inner["freePlacement"]?["runs"]?.AsArray() ?? new JsonArray())
        {
            var dir = (string?)run!["direction"];
            // A run whose direction is missing also differs from both strings, so it counts as
            // running across when it has more than one member.
            if (dir != along && dir != back && (run["members"]?.AsArray().Count ?? 0) > 1)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Near misses under 14 px: a first route segment shorter than 14, a route segment
    /// within 14 of a node it does not start or end at, and a label within 14 of a node.
    /// </summary>
    public static int UnderFourteen(MaterializedDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        int n = 0;
        foreach (var route in drawing.Routes)
        {
            var points = route.Points;
            if (points.Length < 2) continue;
            // The first segment's length is measured as the sum of its x and y differences. Every
            // route with two or more points adds at most one to the count here.
            if (Math.Abs(points[1].Item1 - points[0].Item1) + Math.Abs(points[1].Item2 - points[0].Item2) < 14f) n++;
            for (int i = 0; i + 1 < points.Length; i++)
            {
                bool first = i == 0, last = i == points.Length - 2;
                foreach (var node in drawing.Nodes)
                {
                    // The first segment may touch its start node and the last segment its end
                    // node. A route's middle segments, and its last segment near the start node,
                    // can still count as near misses.
                    if (first && node.Id.Equals(route.From)) continue;
                    if (last && node.Id.Equals(route.To)) continue;
                    // The count goes up once per segment and node pair, so a single route that
                    // hugs a node along several segments adds several.
                    if (BoxToSegment(node.Box, points[i], points[i + 1]) < 14f) n++;
                }
            }
        }
        foreach (var label in drawing.Labels)
            foreach (var node in drawing.Nodes)
                if (BoxToBox(label.Box, node.Box) < 14f) n++;
        return n;
    }

    private static float BoxToSegment(Box32 box, ValueTuple<float, float> p, ValueTuple<float, float> q)
    {
        // This is the gap between the box and the segment's bounding box. It is exact for
        // axis-aligned segments and underestimates the distance for diagonal ones.
        float dx = Math.Max(0, Math.Max(box.X - Math.Max(p.Item1, q.Item1),
                                        Math.Min(p.Item1, q.Item1) - (box.X + box.Width)));
        float dy = Math.Max(0, Math.Max(box.Y - Math.Max(p.Item2, q.Item2),
                                        Math.Min(p.Item2, q.Item2) - (box.Y + box.Height)));
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    private static float BoxToBox(Box32 a, Box32 b)
    {
        float dx = Math.Max(0, Math.Max(b.X - (a.X + a.Width), a.X - (b.X + b.Width)));
        float dy = Math.Max(0, Math.Max(b.Y - (a.Y + a.Height), a.Y - (b.Y + b.Height)));
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Whether some segment of the polyline moves against the expected sign along the
    /// flow axis.
    /// </summary>
    private static bool TravelsAgainst(
        ImmutableArray<ValueTuple<float, float>> points, bool flowIsY, int expected)
    {
        for (int i = 0; i + 1 < points.Length; i++)
        {
            float v = flowIsY ? points[i + 1].Item2 - points[i].Item2 : points[i + 1].Item1 - points[i].Item1;
            // Segments with no movement along the flow axis never count against it.
            if (v != 0f && Math.Sign(v) != expected) return true;
        }
        return false;
    }

    /// <summary>
    /// A run direction's sign against the flow: 1 along the flow and for the direction
    /// the flow's cross axis reads as forward, else -1.
    /// </summary>
    private static int RunSign(string run, FlowDirection direction) => (direction, run) switch
    {
        (FlowDirection.TopDown, "Down") or (FlowDirection.BottomUp, "Up")
            or (FlowDirection.LeftRight, "Right") or (FlowDirection.RightLeft, "Left") => 1,
        (FlowDirection.TopDown or FlowDirection.BottomUp, "Right") => 1,
        (FlowDirection.LeftRight or FlowDirection.RightLeft, "Down") => 1,
        _ => -1,
    };

    /// <summary>
    /// The forward edges' ends of an admitted request, returns left out; <c>null</c> when
    /// the structural analysis does not finish.
    /// </summary>
    public static List<(NodeId From, NodeId To)>? ForwardEnds(AdmittedContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var request = context.Request;
        var nodeKeys = request.Nodes.Keys.OrderBy(n => n, NodeId.Ordinal).ToList();
        var edgeEnds = request.Edges.Values.OrderBy(e => e.Id, EdgeId.Ordinal)
            .Select(e => (e.Id, e.From, e.To)).ToList();
        StructuralAnalysis analysis;
        try
        {
            // The budget is a quarter of long.MaxValue, which leaves room for adding to it without
            // overflow. It matches the call in Check, so both see the same returns.
            analysis = StructuralAnalyzer.Analyze(nodeKeys, edgeEnds, new StageBudget(long.MaxValue / 4), () =>
                CurrentGeometry.UpstreamRanks(request));
        }
        catch (StageBudget.StopException)
        {
            return null;
        }

        var returns = analysis.Returns.Select(r => r.Edge).ToHashSet();
        // Edges stay in ordinal Id order, so callers receive a stable sequence.
        return edgeEnds.Where(e => !returns.Contains(e.Id)).Select(e => (e.From, e.To)).ToList();
    }

    /// <summary>
    /// The turned fold bands and free-placement runs of a drawing without lanes, and the
    /// number of bands and runs less one; (0, 0) when the drawing has lanes.
    /// </summary>
    public static ValueTuple<int, int> TurnedRuns(MaterializedDrawing drawing, FlowDirection direction)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        if (!drawing.Lanes.IsDefaultOrEmpty) return (0, 0);
        var g = JsonNode.Parse(drawing.GeometryJson)!.AsObject();
        var inner = g["uniformScale"]?["drawing"]?.AsObject() ?? g;
        int against = 0, total = 0;
        bool across = direction is FlowDirection.LeftRight or FlowDirection.RightLeft;
        foreach (JsonNode band in inner["fold"]?["bands"]?.AsArray() ?? new JsonArray())
        {
            total++;
            // Negative fold bands count as turned only when the flow is horizontal, which matches
            // the steered rule in AgainstReading.
            if (across && (int)band!["sign"]! < 0) against++;
        }
        foreach (JsonNode run in inner["freePlacement"]?["runs"]?.AsArray() ?? new JsonArray())
        {
            total++;
            if (TurnedAsRow((string)run!["direction"]!, direction)) against++;
        }
        // The second value is the number of boundaries between bands and runs. One band or none
        // gives 0.
        return (against, Math.Max(0, total - 1));
    }

    /// <summary>
    /// Whether a run walks against the flow, unless both the flow and the run are
    /// vertical.
    /// </summary>
    public static bool TurnedAsRow(string run, FlowDirection direction)
    {
        bool against = RunSign(run, direction) < 0;
        if (against && (direction is FlowDirection.TopDown or FlowDirection.BottomUp)
            && (run is "Up" or "Down")) against = false;
        return against;
    }

    /// <summary>
    /// Compares two arrangements by their turned runs: 0 at equal counts; with more turned
    /// runs, 1 when the other's bends stay within this one's bends plus the allowance per
    /// turn; with fewer, -1 when this one's bends stay within the other's plus the
    /// allowance per the other's turn; else 0.
    /// </summary>
    public static int CompareTurns(long bends, int turned, int turns,
        long otherBends, int otherTurned, int otherTurns, double allowance)
    {
        if (turned == otherTurned) return 0;
        if (turned > otherTurned)
            return otherBends <= bends + allowance * turns ? 1 : 0;
        return bends <= otherBends + allowance * otherTurns ? -1 : 0;
    }

    /// <summary>
    /// The furthest position along the flow, as a share of the drawing's flow span, of a
    /// node that forward edges enter but do not leave. Null without nodes, without span,
    /// or when no such node exists.
    /// </summary>
    public static double? EndShare(MaterializedDrawing drawing, IEnumerable<(NodeId From, NodeId To)> forward,
        FlowDirection direction)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(forward);
        var drawn = drawing.Nodes;
        int n = drawn.Length;
        if (n == 0) return null;
        bool y = direction is FlowDirection.TopDown or FlowDirection.BottomUp;
        double sign = direction is FlowDirection.TopDown or FlowDirection.LeftRight ? 1d : -1d;
        var ids = new Dictionary<string, int>(n, StringComparer.Ordinal);
        var rel = new double[n];
        double lo = double.MaxValue, hi = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            var box = drawn[i].Box;
            ids[drawn[i].Id.Value] = i;
            rel[i] = sign * (y ? box.Y + box.Height / 2d : box.X + box.Width / 2d);
            lo = Math.Min(lo, rel[i]);
            hi = Math.Max(hi, rel[i]);
        }
        var start = new bool[n];
        var end = new bool[n];
        foreach (var (v, w) in forward)
            if (ids.TryGetValue(v.Value, out int s) && ids.TryGetValue(w.Value, out int t) && s != t)
            {
                end[s] = true;
                start[t] = true;
            }
        double span = hi - lo;
        // When every node has the same flow position the share is undefined, so null is returned
        // instead of dividing by zero.
        if (span <= 0d) return null;
        double? worst = null;
        for (int i = 0; i < n; i++)
            if (start[i] && !end[i])
                worst = Math.Max(worst ?? 0d, (rel[i] - lo) / span);
        return worst;
    }

    /// <summary>
    /// Per drawing: the routes, their total bends, the routes with two or more bends, and
    /// the bends beyond the least each route's endpoints admit.
    /// </summary>
    public static (int Edges, int Bends, int CorneredEdges, int Carriers) BendCounts(MaterializedDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        // The least bend count: 0 in line, else 1.
        var box = new Dictionary<NodeId, Box32>();
        foreach (var node in drawing.Nodes) box[node.Id] = node.Box;
        int edges = 0, bends = 0, cornered = 0, carriers = 0;
        const double eps = 0.5;
        foreach (var route in drawing.Routes)
        {
            // This indexer throws when a route's endpoint has no drawn box.
            var a = box[route.From]; var b = box[route.To];
            double dx = a.X + a.Width / 2d - (b.X + b.Width / 2d), dy = a.Y + a.Height / 2d - (b.Y + b.Height / 2d);
            // The least bend count here never reaches 2, unlike LeastBends, and the in-line test
            // uses a 0.5 tolerance on double centres.
            int least = Math.Abs(dx) < eps || Math.Abs(dy) < eps ? 0 : 1;
            int carried = route.Points.Length - 2;
            edges++;
            bends += carried;
            if (carried >= 2) cornered++;
            // The tuple field named Carriers actually holds these excess bends.
            carriers += Math.Max(0, carried - least);
        }
        return (edges, bends, cornered, carriers);
    }

    private sealed class Reading
    {
        private readonly ScoringRequest _request;
        private readonly Dictionary<NodeId, (float X, float Y, float Width, float Height)> _box = new();
        private readonly Dictionary<EdgeId, DrawnRoute32> _route = new();
        private readonly HashSet<EdgeId> _returns = new();
        private readonly List<RequestEdge> _forward = new();                // returns excluded
        private readonly Dictionary<NodeId, int> _out = new(), _in = new(); // every requested edge
        private readonly Dictionary<NodeId, List<RequestEdge>> _fout = new(), _fin = new();
        // The tree arms decoded off the geometry record.
        private readonly HashSet<string> _tree = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _band = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _bandSize = new(StringComparer.Ordinal);
        private readonly Dictionary<string, PhysicalPlace> _runStart = new(StringComparer.Ordinal);
        private bool _columns;

        public Reading(ScoringRequest request, StructuralAnalysis analysis, MaterializedDrawing drawing)
        {
            _request = request;
            foreach (var node in drawing.Nodes)
                _box[node.Id] = (node.Box.X, node.Box.Y, node.Box.Width, node.Box.Height);
            foreach (var route in drawing.Routes) _route[route.Id] = route;
            foreach (var ret in analysis.Returns) _returns.Add(ret.Edge);
            foreach (var edge in request.Edges.Values.OrderBy(e => e.Id, EdgeId.Ordinal))
            {
                // Degrees count return edges too. A node whose only outgoing edge is a return is
                // therefore not a sink for rules 4c and 5.
                _out[edge.From] = _out.GetValueOrDefault(edge.From) + 1;
                _in[edge.To] = _in.GetValueOrDefault(edge.To) + 1;
                if (_returns.Contains(edge.Id)) continue;
                _forward.Add(edge);
                Add(_fout, edge.From, edge);
                Add(_fin, edge.To, edge);
            }
            // The tree arms and bands live on the geometry record, the inner drawing's
            // record first.
            var g = JsonNode.Parse(drawing.GeometryJson)!.AsObject();
            var inner = g["uniformScale"]?["drawing"]?.AsObject();
            // Tree arms are collected from both records, unlike bands, which come from just one.
            TreeArms(g);
            if (inner != null) TreeArms(inner);
            // The inner record is read first, and the outer record is read only when the inner one
            // has none of the four kinds. Within a record, the first kind found wins: free
            // placement, then fold, then laned fold, then lane columns.
            if (!Records(inner)) Records(g);
        }

        private static void Add(Dictionary<NodeId, List<RequestEdge>> map, NodeId v, RequestEdge e)
        {
            if (!map.TryGetValue(v, out var list)) map[v] = list = [];
            list.Add(e);
        }

        private void TreeArms(JsonObject g) => PlacementRules.TreeArms(g, _tree);

        private bool Records(JsonObject? g)
        {
            if (g == null) return false;
            // Free placement first: its runs, when the drawing drew them.
            if (g["freePlacement"] is JsonObject fp)
            {
                foreach (JsonNode run in fp["runs"]!.AsArray())
                {
                    var label = "r" + (string)run!["runId"]!;
                    var side = (string)run["direction"]! switch { "Down" => PhysicalPlace.Top,
                        "Up" => PhysicalPlace.Bottom, "Right" => PhysicalPlace.Left, _ => PhysicalPlace.Right };
                    foreach (JsonNode member in run["members"]!.AsArray())
                    {
                        Band((string)member!, label);
                        _runStart[(string)member!] = side;
                    }
                }
                return true;
            }
            if (g["fold"] is JsonObject fold)
            {
                foreach (JsonNode band in fold["bands"]!.AsArray())
                    foreach (JsonNode node in band!["nodes"]!.AsArray())
                        Band((string)node!, "b" + ((int)band["index"]!).ToString(CultureInfo.InvariantCulture));
                return true;
            }
            if (g["lanedFold"] is JsonObject laned)
            {
                foreach (JsonNode band in laned["bands"]?.AsArray() ?? new JsonArray())
                    foreach (JsonNode node in (band!["nodes"] ?? band["members"])?.AsArray() ?? new JsonArray())
                        Band((string)node!, "b" + ((int?)band["index"] ?? 0).ToString(CultureInfo.InvariantCulture));
                return true;
            }
            if (g["laneColumns"] is JsonObject columns)
            {
                _columns = true;
                foreach (JsonNode column in columns["columns"]!.AsArray())
                    foreach (JsonNode member in column!["members"]!.AsArray())
                        Band((string)member!, (string)column["lane"]! + "/"
                            + ((int)column["index"]!).ToString(CultureInfo.InvariantCulture));
                return true;
            }
            return false;
        }

        private void Band(string node, string band)
        {
            _band[node] = band;
            _bandSize[band] = _bandSize.GetValueOrDefault(band) + 1;
        }

        private string? BandOf(NodeId v) => _band.TryGetValue(v.Value, out var b) ? b : null;

        /// <summary>A drawn edge's bends: its polyline's inner points.</summary>
        private int Bends(EdgeId e) => _route[e].Points.Length - 2;

        private bool Drawn(EdgeId e) => _route.ContainsKey(e);

        private (float X, float Y) Centre(NodeId v)
            => (_box[v].X + _box[v].Width / 2f, _box[v].Y + _box[v].Height / 2f);

        public PlacementCheck Count()
        {
            var counts = ImmutableArray.CreateBuilder<PlacementCount>();
            counts.Add(ChainLinks());
            (var decisions, var rule1b) = Decisions();
            counts.Add(decisions);
            counts.Add(rule1b);
            counts.Add(Splits());
            counts.Add(ReturnsOverMinimum());
            (var starts, var ends, var turns) = StartsAndEnds();
            counts.Add(starts);
            counts.Add(ends);
            counts.Add(turns);
            counts.Add(Corners());
            counts.Add(NearAligned());
            return new PlacementCheck(Version, counts.ToImmutable());
        }

        /// <summary>
        /// <b>Rule 0</b>: drawn forward chain links (out-degree one at the source, in-degree
        /// one at the target) that bend. A single bend across lanes and up to two bends
        /// between different bands are excused, except into a lone sink band.
        /// </summary>
        private PlacementCount ChainLinks()
        {
            int hits = 0;
            var offenders = new List<string>();
            foreach (var e in _forward)
            {
                // A chain link needs out-degree 1 and in-degree 1 over all edges, including
                // returns, while only forward edges are examined.
                if (_out.GetValueOrDefault(e.From) != 1 || _in.GetValueOrDefault(e.To) != 1) continue;
                if (!Drawn(e.Id)) continue;
                // Every drawn chain link counts as examined, even straight ones that cannot
                // offend.
                hits++;
                int bends = Bends(e.Id);
                if (bends == 0) continue;
                var fromBand = BandOf(e.From);
                var toBand = BandOf(e.To);
                bool cross = !Equals(_request.Nodes[e.From].Lane, _request.Nodes[e.To].Lane);
                bool inBand = fromBand != null && toBand != null && fromBand != toBand;
                // A band change into a sink that is the only node in its band never gets the
                // two-bend excuse.
                bool onlyEntry = inBand && _bandSize.GetValueOrDefault(toBand!) == 1
                    && _out.GetValueOrDefault(e.To) == 0;
                // A lane switch may take one bend; a band change may take two unless it
                // enters a single-node band with no way out.
                if (cross && bends == 1) continue;
                if (inBand && bends <= 2 && !onlyEntry) continue;
                offenders.Add(e.Id.Value);
            }
            return new PlacementCount("0", offenders.Count, hits, [.. offenders]);
        }

        /// <summary>
        /// <b>Rule 1a</b>: a computation node with drawn forward out-edges routes at least
        /// one of them without a bend. <b>Rule 1b</b>: each such edge leaves on a side
        /// facing its target.
        /// </summary>
        private (PlacementCount Routing, PlacementCount Direction) Decisions()
        {
            int hits = 0, dirHits = 0;
            var offenders = new List<string>();
            var dirOffenders = new List<string>();
            // Iterate the ids sorted so the offender lists are deterministic.
            foreach (var node in _request.Nodes.Values.OrderBy(n => n.Id, NodeId.Ordinal))
            {
                // Kind "2" is compared as a raw string.
                if (node.Kind != "2" || !_box.ContainsKey(node.Id)) continue;
                var outs = _fout.GetValueOrDefault(node.Id)?.Where(e => Drawn(e.Id)).ToList() ?? [];
                if (outs.Count == 0) continue;
                hits++;
                if (outs.All(e => Bends(e.Id) > 0)) offenders.Add(node.Id.Value);
                var (cx, cy) = Centre(node.Id);
                foreach (var e in outs)
                {
                    dirHits++;
                    var (ox, oy) = Outward(_route[e.Id].FromSide);
                    var (tx, ty) = Centre(e.To);
                    // Attaching on a side whose outward normal points more than Eps away from the
                    // target's centre is the offence. A side perpendicular to the target is
                    // allowed.
                    if ((tx - cx) * ox + (ty - cy) * oy < -Eps) dirOffenders.Add(e.Id.Value);
                }
            }
            return (new PlacementCount("1a", offenders.Count, hits, [.. offenders]),
                    new PlacementCount("1b", dirOffenders.Count, dirHits, [.. dirOffenders]));
        }

        /// <summary>
        /// <b>Rule 2</b>: a computation node with two or more drawn forward out-edges whose
        /// branches meet again: the branches' cross-axis order at the departure must not
        /// invert against their order where they arrive at the nearest common node.
        /// </summary>
        private PlacementCount Splits()
        {
            int hits = 0;
            var offenders = new List<string>();
            var flow = _request.Map.Direction;
            bool alongY = flow is FlowDirection.TopDown or FlowDirection.BottomUp;
            // Iterate the ids sorted so the offender list is deterministic.
            foreach (var u in _request.Nodes.Values.OrderBy(n => n.Id, NodeId.Ordinal))
            {
                var edges = _fout.GetValueOrDefault(u.Id)?.Where(e => Drawn(e.Id) && _box.ContainsKey(e.To))
                    .ToList() ?? [];
                if (u.Kind != "2" || edges.Count < 2) continue;
                // Distances starts at each branch target, so a common node is one reachable from
                // every target along drawn forward edges. One target reaching the other also
                // counts.
                var dist = edges.Select(e => Distances(e.To)).ToList();
                NodeId? latest = null;
                int best = int.MaxValue;
                // The common node with the least summed distance from all targets.
                foreach (var v in dist[0].Keys.OrderBy(v => v, NodeId.Ordinal))
                {
                    if (dist.Any(d => !d.ContainsKey(v))) continue;
                    int sum = dist.Sum(d => d[v].Distance);
                    // Ties keep the ordinally first node because only a strictly smaller sum
                    // replaces the current best.
                    if (sum < best) { best = sum; latest = v; }
                }
                if (latest == null) continue;
                hits++;
                var v0 = latest;
                var ranks = edges.Select(e => alongY ? Centre(e.To).Item1 : Centre(e.To).Item2).ToList();
                var switches = dist.Select(d => d[v0].Via).ToList();
                // A branch whose target is itself the meeting node has no last edge, so its
                // arrival is that node's centre.
                var arrival = switches.Select(via => via == null ? (alongY ? Centre(v0).Item1 : Centre(v0).Item2)
                                                                 : Arrive(via, alongY)).ToList();
                bool wrapped = false;
                for (int i = 0; i < edges.Count && !wrapped; i++)
                    for (int j = i + 1; j < edges.Count && !wrapped; j++)
                        wrapped = (ranks[i] - ranks[j]) * (arrival[i] - arrival[j]) < -Eps;
                if (wrapped) offenders.Add(u.Id.Value);
            }
            return new PlacementCount("2", offenders.Count, hits, [.. offenders]);
        }

        /// <summary>
        /// Where an edge's route arrives on the cross axis: its polyline's last point.
        /// </summary>
        private float Arrive(EdgeId e, bool alongY)
        {
            var points = _route[e].Points;
            var p = points[^1];
            return alongY ? p.Item1 : p.Item2;
        }

        /// <summary>
        /// Shortest drawn forward distance to every node reachable from
        /// <paramref name="from"/>, with the last edge of that path.
        /// </summary>
        private Dictionary<NodeId, (int Distance, EdgeId? Via)> Distances(NodeId from)
        {
            var found = new Dictionary<NodeId, (int, EdgeId?)> { [from] = (0, null) };
            var queue = new Queue<NodeId>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                var v = queue.Dequeue();
                foreach (var e in _fout.GetValueOrDefault(v) ?? [])
                {
                    if (found.ContainsKey(e.To) || !Drawn(e.Id)) continue;
                    // Breadth-first search gives hop counts, not drawn lengths. Via is the last
                    // edge on the first shortest path found, and edges are taken in insertion
                    // order.
                    found[e.To] = (found[v].Item1 + 1, e.Id);
                    queue.Enqueue(e.To);
                }
            }
            return found;
        }

        /// <summary>
        /// <b>Rule 3</b>: a drawn return edge bends more than the least its boxes admit;
        /// boxes in line admit two when a parallel edge joins the same pair or another box
        /// blocks the straight line between their centres.
        /// </summary>
        private PlacementCount ReturnsOverMinimum()
        {
            int hits = 0;
            var offenders = new List<string>();
            foreach (var e in _request.Edges.Values.OrderBy(e => e.Id, EdgeId.Ordinal))
            {
                // Self-loops are not examined, since LeastBends has no meaning for a single box.
                if (!_returns.Contains(e.Id) || !Drawn(e.Id) || e.From.Equals(e.To)) continue;
                hits++;
                int floor = LeastBends(_box[e.From], _box[e.To]);
                // Boxes in line get a floor of two bends when a straight return would overlap a
                // parallel edge or cross another box.
                if (floor == 0 && (HasParallelPair(e) || BlockedByBox(e))) floor = 2;
                if (Bends(e.Id) > floor) offenders.Add(e.Id.Value);
            }
            return new PlacementCount("3", offenders.Count, hits, [.. offenders]);
        }

        private bool HasParallelPair(RequestEdge e) => _request.Edges.Values.Any(o => !o.Id.Equals(e.Id)
            && (o.From.Equals(e.From) && o.To.Equals(e.To) || o.From.Equals(e.To) && o.To.Equals(e.From)));

        private bool BlockedByBox(RequestEdge e)
        {
            var p = Centre(e.From);
            var q = Centre(e.To);
            return _box.Any(b => !b.Key.Equals(e.From) && !b.Key.Equals(e.To) && SegmentHitsBox(p, q, b.Value));
        }

        /// <summary>
        /// <b>Rules 4a–4c</b>: for each drawn node without incoming edges — 4a: its drawn
        /// forward out-edges (tree arms excepted) run without a bend, or with one bend into
        /// another lane; 4b: a single out-edge into a node of the same lane and band enters
        /// it on the flow's start side (a run's start side for run members), unless another
        /// edge takes that side. 4c: a sink alone in its band, entered only from other bands.
        /// </summary>
        private (PlacementCount Starts, PlacementCount Ends, PlacementCount Turns) StartsAndEnds()
        {
            int startHits = 0, endHits = 0, turnHits = 0;
            var startOffenders = new List<string>();
            var endOffenders = new List<string>();
            var turnOffenders = new List<string>();
            var entrance = FlowStart(_request.Map.Direction);
            foreach (var node in _request.Nodes.Values.OrderBy(n => n.Id, NodeId.Ordinal))
            {
                var v = node.Id;
                // Only nodes with no incoming edge at all, returns included, are treated as
                // starts.
                if (_in.GetValueOrDefault(v) > 0 || !_box.ContainsKey(v)) continue;
                var outs = _fout.GetValueOrDefault(v)?.Where(e => Drawn(e.Id)).ToList() ?? [];
                foreach (var e in outs)
                {
                    if (_tree.Contains(e.Id.Value)) continue;
                    startHits++;
                    int bends = Bends(e.Id);
                    if (bends <= 0) continue;
                    // Exactly one bend is excused only when the edge enters a different lane.
                    if (bends != 1 || Equals(node.Lane, _request.Nodes[e.To].Lane))
                        startOffenders.Add(e.Id.Value);
                }
                if (outs.Count != 1) continue;
                endHits++;
                var edge = outs[0];
                var target = edge.To;
                // 4b is examined for every node with exactly one drawn out-edge, but offends only
                // within the same lane and band. A node without a band equals a target without a
                // band, because null equals null.
                if (!Equals(node.Lane, _request.Nodes[target].Lane) || BandOf(v) != BandOf(target)) continue;
                var side = _runStart.TryGetValue(target.Value, out var run) ? run : entrance;
                // Another drawn edge already entering on the wanted side excuses this one.
                bool coverage = _fin.GetValueOrDefault(target)?.Any(e =>
                    !e.Id.Equals(edge.Id) && Drawn(e.Id) && _route[e.Id].ToSide == side) ?? false;
                if (_route[edge.Id].ToSide != side && !coverage) endOffenders.Add(edge.Id.Value);
            }
            // 4c: none under lane columns.
            if (_band.Count > 0 && !_columns)
                foreach (var node in _request.Nodes.Values.OrderBy(n => n.Id, NodeId.Ordinal))
                {
                    var v = node.Id;
                    if (_out.GetValueOrDefault(v) > 0 || !_box.ContainsKey(v) || _in.GetValueOrDefault(v) == 0) continue;
                    turnHits++;
                    var band = BandOf(v);
                    var fromRanks = _forward.Where(e => e.To.Equals(v)).Select(e => e.From).ToList();
                    // A sink without a band, or one fed from inside its own band, never offends.
                    if (band != null && _bandSize.GetValueOrDefault(band) == 1 && fromRanks.Count > 0
                        && fromRanks.All(p => BandOf(p) != band))
                        turnOffenders.Add(v.Value);
                }
            return (new PlacementCount("4a", startOffenders.Count, startHits, [.. startOffenders]),
                    new PlacementCount("4b", endOffenders.Count, endHits, [.. endOffenders]),
                    new PlacementCount("4c", turnOffenders.Count, turnHits, [.. turnOffenders]));
        }

        /// <summary>
        /// <b>Rule 5</b>: a drawn source or sink (not both) must have no other node lying
        /// diagonally beyond it in the quadrant the flow direction assigns to it.
        /// </summary>
        private PlacementCount Corners()
        {
            float a, b;
            switch (_request.Map.Direction)
            {
                case FlowDirection.BottomUp: (a, b) = (-1f, 1f); break;
                case FlowDirection.RightLeft: (a, b) = (1f, -1f); break;
                // Down and Right share the default signs. The quadrant for a sink mirrors the one
                // for a source.
                default: (a, b) = (-1f, -1f); break;
            }
            int hits = 0;
            var offenders = new List<string>();
            foreach (var node in _request.Nodes.Values.OrderBy(n => n.Id, NodeId.Ordinal))
            {
                var v = node.Id;
                if (!_box.ContainsKey(v)) continue;
                bool isOut = _out.GetValueOrDefault(v) == 0, isIn = _in.GetValueOrDefault(v) == 0;
                // Isolated nodes, which are both source and sink, and nodes that are neither are
                // skipped.
                if (isIn == isOut) continue;
                hits++;
                float sx = isIn ? a : -a, sy = isIn ? b : -b;
                var (cx, cy) = Centre(v);
                bool overhang = _box.Keys.Any(o => !o.Equals(v)
                    && (Centre(o).X - cx) * sx > Eps && (Centre(o).Y - cy) * sy > Eps);
                if (overhang) offenders.Add(v.Value);
            }
            return new PlacementCount("5", offenders.Count, hits, [.. offenders]);
        }

        /// <summary>
        /// <b>Rule 6</b>: a route between boxes that overlap across their main axis, with
        /// centres 7 to 21 px apart across it and a clear straight line between them, is
        /// drawn with two or more bends although the facing sides carry no other attachment.
        /// Tree arms are left out.
        /// </summary>
        private PlacementCount NearAligned()
        {
            var attach = new Dictionary<(NodeId, PhysicalPlace), int>();
            foreach (var route in _route.Values)
            {
                // Attachments are counted from every drawn route, tree arms included, so tree arms
                // still block the facing sides.
                attach[(route.From, route.FromSide)] = attach.GetValueOrDefault((route.From, route.FromSide)) + 1;
                attach[(route.To, route.ToSide)] = attach.GetValueOrDefault((route.To, route.ToSide)) + 1;
            }
            int hits = 0;
            var offenders = new List<string>();
            foreach (var route in _route.Values.OrderBy(r => r.Id, EdgeId.Ordinal))
            {
                if (route.From.Equals(route.To) || _tree.Contains(route.Id.Value)) continue;
                hits++;
                var (bx, by, w, h) = _box[route.From];
                var (jx, jy, jw, jh) = _box[route.To];
                var from = Centre(route.From);
                var to = Centre(route.To);
                // A route whose centres are equally far apart on both axes is treated as vertical.
                bool vert = MathF.Abs(to.Y - from.Y) >= MathF.Abs(to.X - from.X);
                float lo = vert ? MathF.Min(bx + w, jx + jw) - MathF.Max(bx, jx) : MathF.Min(by + h, jy + jh) - MathF.Max(by, jy);
                float offset = vert ? MathF.Abs(from.X - to.X) : MathF.Abs(from.Y - to.Y);
                PhysicalPlace wanted, other;
                if (vert)
                {
                    (wanted, other) = to.Y > from.Y ? (PhysicalPlace.Bottom, PhysicalPlace.Top) : (PhysicalPlace.Top, PhysicalPlace.Bottom);
                }
                else
                {
                    (wanted, other) = to.X > from.X ? (PhysicalPlace.Right, PhysicalPlace.Left) : (PhysicalPlace.Left, PhysicalPlace.Right);
                }
                // Boxes that do not overlap across the main axis are still counted as examined,
                // but they can never offend.
                if (lo <= Eps) continue;
                if (route.Points.Length - 2 >= 2 && offset >= 7f && offset <= 21f
                    && !_box.Any(o => !o.Key.Equals(route.From) && !o.Key.Equals(route.To)
                                      && SegmentHitsBox(from, to, o.Value)))
                {
                    // Other attachments on the facing sides, this route's own left out.
                    var shared = attach.GetValueOrDefault((route.From, wanted))
                               + attach.GetValueOrDefault((route.To, other))
                               - (route.FromSide == wanted ? 1 : 0) - (route.ToSide == other ? 1 : 0);
                    if (shared <= 0) offenders.Add(route.Id.Value);
                }
            }
            return new PlacementCount("6", offenders.Count, hits, [.. offenders]);
        }

        /// <summary>The flow's source side, in physical terms.</summary>
        private static PhysicalPlace FlowStart(FlowDirection d) => d switch
        {
            FlowDirection.TopDown => PhysicalPlace.Top,
            FlowDirection.BottomUp => PhysicalPlace.Bottom,
            FlowDirection.LeftRight => PhysicalPlace.Left,
            _ => PhysicalPlace.Right,
        };

        /// <summary>A side's outward unit vector (screen coordinates, y down).</summary>
        private static (float, float) Outward(PhysicalPlace p) => p switch
        {
            PhysicalPlace.Left => (-1f, 0f),
            PhysicalPlace.Right => (1f, 0f),
            PhysicalPlace.Top => (0f, -1f),
            _ => (0f, 1f),
        };

        /// <summary>
        /// 0 when the boxes' centres share a row or column (straight line), 1 when one
        /// end's centre projects past the other's span (one corner), else 2.
        /// </summary>
        private static int LeastBends((float X, float Y, float Width, float Height) a,
            (float X, float Y, float Width, float Height) b)
        {
            bool Outside(float v, float lo, float size) => v < lo - Eps || v > lo + size + Eps;
            var ax = a.X + a.Width / 2f; var ay = a.Y + a.Height / 2f;
            var bx = b.X + b.Width / 2f; var by = b.Y + b.Height / 2f;
            if (MathF.Abs(ax - bx) < Eps || MathF.Abs(ay - by) < Eps) return 0;
            if (Outside(bx, a.X, a.Width) && Outside(ay, b.Y, b.Height)) return 1;
            if (Outside(ax, b.X, b.Width) && Outside(by, a.Y, a.Height)) return 1;
            return 2;
        }

        /// <summary>Segment/box crossing by slab clipping (a grazing corner counts).</summary>
        private static bool SegmentHitsBox(ValueTuple<float, float> p, ValueTuple<float, float> q,
            ValueTuple<float, float, float, float> box)
        {
            double x0 = p.Item1, y0 = p.Item2, dx = q.Item1 - p.Item1, dy = q.Item2 - p.Item2;
            double t0 = 0, t1 = 1;
            // Box components are X, Y, Width, Height in that order.
            foreach (var (p2, q2) in new[] {
                (-dx, x0 - box.Item1), (dx, box.Item1 + box.Item3 - x0),
                (-dy, y0 - box.Item2), (dy, box.Item2 + box.Item4 - y0) })
            {
                // A segment parallel to this slab misses the box only when it starts outside the
                // slab. A q2 of exactly 0 lies on the border and counts as a hit.
                if (Math.Abs(p2) < 1e-12) { if (q2 < 0) return false; continue; }
                double r = q2 / p2;
                if (p2 < 0) { if (r > t1) return false; t0 = Math.Max(t0, r); }
                else { if (r < t0) return false; t1 = Math.Min(t1, r); }
            }
            // Equal entry and exit values mean the segment grazes a corner, and that counts as a
            // hit.
            return t0 <= t1;
        }
    }
}
