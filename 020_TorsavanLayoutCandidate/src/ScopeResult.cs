using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The L.16 structural scope (strategy/L16-design.md L3-L5): the producer bounds the
/// structural family, while S08 retains admission, witness validation, evidence never
/// ranking and the result taxonomy. The family-agnostic core holds as given — a stateless
/// producer with no proposal/family branch, the same SlotProposal/witness/validation stack,
/// and a distinct result surface: a structural result is never a SlotOptimizationResult(s)
/// nor a SearchResult.
/// </summary>
public sealed class StructuralResult
{
    /// <summary>Why no candidate exists (or <see cref="StructuralOutcome.InScope"/>). Never "exhausted".</summary>
    public required StructuralOutcome Outcome { get; init; }

    /// <summary>One line of diagnostic detail.</summary>
    public required string Detail { get; init; }

    /// <summary>The policy this run was under ("family/version"), provenance only.</summary>
    public required string Policy { get; init; }

    /// <summary>The adapted structural analysis, for a result past the input checks; else null.</summary>
    public StructuralAnalysis? Analysis { get; init; }

    /// <summary>The pins/obstacles the context handed in (empty for a self-contained request).</summary>
    public HardInputs? HardInputs { get; init; }

    /// <summary>Budget units consumed.</summary>
    public long Spent { get; init; }

    /// <summary>The run's budget.</summary>
    public long Budget { get; init; }

    /// <summary>Elapsed milliseconds — diagnostic only, never a result input.</summary>
    public long ElapsedMs { get; init; }

    /// <summary>The offending node, where one was found; else null.</summary>
    public string? NodeId { get; init; }

    /// <summary>Diagnostic text.</summary>
    public override string ToString() =>
        $"{Outcome}{(Detail.Length > 0 ? ": " + Detail : "")} ({Spent.ToString(CultureInfo.InvariantCulture)} units)";
}

/// <summary>
/// A versioned, named admission relaxation (STG-0-2; X02): capability the producer may gain
/// beyond its <see cref="AdmissionCapability"/>. Model-ownership gates, not search operators:
/// a sink fan-out is ownership-neutral and a shared region is disjoint, so neither needs an
/// identity domain (Math.md §16). Admission is Candidate-owned, so the taxonomy — its one
/// consumer — names it. <see cref="AdmissionCapability"/> is unchanged, so a stage
/// registration with the default admission is byte-identical to today.
/// </summary>
public readonly struct StructuralAdmission : IEquatable<StructuralAdmission>
{
    /// <summary>An admission with the given gates.</summary>
    public StructuralAdmission(bool openDegree, bool regionAdmission)
    {
        OpenDegree = openDegree;
        RegionAdmission = regionAdmission;
    }

    /// <summary>The sink fan-out gate.</summary>
    public bool OpenDegree { get; }

    /// <summary>The region-admission gate.</summary>
    public bool RegionAdmission { get; }

    /// <summary>The pinned producer's capability: no relaxation — X01's behaviour
    /// (every family0/1 constant and regression outcome unchanged).</summary>
    public static StructuralAdmission None => default;

    /// <summary>A relaxation beyond the pinned capability is named on the replay line.</summary>
    public bool Relaxed => OpenDegree || RegionAdmission;

    /// <inheritdoc/>
    public bool Equals(StructuralAdmission other) =>
        OpenDegree == other.OpenDegree && RegionAdmission == other.RegionAdmission;

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is StructuralAdmission other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode() => (OpenDegree ? 1 : 0) | (RegionAdmission ? 2 : 0);

    /// <summary>Equality of both gates.</summary>
    public static bool operator ==(StructuralAdmission left, StructuralAdmission right) => left.Equals(right);

    /// <summary>Inequality of either gate.</summary>
    public static bool operator !=(StructuralAdmission left, StructuralAdmission right) => !left.Equals(right);

    /// <inheritdoc/>
    public override string ToString() =>
        OpenDegree
            ? RegionAdmission ? "open-degree/1, region-admission/1" : "open-degree/1"
            : RegionAdmission ? "region-admission/1" : "none";
}

