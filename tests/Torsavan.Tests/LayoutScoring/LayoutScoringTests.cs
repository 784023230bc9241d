/*
 * Admits a JSON layout request together with text measurement records, checks a drawing against
 * the admitted request, and scores it as a vector of crossings, bends and length. Request and
 * Input build the two admission inputs and Drawing builds the drawing JSON. Admit and Score assert
 * that each stage succeeds, so later assertions work on concrete values. Other tests refuse bad
 * requests and readings, check fold plans against band order, and reject drawings that contradict
 * the request.
 */
using System.Text.Json.Nodes;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Xunit;

namespace Torsavan.Tests.LayoutScoring;

public class LayoutScoringTests
{
    /// <summary>
    /// The same convention goes on the input and on each record, so the two agree.
    /// </summary>
    private const string Convention = "test/measure/1";

    // A request of nodes {id, kind, x, y}: each 100 x 50, text "t", 12 pt; edges (id, from, to).
    private static JsonObject Request(string direction, (string Id, string Kind)[] nodes, (string Id, string From, string To)[] edges)
    {
        // A local function gives each node its own text object; a System.Text.Json node can have
        // only one parent, so sharing one instance would throw.
        JsonObject Text() => new() { ["text"] = "t", ["font"] = new JsonObject { ["family"] = "Arial", ["sizePt"] = 12 } };
        return new JsonObject
        {
            ["intent"] = new JsonObject
            {
                ["nodes"] = new JsonArray([.. nodes.Select(n => (JsonNode)new JsonObject
                {
                    // The authored floor of 40 by 20 is smaller than the 100 by 50 size used in
                    // the records and drawing boxes.
                    ["id"] = n.Id, ["kind"] = n.Kind, ["text"] = Text(),
                    ["sizePolicy"] = new JsonObject { ["kind"] = "authoredFloor", ["floor"] = new JsonObject { ["width"] = 40, ["height"] = 20 } },
                })]),
                ["lanes"] = new JsonArray(),
                ["edges"] = new JsonArray([.. edges.Select(e => (JsonNode)new JsonObject
                    { ["id"] = e.Id, ["from"] = e.From, ["to"] = e.To, ["direction"] = "Forward" })]),
                ["direction"] = direction,
                ["canvas"] = new JsonObject { ["slideSize"] = new JsonObject { ["width"] = 960, ["height"] = 540 } },
            },
        };
    }

    /// <summary>
    /// Each record gives a node 100 by 50 with text "t" in Arial at 12 pt, the same text and font
    /// that Request writes, which the text-mismatch case relies on.
    /// </summary>
    private static SizeAndMeasurementInput Input(params string[] nodes) => new()
    {
        GeometryConvention = "test/geometry/1", MeasurementConvention = Convention, SizeConvention = "test/size/1",
        ValidationProfile = DomainChecker.ProfileId, Basis = MeasurementBasis.SyntheticTest,
        Records = [.. nodes.Select(id => new CarrierRecordInput
        {
            Kind = CarrierKind.Node, Id = id, Width = 100, Height = 50, Text = "t", FontFamily = "Arial", FontSizePt = 12,
            Measured = new MeasuredText(10, 14, 1), MeasurementConvention = Convention, Basis = MeasurementBasis.SyntheticTest,
        })],
    };

    /// <summary>
    /// Every drawn node box is 100 by 50, the size the measurement records declare.
    /// </summary>
    private static JsonObject Box(double x, double y) => new() { ["x"] = x, ["y"] = y, ["width"] = 100, ["height"] = 50 };

    /// <summary>
    /// Routes are written as endpoint sides and a point list; lanes and labels stay empty.
    /// </summary>
    private static string Drawing((string Id, double X, double Y)[] nodes, params (string Id, string From, string FromSide, string To, string ToSide, (double X, double Y)[] Points)[] routes) =>
        new JsonObject
        {
            ["nodes"] = new JsonArray([.. nodes.Select(n => (JsonNode)new JsonObject { ["nodeId"] = n.Id, ["box"] = Box(n.X, n.Y), ["fontPt"] = 12 })]),
            ["lanes"] = new JsonArray(),
            ["routes"] = new JsonArray([.. routes.Select(r => (JsonNode)new JsonObject
            {
                ["edgeId"] = r.Id,
                ["from"] = new JsonObject { ["side"] = r.FromSide, ["nodeId"] = r.From },
                ["to"] = new JsonObject { ["side"] = r.ToSide, ["nodeId"] = r.To },
                ["points"] = new JsonArray([.. r.Points.Select(p => (JsonNode)new JsonObject { ["x"] = p.X, ["y"] = p.Y })]),
            })]),
            ["labels"] = new JsonArray(),
        }.ToJsonString();

