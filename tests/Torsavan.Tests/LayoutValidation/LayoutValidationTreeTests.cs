/*
 * Checks that a fork tree recorded on a drawing is checked against the routes of its member edges.
 * Each case builds the same three-node, two-edge drawing, attaches one fork record for a's Bottom
 * place, serializes it and runs the validator. A null fault must validate; each named fault must
 * report its listed rule among the failure's rules.
 */
using System.Text.Json.Nodes;
using Torsavan.Layout.Validation;
using Xunit;

namespace Torsavan.Tests.LayoutValidation;

public partial class LayoutValidationTests
{
    // A fork at a's Bottom place (250, 90): e1 turns off the spine toward b at 20, e2 carries it on to 40 and
    // turns toward c. The record is the rebuilt one unless the fault changes it.
    [Theory]
    [InlineData(null, null)]
    [InlineData("order", ValidationRule.TreeOrder)]
    [InlineData("close", ValidationRule.TreeJunction)]
    [InlineData("record", ValidationRule.TreeOwnership)]
    [InlineData("short", ValidationRule.TreeTerminal)]
    public void A_comb_fork_is_rebuilt_from_its_routes(string? fault, ValidationRule? rule)
    {
        // Three nodes and two edges that both leave a, so the two routes share a start and can
        // form a fork.
        var context = Admit([("a", "1"), ("b", "1"), ("c", "1")], [("e1", "a", "b"), ("e2", "a", "c")]);
        // Worked values: clean gives near 20 and far 40, so e1 turns at y 110 and e2 at y 130.
        // "short" drops near to 10, so e1 turns at y 100. "close" sets far to near + 10, so the
        // turns sit 10 apart at y 110 and y 120.
        double near = fault == "short" ? 10 : 20, far = fault == "close" ? near + 10 : 40;
        // Both routes start at (250, 90) and drop straight down before turning. e1 goes left to x
        // 150 and e2 goes right to x 350, and both then descend to y 200.
        var drawing = JsonNode.Parse(Drawing([("a", 200, 40), ("b", 100, 200), ("c", 300, 200)],
            ("e1", "a", "Bottom", "b", "Top", [(250, 90), (250, 90 + near), (150, 90 + near), (150, 200)]),
            ("e2", "a", "Bottom", "c", "Top", [(250, 90), (250, 90 + far), (350, 90 + far), (350, 200)])))!;
        JsonObject Pt(double x, double y) => new() { ["x"] = x, ["y"] = y };
        // One junction where e1 leaves on the Left, and one shared segment from the start to that
        // junction. In the "record" case the segment ends at y 100, not at the junction, which at
        // y 110 is still unchanged.
        drawing["mergeTrees"] = new JsonArray(new JsonObject
        {
            ["treeId"] = "Fork:a:Bottom", ["kind"] = "Fork", ["nodeId"] = "a", ["place"] = "Bottom",
            ["members"] = fault == "order" ? new JsonArray("e2", "e1") : new JsonArray("e1", "e2"),
            ["junctions"] = new JsonArray(new JsonObject
                { ["junctionId"] = "Fork:a:Bottom/j1", ["point"] = Pt(250, 90 + near), ["member"] = "e1", ["branchSide"] = "Left" }),
            ["segments"] = new JsonArray(new JsonObject
            {
                ["segmentId"] = "Fork:a:Bottom/s1", ["start"] = Pt(250, 90), ["end"] = Pt(250, fault == "record" ? 100 : 90 + near),
                ["owners"] = new JsonObject { ["first"] = 1, ["last"] = 2 },
            }),
        });
        // The drawing goes to the validator as a JSON string, with fixed convention, capability
        // and limit arguments.
        var outcome = AdomainValidator.Validate(context, drawing.ToJsonString(), 14f, DrawingConvention.V45R4,
            ValidationCapability.LinkCompactLanes3, 10_000_000, CancellationToken.None);
        // The outcome text is passed as the failure message so a wrong result shows why.
        if (rule is null) Assert.True(outcome.IsValidated, outcome.ToString());
        else Assert.Contains(rule.Value, outcome.Failure!.Rules);
    }
}