/// <summary>Runs the structural family: adapt, scope-check, skeleton, admit, witness, validate.</summary>
public static class StructuralScope
{
    /// <summary>The convention the structural producer reasons under — R9, so family9.v1's
    /// producer, witness validation and the run-level replay all read the same convention
    /// (Math.md §7.4).</summary>
    public const ConventionProfile Convention = ConventionProfile.R9;

    /// <summary>Run the structural family over an admitted context; bounded time, one outcome.</summary>
    public static StructuralResult Run(AdmittedContext context, long budget,
        CancellationToken cancellation, string family, int version) =>
        Run(context, budget, cancellation, family, version, AdmissionCapability.NaturalReturns);

    /// <summary>The <paramref name="capability"/> overload: the registration S09 must pass —
    /// family0/1 run with <see cref="AdmissionCapability.NaturalReturns"/> (what the natural
    /// returning form adds over the no-return form, independently witnessed at integration),
    /// so natural returns stay On and the SimpleClosed constant is preserved; family2 runs
    /// with <see cref="AdmissionCapability.RequestZeroSlot"/> by this same contract.</summary>
    public static StructuralResult Run(AdmittedContext context, long budget,
        CancellationToken cancellation, string family, int version,
        AdmissionCapability capability) =>
        Run(context, budget, cancellation, family, version, capability, sharedExits: false);

    /// <summary>The <paramref name="sharedExits"/> overload (S09): when the forward skeleton
    /// keeps a residue, the admission stage may still admit a shared-exit/1 request — see
    /// <see cref="SharedExits"/> — and the producer classes it here, witness on predicates
    /// true. False is the <see cref="Run"/> behaviour, byte-identical A-F.</summary>
    public static StructuralResult Run(AdmittedContext context, long budget,
        CancellationToken cancellation, string family, int version,
        AdmissionCapability capability, bool sharedExits) =>
        // STG-0-2: the pinned S09 producer's capability — no relaxation (X01, byte-identical);
        // the identity residue runs only under the SharedExits-only registration (RunShared).
        Run(context, budget, cancellation, family, version, capability, sharedExits,
            StructuralAdmission.None);

    /// <summary>The <paramref name="admission"/> overload (X02): the model-ownership gates a
    /// producer may be granted beyond its capability — the sink fan-out gate
    /// (<see cref="StructuralAdmission.OpenDegree"/>) and the region-admission gate
    /// (<see cref="StructuralAdmission.RegionAdmission"/>). Both ride the STG-0-2 adaptation:
    /// identity admission records stay out of the plain-reading decode, and the one run-wide
    /// identity admission is resolved from the family's declared admission (which S09 does)
    /// and handed here. One packaging, one theory; <see cref="StructuralAdmission.None"/> is
    /// the pinned producer's X01 behaviour.</summary>
    public static StructuralResult Run(AdmittedContext context, long budget,
        CancellationToken cancellation, string family, int version,
        AdmissionCapability capability, bool sharedExits,
        StructuralAdmission admission)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(family);
        // The policy is "family/version" with an invariant-culture number, so family "x" at
        // version 2 gives "x/2" in every locale.
        var policy = family + "/" + version.ToString(CultureInfo.InvariantCulture);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var b = new StageBudget(budget, cancellation);
        // Stop reads Spent and the elapsed time when it is called, so each outcome records the
        // cost up to the point of refusal, not the cost of a full run.
        StructuralResult Stop(StructuralOutcome outcome, string detail, StructuralAnalysis? a = null,
             HardInputs? h = null, string? nodeId = null) =>
            new()
            {
                Outcome = outcome, Detail = detail, Policy = policy, Analysis = a,
                HardInputs = h, Spent = b.Spent, Budget = budget, ElapsedMs = clock.ElapsedMilliseconds, NodeId = nodeId
            };

        // The order of these three checks sets which outcome is reported. An unknown name is
        // reported before the reproduction check, and that check comes before the version
        // mismatch.
        if (!ProposalFamilies.IsKnownName(family))
        {
            return Stop(StructuralOutcome.UnknownPolicyFamily, $"the layout policy family '{family}' is not known");
        }

