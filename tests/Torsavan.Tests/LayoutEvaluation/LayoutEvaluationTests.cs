using System.Text.Json.Nodes;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Routing;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;
using Xunit;
using Axis = Torsavan.Layout.Candidate.Axis;
using Side = Torsavan.Layout.Routing.Side;

namespace Torsavan.Tests.LayoutEvaluation;

public class LayoutEvaluationTests
{
    /// <summary>
    /// Large enough that no stage in these tests runs out, except where a test passes its own
    /// budget.
    /// </summary>
    private const long Budget = 100_000_000;
    private const string Measure = "test/measure/1";

    // A TopDown request a -> b of 100 x 50 nodes with 12 pt text on a 960 x 540 slide, admitted
    // under the first domain (R7) or, for the structural family's proposals, under R8.
    private static AdmittedContext Admit(DomainProfile profile = DomainProfile.R7)
    {
        string[] ids = ["a", "b"];
        JsonObject Text() => new() { ["text"] = "t", ["font"] = new JsonObject { ["family"] = "Arial", ["sizePt"] = 12 } };
        var request = new JsonObject
        {
            ["intent"] = new JsonObject
            {
                ["nodes"] = new JsonArray([.. ids.Select(id => (JsonNode)new JsonObject
                {
                    // The authored floor of 40 x 20 is below the 100 x 50 the measurement records
                    // give each node.
                    ["id"] = id, ["kind"] = "1", ["text"] = Text(),
                    ["sizePolicy"] = new JsonObject { ["kind"] = "authoredFloor", ["floor"] = new JsonObject { ["width"] = 40, ["height"] = 20 } },
                })]),
                ["lanes"] = new JsonArray(),
                ["edges"] = new JsonArray(new JsonObject { ["id"] = "e", ["from"] = "a", ["to"] = "b", ["direction"] = "Forward" }),
                ["direction"] = "TopDown",
                ["obstacles"] = new JsonArray(),
                ["canvas"] = new JsonObject
                {
                    ["slideSize"] = new JsonObject { ["width"] = 960, ["height"] = 540 },
                    ["innerRect"] = new JsonObject { ["x"] = 20, ["y"] = 20, ["width"] = 920, ["height"] = 500 },
                },
            },
        };
        // Every record repeats the input's measurement convention and synthetic basis.
        var input = new SizeAndMeasurementInput
        {
            GeometryConvention = "test/geometry/1", MeasurementConvention = Measure, SizeConvention = "test/size/1",
            ValidationProfile = DomainChecker.ProfileId, Basis = MeasurementBasis.SyntheticTest,
            Records = [.. ids.Select(id => new CarrierRecordInput
            {
                Kind = CarrierKind.Node, Id = id, Width = 100, Height = 50, Text = "t", FontFamily = "Arial", FontSizePt = 12,
                Measured = new MeasuredText(10, 14, 1), MeasurementConvention = Measure, Basis = MeasurementBasis.SyntheticTest,
            })],
        };
        var outcome = ContextAdmission.Admit(request.ToJsonString(), input, profile);
        // The rejection and its detail go into the failure message.
        Assert.True(outcome.TryGetValue(out var context), $"{outcome.Rejection}: {outcome.Detail}");
        return context;
    }

    // A first-domain candidate of the context, as the search builds one: the request adapted under
    // R7, a above b, one straight edge from a's bottom to b's top, at the default departure length.
    private static Candidate Chain(AdmittedContext context)
    {
        // Adaptation keeps a and b as nodes 0 and 1 and the one edge as edge 0, which the indexing
        // relies on.
        var adapted = ContextAdapter.Adapt(context, ConventionProfile.R7);
        Assert.Null(adapted.Refusal);
        var request = adapted.Adapted!.Request;
        var (a, b, e) = (request.Nodes[0].Id, request.Nodes[1].Id, request.Edges[0].Id);
        var made = Candidate.Create(request, [(a, 0), (b, 1)], [(0, null, [a]), (1, null, [b])],
            [new EdgeChoice(e, PhysicalPlace.Bottom, PhysicalPlace.Top, RouteWord.Of(new Step(Axis.Y, 1)))],
            [new TrackGap("g:e#0", Axis.X, [Refs.Segment(e, 0)])], [], [], [], [],
            departureLength: Convention.DepartureDefault, profile: ConventionProfile.R7);
        return Assert.IsType<Candidate>(made.Candidate);
    }

