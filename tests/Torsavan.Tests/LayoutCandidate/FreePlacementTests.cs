/*
 * Runs FreePlacement.Draw on small top-down requests and checks the drawing it returns. The checks
 * cover node order by Y, axis-parallel route segments, route ends on the named sides, and the set
 * of labels. It also checks that a drawing ranks ahead of a refusal under BendsBeforeCost, how a
 * fan-out's branches split into sites, and that RingPlacement.MainPath leaves out a forward cycle.
 * Each Draw test builds its input in the same order: DomainRequest, then AdmittedSizes, then
 * AdaptedRequest with DrawingFacts.TestDefaults.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;
using Xunit;

namespace Torsavan.Tests.LayoutCandidate;

public class FreePlacementTests
{
    /// <summary>
    /// Unwraps a model outcome and fails the test if it holds no value.
    /// </summary>
    private static T Ok<T>(ModelOutcome<T> o) { Assert.True(o.TryGetValue(out var v)); return v; }

    private static Dyadic D(long v) => Dyadic.FromInteger(v);

    // A start, a step, a decision and its two labelled branches: free placement lays them top
    // down, the decision's branches as one split tree, every line orthogonal from side to side.
    [Fact]
    public void DrawsASmallRequestWithOrthogonalRoutesBetweenTheNamedSides()
    {
        // Every node gets a null lane, and each one is later sized 72 by 36.
        var nodes = new (string Id, ShapeKind Kind)[] { ("a", ShapeKind.Terminator), ("b", ShapeKind.Process), ("c", ShapeKind.Decision), ("d", ShapeKind.Process), ("e", ShapeKind.Terminator) }
            .Select(n => new NodeSpec(Ok(NodeId.Create(n.Id)), n.Kind, null!)).ToImmutableArray();
        var edges = new (string Id, string From, string To, bool Label)[] { ("ab", "a", "b", false), ("bc", "b", "c", false), ("cd", "c", "d", true), ("ce", "c", "e", true) }
            .Select(e => new EdgeSpec(Ok(EdgeId.Create(e.Id)), Ok(NodeId.Create(e.From)), Ok(NodeId.Create(e.To)), null, null, e.Label)).ToImmutableArray();
        var request = new DomainRequest(FrameMap.TopDown, nodes, ImmutableArray<LaneSpec>.Empty, edges);
        // Only the labelled edges, cd and ce, get a 16 by 10 label size. The slide is 600 by 800.
        var sizes = new AdmittedSizes(
            nodes.ToImmutableDictionary(n => n.Id, _ => Ok(Size<Slide>.Create(D(72), D(36)))),
            edges.Where(e => e.HasLabel).ToImmutableDictionary(e => e.Id, _ => Ok(Size<Slide>.Create(D(16), D(10)))),
            ImmutableDictionary<LaneId, Dyadic>.Empty,
            Ok(Rect<Slide>.Create(new Pt<Slide>(D(0), D(0)), new Pt<Slide>(D(600), D(800)))));
        var adapted = new AdaptedRequest(request, sizes, DrawingFacts.TestDefaults(request), "test");

        // The same input with 8 in place of 0 comes back refused in the next test.
        var outcome = FreePlacement.Draw(adapted, Convention.DepartureDefault, 0, new StageBudget(50_000_000));

        Assert.Null(outcome.Refusal);
        var drawing = outcome.Drawing!;
        var box = drawing.Nodes.ToDictionary(n => n.Id.Value, n => n.Box);
        Assert.Equal(5, box.Count);
        // This checks a, b, c and d by their top Y. Node e is not compared, since it is the other
        // branch of c.
        Assert.True(box["a"].Y < box["b"].Y && box["b"].Y < box["c"].Y && box["c"].Y < box["d"].Y);
        Assert.Equal(4, drawing.Routes.Length);
        foreach (var r in drawing.Routes)
        {
            // Each pair of neighbouring points must share X or Y, so every segment is horizontal
            // or vertical.
            for (int i = 0; i + 1 < r.Points.Length; i++)
                Assert.True(r.Points[i].X == r.Points[i + 1].X || r.Points[i].Y == r.Points[i + 1].Y, r.Id.Value + " bends off the axes");
            Assert.True(OnSide(box[r.From.Value], r.FromSide, r.Points[0]), r.Id.Value + " leaves off its " + r.FromSide + " side");
            Assert.True(OnSide(box[r.To.Value], r.ToSide, r.Points[^1]), r.Id.Value + " arrives off its " + r.ToSide + " side");
        }
        // Order sorts the label ids, so the check does not depend on the order of drawing.Labels.
        Assert.Equal(["cd", "ce"], drawing.Labels.Select(l => l.Id.Value).Order());
    }

    // With bends before cost, a drawing with bends still ranks ahead of a refusal (which has none).
    [Fact]
    public void ADrawingWithBendsRanksAheadOfARefusalWhenBendsComeFirst()
    {
        var nodes = new (string Id, ShapeKind Kind)[] { ("a", ShapeKind.Terminator), ("b", ShapeKind.Process), ("c", ShapeKind.Decision), ("d", ShapeKind.Process), ("e", ShapeKind.Terminator) }
            .Select(n => new NodeSpec(Ok(NodeId.Create(n.Id)), n.Kind, null!)).ToImmutableArray();
        var edges = new (string Id, string From, string To, bool Label)[] { ("ab", "a", "b", false), ("bc", "b", "c", false), ("cd", "c", "d", true), ("ce", "c", "e", true) }
            .Select(e => new EdgeSpec(Ok(EdgeId.Create(e.Id)), Ok(NodeId.Create(e.From)), Ok(NodeId.Create(e.To)), null, null, e.Label)).ToImmutableArray();
        var request = new DomainRequest(FrameMap.TopDown, nodes, ImmutableArray<LaneSpec>.Empty, edges);
        var sizes = new AdmittedSizes(
            nodes.ToImmutableDictionary(n => n.Id, _ => Ok(Size<Slide>.Create(D(72), D(36)))),
            edges.Where(e => e.HasLabel).ToImmutableDictionary(e => e.Id, _ => Ok(Size<Slide>.Create(D(16), D(10)))),
            ImmutableDictionary<LaneId, Dyadic>.Empty,
            Ok(Rect<Slide>.Create(new Pt<Slide>(D(0), D(0)), new Pt<Slide>(D(600), D(800)))));
        var adapted = new AdaptedRequest(request, sizes, DrawingFacts.TestDefaults(request), "test");
        // The with expression copies the default rules and changes only BendsBeforeCost.
        var rules = FreeRules.Default with { BendsBeforeCost = true };

        var drawn = FreePlacement.Draw(adapted, Convention.DepartureDefault, 0, new StageBudget(50_000_000), rules: rules);
        var refused = FreePlacement.Draw(adapted, Convention.DepartureDefault, 8, new StageBudget(50_000_000), rules: rules);

        Assert.NotNull(drawn.Drawing);
        // The drawing must have bends, or the ranking check would not test bends against a
        // refusal.
        Assert.True(drawn.Bends > 0, drawn.Detail);
        Assert.NotNull(refused.Refusal);
        // A negative CompareRank means drawn ranks first. Both directions are checked so the
        // ranking agrees with itself.
        Assert.True(drawn.CompareRank(refused) < 0);
        Assert.True(refused.CompareRank(drawn) > 0);
    }

    // A fan-out whose two far lines leave by opposite cross sides: each side is a site of its own,
    // holding only the lines that leave by it.
    [Fact]
    public void FarLinesLeavingBothCrossSidesOfAFanOutTakeASiteEach()
    {
        var es = new[] { "sp", "pa", "pb", "px", "py", "ax", "by" };
        // Nodes are s, p, a, b, x and y. Only s is a Terminator.
        var nodes = "spabxy".Select(n => new NodeSpec(Ok(NodeId.Create(n.ToString())), n == 's' ? ShapeKind.Terminator : ShapeKind.Process, null!)).ToImmutableArray();
        // Each id names its ends: e[..1] is the source letter and e[1..] is the target, so "px"
        // runs from p to x.
        var edges = es.Select(e => new EdgeSpec(Ok(EdgeId.Create(e)), Ok(NodeId.Create(e[..1])), Ok(NodeId.Create(e[1..])), null, null, false)).ToImmutableArray();
        var request = new DomainRequest(FrameMap.TopDown, nodes, ImmutableArray<LaneSpec>.Empty, edges);
        var sizes = new AdmittedSizes(
            nodes.ToImmutableDictionary(n => n.Id, _ => Ok(Size<Slide>.Create(D(72), D(36)))),
            ImmutableDictionary<EdgeId, Size<Slide>>.Empty,
            ImmutableDictionary<LaneId, Dyadic>.Empty,
            Ok(Rect<Slide>.Create(new Pt<Slide>(D(0), D(0)), new Pt<Slide>(D(1000), D(1000)))));
        var adapted = new AdaptedRequest(request, sizes, DrawingFacts.TestDefaults(request), "test");
        // FanOut and FarBranches are both on, so the branches of p's fan-out are recorded in
        // outcome.Record.
        var rules = FreeRules.Default with { FanOut = true, FarBranches = true };

        var outcome = FreePlacement.Draw(adapted, Convention.DepartureDefault, 0, new StageBudget(50_000_000), rules: rules);

        Assert.NotNull(outcome.Drawing);
        var partition = Assert.Single(outcome.Record!.Partitions);
        var branchSite = partition.Branches.ToDictionary(b => b.Edge.Value, b => b.Site);
        // px and py must take opposite cross sides, Left and Right in that order.
        Assert.Equal(new[] { PhysicalPlace.Left, PhysicalPlace.Right }, new[] { branchSite["px"], branchSite["py"] });
        foreach (var site in partition.Sites)
            Assert.All(site.Members, m => Assert.Equal(site.Site, branchSite[m.Value]));
        // The site values are distinct, so no two sites share a side.
        Assert.Equal(partition.Sites.Length, partition.Sites.Select(s => s.Site).Distinct().Count());
    }

    // a -> b -> c -> b: b and c sit on a forward cycle, so they are left out of the topological
    // order and the main path is a alone.
    [Fact]
    public void TheMainPathLeavesOutTheVerticesOfAForwardCycle()
    {
        var path = RingPlacement.MainPath(3, [0, 1, 2], [1, 2, 1], [false, false, false], ["a", "b", "c"], new StageBudget(1_000_000));

        // The path is a list of vertex indices into the names, so [0] is a alone.
        Assert.Equal([0], path);
    }

    /// <summary>
    /// A point is on a side when it lies on that side's line and within its span, corners included.
    /// The default arm covers Bottom and any other value.
    /// </summary>
    private static bool OnSide(Box32 b, PhysicalPlace side, (float X, float Y) p) => side switch
    {
        PhysicalPlace.Left => p.X == b.X && p.Y >= b.Y && p.Y <= b.Y + b.Height,
        PhysicalPlace.Right => p.X == b.X + b.Width && p.Y >= b.Y && p.Y <= b.Y + b.Height,
        PhysicalPlace.Top => p.Y == b.Y && p.X >= b.X && p.X <= b.X + b.Width,
        _ => p.Y == b.Y + b.Height && p.X >= b.X && p.X <= b.X + b.Width,
    };
}
