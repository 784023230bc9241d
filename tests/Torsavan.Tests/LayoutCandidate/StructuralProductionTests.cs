using System.Text.Json.Nodes;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Xunit;

namespace Torsavan.Tests.LayoutCandidate;

public class StructuralProductionTests
{
    private const string Convention = "test/measure/1";

    // Nodes "id" or "id:lane" (kind 1 process, "?" suffix a decision), edges "id:from:to", each
    // node 100 x 50, flow top down on a 920 x 500 inner rectangle; lanes L1 and L2 in that order.
    private static (AdaptedRequest Adapted, AdmittedContext Context) Admit(string nodes, string edges)
    {
        var ns = nodes.Split(',').Select(n => n.Split(':')).ToArray();
        JsonObject Text() => new() { ["text"] = "t", ["font"] = new JsonObject { ["family"] = "Arial", ["sizePt"] = 12 } };
        JsonObject Lane(string id, int order) => new() { ["id"] = id, ["label"] = id, ["authoredOrder"] = order, ["orientation"] = "Vertical" };
        var laned = ns.Any(n => n.Length > 1);
        var request = new JsonObject
        {
            ["intent"] = new JsonObject
            {
                ["nodes"] = new JsonArray([.. ns.Select(n => (JsonNode)new JsonObject
                {
                    ["id"] = n[0].TrimEnd('?'), ["kind"] = n[0].EndsWith('?') ? "2" : "1", ["text"] = Text(),
                    ["laneId"] = n.Length > 1 ? n[1] : null,
                    ["sizePolicy"] = new JsonObject { ["kind"] = "authoredFloor", ["floor"] = new JsonObject { ["width"] = 40, ["height"] = 20 } },
                })]),
                ["lanes"] = laned ? new JsonArray(Lane("L1", 1), Lane("L2", 2)) : new JsonArray(),
                ["edges"] = new JsonArray([.. edges.Split(',').Select(e => e.Split(':')).Select(e => (JsonNode)new JsonObject
                    { ["id"] = e[0], ["from"] = e[1], ["to"] = e[2], ["direction"] = "Forward" })]),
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
            Records = [.. ns.Select(n => new CarrierRecordInput
            {
                Kind = CarrierKind.Node, Id = n[0].TrimEnd('?'), Width = 100, Height = 50, Text = "t", FontFamily = "Arial", FontSizePt = 12,
                Measured = new MeasuredText(10, 14, 1), MeasurementConvention = Convention, Basis = MeasurementBasis.SyntheticTest,
            })],
        };
        var admitted = ContextAdmission.Admit(request.ToJsonString(), input);
        Assert.True(admitted.TryGetValue(out var context), admitted.ToString());
        var adapted = ContextAdapter.Adapt(context, ConventionProfile.R7, AdmissionCapability.NaturalReturns);
        Assert.True(adapted.Adapted is not null, adapted.Refusal + " " + adapted.Detail);
        return (adapted.Adapted, context);
    }

    private static StructuralProposal Build(string nodes, string edges, string profile = StructuralProducer.Profile,
        GapAlternative gap = GapAlternative.Gmin, SpacingPolicy spacing = SpacingPolicy.UniformRequiredGap)
    {
        var (adapted, context) = Admit(nodes, edges);
        var slot = new ProposalSlot(Torsavan.Layout.Candidate.Convention.DepartureDefault, gap, spacing, 0);
        return StructuralProducer.Build(adapted, context, slot, new StageBudget(50_000_000), profile);
    }

    private static Dictionary<(string, Axis), Dyadic> Centres(ProposalEnvelope envelope) =>
        envelope.Restrictions.Where(r => r.Name == "translated-content")
            .ToDictionary(r => (r.Target.Node!.Value, r.Axis), r => r.Offset);

    // A step, a decision and its loop back: the forward edges run down one column, the return
    // rides a corridor beside it, and the envelope commits each edge's relation.
    [Theory]
    [InlineData(StructuralProducer.Profile)]
    [InlineData(StructuralProducer.ProfileV2)]
    public void A_request_with_a_loop_is_built_into_one_column_with_its_return_beside_it(string profile)
    {
        var proposal = Build("a,b,c?,d", "e1:a:b,e2:b:c,e3:c:d,e4:c:b", profile);

        Assert.Null(proposal.Outcome);
        var envelope = Assert.IsType<ProposalEnvelope>(proposal.Envelope);
        var at = Centres(envelope);
        Assert.Single(new[] { "a", "b", "c", "d" }.Select(n => at[(n, Axis.X)]).Distinct());
        Assert.True(at[("a", Axis.Y)] < at[("b", Axis.Y)] && at[("b", Axis.Y)] < at[("c", Axis.Y)] && at[("c", Axis.Y)] < at[("d", Axis.Y)]);
        Assert.Equal("e1 = Down; e2 = Down; e3 = Down; e4 = AroundSide", proposal.Diagnostics["arrangement"]);
        Assert.Equal(
            [EdgeRelation.Forward, EdgeRelation.Forward, EdgeRelation.Forward, EdgeRelation.Return],
            new[] { "e1", "e2", "e3", "e4" }.Select(e => envelope.Commitments.Single(c => c.Edge.Value == e).Relation));
    }

    // An edge into the next lane runs across on its source's row; the lane's own edge runs down.
    [Fact]
    public void An_edge_into_the_next_lane_runs_across_on_one_row()
    {
        var proposal = Build("a:L1,b:L2,c:L2", "e1:a:b,e2:b:c");

        var at = Centres(Assert.IsType<ProposalEnvelope>(proposal.Envelope));
        Assert.Equal("e1 = Across; e2 = Down", proposal.Diagnostics["arrangement"]);
        Assert.Equal(at[("a", Axis.Y)], at[("b", Axis.Y)]);
        Assert.True(at[("a", Axis.X)] < at[("b", Axis.X)]);
        Assert.Equal(at[("b", Axis.X)], at[("c", Axis.X)]);
    }

    // Two branches of one decision in its own lane: one takes the straight place, and the other
    // has no shape the profile draws, so the slot is refused with its reason, not drawn.
    [Theory]
    [InlineData(StructuralProducer.Profile, "UnsupportedEdgeShape")]
    [InlineData(StructuralProducer.ProfileV2, "ForwardDecisionBranchNotStraight")]
    [InlineData("link-compact-lanes/0", "UnknownProfile")]
    public void A_branch_the_profile_cannot_draw_is_refused_with_its_reason(string profile, string outcome)
    {
        var proposal = Build("a?,b,c,d", "e1:a:b,e2:a:c,e3:b:d,e4:c:d", profile);

        Assert.Equal(outcome, proposal.Outcome);
        Assert.Null(proposal.Envelope);
    }

    // A step that also skips past two nested decisions into their join (n0 -> n6 beside the branches
    // meeting there), under the region slot: its preferred place at the join is held by the join's
    // exit, so it is offered the join's free Left as an entry of its own; its source's Bottom is
    // taken, so the slot ends in a place conflict the search reads, not a throw.
    [Fact]
    public void An_entry_displaced_from_a_held_place_is_offered_the_free_ones()
    {
        var (adapted, context) = Admit("n0,n1?,n2,n3?,n4,n5,n6,n7", "e0:n0:n1,e1:n1:n2,e2:n1:n3,e3:n3:n4,e4:n3:n5,e5:n2:n6,e6:n4:n6,e7:n5:n6,e8:n0:n6,e9:n6:n7");
        var slot = new ProposalSlot(Torsavan.Layout.Candidate.Convention.DepartureDefault, GapAlternative.Gmin, SpacingPolicy.UniformRequiredGap, int.MaxValue)
            { Regions = new OrdinalVector([1, 0, 1, 0]) };

        var proposal = StructuralProducer.Build(adapted, context, slot, new StageBudget(50_000_000), "link-compact-lanes/4");

        Assert.Contains("(b) left, as option 1", proposal.Diagnostics["displaced e8"]);
        Assert.Equal("PlaceSurveyIncomplete", proposal.Outcome);
    }

    // A spacing variant of a chain lays out as the minimum uniform gap does, so it is a duplicate.
    [Theory]
    [InlineData(GapAlternative.Groom, SpacingPolicy.UniformRequiredGap)]
    [InlineData(GapAlternative.Gmin, SpacingPolicy.PerPairMinimum)]
    public void A_spacing_variant_that_changes_nothing_is_a_duplicate(GapAlternative gap, SpacingPolicy spacing)
    {
        var proposal = Build("a,b,c", "e1:a:b,e2:b:c", gap: gap, spacing: spacing);

        Assert.True(proposal.Duplicate);
        Assert.Null(proposal.Envelope);
    }

    // A laned decision whose branches reach no target of its own (x is also fed by a, y is a
    // sink): the laned placement has no member, so the slot past the listed arrangements is out
    // of range, not a throw.
    [Fact]
    public void A_laned_decision_with_no_branch_into_its_lane_has_no_placement()
    {
        var (_, context) = Admit("a:L1,d?:L1,x:L1,y:L1,z:L1", "e1:a:d,e2:a:x,e3:d:x,e4:d:y,e5:x:z");
        var adapted = ContextAdapter.Adapt(context, StructuralScope.Convention, AdmissionCapability.SharedInk).Adapted!;
        var past = StructuralProducer.ArrangementCount(adapted, context, "link-compact-lanes/4");
        var slot = new ProposalSlot(Torsavan.Layout.Candidate.Convention.DepartureDefault, GapAlternative.Gmin, SpacingPolicy.UniformRequiredGap, past);

        var proposal = StructuralProducer.Build(adapted, context, slot, new StageBudget(50_000_000), "link-compact-lanes/4");

        Assert.Equal("ArrangementOutOfRange", proposal.Outcome);
    }

    // A decision whose second branch runs across into a step that then runs down into the join:
    // the join takes the step's column offset, so the down edge stays in one column.
    [Fact]
    public void A_step_entered_across_runs_down_into_the_join_in_its_own_column()
    {
        var (_, context) = Admit("a,b?,c,d,e", "e1:a:b,e2:b:c,e3:b:d,e4:d:e,e5:c:e");
        var adapted = ContextAdapter.Adapt(context, StructuralScope.Convention, AdmissionCapability.SharedInk).Adapted!;
        var slot = new ProposalSlot(Torsavan.Layout.Candidate.Convention.DepartureDefault, GapAlternative.Gmin, SpacingPolicy.UniformRequiredGap, 0);

        var proposal = StructuralProducer.Build(adapted, context, slot, new StageBudget(50_000_000), "link-compact-lanes/4");

        Assert.Null(proposal.Outcome);
        Assert.Equal("e1 = Down; e2 = Down; e3 = Across; e4 = Down; e5 = DownSide", proposal.Diagnostics["arrangement"]);
        var at = Centres(Assert.IsType<ProposalEnvelope>(proposal.Envelope));
        Assert.Equal(at[("d", Axis.X)], at[("e", Axis.X)]);
    }
}
