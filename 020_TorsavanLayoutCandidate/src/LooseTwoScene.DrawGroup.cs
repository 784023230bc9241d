/*
 * Draws one parallel group of links for the scene and supplies the exact-arithmetic helpers that
 * drawing needs. DrawGroup walks each member of the group: it picks a side, a cross coordinate and
 * fork or join positions, and asks Port for start and end points. It maps the plan corners to the
 * slide and requires every coordinate to be binary32-exact. It appends the route, one swept
 * envelope per segment and any label box to lists the caller owns. At the end it adds fork and
 * join tree choices. A failure returns false with a message at the first bad value, and the
 * caller's lists keep whatever earlier members already added. MemberOrder is a separate comparer
 * that ranks request edges by their label measurements.
 */
namespace Torsavan.Layout.Candidate;

using System.Collections.Immutable;
using System.Text;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

/// <summary>
/// Connector-side scene of loose-bands/2: draws parallel groups of links,
/// their labels and their swept envelopes in binary32.
/// </summary>
public sealed partial class LooseTwoScene {
    private static readonly Dyadic BodyInset = Dyadic.FromInteger(8L);
    private static readonly Dyadic Arrival = Dyadic.FromInteger(14L);
    /// <summary>
    /// Three times two to the minus two, so 0.75, taking a Dyadic as mantissa times a power of two
    /// the way Exact32 reads it.
    /// </summary>
    private static readonly Dyadic HalfStroke = Dyadic.Create(3, -2);
    private static readonly Dyadic ArrowHalfBase = Dyadic.FromInteger(3L);
    private static readonly Dyadic LabelInk = Dyadic.FromInteger(4L);
    private static readonly Dyadic InkGap = Dyadic.FromInteger(8L);

    /// <summary>
    /// Names one gap of a band for a failure message.
    /// </summary>
    private static string GapName(int band, int j, int k, NodeId[] groups) {
        // Here k is the number of groups and j runs from 0 to k, so there are k+1 gaps. For
        // example, with k=2 and j=1 the result reads "between the groups of" groups[0] and
        // groups[1].
        var g = "gap " + Inv.S(j) + " of band " + Inv.S(band);
        // Checked first, so groups[0] is never read when there are no groups.
        if (k == 0) {
            return g + ", the band's whole body";
        }

        if (j == 0) {
            return g + ", from the body's start to the group of " + groups[0].Value;
        } else if (j == k) {
            return g + ", from the group of " + groups[k - 1].Value + " to the body's end";
        }
        return g + ", between the groups of " + groups[j - 1].Value + " and " + groups[j].Value;
    }

    /// <summary>
    /// Orders two spans by their fourth element, then their start, then their
    /// third element.
    /// </summary>
    private static int SpanOrder((Dyadic, Dyadic, int, int) p, (Dyadic, Dyadic, int, int) q)
    {
        // The fourth element is the primary key, so spans are grouped by it before their starts
        // are compared. The third element only breaks a tie on both.
        int c = p.Item4.CompareTo(q.Item4);
        if (c != 0)
        {
            return c;
        }

        c = p.Item1.CompareTo(q.Item1);
        return c != 0 ? c : p.Item3.CompareTo(q.Item3);
    }

    /// <summary>
    /// The swept envelope of one route segment: half a stroke along it, and
    /// half a stroke or, on a terminal segment, half an arrow base across it.
    /// </summary>
    private static (Dyadic, Dyadic, Dyadic, Dyadic) SegmentEnvelope(
        (float X, float Y) from, (float X, float Y) to, bool terminal)
    {
        Dyadic fx = Dyadic.FromBinary32(from.X);
        Dyadic fy = Dyadic.FromBinary32(from.Y);
        Dyadic tx = Dyadic.FromBinary32(to.X);
        Dyadic ty = Dyadic.FromBinary32(to.Y);
        // Only equal y makes a segment horizontal. Every other segment takes the vertical widths.
        bool horizontal = fy == ty;
        // Example: a terminal horizontal segment from (0,10) to (20,10) gives x from -0.75 to
        // 20.75 and y from 7 to 13. A non-terminal one gives y from 9.25 to 10.75.
        var half = terminal ? ArrowHalfBase : HalfStroke;
        return (Sub(Min(fx, tx), horizontal ? HalfStroke : half), Add(Max(fx, tx), horizontal ? HalfStroke : half),
            Sub(Min(fy, ty), horizontal ? half : HalfStroke), Add(Max(fy, ty), horizontal ? half : HalfStroke));
    }