        // The reproduction policy is matched on both family and version, so a different version of
        // that family falls through to the version check below.
        if (new ProposalFamily(family, version) == ProposalFamilies.Reproduction)
        {
            return Stop(StructuralOutcome.ReproductionPolicyNamed, "the reproduction policy runs as the existing search, not at the structural entry");
        }

        // Any known family/version other than the structural one lands here, including other
        // versions of the structural family.
        if (new ProposalFamily(family, version) != ProposalFamilies.Structural)
        {
            return Stop(StructuralOutcome.UnknownPolicyVersion,
                $"the structural entry runs {ProposalFamilies.Structural}, not {policy}");
        }

        // This is declared outside the try so the budget catch can report whatever inputs were
        // read. It stays null if the budget ends on the charge above, before HardInputReader runs.
        HardInputs? inputs = null;
        try
        {
            // The charge comes before the inputs are read, so an exhausted budget stops here
            // before any parsing. The +1 makes a context with zero records still cost one unit.
            b.Charge(context.Records.Length + 1);
            inputs = HardInputReader.Of(context);
            // Pins refuse the request whatever the context holds, but obstacles refuse it only
            // when the context has no Pool. With a Pool, obstacles pass on to adaptation and are
            // still carried in HardInputs.
            if (inputs.Pins.Length > 0 || (inputs.Obstacles.Length > 0 && context.Pool is null))
            {
                return Stop(StructuralOutcome.UnsupportedShape,
                    $"{inputs.Pins.Length} pin(s) and {inputs.Obstacles.Length} foreign obstacle(s): "
                    + "the structural family has no relation that honours them; " + string.Join("; ",
                        inputs.Pins.Select(p => "pin " + p.Node.Value + " at ("
                            + p.CentreX.ToFractionString() + ", " + p.CentreY.ToFractionString() + ")")
                        .Concat(inputs.Obstacles.Select(o => "obstacle " + o.Id + " at ("
                            + o.X.ToFractionString() + ", " + o.Y.ToFractionString() + ") size "
                            + o.Width.ToFractionString() + " x " + o.Height.ToFractionString()))),
                    h: inputs);
            }

            var adapted = ContextAdapter.Adapt(context, ConventionProfile.R9, capability, admission, b);
            if (adapted.Refusal == AdaptRefusal.Interrupted)
            {
                // The adapter reports cancellation and budget exhaustion as the same Interrupted
                // refusal. The token's state at this point decides which outcome is reported.
                return cancellation.IsCancellationRequested
                    ? Stop(StructuralOutcome.Cancelled, adapted.Detail, h: inputs)
                    : Stop(StructuralOutcome.BudgetEnded, adapted.Detail, h: inputs);
            }

            if (adapted.Refusal is { } refusal)
            {
                // Adapter refusals without a dedicated outcome all collapse to RequestRefused. The
                // refusal name is kept only in the detail text.
                var outcome = refusal switch
                {
                    AdaptRefusal.UnsupportedNodeKind => StructuralOutcome.UnsupportedShape,
                    AdaptRefusal.UnsupportedHeaderSide => StructuralOutcome.UnsupportedHeaderSide,
                    AdaptRefusal.UnsupportedIrreducibleCycle => StructuralOutcome.UnsupportedIrreducibleCycle,
                    _ => StructuralOutcome.RequestRefused
                };
                // The detail begins with the refusal's name, so the specific adapter reason
                // survives even when the outcome is the generic RequestRefused.
                return Stop(outcome, $"{refusal}: {adapted.Detail}", h: inputs);
            }

            var request = adapted.Adapted.Request;
            var analysis = request.Analysis;
            var inner = request.Map.ToPlan(adapted.Adapted.Sizes.Inner);
            // The TrySubtract results are not checked. The usable extents are the inner frame's
            // span in plan coordinates, in the same frame as the node sizes mapped below.
            Dyadic.TrySubtract(inner.MaxX, inner.MinX, out var usableCross);
            Dyadic.TrySubtract(inner.MaxY, inner.MinY, out var usableFlow);

            foreach (var n in request.Nodes)
            {
                // Each node costs one step, so the budget can end partway through the scan. The
                // catch below then reports BudgetEnded or Cancelled instead of a size outcome.
                b.Step();
                var node = request.Map.ToPlan(adapted.Adapted.Sizes.Nodes[n.Id]);
                // The 16 is the two 8 pt lane insets, one on each side. For example, a node 100
                // across occupies 116, and it fits a usable cross extent of exactly 116 because
                // the check below is strict.
                Dyadic.TryAdd(node.Width, Dyadic.FromInteger(16), out var occupiedCross);

                if (occupiedCross > usableCross)
                {
                    return Stop(StructuralOutcome.NodeExceedsUsableCross,
                        $"node {n.Id.Value} is {node.Width.ToString()} across the flow; with its two " +
                        "8 pt lane insets it needs " +
                        $"{occupiedCross.ToString()}, and the usable inner cross extent is " +
                        usableCross.ToString(), analysis, inputs, nodeId: n.Id.Value);
                }

                // The flow check adds no inset, so a node as tall as the usable flow extent still
                // fits.
                if (node.Height > usableFlow)
                {
                    return Stop(StructuralOutcome.NodeExceedsUsableFlow,
                        $"node {n.Id.Value} is {node.Height.ToString()} along the flow, and the usable inner flow extent is " +
                        usableFlow.ToString(), analysis, inputs, nodeId: n.Id.Value);
                }
            }

            // Residue is checked only after every node has passed the size checks, so an oversized
            // node is reported ahead of a residue.
            if (!analysis.ResidueNodes.IsEmpty)
            {
                if (sharedExits)
                {
                    // S09: a forward residue is not per se out of scope — when the producer
                    // holds and the residue is exactly the shared-exit class, the admission
                    // stage admits shared-exit/1 (SharedExits). The producer classes the
                    // residue per proposal; witness exactness and the clean live naming are
                    // unchanged, so line A holds wherever the producer refuses.
                    var admitted = SharedExits.Admit(request, analysis, b);
                    // Under sharedExits, only a Decomposed admission is in scope. Any other
                    // admission is refused as UnsupportedShape, with the classes it was given
                    // listed.
                    if (!admitted.Decomposed)
                    {
                        return Stop(StructuralOutcome.UnsupportedShape,
                            $"the forward skeleton keeps a series-parallel residue of {analysis.ResidueNodes.Length} node(s): "
                            + string.Join(", ", analysis.ResidueNodes.Select(x => x.Value))
                            + "; shared-exits/1 admits only a Decomposed request, and X02 classes it "
                            + string.Join(", ", admitted.Result.Classes), analysis, inputs);
                    }
                    // This final unit can still end the budget, so a request that passed every
                    // check may come back as BudgetEnded instead of InScope.
                    b.Charge(1);
                    return Stop(StructuralOutcome.InScope,
                        "every check before the producer passed; shared-exits/1: " + admitted
                            + "; " + analysis.Describe(), analysis, inputs);
                }

                return Stop(StructuralOutcome.UnsupportedShape,
                    $"the forward skeleton keeps a series-parallel residue of {analysis.ResidueNodes.Length} node(s): "
                    + string.Join(", ", analysis.ResidueNodes.Select(x => x.Value)), analysis, inputs);
            }

            // This is the same final charge as on the shared-exit path, so both InScope results
            // cost one unit beyond the checks.
            b.Charge(1);
            return Stop(StructuralOutcome.InScope,
                "every check before the producer passed; " + analysis.Describe(), analysis, inputs);
        }
        catch (StageBudget.StopException ex)
        {
            // Budget stops thrown from any charge or step inside the try end here. The phase name
            // becomes the detail, and the inputs are attached if they were read.
            return ex.Stop == StageStop.Cancelled
                ? Stop(StructuralOutcome.Cancelled, ex.Phase.ToString(), h: inputs)
                : Stop(StructuralOutcome.BudgetEnded, ex.Phase.ToString(), h: inputs);
        }
    }
}
