using System.Collections.Immutable;
using Torsavan.Layout.Routing;

namespace Torsavan.Tests.LayoutRouting;

/// <summary>Small top-down routing problems: one lane, one band, nodes stacked in rows.</summary>
internal static class RoutingScenes
{
    public static RouterNode Node(string id, float x, float y, float w = 80, float h = 40, int kind = 1) =>
        new(id, kind, "L", 0, new Box(x, y, w, h),
            new Point(x, y + h / 2), new Point(x + w, y + h / 2),
            new Point(x + w / 2, y), new Point(x + w / 2, y + h));

    public static RouterEdge Edge(string id, string from, string to, LabelSize? label = null, bool straight = true) =>
        new(id, from, to, false, straight, ImmutableArray.Create(new PortPair(Side.Bottom, Side.Top)),
            label, null, null, null);

    /// <summary>A lane 200 wide and 400 tall holding the nodes, rows listed top first.</summary>
    public static RoutingProblem Problem(ImmutableArray<RouterNode> nodes, ImmutableArray<RouterEdge> edges,
        params string[][] rows) =>
        new("problem", "case", FlowDirection.TopDown, 14f, new Rect(0, 0, 200, 400),
            ImmutableArray<Keepout>.Empty,
            ImmutableArray.Create(new RouterLane("L", new Box(0, 0, 200, 400), 0f)),
            ImmutableArray<HeaderBand>.Empty,
            ImmutableArray.Create(new FoldBand(0, 1, BoundaryForm.None)),
            ImmutableArray.Create(new BandRows(0, rows.Select(r => r.ToImmutableArray()).ToImmutableArray())),
            nodes, edges,
            new FixedAggregate("fixed", ImmutableArray<FixedRoute>.Empty, ImmutableArray<PlacedLabel>.Empty,
                ImmutableArray<FixedArrow>.Empty, ImmutableArray<OccupiedPort>.Empty));

    /// <summary>A over B, 40 apart, joined by one labelled edge.</summary>
    public static RoutingProblem TwoStacked(LabelSize? label = null) =>
        Problem(ImmutableArray.Create(Node("A", 60, 40), Node("B", 60, 120)),
            ImmutableArray.Create(Edge("e1", "A", "B", label)),
            ["A"], ["B"]);

    /// <summary>A over B over C in one column; e1 runs A to C straight through B, e2 A to B.</summary>
    public static RoutingProblem ThreeStacked() =>
        Problem(ImmutableArray.Create(Node("A", 60, 40), Node("B", 60, 120), Node("C", 60, 200)),
            ImmutableArray.Create(Edge("e1", "A", "C"), Edge("e2", "A", "B")),
            ["A"], ["B"], ["C"]);

    /// <summary>A left of B's column: the edge must bend (from A's bottom at x 60 to B's top at x 140).</summary>
    public static RoutingProblem Offset(int sourceKind = 1, LabelSize? label = null) =>
        Problem(ImmutableArray.Create(Node("A", 20, 40, kind: sourceKind), Node("B", 100, 120)),
            ImmutableArray.Create(Edge("e1", "A", "B", label, straight: false)),
            ["A"], ["B"]);

    public static RoutedEdge Route(string edgeId, params (float X, float Y)[] points) =>
        new(edgeId, Side.Bottom, Side.Top, points.Select(p => new Point(p.X, p.Y)).ToImmutableArray());

    /// <summary>A meter with a unit allowance.</summary>
    public sealed class Meter(long allowance) : IRouterMeter
    {
        public long Spent { get; private set; }

        public bool TryCharge(long units)
        {
            if (units > allowance - Spent) return false;
            Spent += units;
            return true;
        }
    }
}