    /// <summary>
    /// The absolute swept envelope a label box draws past itself.
    /// </summary>
    private static (Dyadic, Dyadic, Dyadic, Dyadic) BoxEnvelope(Box32 box)
    {
        Dyadic minX = Dyadic.FromBinary32(box.X);
        Dyadic minY = Dyadic.FromBinary32(box.Y);
        return (minX, Add(minX, Dyadic.FromBinary32(box.Width)), minY, Add(minY, Dyadic.FromBinary32(box.Height)));
    }

    /// <summary>
    /// The separating gap between two absolute envelopes; zero or negative is a
    /// contact.
    /// </summary>
    private static Dyadic Separation((Dyadic AMin, Dyadic AMax, Dyadic BMin, Dyadic BMax) p,
        (Dyadic AMin, Dyadic AMax, Dyadic BMin, Dyadic BMax) q)
    {
        // Takes the largest of the four one-sided gaps, so the result is positive when the
        // envelopes are apart on either axis. Example: x spans 0..10 and 12..20 with overlapping y
        // give 2. Callers pass tuples ordered min X, max X, min Y, max Y.
        return Max(Max(Sub(q.AMin, p.AMax), Sub(p.AMin, q.AMax)), Max(Sub(q.BMin, p.BMax), Sub(p.BMin, q.BMax)));
    }

    /// <summary>
    /// Orders two drawn routes by edge identity.
    /// </summary>
    private static int RouteOrder(DrawnRoute32 p, DrawnRoute32 q)
    {
        return EdgeId.Ordinal.Compare(p.Id, q.Id);
    }

    /// <summary>
    /// Orders two drawn labels by edge identity.
    /// </summary>
    private static int LabelOrder(DrawnLabel32 p, DrawnLabel32 q)
    {
        return EdgeId.Ordinal.Compare(p.Id, q.Id);
    }

    /// <summary>
    /// Orders two drawn nodes by node identity.
    /// </summary>
    private static int DrawnOrder(DrawnNode32 p, DrawnNode32 q)
    {
        return NodeId.Ordinal.Compare(p.Id, q.Id);
    }
    /// <summary>
    /// Names an attachment that comes too near to something beyond its swept
    /// envelope.
    /// </summary>
    private static string Breach(EdgeId edge, string what, Dyadic gap)
    {
        return "LooseAttachmentBlocked: the attachment " + edge.Value + " comes nearer than "
            + gap.ToFractionString() + " to " + what + " beyond its swept envelope";
    }

    /// <summary>
    /// Lists node identities, comma-separated.
    /// </summary>
    private static string Named(ImmutableArray<NodeId> ids)
    {
        var sb = new StringBuilder();
        foreach (var id in ids)
        {
            sb.Append(sb.Length == 0 ? "" : ", ").Append(id.Value);
        }

        return sb.ToString();
    }

    /// <summary>
    /// The slide rectangle a binary32 box covers.
    /// </summary>
    private static Rect<Slide> SlideRect(Box32 b)
    {
        Dyadic x = Dyadic.FromBinary32(b.X);
        Dyadic y = Dyadic.FromBinary32(b.Y);
        return Rect<Slide>.Spanning(new Pt<Slide>(x, y),
            new Pt<Slide>(Add(x, Dyadic.FromBinary32(b.Width)), Add(y, Dyadic.FromBinary32(b.Height))));
    }

    /// <summary>
    /// The centre of a binary32 box on the slide.
    /// </summary>
    private static Pt<Slide> Centre(Box32 b)
    {
        Dyadic x = Dyadic.FromBinary32(b.X);
        Dyadic y = Dyadic.FromBinary32(b.Y);
        return new Pt<Slide>(Add(x, Half(Dyadic.FromBinary32(b.Width))), Add(y, Half(Dyadic.FromBinary32(b.Height))));
    }