    private static AdmittedContext Admit(JsonObject request, SizeAndMeasurementInput input)
    {
        var outcome = ContextAdmission.Admit(request.ToJsonString(), input);
        // The outcome's text becomes the assertion message, so a refusal shows why it happened.
        Assert.True(outcome.TryGetValue(out var context), outcome.ToString());
        return context;
    }

    private static ScoreVector Score(AdmittedContext context, string drawing)
    {
        // The drawing must pass DomainChecker first, because DrawingScorer takes only the checked
        // drawing.
        var check = DomainChecker.Check(context, drawing);
        Assert.True(check.TryGetValue(out var checkedDrawing), check.ToString());
        var score = DrawingScorer.Score(context, checkedDrawing);
        Assert.True(score.TryGetValue(out var vector), $"{score.Rejection}: {score.Detail}");
        return vector;
    }

    [Fact]
    public void A_request_is_admitted_and_its_drawing_scored()
    {
        var context = Admit(Request("TopDown", [("a", "1"), ("b", "2")], [("e", "a", "b")]), Input("a", "b"));
        Assert.Equal(2, context.Request.Nodes.Count);
        Assert.Equal(Torsavan.Layout.Model.Frames.FlowDirection.TopDown, context.Request.Map.Direction);

        // a's box spans y 0 to 50 and b's starts at y 100, so (50, 50) to (50, 100) joins a's
        // bottom middle to b's top middle with one straight run of length 50.
        var vector = Score(context, Drawing([("a", 0, 0), ("b", 0, 100)],
            ("e", "a", "Bottom", "b", "Top", [(50, 50), (50, 100)])));
        Assert.Equal((0, 0, 0), (vector.Crossings, vector.RawBends, vector.R1));
        Assert.Equal(Dyadic.FromInteger(50), vector.ActualLength);
    }

    [Fact]
    public void Crossing_routes_and_bends_are_counted_in_the_plan_frame()
    {
        // Under LeftRight the slide x axis is the flow: a -> d and c -> b cross once, each bent twice.
        var nodes = new[] { ("a", "1"), ("b", "1"), ("c", "1"), ("d", "1") };
        // All four nodes share kind 1, so only position and direction matter.
        var context = Admit(Request("LeftRight", nodes, [("e1", "a", "d"), ("e2", "c", "b")]), Input("a", "b", "c", "d"));
        // e1 runs 100 + 200 + 100 = 400 and e2 runs 50 + 180 + 150 = 380, which makes the expected
        // 780.
        var vector = Score(context, Drawing([("a", 0, 0), ("b", 300, 0), ("c", 0, 200), ("d", 300, 200)],
            ("e1", "a", "Right", "d", "Left", [(100, 25), (200, 25), (200, 225), (300, 225)]),
            ("e2", "c", "Right", "b", "Left", [(100, 215), (150, 215), (150, 35), (300, 35)])));
        // e1's vertical at x 200, from y 25 to 225, meets e2's horizontal at y 35, from x 150 to
        // 300, at (200, 35); no other pair of segments meets.
        Assert.Equal(1, vector.Crossings);
        Assert.Equal(4, vector.RawBends);
        Assert.Equal(Dyadic.FromInteger(780), vector.ActualLength);
    }

    [Theory]
    [InlineData("direction", ScoreRejection.UnsupportedFlowDirection)]
    [InlineData("kind", ScoreRejection.UnsupportedNodeKind)]
    [InlineData("edge", ScoreRejection.UnknownNodeId)]
    [InlineData("duplicate", ScoreRejection.DuplicateId)]
    [InlineData("member", ScoreRejection.UnknownRequestField)]
    [InlineData("id", ScoreRejection.InvalidId)]
    [InlineData("record", ScoreRejection.MissingMeasurement)]
    [InlineData("text", ScoreRejection.MeasurementRecordMismatch)]
    [InlineData("reading", ScoreRejection.UnsupportedRequestMember)]
    public void A_bad_request_or_reading_is_refused_with_its_reason(string fault, ScoreRejection expected)
    {
        // The fault name picks one change to an otherwise valid request: kind 3 on b, or an edge
        // to an undefined node z.
        var request = Request("TopDown", [("a", "1"), ("b", fault == "kind" ? "3" : "2")],
            [("e", "a", fault == "edge" ? "z" : "b")]);
        var intent = request["intent"]!;
        // The record case measures only a, leaving b without a record.
        var input = Input(fault == "record" ? ["a"] : ["a", "b"]);
        // These faults are written into the built JSON, such as a second node taking id a, an
        // extra colour member, a blank id, or a record whose text differs from the request's.
        switch (fault)
        {
            case "direction": intent["direction"] = "Sideways"; break;
            case "duplicate": intent["nodes"]![1]!["id"] = "a"; break;
            case "member": intent["nodes"]![0]!["colour"] = "red"; break;
            case "id": intent["nodes"]![0]!["id"] = "  "; break;
            case "text": input = input with { Records = [input.Records[0] with { Text = "other" }, input.Records[1]] }; break;
        }
        // The reading case passes "ordering/0" in the reading slot, with null in each optional
        // argument before it.
        var outcome = fault == "reading"
            ? ContextAdmission.Admit(request.ToJsonString(), input, DomainProfile.R7, null, null, null, null, null, null, "ordering/0")
            : ContextAdmission.Admit(request.ToJsonString(), input);
        Assert.False(outcome.IsAccepted);
        Assert.Equal(expected, outcome.Rejection);
    }

