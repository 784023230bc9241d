/*
 * Holds the record types and the multiway split machinery. MultiwayRecord turns the member routes
 * into exact Dyadic paths and compares every pair to find where they part. From those split points
 * it fixes each member's last shared point, then walks each path up to that point, cutting it at
 * leg ends and split distances into shared segments. Distances along a path are summed as |dx| +
 * |dy| per leg, which is the leg length for axis-parallel legs. MultiwayMembers and
 * MultiwayPartitions write the multiway members of the JSON.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class Materializer
{
    /// <summary>
    /// A junction names its member and the side it leaves toward. A segment's First and Last are
    /// 1-based member indices. SplitPoints stays default unless MultiwayRecord sets it.
    /// </summary>
    internal sealed record TreeRecord32(
        TreeChoice Tree,
        ImmutableArray<(string Id, (float X, float Y) At, EdgeId Member, string Approach)> Junctions,
        ImmutableArray<(string Id, (float X, float Y) A, (float X, float Y) B, int First, int Last)> Segments)
    {
        public ImmutableArray<MultiwaySplitPoint32> SplitPoints { get; init; }
    }

    /// <summary>
    /// One split point with the side it is entered from and, for each outgoing side, the first and
    /// last 1-based member that leaves that way.
    /// </summary>
    internal sealed class MultiwaySplitPoint32(string id, (float X, float Y) at, string incoming, ImmutableArray<(string Side, int First, int Last)> arms)
    {
        public string Id { get; } = id;
        public (float X, float Y) At { get; } = at;
        public string In { get; } = incoming;
        public ImmutableArray<(string Side, int First, int Last)> Arms { get; } = arms;
    }

    private static void MultiwayMembers(Utf8JsonWriter w, TreeRecord32 t)
    {
        Str(w, "family", "multiway-split/1");
        // A null topology is written as an empty string; lastResort is written only when set.
        Str(w, "topology", t.Tree.Topology ?? "");
        var lastResort = t.Tree.LastResort;
        if (lastResort != null)
        {
            Str(w, "lastResort", lastResort);
        }

        Str(w, "trackFamily", "multiway-tracks/1");
        w.WriteStartArray("splitPoints");
        // A default SplitPoints array, as on records from builders other than MultiwayRecord, is
        // written as an empty array.
        foreach (var p in t.SplitPoints.IsDefault ? ImmutableArray<MultiwaySplitPoint32>.Empty : t.SplitPoints)
        {
            w.WriteStartObject();
            Str(w, "pointId", p.Id);
            Point(w, "point", p.At);
            Str(w, "in", p.In);
            w.WriteStartArray("arms");
            foreach (var (side, first, last) in p.Arms)
            {
                w.WriteStartObject();
                Str(w, "side", side);
                w.WriteNumber("first", first);
                w.WriteNumber("last", last);
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    private static void MultiwayPartitions(Utf8JsonWriter w, Candidate c, ImmutableArray<DrawnRoute32> routes, ImmutableArray<DrawnLabel32> labels)
    {
        w.WriteStartArray("multiwayPartitions");
        foreach (var p in c.MultiwayPartitions)
        {
            w.WriteStartObject();
            Str(w, "family", "multiway-partition/1");
            Str(w, "decisionId", p.Decision.Value);
            w.WriteStartArray("branches");
            foreach (var branch in p.Branches)
            {
                // First throws if a branch edge has no drawn route. The label is the edge id only
                // when a drawn label exists for it, with no caption fallback.
                var route = routes.First(q => q.Id.Equals(branch.Edge));
                bool tree = p.Sites.Any(s => s.Tree && s.Site == branch.Site);
                w.WriteStartObject();
                Str(w, "edgeId", branch.Edge.Value);
                Str(w, "nodeId", route.To.Value);
                Str(w, "site", branch.Site.ToString());
                if (tree)
                {
                    Str(w, "treeId", "MultiwaySplit:" + p.Decision.Value + ":" + branch.Site.ToString());
                }
                else
                {
                    w.WriteNull("treeId");
                }

                if (labels.Any(l => l.Id.Equals(branch.Edge)))
                {
                    Str(w, "label", branch.Edge.Value);
                }
                else
                {
                    w.WriteNull("label");
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteStartArray("sites");
            foreach (var s in p.Sites)
            {
                w.WriteStartObject();
                Str(w, "site", s.Site.ToString());
                Str(w, "kind", s.Tree ? "tree" : "direct");
                IdArray(w, "members", [.. s.Members.Select(m => m.Value)]);
                if (s.Tree)
                {
                    Str(w, "treeId", "MultiwaySplit:" + p.Decision.Value + ":" + s.Site.ToString());
                }
                else
                {
                    w.WriteNull("treeId");
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// A multiway split tree's records: its split points are where two members part after a
    /// shared run, its junctions each member's last shared point, and its segments the shared
    /// runs between those points, each owned by the members that run along it.
    /// </summary>
    private static TreeRecord32 MultiwayRecord(TreeChoice t, ImmutableArray<DrawnRoute32> routes, StageBudget b)
    {
        int k = t.Members.Length;
        var paths = new (Dyadic, Dyadic)[k][];
        for (int i = 0; i < k; i++)
        {
            var route = routes.First(x => x.Id.Equals(t.Members[i]));
            paths[i] = route.Points.Select(p => (Dyadic.FromBinary32(p.Item1), Dyadic.FromBinary32(p.Item2))).ToArray();
        }

        // priv[i] is the longest shared distance after which member i parts from another member,
        // and privAt[i] is the point there. They start at zero and at the path's first point,
        // which is where a member that never parts keeps its junction.
        var priv = new Dyadic[k];
        var privAt = new (Dyadic, Dyadic)[k];
        for (int i = 0; i < k; i++)
        {
            privAt[i] = paths[i][0];
        }

        var splits = new List<(Dyadic Length, (Dyadic, Dyadic) At)>();
        for (int q = 0; q < k; q++)
        {
            for (int r = q + 1; r < k; r++)
            {
                b.Step();
                // Every pair is compared. A pair where one path ends inside the shared run does
                // not count as parting, and neither the private points nor the splits change.
                var (length, at, parted) = CommonPrefix(paths[q], paths[r], b);
                if (parted)
                {
                    if (length > priv[q])
                    {
                        priv[q] = length;
                        privAt[q] = at;
                    }

                    if (length > priv[r])
                    {
                        priv[r] = length;
                        privAt[r] = at;
                    }

                    // The same split found by several pairs is kept once, keyed by distance and
                    // point.
                    if (!splits.Any(f => f.Length == length && f.At.Item1 == at.Item1 && f.At.Item2 == at.Item2))
                    {
                        splits.Add((length, at));
                    }
                }
            }
        }

        var points = new List<(Dyadic Length, (Dyadic, Dyadic) At, int First, int Last, (int, int) In, List<(string, int, int)> Arms)>();
        foreach (var (length, at) in splits)
        {
            int first = 0;
            int last = 0;
            (int, int) incoming = (0, 0);
            var arms = new List<(string, int, int)>();
            // Members whose path is at the split point at that distance pass through it. first and
            // last span their 1-based indices, the incoming side comes from the last of them, and
            // members leaving the same way are grouped into one arm.
            for (int m = 0; m < k; m++)
            {
                b.Step();
                var here = PointAt(paths[m], length);
                if (here.Item1 == at.Item1 && here.Item2 == at.Item2)
                {
                    if (first == 0)
                    {
                        first = m + 1;
                    }

                    last = m + 1;
                    incoming = DirectionBefore(paths[m], length);
                    string side = SideName(DirectionAfter(paths[m], length));
                    int arm = arms.FindIndex(x => string.Equals(x.Item1, side, StringComparison.Ordinal));
                    if (arm < 0)
                    {
                        arms.Add((side, m + 1, m + 1));
                    }
                    else
                    {
                        arms[arm] = (side, arms[arm].Item2, m + 1);
                    }
                }
            }

            points.Add((length, at, first, last, incoming, arms));
        }

        // Split points are ordered by distance, then by first member, and numbered /split1,
        // /split2, … in that order.
        points.Sort((x, y) => x.Length != y.Length ? x.Length.CompareTo(y.Length) : x.First.CompareTo(y.First));
        var splitPoints = points.Select((p, n) => new MultiwaySplitPoint32(t.Id + "/split" + Inv.S(n + 1), F(p.At), SideName(p.In), p.Arms.ToImmutableArray())).ToImmutableArray();

        var junctions = Enumerable.Range(0, k)
            .Select(i => (t.Id + "/j" + Inv.S(i + 1), F(privAt[i]), t.Members[i], SideName(DirectionAfter(paths[i], priv[i]))))
            .ToImmutableArray();

        var segs = new List<((Dyadic, Dyadic) Start, (Dyadic, Dyadic) End, Dyadic From, int First, int Last)>();
        for (int m = 0; m < k; m++)
        {
            var path = paths[m];
            Dyadic done = Dyadic.Zero;
            Dyadic before = Dyadic.Zero;
            var start = path[0];
            int leg = 0;
            // Each walk stops at the member's private distance. A step ends at the leg's end or at
            // the nearest split this member passes through that lies strictly between done and
            // stop, so segments never span a split.
            while (done < priv[m] && leg + 1 < path.Length)
            {
                b.Step();
                Dyadic legEnd = Add(before, Length(path[leg], path[leg + 1]));
                Dyadic stop = legEnd < priv[m] ? legEnd : priv[m];
                foreach (var p in points)
                {
                    if (p.First <= m + 1 && m + 1 <= p.Last && p.Length > done && p.Length < stop)
                    {
                        stop = p.Length;
                    }
                }

                var end = Toward(path[leg], path[leg + 1], Add(stop, -before));
                // A run already recorded by an earlier member is skipped. Otherwise its owners are
                // the members whose paths are at its start after done and at its end after stop.
                if (!segs.Any(x => x.Start.Item1 == start.Item1 && x.Start.Item2 == start.Item2 && x.End.Item1 == end.Item1 && x.End.Item2 == end.Item2))
                {
                    int first = 0;
                    int last = 0;
                    for (int o = 0; o < k; o++)
                    {
                        var from = PointAt(paths[o], done);
                        if (from.Item1 == start.Item1 && from.Item2 == start.Item2)
                        {
                            var to = PointAt(paths[o], stop);
                            if (to.Item1 == end.Item1 && to.Item2 == end.Item2)
                            {
                                if (first == 0)
                                {
                                    first = o + 1;
                                }

                                last = o + 1;
                            }
                        }
                    }

                    segs.Add((start, end, done, first, last));
                }

                done = stop;
                start = end;
                if (stop == legEnd)
                {
                    leg++;
                    before = legEnd;
                }
            }
        }

        // Segments are ordered by the distance at which they start, then by first owner, and
        // numbered /s1, /s2, … in that order.
        segs.Sort((x, y) => x.From != y.From ? x.From.CompareTo(y.From) : x.First.CompareTo(y.First));
        var segments = segs.Select((p, n) => (t.Id + "/s" + Inv.S(n + 1), F(p.Start), F(p.End), p.First, p.Last)).ToImmutableArray();
        return new TreeRecord32(t, junctions, segments) { SplitPoints = splitPoints };
    }

    /// <summary>
    /// Converts through double to float without an exactness check, unlike Run.F32.
    /// </summary>
    private static (float, float) F((Dyadic, Dyadic) p)
    {
        return ((float)Math.ScaleB((double)p.Item1.Mantissa, p.Item1.Exponent), (float)Math.ScaleB((double)p.Item2.Mantissa, p.Item2.Exponent));
    }

    /// <summary>
    /// (0, −1) and any other pair, including (0, 0), are named Top.
    /// </summary>
    private static string SideName((int, int) d) => d switch
    {
        (1, 0) => "Right",
        (-1, 0) => "Left",
        (0, 1) => "Bottom",
        _ => "Top",
    };

    private static (int, int) Direction((Dyadic, Dyadic) a, (Dyadic, Dyadic) c)
    {
        int dx = c.Item1.CompareTo(a.Item1);
        int dy = c.Item2.CompareTo(a.Item2);
        return (dx > 0 ? 1 : dx < 0 ? -1 : 0, dy > 0 ? 1 : dy < 0 ? -1 : 0);
    }

    /// <summary>
    /// For (0, 0) to (3, 0) this gives 3; a diagonal would give |dx| + |dy|.
    /// </summary>
    private static Dyadic Length((Dyadic, Dyadic) a, (Dyadic, Dyadic) c)
    {
        var dx = Add(c.Item1, -a.Item1);
        var dy = Add(c.Item2, -a.Item2);
        return Add(dx.Sign < 0 ? -dx : dx, dy.Sign < 0 ? -dy : dy);
    }

    /// <summary>
    /// Moves the distance along each axis on which c differs from a, so on an axis-parallel leg it
    /// moves exactly that far.
    /// </summary>
    private static (Dyadic, Dyadic) Toward((Dyadic, Dyadic) a, (Dyadic, Dyadic) c, Dyadic distance)
    {
        var (sx, sy) = Direction(a, c);
        return (sx == 0 ? a.Item1 : Add(a.Item1, sx > 0 ? distance : -distance), sy == 0 ? a.Item2 : Add(a.Item2, sy > 0 ? distance : -distance));
    }

    /// <summary>
    /// Because of the ≤ test, a distance that ends exactly at a bend returns the end of the earlier
    /// leg; a distance past the path's end returns its last point.
    /// </summary>
    private static (Dyadic, Dyadic) PointAt((Dyadic, Dyadic)[] pts, Dyadic distance)
    {
        Dyadic walked = Dyadic.Zero;
        for (int i = 0; i + 1 < pts.Length; i++)
        {
            var leg = Length(pts[i], pts[i + 1]);
            if (distance <= Add(walked, leg))
            {
                return Toward(pts[i], pts[i + 1], Add(distance, -walked));
            }

            walked = Add(walked, leg);
        }

        return pts[pts.Length - 1];
    }

    /// <summary>
    /// With ≤, a distance at a bend gives the leg that arrives there; DirectionAfter uses &lt; and
    /// gives the leg that leaves. For (0, 0), (10, 0), (10, 5) at distance 10 these are (1, 0),
    /// Right, and (0, 1), Bottom; past the end both give the last leg.
    /// </summary>
    private static (int, int) DirectionBefore((Dyadic, Dyadic)[] pts, Dyadic distance)
    {
        Dyadic walked = Dyadic.Zero;
        for (int i = 0; i + 1 < pts.Length; i++)
        {
            walked = Add(walked, Length(pts[i], pts[i + 1]));
            if (distance <= walked)
            {
                return Direction(pts[i], pts[i + 1]);
            }
        }

        return Direction(pts[pts.Length - 2], pts[pts.Length - 1]);
    }

    private static (int, int) DirectionAfter((Dyadic, Dyadic)[] pts, Dyadic distance)
    {
        Dyadic walked = Dyadic.Zero;
        for (int i = 0; i + 1 < pts.Length; i++)
        {
            var next = Add(walked, Length(pts[i], pts[i + 1]));
            if (distance < next)
            {
                return Direction(pts[i], pts[i + 1]);
            }

            walked = next;
        }

        return Direction(pts[pts.Length - 2], pts[pts.Length - 1]);
    }

    /// <summary>
    /// Walks both paths from a[0], taking a[0] as the shared start, and each time advances by the
    /// shorter of the two remaining legs. For a = (0,0), (10,0), (10,10) and c = (0,0), (5,0),
    /// (5,10), the first step reaches (5, 0); there the directions are (1, 0) and (0, 1), so it
    /// returns (5, (5, 0), true). When either path runs out it returns false.
    /// </summary>
    private static (Dyadic, (Dyadic, Dyadic), bool) CommonPrefix((Dyadic, Dyadic)[] a, (Dyadic, Dyadic)[] c, StageBudget b)
    {
        int i = 0;
        int j = 0;
        var at = a[0];
        Dyadic length = Dyadic.Zero;
        while (true)
        {
            b.Step();
            if (i + 1 >= a.Length || j + 1 >= c.Length)
            {
                return (length, at, false);
            }

            var da = Direction(at, a[i + 1]);
            var dc = Direction(at, c[j + 1]);
            if (da != dc)
            {
                return (length, at, true);
            }

            var la = Length(at, a[i + 1]);
            var lc = Length(at, c[j + 1]);
            if (la <= lc)
            {
                length = Add(length, la);
                at = a[i + 1];
                i++;
                if (la == lc)
                {
                    j++;
                }
            }
            else
            {
                length = Add(length, lc);
                at = c[j + 1];
                j++;
            }
        }
    }

    /// <summary>
    /// Unlike Run.Add, this throws ArithmeticException, which the FailedException and StopException
    /// handlers in Materialize and Remerge do not catch.
    /// </summary>
    private static Dyadic Add(Dyadic a, Dyadic c)
    {
        return Dyadic.TryAdd(a, c, out Dyadic d) ? d : throw new ArithmeticException("a multiway record distance left the Dyadic domain");
    }
}