    /// <summary>
    /// Converts a value to binary32 when it is exactly representable, or
    /// rejects it.
    /// </summary>
    private static bool Exact32(Dyadic v, out float f)
    {
        // The mantissa goes through double first, which can round. The round-trip check below
        // catches any such loss.
        f = (float)Math.ScaleB((double)v.Mantissa, v.Exponent);
        // Overflow to infinity is rejected before TryFromBinary32 is asked to read it.
        if (!float.IsFinite(f))
        {
            return false;
        }

        // Succeeds only when the float reads back as exactly the same Dyadic value.
        return Dyadic.TryFromBinary32(f, out var back) && back == v;
    }

    private static Dyadic Add(Dyadic a, Dyadic b)
    {
        if (!Dyadic.TryAdd(a, b, out var sum))
        {
            // Every sum in this class goes through here, so an out-of-range value throws instead
            // of being clamped.
            throw new InvalidOperationException("a loose band value left the Dyadic domain");
        }

        return sum;
    }

    private static Dyadic Sub(Dyadic a, Dyadic b)
    {
        return Add(a, -b);
    }

    private static Dyadic Half(Dyadic a)
    {
        if (!a.TryScaleByPowerOfTwo(-1, out var half))
        {
            throw new InvalidOperationException("half of a loose band value left the Dyadic domain");
        }

        return half;
    }

    private static Dyadic Min(Dyadic a, Dyadic b)
    {
        // On a tie this returns a, and so does Max.
        return a <= b ? a : b;
    }

    private static Dyadic Max(Dyadic a, Dyadic b)
    {
        return a >= b ? a : b;
    }

