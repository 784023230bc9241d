/*
 * Tests the candidate pipeline on a two-node request: admission, Candidate.Create,
 * GeometryCompiler.Compile, one CandidateSolver.SolveAxis call per axis, and
 * Materializer.Materialize, each outcome checked before the next stage takes it. The materialised
 * drawing is checked against exact coordinates. Other tests check refusals at admission and at
 * candidate creation, that a stated placement is kept, and port points on nodes with zero width or
 * height. The shared helpers assert that each id and size is created, so a bad fixture fails where
 * it is built.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;
using Xunit;

namespace Torsavan.Tests.LayoutCandidate;

public class CandidateTests
{
    /// <summary>
    /// Unwraps a created id and fails the test at once if creation refused the text; E and L do the
    /// same.
    /// </summary>
    private static NodeId N(string v) { Assert.True(NodeId.Create(v).TryGetValue(out var id)); return id!; }
    private static EdgeId E(string v) { Assert.True(EdgeId.Create(v).TryGetValue(out var id)); return id!; }
    private static LaneId L(string v) { Assert.True(LaneId.Create(v).TryGetValue(out var id)); return id!; }
    private static Dyadic D(long v) => Dyadic.FromInteger(v);

    private static Size<Slide> Size(long w, long h) { Assert.True(Size<Slide>.Create(D(w), D(h)).TryGetValue(out var s)); return s; }

    /// <summary>
    /// Node a is always a Process and b takes the shape under test. With no lanes, both nodes get a
    /// null lane and the lane list is empty. With lanes, both sit in lane "l".
    /// </summary>
    private static RequestOutcome Admit(ShapeKind target, EdgeSpec[] edges, LaneSpec[]? lanes = null) =>
        RequestAdmission.Admit(new RequestInput(FlowDirection.TopDown,
            [new NodeSpec(N("a"), ShapeKind.Process, lanes is null ? null! : L("l")), new NodeSpec(N("b"), target, lanes is null ? null! : L("l"))],
            lanes ?? [], edges));

    /// <summary>
    /// Authored places default to Bottom to Top. A null place leaves that end unauthored, which the
    /// cycle case uses.
    /// </summary>
    private static EdgeSpec Down(string id, PhysicalPlace? from = PhysicalPlace.Bottom, PhysicalPlace? to = PhysicalPlace.Top) =>
        new(E(id), N("a"), N("b"), from, to, false);

    /// <summary>a above b, one straight edge down from a's Bottom to b's Top, both 80 x 40.</summary>
    private static (Candidate Candidate, AdmittedSizes Sizes) Chain(ShapeKind target)
    {
        var admitted = Admit(target, [Down("e")]);
        Assert.True(admitted.Admitted is not null, admitted.Detail);
        // Ranks a at 0 and b at 1, gives each its own layer, and routes e as one step along Y. Its
        // segment 0 gets a track gap on the X axis.
        var made = Candidate.Create(admitted.Admitted!, [(N("a"), 0), (N("b"), 1)],
            [(0, null, [N("a")]), (1, null, [N("b")])],
            [new EdgeChoice(E("e"), PhysicalPlace.Bottom, PhysicalPlace.Top, RouteWord.Of(new Step(Axis.Y, 1)))],
            [new TrackGap("g:e#0", Axis.X, [Refs.Segment(E("e"), 0)])], [], [], [], []);
        Assert.True(made.Candidate is not null, made.Detail);
        // Both nodes are 80 by 40 on a 400 by 300 slide. No edge labels or lane widths are given.
        var sizes = new AdmittedSizes(
            ImmutableDictionary<NodeId, Size<Slide>>.Empty.Add(N("a"), Size(80, 40)).Add(N("b"), Size(80, 40)),
            ImmutableDictionary<EdgeId, Size<Slide>>.Empty, ImmutableDictionary<LaneId, Dyadic>.Empty,
            Rect<Slide>.Spanning(new(D(0), D(0)), new(D(400), D(300))));
        return (made.Candidate!, sizes);
    }

    [Theory]
    [InlineData(ShapeKind.Process, 0f)]
    // ManualInput's outline is inside its box at the top: the port is h/10 down (preset-kinds-table/2).
    [InlineData(ShapeKind.ManualInput, 4f)]
    public void A_candidate_is_compiled_solved_and_materialised_with_exact_coordinates(ShapeKind target, float inset)
    {
        var (candidate, sizes) = Chain(target);
        // Compile and the two axis solves each return a Detail that the asserts print when they
        // fail, so a refusal shows its reason.
        var compiled = GeometryCompiler.Compile(sizes, candidate);
        Assert.True(compiled.Compiled is not null, compiled.Detail);
        var x = CandidateSolver.SolveAxis(compiled.Compiled!, Axis.X);
        var y = CandidateSolver.SolveAxis(compiled.Compiled!, Axis.Y);
        Assert.True(x.Solved is not null && y.Solved is not null, x.Detail + y.Detail);

        var outcome = Materializer.Materialize(compiled.Compiled!, x.Solved!, y.Solved!, sizes,
            DrawingFacts.TestDefaults(candidate.Request));
        Assert.True(outcome.Drawing is not null, outcome.Detail);
        var drawing = outcome.Drawing!;
        var a = drawing.Nodes.Single(n => n.Id.Equals(N("a"))).Box;
        var b = drawing.Nodes.Single(n => n.Id.Equals(N("b"))).Box;
        // Sizes pass through unchanged, and the strict less-than means b's top lies below a's
        // bottom with a gap between them.
        Assert.Equal((80f, 40f, 80f, 40f), (a.Width, a.Height, b.Width, b.Height));
        Assert.True(a.Y + a.Height < b.Y);
        var route = Assert.Single(drawing.Routes);
        Assert.Equal((PhysicalPlace.Bottom, PhysicalPlace.Top), (route.FromSide, route.ToSide));
        // The route leaves a's bottom midpoint and ends on b's top port, straight down.
        Assert.Equal([(a.X + 40f, a.Y + 40f), (b.X + 40f, b.Y + inset)], route.Points.ToArray());
        Assert.Contains("\"edgeId\": \"e\"", drawing.GeometryJson);
        Assert.Contains("departureLength", drawing.DepartureJson);
    }

    /// <summary>
    /// Each case changes one thing in an otherwise admissible request and expects its own refusal.
    /// </summary>
    [Theory]
    [InlineData("cycle", RequestRefusal.UnsupportedCycle)]
    [InlineData("sharedPlace", RequestRefusal.AuthoredPlaceShared)]
    [InlineData("mergedPlace", RequestRefusal.UnsupportedMerge)]
    [InlineData("header", RequestRefusal.UnsupportedHeaderSide)]
    public void A_request_the_producers_cannot_place_is_refused_with_its_reason(string fault, RequestRefusal expected)
    {
        // The cycle case adds e2 back from b to a, with no authored places.
        var edges = fault switch
        {
            "cycle" => new[] { Down("e1"), new EdgeSpec(E("e2"), N("b"), N("a"), null, null, false) },
            // Two edges leave a by its Bottom.
            "sharedPlace" => [Down("e1"), Down("e2", PhysicalPlace.Bottom, PhysicalPlace.Left)],
            // Two edges arrive at b's Top.
            "mergedPlace" => [Down("e1"), Down("e2", PhysicalPlace.Right, PhysicalPlace.Top)],
            _ => [Down("e1")],
        };
        // A lane header at the flow end (Bottom) is not read outside shared ink.
        var lanes = fault == "header" ? new[] { new LaneSpec(L("l"), PhysicalPlace.Bottom) } : null;
        // Only the header case passes lanes, so the other cases use lane-free nodes.
        var outcome = Admit(ShapeKind.Process, edges, lanes);
        Assert.Null(outcome.Admitted);
        Assert.Equal(expected, outcome.Refusal);
    }

    [Fact]
    public void A_candidate_under_an_undefined_convention_profile_is_refused()
    {
        var admitted = Admit(ShapeKind.Process, [Down("e")]).Admitted!;
        // The profile is cast from an integer that the test expects to be outside the defined
        // profiles. Everything else matches the admissible chain.
        var made = Candidate.Create(admitted, [(N("a"), 0), (N("b"), 1)], [(0, null, [N("a")]), (1, null, [N("b")])],
            [new EdgeChoice(E("e"), PhysicalPlace.Bottom, PhysicalPlace.Top, RouteWord.Of(new Step(Axis.Y, 1)))],
            [], [], [], [], [], profile: (ConventionProfile)99);
        Assert.Null(made.Candidate);
        Assert.Equal(CandidateRefusal.UndefinedProfile, made.Refusal);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_placement_stated_without_roles_is_kept_on_the_candidate_and_in_its_key(bool paired)
    {
        var admitted = Admit(ShapeKind.Process, [Down("e")]).Admitted!;
        // The pairs argument is null or one pair of a and b, so the placement is checked both with
        // and without pairs.
        PairChoice[]? pairs = paired ? [new PairChoice(N("a"), true, N("b"), true)] : null;
        Candidate Make(PlacementChoice? placement) => Candidate.Create(admitted, [(N("a"), 0), (N("b"), 1)],
            [(0, null, [N("a")]), (1, null, [N("b")])],
            [new EdgeChoice(E("e"), PhysicalPlace.Bottom, PhysicalPlace.Top, RouteWord.Of(new Step(Axis.Y, 1)))],
            [], [], [], [], [], pairs: pairs, placement: placement).Candidate!;
        var stated = new PlacementChoice([], [], [E("e")]);
        var made = Make(stated);
        // Assert.Same proves the candidate holds the caller's placement object itself, and
        // SinkArrivals reads its edge list.
        Assert.Same(stated, made.Placement);
        Assert.Equal([E("e")], made.SinkArrivals.ToArray());
        // The canonical key must change when a placement is stated, or two candidates that differ
        // only by placement would share a key.
        Assert.NotEqual(Make(null).CanonicalKey, made.CanonicalKey);
    }

    [Theory]
    [InlineData(0f, 30f, PlaceF32Port.Place.Top, 10f, 20f)]
    [InlineData(40f, 0f, PlaceF32Port.Place.Right, 50f, 20f)]
    public void A_port_on_a_node_of_zero_width_or_height_stands_on_that_axis_at_the_node_position(
        float width, float height, PlaceF32Port.Place place, float x, float y)
    {
        // The node stands at (10, 20). Width 0 with Top gives x 10 and y 20. Width 40 with Right
        // gives x 10 + 40 = 50, and height 0 keeps y at 20.
        Assert.Equal((x, y), PlaceF32Port.Point(10f, 20f, width, height, place));
    }
}
