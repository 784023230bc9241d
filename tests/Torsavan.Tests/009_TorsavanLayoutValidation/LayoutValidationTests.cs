using System.Text.Json.Nodes;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;
using Xunit;

namespace Torsavan.Tests.LayoutValidation;

public class LayoutValidationTests
{
    private const string Convention = "test/measure/1";

    // A TopDown request of 100 x 50 nodes with 12 pt text "t" on a 960 x 540 slide whose inner rectangle is
    // the slide less 20 all round.
    private static AdmittedContext Admit((string Id, string Kind)[] nodes, (string Id, string From, string To)[] edges)
    {
        JsonObject Text() => new() { ["text"] = "t", ["font"] = new JsonObject { ["family"] = "Arial", ["sizePt"] = 12 } };
        var request = new JsonObject
        {
            ["intent"] = new JsonObject
            {
                ["nodes"] = new JsonArray([.. nodes.Select(n => (JsonNode)new JsonObject
                {
                    ["id"] = n.Id, ["kind"] = n.Kind, ["text"] = Text(),
                    ["sizePolicy"] = new JsonObject { ["kind"] = "authoredFloor", ["floor"] = new JsonObject { ["width"] = 40, ["height"] = 20 } },
                })]),
                ["lanes"] = new JsonArray(),
                ["edges"] = new JsonArray([.. edges.Select(e => (JsonNode)new JsonObject
                    { ["id"] = e.Id, ["from"] = e.From, ["to"] = e.To, ["direction"] = "Forward" })]),
                ["direction"] = "TopDown",
                ["canvas"] = new JsonObject
                {
                    ["slideSize"] = new JsonObject { ["width"] = 960, ["height"] = 540 },
                    ["innerRect"] = new JsonObject { ["x"] = 20, ["y"] = 20, ["width"] = 920, ["height"] = 500 },
                },
            },
        };
        var input = new SizeAndMeasurementInput
        {
            GeometryConvention = "test/geometry/1", MeasurementConvention = Convention, SizeConvention = "test/size/1",
            ValidationProfile = DomainChecker.ProfileId, Basis = MeasurementBasis.SyntheticTest,
            Records = [.. nodes.Select(n => new CarrierRecordInput
            {
                Kind = CarrierKind.Node, Id = n.Id, Width = 100, Height = 50, Text = "t", FontFamily = "Arial", FontSizePt = 12,
                Measured = new MeasuredText(10, 14, 1), MeasurementConvention = Convention, Basis = MeasurementBasis.SyntheticTest,
            })],
        };
        var outcome = ContextAdmission.Admit(request.ToJsonString(), input);
        Assert.True(outcome.TryGetValue(out var context), outcome.ToString());
        return context;
    }

    private static string Drawing((string Id, double X, double Y)[] nodes, params (string Id, string From, string FromSide, string To, string ToSide, (double X, double Y)[] Points)[] routes) =>
        new JsonObject
        {
            ["nodes"] = new JsonArray([.. nodes.Select(n => (JsonNode)new JsonObject
                { ["nodeId"] = n.Id, ["box"] = new JsonObject { ["x"] = n.X, ["y"] = n.Y, ["width"] = 100, ["height"] = 50 }, ["fontPt"] = 12 })]),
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

    private static ValidationOutcome Validate(AdmittedContext context, string drawing) =>
        AdomainValidator.Validate(context, drawing, 14f, 10_000_000, CancellationToken.None);

    [Fact]
    public void A_drawing_that_keeps_the_rules_is_validated()
    {
        var context = Admit([("a", "1"), ("b", "2")], [("e", "a", "b")]);
        var outcome = Validate(context, Drawing([("a", 100, 40), ("b", 100, 140)],
            ("e", "a", "Bottom", "b", "Top", [(150, 90), (150, 140)])));
        Assert.True(outcome.IsValidated, outcome.ToString());
        Assert.Contains("identity", outcome.Validated!.ChecksRun);
        Assert.Equal(64, outcome.Validated.Identity.Length);
    }
}