    /// <summary>
    /// Draws one parallel group: each member a trunk at its rank's nested place,
    /// addressed under the cross frame the endpoint side names; its word sits
    /// where a plain chained link's would.
    /// </summary>
    private bool DrawGroup(ParallelGroup g, Dyadic cx, int band, Dyadic d,
        Dictionary<NodeId, Box32> boxes, Dictionary<NodeId, Dyadic> centreY,
        List<DrawnRoute32> routes, List<DrawnLabel32> labels,
        List<(EdgeId Id, (Dyadic MinX, Dyadic MaxX, Dyadic MinY, Dyadic MaxY) Box)> labelEnv,
        List<(EdgeId Id, (Dyadic MinX, Dyadic MaxX, Dyadic MinY, Dyadic MaxY) Seg)> ink,
        List<TreeChoice> trees, StageBudget b, out string failure)
    {
        failure = "";
        int n = g.Members.Length;
        // The charge grows with the member count, so a large group draws down the budget before
        // any allocation.
        b.Charge(4L + 16L * n);
        NodeId from = g.From, to = g.To;
        // Both endpoints must already have a centre in centreY, or the indexer throws.
        var yFrom = centreY[from];
        var yTo = centreY[to];
        Dyadic min = yFrom;
        // Despite the name, this is a flow (y) value: the source centre plus half its flow extent.
        // Fork runs are measured from it.
        var outX = Add(min, HalfFlow(from));
        var inY = Sub(yTo, HalfFlow(to));
        // Band 0 flips every member's side. For example, a side-0 member in band 0 gets s = -1 and
        // goes to the left.
        var k = band == 0 ? -1 : 1;
        // The TryGetValue result is discarded, so a missing mapping leaves the place at its
        // default.
        _ = PlaceMap.ToPhysical(Map, Side.Top).TryGetValue(out var above);
        _ = PlaceMap.ToPhysical(Map, Side.Bottom).TryGetValue(out var below);
        // One extra slot holds the group's first member after the forks or before the joins.
        var forkMembers = InputSized.Builder<EdgeId>(b, g.Forks + 1, "looseParallel.forkMembers");
        var joinMembers = InputSized.Builder<EdgeId>(b, g.Joins + 1, "looseParallel.joinMembers");
        var forkOrder = InputSized.List<EdgeId?>(b, g.Forks, "looseParallel.forkOrder");
        var joinOrder = InputSized.List<EdgeId?>(b, g.Joins, "looseParallel.joinOrder");
        // The lists are filled with nulls so that members can write their rank by index in any
        // order.
        for (var i = 0; i < g.Forks; i++)
        {
            forkOrder.Add(null);
        }

        for (var i = 0; i < g.Joins; i++)
        {
            joinOrder.Add(null);
        }

        foreach (var m in g.Members)
        {
            var s = m.Side == 0 ? k : -k;
            _ = PlaceMap.ToPhysical(Map, s < 0 ? Side.Left : Side.Right).TryGetValue(out var place);
            // A left member sits Offset before cx and a right member sits Offset after it.
            var cross = s < 0 ? Sub(cx, m.Offset) : Add(cx, m.Offset);
            // Zero is only a placeholder. The switch below reads fork only for Fork and Loop, and
            // loop only for Join and Loop.
            var fork = m.ForkRank >= 0 ? Add(outX, LooseParallelPlan.Run(m.ForkRank, d)) : Dyadic.Zero;
            var loop = m.JoinRank >= 0 ? Sub(inY, LooseParallelPlan.Run(m.JoinRank, d)) : Dyadic.Zero;
            bool gen(ParallelShape s) =>
                s is ParallelShape.ForwardU or ParallelShape.Join;
            bool fwd(ParallelShape s) =>
                s is ParallelShape.ForwardU or ParallelShape.Fork;
            // ForwardU and Join leave the source at the side place, while Fork and Loop leave it
            // from the top. ForwardU and Fork arrive at the side place, while Join and Loop arrive
            // at the bottom.
            var atFrom = gen(m.Shape) ? place : above;
            var atTo = fwd(m.Shape) ? place : below;
            // The second Port runs only if the first succeeds, so failure holds the message of
            // whichever one failed.
            if (Port(Nodes[from].Item1, boxes[from], atFrom, out failure) is not { } start
                || Port(Nodes[to].Item1, boxes[to], atTo, out failure) is not { } end)
            {
                return false;
            }
            var across = InputSized.List<Pt<Plan>>(b, 4L, "looseParallel.corners");
            // Each shape lists its inner corners in route order. Loop runs cx,fork then cross,fork
            // then cross,loop then cx,loop. A shape outside these four adds no corners, and its
            // route runs straight from start to end.
            switch (m.Shape)
            {
                case ParallelShape.ForwardU:
                    across.Add(new Pt<Plan>(cross, yFrom));
                    across.Add(new Pt<Plan>(cross, yTo));
                    break;
                case ParallelShape.Join:
                    across.Add(new Pt<Plan>(cross, yFrom));
                    across.Add(new Pt<Plan>(cross, loop));
                    across.Add(new Pt<Plan>(cx, loop));
                    break;
                case ParallelShape.Fork:
                    across.Add(new Pt<Plan>(cx, fork));
                    across.Add(new Pt<Plan>(cross, fork));
                    across.Add(new Pt<Plan>(cross, yTo));
                    break;
                case ParallelShape.Loop:
                    across.Add(new Pt<Plan>(cx, fork));
                    across.Add(new Pt<Plan>(cross, fork));
                    across.Add(new Pt<Plan>(cross, loop));
                    across.Add(new Pt<Plan>(cx, loop));
                    break;
            }
            // Room for the inner corners plus the start and end ports.
            var corners = InputSized.Builder<(float, float)>(b, across.Count + 2, "looseParallel.points");
            corners.Add(start);
            foreach (var c in across)
            {
                var w = Map.ToSlide(c);
                // Both slide coordinates must be exact. Otherwise the route is abandoned, although
                // earlier members stay in the lists.
                if (!Exact32(w.X, out var cxw) || !Exact32(w.Y, out var cyw))
                {
                    failure = "NonRepresentableOutput: a corner of the parallel link " + m.Edge.Value + " is not binary32-exact";
                    return false;
                }
                corners.Add((cxw, cyw));
            }
            corners.Add(end);
            var fin = corners.MoveToImmutable();
            routes.Add(new DrawnRoute32(m.Edge, from, atFrom, to, atTo, fin));
            // Each consecutive pair of points is one segment, and only the last one is terminal.
            // For example, four points give segments 0, 1 and 2, and segment 2 is widened to the
            // arrow half-base across its run.
            for (var m2 = 0; m2 + 1 < fin.Length; m2++)
            {
                ink.Add((m.Edge, SegmentEnvelope(fin[m2], fin[m2 + 1], m2 + 2 == fin.Length)));
            }

            // Ranks are recorded so the tree choices below can list forks and joins in rank order.
            if (m.ForkRank >= 0)
            {
                forkOrder[m.ForkRank] = m.Edge;
            }
            if (m.JoinRank >= 0)
            {
                joinOrder[m.JoinRank] = m.Edge;
            }

            // A label is drawn only when both its cross and flow sizes are present.
            if (m.LabelCross is { } lw && m.LabelFlow is { } lh)
            {
                // ForwardU and Join labels start d past outX. Fork and Loop labels start 4.75 past
                // the fork. The default centres the label between outX and inY: for example,
                // outX=10, inY=50 and lh=8 give 30-4=26.
                var (lx, ly) = m.Shape switch
                {
                    ParallelShape.ForwardU or ParallelShape.Join => (cross, Add(outX, d)),
                    ParallelShape.Fork or ParallelShape.Loop => (cross, Add(fork, Dyadic.Create(19, -2))),
                    _ => (cx, Sub(Half(Add(outX, inY)), Half(lh))),
                };
                // The label rectangle is centred across lx and runs downward from ly by its flow
                // size.
                var lr = Rect<Plan>.Spanning(new Pt<Plan>(Sub(lx, Half(lw)), ly), new Pt<Plan>(Add(lx, Half(lw)), Add(ly, lh)));
                if (Box(lr, "label " + m.Edge.Value, out failure) is not { } lb)
                {
                    return false;
                }

                labels.Add(new DrawnLabel32(m.Edge, lb, Edges[m.Edge].Item3!.Value));
                labelEnv.Add((m.Edge, BoxEnvelope(lb)));
            }
        }

        // The group's one matrix choice: the forks, then the first member, as
        // a tree under the source, and the first member, then the joins from
        // the last rank down, under the target; each bundles.
        var source = g.Members[0].Edge;
        // source is the group's first member, so the group must have at least one member.
        if (g.Forks > 0)
        {
            foreach (var f in forkOrder)
            {
                // Each rank from 0 to Forks-1 must have been written by some member for the
                // null-forgiving read to hold. For example, Forks=2 gives fork0, fork1, then
                // source.
                forkMembers.Add(f!);
            }
            forkMembers.Add(source);
            trees.Add(new TreeChoice(false, from, above, forkMembers.MoveToImmutable()) { Bundle = true });
        }

        if (g.Joins > 0)
        {
            joinMembers.Add(source);
            // Joins are listed from the highest rank down. For example, Joins=2 gives source,
            // join1, join0.
            for (var r = g.Joins - 1; r >= 0; r--)
            {
                joinMembers.Add(joinOrder[r]!);
            }

            trees.Add(new TreeChoice(true, to, below, joinMembers.MoveToImmutable()) { Bundle = true });
        }

        return true;
    }
    /// <summary>
    /// Converts a plan rectangle into a binary32 box on the slide, or rejects
    /// it when any of its values is not binary32-exact.
    /// </summary>
    private System.Nullable<Box32> Box(Rect<Plan> plan, string what, out string failure)
    {
        failure = "";
        Rect<Slide> r = Map.ToSlide(plan);
        // Width and height are exact Dyadic differences. Each is checked on its own, so the float
        // box reproduces the slide rectangle exactly.
        Dyadic w = Sub(r.MaxX, r.MinX);
        Dyadic h = Sub(r.MaxY, r.MinY);
        if (!Exact32(r.MinX, out var x) || !Exact32(r.MinY, out var y) || !Exact32(w, out var width) || !Exact32(h, out var height))
        {
            failure = "NonRepresentableOutput: " + what + " at " + r.MinX.ToFractionString() + ", " + r.MinY.ToFractionString() + " is not binary32-exact";
            return null;
        }

        return new Box32(x, y, width, height);
    }

