using System.Text.Json.Nodes;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;
using Xunit;

namespace Torsavan.Tests.LayoutValidation;

public partial class LayoutValidationTests
{
    private static ValidationOutcome Validate(AdmittedContext context, string drawing, ValidationCapability capability) =>
        AdomainValidator.Validate(context, drawing, 14f, DrawingConvention.V45R4, capability, 10_000_000, CancellationToken.None);

    // A multiway split at d's Bottom place (250, 90): both members run down the trunk and part at the split
    // point, e1 toward b and e2 toward c, unless the fault anchors it at a process, sends both to one target or
    // parts them before the terminal reach.
    [Theory]
    [InlineData("process", "which is not a decision")]
    [InlineData("target", "shares its target")]
    [InlineData("short", "the trunk of")]
    public void A_multiway_split_is_refused_outside_its_shape(string fault, string reason)
    {
        var context = Admit([("d", fault == "process" ? "1" : "2"), ("b", "1"), ("c", "1")],
            [("e1", "d", "b"), ("e2", "d", fault == "target" ? "b" : "c")]);
        double split = fault == "short" ? 95 : 110;
        var drawing = JsonNode.Parse(Drawing([("d", 200, 40), ("b", 100, 200), ("c", 300, 200)],
            ("e1", "d", "Bottom", "b", "Top", [(250, 90), (250, split), (150, split), (150, 200)]),
            ("e2", "d", "Bottom", fault == "target" ? "b" : "c", fault == "target" ? "Right" : "Top",
                fault == "target" ? [(250, 90), (250, split), (260, split), (260, 225), (200, 225)] : [(250, 90), (250, split), (350, split), (350, 200)])))!;
        drawing["mergeTrees"] = new JsonArray(new JsonObject
        {
            ["treeId"] = "MultiwaySplit:d:Bottom", ["kind"] = "MultiwaySplit", ["nodeId"] = "d", ["place"] = "Bottom",
            ["members"] = new JsonArray("e1", "e2"), ["junctions"] = new JsonArray(), ["segments"] = new JsonArray(),
            ["family"] = "multiway-split/1", ["topology"] = "bus", ["trackFamily"] = "multiway-tracks/1",
        });
        var outcome = Validate(context, drawing.ToJsonString(), ValidationCapability.LinkCompactLanes4Structural);
        Assert.Contains(outcome.Failure!.Violations, v => v.Rule == ValidationRule.MultiwayTreeShape && v.Detail.Contains(reason));
    }