    // The structural producer's first proposal for an R8 context: the request adapted under the
    // structural convention (R9) with natural returns, at the default departure length.
    private static ProposalEnvelope Propose(AdmittedContext context)
    {
        var budget = new StageBudget(Budget);
        var adapted = ContextAdapter.Adapt(context, StructuralScope.Convention, AdmissionCapability.NaturalReturns, budget);
        Assert.Null(adapted.Refusal);
        // Default departure, minimum gap alternative, uniform required gap, slot 0.
        var slot = new ProposalSlot(Convention.DepartureDefault, GapAlternative.Gmin, SpacingPolicy.UniformRequiredGap, 0);
        var proposal = StructuralProducer.Build(adapted.Adapted!, context, slot, budget);
        return Assert.IsType<ProposalEnvelope>(proposal.Envelope);
    }

    private static ProposalSeam Seam(AdmittedContext context)
    {
        // The seam is only handed on after its leaf scored, so the router tests start from a
        // scored drawing.
        var leaf = ProposalEvaluator.EvaluateProposal(context, Propose(context), 14f, Budget, CancellationToken.None, out var seam);
        Assert.Equal(LeafKind.Scored, leaf.Kind);
        return Assert.IsType<ProposalSeam>(seam);
    }

    private static RouterMeter Meter()
    {
        var meter = new RouterMeter(Budget);
        // The meter must have begun a step before the gates and checks charge it.
        Assert.True(meter.BeginStep(new StageBudget(Budget)));
        return meter;
    }

    [Fact]
    public void A_candidate_is_compiled_solved_validated_and_scored()
    {
        var context = Admit();

        var leaf = CandidateEvaluator.EvaluateCandidate(context, Chain(context), 14f, Budget, CancellationToken.None);

        Assert.Equal(LeafKind.Scored, leaf.Kind);
        Assert.NotNull(leaf.Validated);
        Assert.NotNull(leaf.Vector);
        Assert.Equal(2, leaf.Materialized!.Nodes.Length);
        // A scored evaluation has charged some budget.
        Assert.True(leaf.Spent > 0);
    }

    [Fact]
    public void A_proposal_is_evaluated_and_hands_out_the_seam_of_its_drawing()
    {
        var context = Admit(DomainProfile.R8);

        var leaf = ProposalEvaluator.EvaluateProposal(context, Propose(context), 14f, Budget, CancellationToken.None, out var seam);

        Assert.Equal(LeafKind.Scored, leaf.Kind);
        Assert.NotNull(leaf.Vector);
        // The seam keeps the very context instance and the departure length it was evaluated at.
        Assert.Same(context, seam!.Context);
        Assert.Equal(ValidationCapability.LinkCompactLanes, seam.Validation);
        Assert.Equal(14f, seam.DepartureLengthPt);
    }

    [Fact]
    public void The_router_answers_the_seam_with_an_alternative_that_is_validated_and_scored()
    {
        var router = RouterAlternatives.Open(Seam(Admit(DomainProfile.R8)), new RouterMeter(Budget));

        var step = router.Next(Budget, CancellationToken.None);

        Assert.Equal(RouterStepKind.Alternative, step.Kind);
        Assert.Equal(LeafKind.Scored, step.Leaf!.Kind);
        // One step yields one emitted alternative, and it is whole and valid.
        Assert.Equal((1, 1), (router.Emitted, router.WholeValid));
        Assert.Equal(router.ProblemIdentity, step.Provenance!.ProblemIdentity);
    }

    [Fact]
    public void A_folded_candidate_is_bound_to_its_plans_sub_columns_and_scored_under_its_own_fold_proof_only()
    {
        var context = Admit();
        var candidate = Chain(context);
        // Every node goes in band 0, one band, newspaper form.
        var plan = new FoldPlan(candidate.Request.Nodes.Select(n => KeyValuePair.Create(n.Id, 0)), 1, FoldForm.Newspaper, null);
        FoldEligibility Proof(AdmittedContext c) =>
            FoldEligibilityCheck.Check(c, c.Profile, FoldEvaluator.BandsOf(plan), Budget, CancellationToken.None).Proof!;

        var leaf = FoldEvaluator.EvaluateFolded(context, candidate, plan, Proof(context), 14f, Budget, CancellationToken.None);
        // A second Admit() with identical input still makes a different context, so its proof is
        // refused as foreign.
        var foreign = FoldEvaluator.EvaluateFolded(context, candidate, plan, Proof(Admit()), 14f, Budget, CancellationToken.None);

        // The inner rectangle at x 20 with width 920 gives the sub-column 20 to 940 checked next.
        Assert.Equal(LeafKind.Scored, leaf.Kind);
        // Outside lanes the one band's sub-column spans the inner rectangle.
        Assert.Equal(new FoldSubColumn(null, 0, Dyadic.FromInteger(20), Dyadic.FromInteger(940)), Assert.Single(leaf.Fold.Binding.SubColumns));
        Assert.Empty(leaf.Fold.Reading.Transitions);
        Assert.Equal((LeafKind.UnsupportedPolicyDomain, PolicyDomainCause.ForeignEligibilityProof), (foreign.Kind, foreign.Cause));
    }