    /// <summary>
    /// The outline port at a place, out in the geometry's own arithmetic and
    /// in the drawing's binary32 one; rejected if either leaves Dyadic.
    /// </summary>
    private static System.Nullable<(float, float)> Port(ShapeKind kind, Box32 box, PhysicalPlace place, out string failure)
    {
        failure = "";
        // Places inside this shape's outline set are computed in exact Dyadic arithmetic and then
        // must fit binary32.
        if (OutlinePorts.Inside(kind, place))
        {
            if (OutlinePorts.Port(kind, Dyadic.FromBinary32(box.X), Dyadic.FromBinary32(box.Y),
                Dyadic.FromBinary32(box.Width), Dyadic.FromBinary32(box.Height), place, out var why)
                is not (var px0, var py0))
            {
                failure = "OutlinePortNotRational: " + why;
                return null;
            }

            if (!Exact32(px0, out var px) || !Exact32(py0, out var py))
            {
                failure = "NonRepresentableOutput: the " + place + " port is not binary32-exact";
                return null;
            }

            return (px, py);
        }

        // Any other place is computed directly in float by PlaceF32Port. Any place that is not
        // Left, Right or Top maps to Bottom.
        var p = PlaceF32Port.Point(box.X, box.Y, box.Width, box.Height,
            place == PhysicalPlace.Left ? PlaceF32Port.Place.Left : place == PhysicalPlace.Right ? PlaceF32Port.Place.Right : place == PhysicalPlace.Top ? PlaceF32Port.Place.Top : PlaceF32Port.Place.Bottom,
            false, false);
        return (p.X, p.Y);
    }
    // Orders edges: unlabelled first, then by their measured labels, then by
    // identity.
    private sealed class MemberOrder(AdmittedContext context) : IComparer<RequestEdge>
    {
        private readonly AdmittedContext context = context;

