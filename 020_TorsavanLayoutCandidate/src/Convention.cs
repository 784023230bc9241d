using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Convention constants – every length, spacing, stroke offset and clearance the
/// generator and the admissibility test name. They live here and nowhere else;
/// a second copy would let the two disagree about whether a geometry satisfies
/// its own request. Pixels below are the conventional 96 CSS pixels per inch.
///
/// A stroke with an explicit round or square line cap extends its line by half
/// the stroke width at each open end, so a stroke of width w whose selected line
/// lies on a grid line needs w/2 of clear space beside that line to be actually
/// clear of the box.
/// </summary>
public static class Convention
{
    // Stroke geometry. A 1.5 px line with a square or round cap is drawn over
    // its selected grid line plus half the stroke width on either side.
    public static readonly Dyadic HalfStroke = Dyadic.Create(3, -2);               // 0.75 px

    // Layer spacing and the clearances between boxes, routes and labels.
    public static readonly Dyadic InterLayerGap = Dyadic.FromInteger(40);          // between consecutive layers
    public static readonly Dyadic InLayerGap = Dyadic.FromInteger(16);             // between nodes in one layer
    /// <summary>
    /// 35 × 2^-2 = 8.75 px.
    /// </summary>
    public static readonly Dyadic RouteToBox = Dyadic.Create(35, -2);              // 8.75 px
    public static readonly Dyadic RouteToRoute = Dyadic.Create(19, -1);            // 9.5 px
    public static readonly Dyadic LabelToBox = Dyadic.FromInteger(4);
    /// <summary>
    /// 19 × 2^-2 = 4.75 px.
    /// </summary>
    public static readonly Dyadic LabelToRoute = Dyadic.Create(19, -2);            // 4.75 px
    public static readonly Dyadic NodeToLane = Dyadic.FromInteger(8);
    public static readonly Dyadic ProtectedArrival = Dyadic.FromInteger(14);

    /// <summary>
    /// The zone kept clear around a label at a route's terminal end.
    /// </summary>
    public static readonly Dyadic LabelTerminalZone = Dyadic.FromInteger(14);
    public static readonly Dyadic DepartureDefault = Dyadic.FromInteger(14);
    public static readonly Dyadic DepartureTight = Dyadic.FromInteger(8);
    public static readonly Dyadic ArrowHalfBase = Dyadic.FromInteger(3);           // 6 px wide
    public static readonly Dyadic ArrowLength = Dyadic.FromInteger(8);             // ink length per tip
    public static readonly Dyadic RouteInk = Dyadic.FromInteger(8);

    /// <summary>
    /// A route passing the source side of a node's exit point or the target side
    /// of its entry point must keep its selected line at least this far from that
    /// node's own box edge.
    /// </summary>
    public static readonly Dyadic OwnEndpointClearance = HalfStroke;

    /// <summary>
    /// A straight run's interior minimum: the smallest generated segment between
    /// the enclosing layer gap and a footprint-induced dogleg.
    /// </summary>
    public static readonly Dyadic InteriorSegment = Dyadic.FromInteger(2);

    /// <summary>
    /// The alignment window: a quarter pixel.
    /// </summary>
    public static readonly Dyadic AlignmentWindow = Dyadic.Create(1, -2);

    /// <summary>
    /// Delegates to UniformScale so the figure for each rung is defined in one place.
    /// </summary>
    public static Dyadic LastSegment(UniformScale rung) => UniformScale.LastSegment(rung);

    /// <summary>
    /// R7's segment-to-node clearance: the given distance plus the arrow's half
    /// base where an arrow crosses, otherwise plus the half stroke.
    /// </summary>
    public static Dyadic NodeToSegmentR7(Dyadic d, bool arrowAcross)
    {
        Dyadic.TryAdd(d, arrowAcross ? ArrowHalfBase : HalfStroke, out var sum);
        return sum;
    }

    /// <summary>
    /// The length of a route's first segment before its first turn, by the
    /// shape kind it leaves.
    /// </summary>
    public static Dyadic FirstSegmentBeforeTurn(ShapeKind kind) => kind switch
    {
        ShapeKind.Process => HalfStroke,
        ShapeKind.Decision => HalfStroke,
        ShapeKind.Terminator => HalfStroke,
        ShapeKind.Document or ShapeKind.Data
                  or ShapeKind.MagneticDisk => HalfStroke,
        _ => HalfStroke,
    };

    /// <summary>
    /// R7's default figure for a pair no other clearance rule names, looked up
    /// with the pair ordered by kind; null where no figure applies.
    /// </summary>
    public static Dyadic? SeparationClearance(ObjKind a, ObjKind b)
    {
        (var x, var y) = (byte)a <= (byte)b ? (a, b) : (b, a);
        // Because the pair is ordered by kind first, each unordered pair is listed once. Node with
        // Header, and Header with Header, get null.
        return (x, y) switch
        {
            (ObjKind.Node, ObjKind.Segment) => RouteToBox,
            (ObjKind.Node, ObjKind.Label) => LabelToBox,
            (ObjKind.Segment, ObjKind.Segment) => RouteToRoute,
            (ObjKind.Segment, ObjKind.Label) => LabelToRoute,
            (ObjKind.Label, ObjKind.Label) => LabelToBox,
            (ObjKind.Segment, ObjKind.Header) => RouteToBox,
            (ObjKind.Label, ObjKind.Header) => LabelToBox,
            _ => null,
        };
    }