    /// <summary>
    /// 8 does not match the candidate's default departure. -1 is refused as a budget. A budget of
    /// 10 runs out in the adapter.
    /// </summary>
    [Theory]
    [InlineData(8f, Budget, LeafKind.Incompatible, "DepartureMismatch")]
    [InlineData(14f, -1L, LeafKind.Interrupted, "NegativeBudget")]
    [InlineData(14f, 10L, LeafKind.Interrupted, "Adapter")]
    public void A_candidate_that_cannot_run_is_answered_with_its_kind_and_reason(float d, long budget, LeafKind kind, string name)
    {
        var context = Admit();

        var leaf = CandidateEvaluator.EvaluateCandidate(context, Chain(context), d, budget, CancellationToken.None);

        Assert.Equal((kind, name), (leaf.Kind, leaf.Name));
    }

    [Fact]
    public void An_undefined_comparison_policy_is_refused_with_its_reason()
    {
        // 9 is not a defined policy, and the options initialiser throws at once.
        var refused = Assert.Throws<EvaluationOptionsRefusedException>(() => new EvaluationOptions { Policy = (ComparisonPolicy)9 });

        Assert.Equal(EvaluationOptionsRefusal.UndefinedPolicy, refused.Refusal);
        Assert.Contains("undefined policy 9", refused.Message);
    }

    [Fact]
    public void A_policy_needing_an_eligibility_proof_refuses_a_proof_made_for_another_context()
    {
        var context = Admit();
        // The proof comes from a separately admitted context, so it is foreign to the one being
        // evaluated.
        var other = FirstDomainEligibilityCheck.Check(Admit(), Budget, CancellationToken.None).Proof;
        var options = new EvaluationOptions { Policy = ComparisonPolicy.ReadingForwardDagV2, Eligibility = other! };

        var leaf = CandidateEvaluator.EvaluateCandidate(context, Chain(context), 14f, Budget, CancellationToken.None, options);

        Assert.Equal((LeafKind.UnsupportedPolicyDomain, PolicyDomainCause.ForeignEligibilityProof), (leaf.Kind, leaf.Cause));
    }

    [Theory]
    [InlineData(ValidationCapability.LinkCompactLanes, RouterGate.None)]
    [InlineData(ValidationCapability.NaturalReturns, RouterGate.Capability)]
    public void The_router_takes_only_scenes_checked_under_link_compact_lanes_1(ValidationCapability capability, RouterGate gate)
    {
        var s = Seam(Admit(DomainProfile.R8));
        // A copy of the seam with only the validation capability replaced.
        var seam = new ProposalSeam(s.Context, s.Envelope, s.Adapted, s.Compiled, s.Drawing, s.DepartureLengthPt,
            s.Convention, capability, s.Relaxations);

        var result = RouterScopeGates.Check(seam, Meter());

        // Only LinkCompactLanes passes the gate, and in neither case does the meter stop.
        Assert.Equal((gate, false), (result.Gate, result.Stopped));
    }

    [Fact]
    public void Router_output_checks_refuse_a_route_that_leaves_its_node_elsewhere_than_at_its_port()
    {
        var meter = Meter();
        var problem = RouterProblemBuilder.Build(Seam(Admit(DomainProfile.R8)), meter).Problem;
        Assert.True(new OrthogonalRouter().Start(problem, meter).TryNext(out var solution, out _));
        var route = Assert.Single(solution.Routes);
        var first = route.Points[0];
        RoutingSolution With(RoutedEdge r) => solution with { Routes = [r] };

        // Moving the first point 1 in X breaks the endpoints check. Flipping the departure side
        // breaks the sides check. Both name edge "e".
        var moved = RouterOutputChecks.Check(problem, With(route with { Points = route.Points.SetItem(0, first with { X = first.X + 1 }) }), meter);
        var sides = RouterOutputChecks.Check(problem, With(route with { FromSide = route.FromSide == Side.Left ? Side.Right : Side.Left }), meter);

        // The unaltered solution passes, so each fault below comes from its single edit.
        Assert.True(RouterOutputChecks.Check(problem, solution, meter).Passed);
        Assert.Equal((RouterOutputFault.Endpoints, "e"), (moved.Fault, moved.Detail));
        Assert.Equal((RouterOutputFault.Sides, "e"), (sides.Fault, sides.Detail));
    }
}