        public int Compare(RequestEdge? a, RequestEdge? b)
        {
            ArgumentNullException.ThrowIfNull(a);
            ArgumentNullException.ThrowIfNull(b);
            // True when exactly one edge has a label, and the unlabelled edge then sorts first.
            if (a.Label is null ^ b.Label is null)
            {
                return a.Label is null ? -1 : 1;
            }

            // Both edges are labelled here. The field comparisons apply only when both labels are
            // found in the context; otherwise only the identity decides.
            if (a.Label is not null && this.context.Labels.TryGetValue(a.Id.Value, out var la) && this.context.Labels.TryGetValue(b.Id.Value, out var lb))
            {
                int c;
                if ((c = string.CompareOrdinal(la.Text, lb.Text)) != 0)
                {
                    return c;
                }

                // Nullable.Compare ranks a missing value before any present one.
                if ((c = Nullable.Compare(la.Width, lb.Width)) != 0)
                {
                    return c;
                }

                if ((c = Nullable.Compare(la.Height, lb.Height)) != 0)
                {
                    return c;
                }

                if ((c = string.CompareOrdinal(la.FontFamily, lb.FontFamily)) != 0)
                {
                    return c;
                }

                if ((c = la.FontSizePt.CompareTo(lb.FontSizePt)) != 0)
                {
                    return c;
                }

                if ((c = Nullable.Compare(la.Bold, lb.Bold)) != 0)
                {
                    return c;
                }

                if ((c = Nullable.Compare(la.Italic, lb.Italic)) != 0)
                {
                    return c;
                }

                if ((c = string.CompareOrdinal(la.Alignment, lb.Alignment)) != 0)
                {
                    return c;
                }

                if ((c = string.CompareOrdinal(la.Wrap, lb.Wrap)) != 0)
                {
                    return c;
                }

                if ((c = Nullable.Compare(la.WrapWidth, lb.WrapWidth)) != 0)
                {
                    return c;
                }

                if ((c = la.MeasuredWidth.CompareTo(lb.MeasuredWidth)) != 0)
                {
                    return c;
                }

                if ((c = la.MeasuredHeight.CompareTo(lb.MeasuredHeight)) != 0)
                {
                    return c;
                }

                if ((c = la.LineCount.CompareTo(lb.LineCount)) != 0)
                {
                    return c;
                }
            }

            // The final tie-break by identity keeps edges with identical labels in a stable order.
            return EdgeId.Ordinal.Compare(a.Id, b.Id);
        }
    }
}