    // uniform-scale/1: the drawing declares its enlargement and the unscaled drawing; it is refused outside
    // link-compact-lanes/4, off the ladder, and where its numbers are not the unscaled ones shrunk.
    [Theory]
    [InlineData(ValidationCapability.FirstDomain, 1.25, ValidationRule.UniformScaleOutOfScope)]
    [InlineData(ValidationCapability.LinkCompactLanes4, 3, ValidationRule.UniformScaleFactor)]
    [InlineData(ValidationCapability.LinkCompactLanes4, 1.25, ValidationRule.UniformScaleMismatch)]
    public void A_uniform_scale_is_refused_off_its_ladder_or_its_unscaled_drawing(ValidationCapability capability, double enlargement, ValidationRule rule)
    {
        var context = Admit([("a", "1"), ("b", "1")], [("e", "a", "b")]);
        var unscaled = Drawing([("a", 100, 40), ("b", 100, 140)], ("e", "a", "Bottom", "b", "Top", [(150, 90), (150, 140)]));
        // The outer drawing repeats the unscaled one instead of shrinking it by the enlargement.
        var drawing = JsonNode.Parse(unscaled)!;
        drawing["uniformScale"] = new JsonObject { ["enlargement"] = enlargement, ["drawing"] = JsonNode.Parse(unscaled) };
        var outcome = Validate(context, drawing.ToJsonString(), capability);
        Assert.Equal(rule, Assert.Single(outcome.Failure!.Rules));
    }
    // fold/2 with two bands, a in band 0 and b in band 1 across a serpentine boundary, e the turn between them;
    // each fault breaks one part of the record or the drawing the record is rebuilt from.
    [Theory]
    [InlineData("family", ValidationRule.FoldRecord)]
    [InlineData("sign", ValidationRule.FoldSign)]
    [InlineData("twice", ValidationRule.FoldPartition)]
    [InlineData("overlap", ValidationRule.FoldOrder)]
    public void A_fold_is_refused_where_its_record_or_bands_break_the_reading(string fault, ValidationRule rule)
    {
        var context = Admit([("a", "1"), ("b", "1")], [("e", "a", "b")]);
        var drawing = JsonNode.Parse(fault == "overlap"
            ? Drawing([("a", 100, 40), ("b", 150, 200)], ("e", "a", "Bottom", "b", "Bottom", [(150, 90), (150, 120), (200, 120), (200, 250)]))
            : Drawing([("a", 100, 40), ("b", 300, 40)], ("e", "a", "Bottom", "b", "Bottom", [(150, 90), (150, 110), (350, 110), (350, 90)])))!;
        JsonObject Band(int index, string node, int sign, string form, double x) => new()
        {
            ["index"] = index, ["nodes"] = new JsonArray(node), ["sign"] = sign, ["form"] = form,
            ["planOrigin"] = new JsonObject { ["x"] = x, ["y"] = 40 }, ["transform"] = sign > 0 ? "identity" : "flow-mirror",
        };
        var second = Band(1, "b", fault == "sign" ? 1 : -1, "serpentine", 300);
        if (fault == "twice") second["nodes"] = new JsonArray("b", "a");
        drawing["fold"] = new JsonObject
        {
            ["family"] = fault == "family" ? "fold/1" : "fold/2", ["reading"] = "fold-reading/2",
            ["bands"] = new JsonArray(Band(0, "a", 1, "none", 100), second),
            ["turns"] = new JsonArray(new JsonObject { ["edgeId"] = "e", ["fromBand"] = 0, ["toBand"] = 1, ["shape"] = "end-around" }),
        };
        var outcome = Validate(context, drawing.ToJsonString(), ValidationCapability.LinkCompactLanes4);
        Assert.Contains(rule, outcome.Failure!.Rules);
    }
    // loose-bands/1: x is loose, a and b stand in lane L (x 200 to 500); a loose node lies outside every lane, at
    // least 8 from them, and a lane node inside its lane.
    [Theory]
    [InlineData("loose inside", "x", "loose node x spans")]
    [InlineData("lane outside", "a", "lane node a lies outside every lane")]
    public void Loose_nodes_stand_outside_the_lanes_and_lane_nodes_inside(string fault, string named, string reason)
    {
        var context = Admit([("a", "1"), ("b", "1"), ("x", "1")], [("e", "a", "b")], loose: true);
        double ax = fault == "lane outside" ? 40 : 300, xx = fault == "loose inside" ? 300 : 40;
        var drawing = JsonNode.Parse(Drawing([("a", ax, 40), ("b", 300, 140), ("x", xx, 300)],
            ("e", "a", "Bottom", "b", "Top", [(ax + 50, 90), (ax + 50, 115), (350, 115), (350, 140)])))!;
        drawing["lanes"] = new JsonArray(new JsonObject
            { ["laneId"] = "L", ["bounds"] = new JsonObject { ["x"] = 200, ["y"] = 20, ["width"] = 300, ["height"] = 500 } });
        var outcome = Validate(context, drawing.ToJsonString(), ValidationCapability.LinkCompactLanes4);
        Assert.Contains(outcome.Failure!.Violations, v => v.Rule == ValidationRule.LooseMembership && v.Objects.Contains(named) && v.Detail.Contains(reason));
    }
}