    [Fact]
    public void Readings_admit_their_members_and_refuse_what_they_forbid()
    {
        var request = Request("TopDown", [("a", "1"), ("b", "1")], [("e", "a", "b")]);
        // a left of b and b left of a cannot both hold, which is the cycle the binding must
        // refuse.
        request["intent"]!["ordering"] = new JsonArray(
            new JsonObject { ["target"] = "a", ["relation"] = "leftOf", ["anchor"] = "b" },
            new JsonObject { ["target"] = "b", ["relation"] = "leftOf", ["anchor"] = "a", ["weight"] = 2 });
        var cycle = ContextAdmission.Admit(request.ToJsonString(), Input("a", "b"), DomainProfile.R7,
            null, null, null, null, null, null, OrderingConstraints.Binding);
        Assert.Equal(ScoreRejection.OrderingCycle, cycle.Rejection);

        // Without the reading the same member is outside the schema.
        Assert.Equal(ScoreRejection.UnknownRequestField, ContextAdmission.Admit(request.ToJsonString(), Input("a", "b")).Rejection);

        // current-geometry/1: an element the intent does not hold is dropped and named; another slide size is stale.
        request = Request("TopDown", [("a", "1"), ("b", "1")], [("e", "a", "b")]);
        request["references"] = new JsonObject
        {
            ["currentGeometry"] = new JsonObject
            {
                ["nodes"] = new JsonArray(new JsonObject { ["nodeId"] = "a", ["box"] = Box(0, 0) }, new JsonObject { ["nodeId"] = "gone", ["box"] = Box(0, 90) }),
                ["slideSize"] = new JsonObject { ["width"] = 720, ["height"] = 540 },
            },
        };
        // CurrentGeometry.Binding goes in its own argument slot, so only that reading is active.
        var admitted = ContextAdmission.Admit(request.ToJsonString(), Input("a", "b"), DomainProfile.R7,
            null, null, null, null, CurrentGeometry.Binding);
        Assert.True(admitted.TryGetValue(out var context), admitted.ToString());
        var reference = context.Request.References!.CurrentGeometry!;
        Assert.Equal("node 'gone'", Assert.Single(reference.Dropped));
        Assert.True(reference.Stale);
        // The one kept node must carry the id a, built through NodeId.Create.
        Assert.Equal(NodeId.Create("a").TryGetValue(out var a) ? a : null, Assert.Single(reference.Nodes).Id);
    }

    [Fact]
    public void A_fold_plan_is_checked_against_its_band_order_not_its_band_numbers()
    {
        var context = Admit(Request("TopDown", [("a", "1"), ("b", "2")], [("e", "a", "b")]), Input("a", "b"));
        // a stands in band 1 and b in band 0, so a -> b goes forward only when band 1 is read first.
        FoldBands Plan(params int[] order) =>
            new(context.Request.Nodes.Keys.Select(n => KeyValuePair.Create(n, n.Value == "a" ? 1 : 0)), 2, false, order);

        Assert.Null(FoldPlanCheck.Check(context, Plan(1, 0)).Refusal);
        Assert.Equal(FoldPlanRefusal.BandOrderViolated, FoldPlanCheck.Check(context, Plan(0, 1)).Refusal);
    }

    [Fact]
    public void A_drawing_that_breaks_the_request_is_refused()
    {
        var context = Admit(Request("TopDown", [("a", "1"), ("b", "2")], [("e", "a", "b")]), Input("a", "b"));
        var route = ("e", "a", "Bottom", "b", "Top", new[] { (50.0, 50.0), (50.0, 100.0) });
        // The drawing leaves b out entirely.
        var missing = DomainChecker.Check(context, Drawing([("a", 0, 0)], route));
        Assert.Equal(ScoreRejection.MissingNode, missing.Rejection);
        // The route now starts at (50, 40), inside a's box and 10 above its bottom edge at y 50.
        var offNode = DomainChecker.Check(context, Drawing([("a", 0, 0), ("b", 0, 100)],
            ("e", "a", "Bottom", "b", "Top", [(50, 40), (50, 100)])));
        Assert.Equal(ScoreRejection.RouteEndNotOnNode, offNode.Rejection);
    }
}