    /// <summary>
    /// The stated rules keyed by the two refs, not the kinds, ahead of the kind
    /// fallback: a segment's own edge's source or target node has its own
    /// recorded figure, and two segments neighbouring at one node have their
    /// arrow sides measured together (<see cref="NeighbouringAtOneNode"/>).
    /// </summary>
    public static Dyadic? StatedClearance(Candidate c, ObjRef a, ObjRef b, Axis axis)
    {
        (var x, var y) = a.Kind <= b.Kind ? (a, b) : (b, a);
        // Under a profile with clearances at D, node–segment and node–label pairs take figures
        // based on the departure length. This check runs first, so it also overrides the
        // own-endpoint rule below.
        if (ConventionProfiles.HasClearancesAtD(c.Profile))
        {
            if (x.Kind == ObjKind.Node && y.Kind == ObjKind.Segment)
                return NodeToSegmentR7(c.DepartureLength,
                    ArrowSide(c, (SegmentRef)y.Id, axis) == ArrowHalfBase);
            if (x.Kind == ObjKind.Node && y.Kind == ObjKind.Label)
                return c.DepartureLength;
        }
        // A route must leave and reach its own nodes. Those nodes therefore get only the
        // half-stroke figure, 0.75 px, instead of the general 8.75 px.
        if (x.Kind == ObjKind.Node && y.Kind == ObjKind.Segment)
        {
            var edge = c.Request.Edge(((SegmentRef)y.Id).Edge);
            // An edge the request does not hold falls through to the kind table.
            if (edge is not null)
            {
                var node = (NodeId)x.Id;
                if (edge.From.Equals(node) || edge.To.Equals(node))
                    return OwnEndpointClearance;
            }
        }
        if (x.Kind == ObjKind.Segment && y.Kind == ObjKind.Segment)
        {
            var sx = (SegmentRef)x.Id;
            var sy = (SegmentRef)y.Id;
            // Two segments of the same route are excluded here and get the plain kind figure.
            if (!sx.Edge.Equals(sy.Edge)
                && NeighbouringAtOneNode(c, sx.Edge, sy.Edge))
            {
                var qx = ArrowSide(c, sx, axis);
                var qy = ArrowSide(c, sy, axis);
                // If neither side carries an arrow, this falls through to RouteToRoute, 9.5 px.
                // With one arrow the sum is 8 + 3 + 0.75 = 11.75. With arrows on both sides it is
                // 8 + 3 + 3 = 14.
                if (qx != HalfStroke || qy != HalfStroke)
                {
                    Dyadic.TryAdd(RouteInk, qx, out var r);
                    Dyadic.TryAdd(r, qy, out var total);
                    return total;
                }
            }
        }
        // Pairs no stated rule covers fall back to the kind table, and may get null.
        return SeparationClearance(x.Kind, y.Kind);
    }

    // The band a segment adds along an axis: the arrow's half base for its
    // edge's last segment where that segment runs along the axis, the plain
    // stroke half otherwise.
    private static Dyadic ArrowSide(Candidate c, SegmentRef s, Axis axis)
    {
        var ch = c.Edges.FirstOrDefault(x => x.Edge.Equals(s.Edge));
        if (ch is null) return HalfStroke;
        // Only an edge's last segment carries the arrow, and only when it runs along the measured
        // axis. A segment from an edge with no chosen route also gets the plain half stroke.
        if (s.K != ch.Word.Segments - 1 || ch.Word.Steps[s.K].TrackAxis != axis)
            return HalfStroke;
        return ArrowHalfBase;
    }

    internal static bool NeighbouringAtOneNode(Candidate c, EdgeId a, EdgeId b)
    {
        var cha = c.Edges.FirstOrDefault(x => x.Edge.Equals(a));
        var chb = c.Edges.FirstOrDefault(x => x.Edge.Equals(b));
        var ea = c.Request.Edge(a);
        var eb = c.Request.Edge(b);
        // If any of the four lookups is missing, the edges are treated as not neighbouring.
        if (cha is null || chb is null || ea is null || eb is null)
            return false;
        var ends = new[]
        {
            (ea.From, cha.From),
            (ea.To, cha.To),
        };
        foreach (var (n1, p1) in ends)
            foreach (var (n2, p2) in new[] { (eb.From, chb.From), (eb.To, chb.To) })
                if (n1.Equals(n2) && Adjacent(p1, p2))
                    return true;
        return false;
    }

    // Adjacency: a side/pole pair, the pairs whose segments have a bend
    // between them.
    internal static bool Adjacent(PhysicalPlace p, PhysicalPlace q)
    {
        bool side(PhysicalPlace x) =>
            x == PhysicalPlace.Left || x == PhysicalPlace.Right;
        // Only Left and Right count as sides. Every other place counts as a pole, so two poles, or
        // two sides, are never adjacent.
        return side(p) != side(q);
    }
}
