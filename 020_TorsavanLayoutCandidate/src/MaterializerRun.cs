/*
 * Holds one materialization's state: the candidate, sizes, facts, budget and the solved position
 * of every variable key. Its exact Dyadic helpers throw FailedException instead of rounding or
 * overflowing, so the caller reports a refusal. Trees rebuilds each merge tree's junction and
 * segment records from the drawn f32 routes, choosing a builder by the tree's kind. PlacePoint and
 * CheckPlace tie route ends to node boxes: the first in exact plan coordinates, the second bit for
 * bit in binary32.
 */
using System.Collections.Immutable;
using System.Numerics;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class Materializer
{
    private sealed partial class Run(CompiledCandidate compiled, Optimal x, Optimal y, AdmittedSizes sizes, DrawingFacts facts, StageBudget b)
    {
        private readonly Candidate _c = compiled.Candidate;
        private readonly CompiledCandidate _compiled = compiled;
        private readonly AdmittedSizes _sizes = sizes;
        private readonly DrawingFacts _facts = facts;
        private readonly StageBudget _budget = b;
        private readonly FrameMap _map = compiled.Candidate.Request.Map;

        /// <summary>
        /// Computed during construction, so a budget stop or a duplicate key fails before any
        /// drawing is produced.
        /// </summary>
        private readonly ImmutableDictionary<VarKey, Dyadic> _pos = Positions(compiled, x, y, b);

        /// <summary>
        /// Pairs each variable in an axis order with its solved value. Values is read from index 1,
        /// so Order[i] takes Values[i + 1] and Values[0] is never used.
        /// </summary>
        private static ImmutableDictionary<VarKey, Dyadic> Positions(CompiledCandidate c, Optimal x, Optimal y, StageBudget b)
        {
            var map = InputSized.ImmutableMap<VarKey, Dyadic>(b, (long)c.X.Order.Length + c.Y.Order.Length, "materializer.positions");
            for (int i = 0; i < c.X.Order.Length; i++)
            {
                b.Step();
                map.Add(c.X.Order[i], x.Values[i + 1]);
            }

            for (int i = 0; i < c.Y.Order.Length; i++)
            {
                b.Step();
                map.Add(c.Y.Order[i], y.Values[i + 1]);
            }

            return map.ToImmutable();
        }

        private static FailedException Fail(string d) => new(d);

        /// <summary>
        /// An exact sum outside the Dyadic domain raises FailedException, so the materialization is
        /// refused instead of rounded.
        /// </summary>
        private static Dyadic Add(Dyadic a, Dyadic b)
        {
            return Dyadic.TryAdd(a, b, out Dyadic d) ? d : throw Fail("an exact sum left the Dyadic domain");
        }
        private static Dyadic Half(Dyadic d)
        {
            return d.TryScaleByPowerOfTwo(-1, out Dyadic h) ? h : throw Fail("half of " + d);
        }
        /// <summary>
        /// A key without a solved value also ends the run with a refusal naming the key.
        /// </summary>
        private Dyadic V(VarKey k)
        {
            return _pos.TryGetValue(k, out Dyadic d) ? d : throw Fail("no value for " + k);
        }

        /// <summary>
        /// The rectangle centred on (cx, cy) with half-extents h; for cx = 10 and Hw = 3 it spans x
        /// from 7 to 13.
        /// </summary>
        private Rect<Plan> Around(Dyadic cx, Dyadic cy, (Dyadic Hw, Dyadic Hh) h)
            => Rect<Plan>.Spanning(new Pt<Plan>(Add(cx, -h.Hw), Add(cy, -h.Hh)), new Pt<Plan>(Add(cx, h.Hw), Add(cy, h.Hh)));

        /// <summary>The binary32 of a grid value, refused unless it is exact: its mantissa has
        /// fewer than 53 significant bits, it is finite in binary32 and it round-trips without
        /// rounding.  A negative zero is written as zero.</summary>
        private static float F32(Dyadic d, string what)
        {
            BigInteger m = d.Mantissa;
            // A mantissa of 2^53 or more could lose bits in the double conversion below, so it is
            // refused first.
            if (BigInteger.Abs(m) >= (BigInteger.One << 53))
            {
                throw Fail(what + " " + d + " has more than 53 significant bits");
            }

            float f = (float)Math.ScaleB((double)m, d.Exponent);
            if (!float.IsFinite(f))
            {
                throw Fail(what + " " + d + " is not finite in binary32");
            }

            if (f == 0.0f)
            {
                f = 0.0f; // no negative zero
            }

            // The round trip catches values that a double holds but a float does not: a mantissa
            // of 2^24 + 1 at exponent 0 passes the 53-bit check, but the float becomes 2^24, which
            // differs from d.
            if (Dyadic.FromBinary32(f) != d)
            {
                throw Fail(what + " " + d + " does not round-trip through binary32");
            }

            return f;
        }

        /// <summary>
        /// Each chosen merge tree's junction and segment records, rebuilt from the drawn routes.
        /// </summary>
        public static ImmutableArray<TreeRecord32> Trees(Candidate c, ImmutableArray<DrawnRoute32> routes, StageBudget b)
        {
            // Builders are tried in the order Multiway, Incoming, Bus, ProcessFork, Family, and
            // the first matching flag decides. A tree with none of these gets the plain fork or
            // join chain built below.
            if (c.Trees.IsEmpty)
            {
                return ImmutableArray<TreeRecord32>.Empty;
            }

            var builder = ImmutableArray.CreateBuilder<TreeRecord32>(c.Trees.Length);
            foreach (var t in c.Trees)
            {
                b.Step();
                if (t.Multiway)
                {
                    builder.Add(MultiwayRecord(t, routes, b));
                    continue;
                }

                if (t.Incoming)
                {
                    builder.Add(t.SideAligned ? SideRecord(t, routes) : IncomingRecord(t, routes));
                    continue;
                }

                if (t.Bus)
                {
                    builder.Add(BusRecord(t, routes));
                    continue;
                }

                if (t.ProcessFork)
                {
                    builder.Add(ProcessForkRecord(t, routes));
                    continue;
                }

                if (t.Family != null)
                {
                    builder.Add(FamilyRecord(t, routes));
                    continue;
                }

                int k = t.Members.Length;
                // Each member's points come from the first route with its edge id; First throws if
                // a member has no drawn route.
                var pts = t.Members.Select(m => routes.First(r => r.Id.Equals(m)).Points).ToList();
                (float, float) prev;
                // The trunk end is the first member's last point for a join and its first point
                // for a fork.
                if (t.Join)
                {
                    prev = pts[0][pts[0].Length - 1];
                }
                else
                {
                    prev = pts[0][0];
                }

                var junctions = new List<(string, (float, float), EdgeId, string)>();
                var segs = new List<(string, (float, float), (float, float), int, int)>();
                // A fork gives members 0 to k − 2 a junction at their second point; a join gives
                // members 1 to k − 1 a junction at their second-to-last point. The head is the
                // next point past the junction along that member, and Approach names the direction
                // from the junction to it.
                for (int i = 0; i < k - 1; i++)
                {
                    int idx = t.Join ? i + 1 : i;
                    var p = Junction(idx);
                    (float, float) head;
                    if (t.Join)
                    {
                        head = pts[idx][pts[idx].Length - 3];
                    }
                    else
                    {
                        head = pts[idx][2];
                    }

                    junctions.Add((t.Id + "/j" + Inv.S(i + 1), p, t.Members[idx], Approach(p, head)));
                    // With k = 3, a fork chains s1 from the trunk start to J0 (owners 1–3), then
                    // s2 from J0 to J1 (owners 2–3). A join chains s1 from J1 to J2 (owners 1–2),
                    // then s2 from J2 to the trunk end (owners 1–3).
                    if (t.Join)
                    {
                        segs.Add((t.Id + "/s" + Inv.S(i + 1), Junction(i + 1), i + 2 < k ? Junction(i + 2) : prev, 1, i + 2));
                    }
                    else
                    {
                        segs.Add((t.Id + "/s" + Inv.S(i + 1), i == 0 ? prev : Junction(i - 1), Junction(i), i + 1, k));
                    }
                }

                builder.Add(new TreeRecord32(t, junctions.ToImmutableArray(), segs.ToImmutableArray()));

                (float, float) Junction(int i) => t.Join ? pts[i][pts[i].Length - 2] : pts[i][1];
            }

            return builder.MoveToImmutable();

            // The x comparison wins; with equal x a smaller y is Top, and anything else, including
            // the same point, is Bottom.
            static string Approach((float, float) from, (float, float) to)
                => to.Item1 < from.Item1 ? "Left" : (to.Item1 > from.Item1 ? "Right" : (to.Item2 < from.Item2 ? "Top" : "Bottom"));
        }

        /// <summary>A side-aligned incoming tree's records: its junctions are the members' first
        /// bends, and its segments the runs between consecutive junctions covered by more than
        /// one member.</summary>
        private static TreeRecord32 SideRecord(TreeChoice t, ImmutableArray<DrawnRoute32> routes)
        {
            // The trunk is the first member's end. Members 0 to k − 2 join at their first bend,
            // and the last member joins at the cross point (the second point of member k − 2) with
            // side "None".
            int k = t.Members.Length;
            var pts = t.Members.Select(m => routes.First(r => r.Id.Equals(m)).Points).ToList();
            var trunk = pts[0][pts[0].Length - 1];
            var cross = pts[k - 2][1];
            var junctions = new List<(string, (float, float), EdgeId, string)>();
            for (int i = 0; i < k; i++)
            {
                var p = i < k - 1 ? pts[i][1] : cross;
                junctions.Add((t.Id + "/j" + Inv.S(i + 1), p, t.Members[i], i < k - 1 ? BranchSide(p, pts[i][2]) : "None"));
            }

            var segs = new List<(string, (float, float), (float, float), int, int)>();
            (float, float) near = trunk;
            // Walking back from the trunk, each member's first bend is paired with the previous
            // point. A segment is kept only when more than one member covers both points on a
            // single leg, and kept segments are numbered consecutively.
            for (int i = 0; i < k - 1; i++)
            {
                var p = pts[i][1];
                var ys = Enumerable.Range(0, k).Where(m => Covers(pts[m], p, near)).ToList();
                if (ys.Count > 1)
                {
                    segs.Add((t.Id + "/s" + Inv.S(segs.Count + 1), p, near, ys.Min() + 1, ys.Max() + 1));
                }

                near = p;
            }

            return new TreeRecord32(t, junctions.ToImmutableArray(), segs.ToImmutableArray());

            static string BranchSide((float, float) from, (float, float) to)
                => to.Item1 < from.Item1 ? "Left" : (to.Item1 > from.Item1 ? "Right" : (to.Item2 < from.Item2 ? "Top" : (to.Item2 > from.Item2 ? "Bottom" : "None")));
        }

        /// <summary>Whether one axis-parallel leg of the path holds both points.</summary>
        private static bool Covers(ImmutableArray<(float, float)> path, (float, float) a, (float, float) c)
        {
            for (int i = 0; i + 1 < path.Length; i++)
            {
                var (p, q) = (path[i], path[i + 1]);
                // A leg whose ends share y counts as horizontal, so a zero-length leg is treated
                // as horizontal; both range ends are inclusive.
                bool horizontal = p.Item2 == q.Item2;
                var (lo, hi) = horizontal ? (Math.Min(p.Item1, q.Item1), Math.Max(p.Item1, q.Item1))
                                          : (Math.Min(p.Item2, q.Item2), Math.Max(p.Item2, q.Item2));
                if (horizontal
                    ? a.Item2 == p.Item2 && c.Item2 == p.Item2 && a.Item1 >= lo && a.Item1 <= hi && c.Item1 >= lo && c.Item1 <= hi
                    : a.Item1 == p.Item1 && c.Item1 == p.Item1 && a.Item2 >= lo && a.Item2 <= hi && c.Item2 >= lo && c.Item2 <= hi)
                {
                    return true;
                }
            }

            return false;
        }

        internal static TreeRecord32 IncomingRecord(TreeChoice t, ImmutableArray<DrawnRoute32> routes)
        {
            int k = t.Members.Length;
            var pts = t.Members.Select(m => routes.First(r => r.Id.Equals(m)).Points).ToList();
            (float, float) target = pts[0][pts[0].Length - 1];
            int final = pts.FindIndex(v => v.Length == 4);
            (float, float) corner;
            if (final < 0)
            {
                corner = pts[0][0];
            }
            else
            {
                corner = pts[final][2];
            }

            // When target and corner share x the trunk is vertical, and the members spread out
            // along x; otherwise they spread along y.
            bool vertical = target.Item1 == corner.Item1;
            var junctions = new List<(string, (float, float), EdgeId, string)>();
            for (int i = 0; i < k; i++)
            {
                var p = At(i);
                // A four-point member joins at its second point and names the side from its second
                // to third point; any other member joins at the corner with "None".
                junctions.Add((t.Id + "/j" + Inv.S(i + 1), p, t.Members[i], pts[i].Length == 4 ? BranchSide(pts[i][1], pts[i][2]) : "None"));
            }

            var segs = new List<(string, (float, float), (float, float), int, int)>();

            // The side of the first member that is not at the corner is done first, then the
            // opposite side. On each side the distinct distances are chained outward in ascending
            // order: with a vertical trunk at x = 0 and members at x = −20, −10 and 10, the left
            // side chains −10→0 and −20→−10, then the right side 10→0.
            var extremes = Enumerable.Range(0, k).Select(SideOf).FirstOrDefault(s => s != 0);
            foreach (int side in extremes == 0 ? Array.Empty<int>() : new[] { extremes, -extremes })
            {
                var eys = Enumerable.Range(0, k).Where(i => SideOf(i) == side).Select(Distance).Distinct().OrderBy(r => r).ToList();
                var at = corner;
                foreach (float d in eys)
                {
                    var next = vertical ? (Coord(corner) + (side * d), corner.Item2) : (corner.Item1, Coord(corner) + (side * d));
                    AddSegment(next, at);
                    at = next;
                }
            }

            // The trunk run from corner to target is added last; AddSegment keeps only runs
            // covered by two or more members.
            AddSegment(corner, target);
            return new TreeRecord32(t, junctions.ToImmutableArray(), segs.ToImmutableArray());

            (float, float) At(int i) => pts[i].Length != 4 ? corner : pts[i][1];
            float Coord((float, float) p) => vertical ? p.Item1 : p.Item2;
            int SideOf(int i) => Math.Sign(Coord(At(i)) - Coord(corner));
            float Distance(int i) => Math.Abs(Coord(At(i)) - Coord(corner));
            // Owners are the lowest and highest 1-based indices of the members that cover the run,
            // without checking the members between.
            void AddSegment((float, float) from, (float, float) to)
            {
                var covering = Enumerable.Range(0, k).Where(m => Covers(pts[m], from, to)).ToList();
                if (covering.Count > 1)
                {
                    segs.Add((t.Id + "/s" + Inv.S(segs.Count + 1), from, to, covering.Min() + 1, covering.Max() + 1));
                }
            }

            static string BranchSide((float, float) from, (float, float) to)
                => to.Item1 < from.Item1 ? "Left" : (to.Item1 > from.Item1 ? "Right" : (to.Item2 < from.Item2 ? "Top" : (to.Item2 > from.Item2 ? "Bottom" : "None")));
        }

        /// <summary>
        /// Locates the target, corner, junctions and trunk direction as IncomingRecord does, but
        /// builds the segments from runs of members on the same side. These segments are kept
        /// without any coverage test.
        /// </summary>
        private static TreeRecord32 BusRecord(TreeChoice t, ImmutableArray<DrawnRoute32> routes)
        {
            int k = t.Members.Length;
            var pts = t.Members.Select(m => routes.First(r => r.Id.Equals(m)).Points).ToList();
            (float, float) target = pts[0][pts[0].Length - 1];
            int final = pts.FindIndex(v => v.Length == 4);
            (float, float) corner;
            if (final < 0)
            {
                corner = pts[0][0];
            }
            else
            {
                corner = pts[final][2];
            }

            bool vertical = target.Item1 == corner.Item1;
            var junctions = new List<(string, (float, float), EdgeId, string)>();
            for (int i = 0; i < k; i++)
            {
                var p = At(i);
                junctions.Add((t.Id + "/j" + Inv.S(i + 1), p, t.Members[i], pts[i].Length == 4 ? BranchSide(pts[i][1], pts[i][2]) : "None"));
            }

            var segs = new List<(string, (float, float), (float, float), int, int)>();
            // A first member without four points lies at the corner, so segments start from the
            // second member.
            int first = pts[0].Length == 4 ? 0 : 1;
            int through = 0;
            // Each member links to the previous member's junction if both are on the same side,
            // else to the corner, and owns itself through the end of its same-side run. With sides
            // −1, −1, +1 this gives A0→corner (owners 1–2), A1→A0 (2–2), A2→corner (3–3), then
            // corner→target (1–3).
            for (int i = first; i < k; i++)
            {
                bool joins = i > first && SideOf(i) == SideOf(i - 1);
                int last = i;
                while (last + 1 < k && SideOf(last + 1) == SideOf(i))
                {
                    last++;
                }

                var from = joins ? At(i - 1) : corner;
                segs.Add((t.Id + "/s" + Inv.S(++through), At(i), from, i + 1, last + 1));
            }

            segs.Add((t.Id + "/s" + Inv.S(++through), corner, target, 1, k));
            return new TreeRecord32(t, junctions.ToImmutableArray(), segs.ToImmutableArray());

            (float, float) At(int i) => pts[i].Length != 4 ? corner : pts[i][1];
            float Coord((float, float) p) => vertical ? p.Item1 : p.Item2;
            int SideOf(int i) => Math.Sign(Coord(At(i)) - Coord(corner));

            static string BranchSide((float, float) from, (float, float) to)
                => to.Item1 < from.Item1 ? "Left" : (to.Item1 > from.Item1 ? "Right" : (to.Item2 < from.Item2 ? "Top" : (to.Item2 > from.Item2 ? "Bottom" : "None")));
        }

        /// <summary>
        /// Locates the fork from the first member's start. The corner is the second point of the
        /// first four-point member, and at least one such member is required, since an index of −1
        /// would throw. Four-point members branch at their third point; others sit at the corner.
        /// </summary>
        private static TreeRecord32 ProcessForkRecord(TreeChoice t, ImmutableArray<DrawnRoute32> routes)
        {
            int k = t.Members.Length;
            var pts = t.Members.Select(m => routes.First(r => r.Id.Equals(m)).Points).ToList();
            var target = pts[0][0];
            int bend = pts.FindIndex(v => v.Length == 4);
            var corner = pts[bend][1];
            bool vertical = target.Item1 == corner.Item1;
            var junctions = new List<(string, (float, float), EdgeId, string)>();
            for (int i = 0; i < k; i++)
            {
                junctions.Add((t.Id + "/j" + Inv.S(i + 1), At(i), t.Members[i], pts[i].Length == 4 ? BranchSide(corner, At(i)) : "None"));
            }

            var segs = new List<(string, (float, float), (float, float), int, int)>
            {
                (t.Id + "/s1", target, corner, 1, k),
            };
            int first = pts[0].Length == 4 ? 0 : 1;
            // Only runs of two or more same-side members make a segment, and each member of a run
            // starts one. With sides −1, −1, −1 this gives corner→A0 (owners 1–3), then A0→A1
            // (2–3), and the lone tail member is skipped.
            for (int i = first; i < k; i++)
            {
                int last = i;
                while (last + 1 < k && SideOf(last + 1) == SideOf(i))
                {
                    last++;
                }

                if (last == i)
                {
                    continue;
                }

                var from = i > first && SideOf(i) == SideOf(i - 1) ? At(i - 1) : corner;
                segs.Add((t.Id + "/s" + Inv.S(segs.Count + 1), from, At(i), i + 1, last + 1));
            }

            return new TreeRecord32(t, junctions.ToImmutableArray(), segs.ToImmutableArray());

            (float, float) At(int i) => pts[i].Length != 4 ? corner : pts[i][2];
            float Coord((float, float) p) => vertical ? p.Item1 : p.Item2;
            int SideOf(int i) => Math.Sign(Coord(At(i)) - Coord(corner));

            static string BranchSide((float, float) from, (float, float) to)
                => to.Item1 < from.Item1 ? "Left" : (to.Item1 > from.Item1 ? "Right" : (to.Item2 < from.Item2 ? "Top" : (to.Item2 > from.Item2 ? "Bottom" : "None")));
        }

        /// <summary>
        /// A family tree has one shared run, from the corner to the point where the first
        /// non-straight member leaves the others; First throws if every member is the straight one.
        /// </summary>
        private static TreeRecord32 FamilyRecord(TreeChoice t, ImmutableArray<DrawnRoute32> routes)
        {
            bool fork = !t.Join;
            var pts = t.Members.Select(m => routes.First(r => r.Id.Equals(m)).Points).ToList();
            // The first member that is not the straight one.
            int divergent = t.Members.ToList().IndexOf(t.Members.First(m => !m.Equals(t.Straight)));
            (float, float) corner;
            if (fork)
            {
                corner = pts[0][0];
            }
            else
            {
                corner = pts[0][pts[0].Length - 1];
            }

            (float, float) divergence;
            if (fork)
            {
                divergence = pts[divergent][1];
            }
            else
            {
                divergence = pts[divergent][pts[divergent].Length - 2];
            }

            var junctions = new List<(string, (float, float), EdgeId, string)>();
            // Every member's junction is the divergence point. Its head is the member's next point
            // past the divergence: the third point when the member's second point is the
            // divergence, else the second. For a join the same test runs from the end.
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                (float, float) head;
                if (fork)
                {
                    var second = a[1];
                    head = second == divergence ? a[2] : a[1];
                }
                else
                {
                    var last = a[a.Length - 2];
                    head = last == divergence ? a[a.Length - 3] : a[a.Length - 2];
                }

                junctions.Add((t.Id + "/j" + Inv.S(i + 1), divergence, t.Members[i], BranchSide(divergence, head)));
            }

            (string, (float, float), (float, float), int, int) segment;
            // The single segment runs in flow direction and is owned by all members, 1 through k.
            if (fork)
            {
                segment = (t.Id + "/s1", corner, divergence, 1, t.Members.Length);
            }
            else
            {
                segment = (t.Id + "/s1", divergence, corner, 1, t.Members.Length);
            }

            return new TreeRecord32(t, junctions.ToImmutableArray(), ImmutableArray.Create(segment));

            static string BranchSide((float, float) from, (float, float) to)
                => to.Item1 < from.Item1 ? "Left" : (to.Item1 > from.Item1 ? "Right" : (to.Item2 < from.Item2 ? "Top" : "Bottom"));
        }

        /// <summary>
        /// The place is mapped through the request's frame map to a plan side, and the point is the
        /// midpoint of that side of the node's box around its centre. With centre (10, 20) and
        /// half-size (4, 3), Top gives (10, 17); any side other than Left, Right or Top is treated
        /// as Bottom.
        /// </summary>
        private Pt<Plan> PlacePoint(NodeId n, PhysicalPlace p, Dictionary<NodeId, (Dyadic, Dyadic)> centre)
        {
            PlaceMap.ToPlan(_map, p).TryGetValue(out Side s);
            var h = HalfPlan(_sizes.Nodes[n]);
            var c = centre[n];
            Dyadic cx = c.Item1, cy = c.Item2;
            return s switch
            {
                Side.Left => new(Add(cx, -h.Item1), cy),
                Side.Right => new(Add(cx, h.Item1), cy),
                Side.Top => new(cx, Add(cy, -h.Item2)),
                _ => new(cx, Add(cy, h.Item2)),
            };
        }

        private static void CheckPlace(EdgeId e, string end, ShapeKind kind, Box32 box, PhysicalPlace place, (float, float) point)
        {
            // An outline place must be the outline's exact port; any other place the box's
            // f32 place point, bit for bit.
            if (OutlinePorts.Inside(kind, place))
            {
                var port = OutlinePorts.Port(
                    kind,
                    Dyadic.FromBinary32(box.X), Dyadic.FromBinary32(box.Y), Dyadic.FromBinary32(box.Width), Dyadic.FromBinary32(box.Height),
                    place, out string? refusal);
                if (port == null)
                {
                    throw Fail("route " + e.Value + " " + end + ": " + refusal);
                }

                if (Dyadic.FromBinary32(point.Item1) != port.Value.Item1 || Dyadic.FromBinary32(point.Item2) != port.Value.Item2)
                {
                    throw Fail("route " + e.Value + " " + end + " is not the outline-port/inward-eighth/1 port of " + place.ToString());
                }

                return;
            }

            // A place other than Left, Right or Top is checked as Bottom. The comparison is on bit
            // patterns, so 0 and −0 count as different.
            var side = place switch
            {
                PhysicalPlace.Left => PlaceF32Port.Place.Left,
                PhysicalPlace.Right => PlaceF32Port.Place.Right,
                PhysicalPlace.Top => PlaceF32Port.Place.Top,
                _ => PlaceF32Port.Place.Bottom,
            };
            var expected = PlaceF32Port.Point(box.X, box.Y, box.Width, box.Height, side, false, false);
            if (BitConverter.SingleToInt32Bits(expected.Item1) != BitConverter.SingleToInt32Bits(point.Item1) || BitConverter.SingleToInt32Bits(expected.Item2) != BitConverter.SingleToInt32Bits(point.Item2))
            {
                throw Fail("route " + e.Value + " " + end + " is not the place-f32 point of " + place.ToString());
            }
        }
    }
}
