/*
 * Runs a structural layout search for an admitted context and returns one result carrying the
 * outcome, any winning drawing and a row per proposal tried. Run first refuses contradictory
 * options and unusable sizing. Sized then takes one of three paths: it sends link-compact-lanes/5
 * through default readings, reference candidates and a uniform-scale or free-placement search; it
 * hands link-compact-lanes/3 and /4 with usable sizes to the third-profile search; or it walks
 * proposal slots in a fixed declared order. Local functions in that walk share the running spend,
 * counters, rows and best fallback. The remaining helpers return refusal texts, with null meaning
 * accepted, and judge eligibility with exact dyadic arithmetic.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

/// <summary>
/// The structural layout search entry. <c>Run</c> searches a context's
/// declared proposals under a profile; <c>RunScope</c> examines a context's
/// scope.
/// </summary>
public static class StructuralLayout
{
    /// <remarks>
    /// The most proposals one declared search builds: the proposal after it
    /// ends the search as <c>ProposalCeilingReached</c>.
    /// </remarks>
    public const int ProposalCeiling = 192;

    public const string RouterGeometry = "router.drawing";

    /// <summary>
    /// Only examines scope. The policy supplies family and version, and the context, budget and
    /// cancellation pass through to StructuralScope.Run unchanged.
    /// </summary>
    public static StructuralResult RunScope(AdmittedContext context, long budget, CancellationToken cancellation, LayoutPolicy policy)
    {
        // The policy is dereferenced for Family and Version on the next line, so a null policy
        // raises ArgumentNullException here instead of a NullReferenceException there.
        ArgumentNullException.ThrowIfNull(policy);
        return StructuralScope.Run(context, budget, cancellation, policy.Family, policy.Version);
    }

    public static StructuralLayoutResult Run(
        AdmittedContext context, long budget, CancellationToken cancellation,
        LayoutPolicy policy, StructuralOptions? options = null)
    {
        // Context and policy are both required before any option is read, because every refusal
        // result below renders the policy into its scope record.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);
        // A null options value falls back to StructuralOptions.Default, so every later read of opt
        // sees a complete options record.
        var opt = options ?? StructuralOptions.Default;
        // a diagnostic forced slot and the isolated structural-only run are
        // refused outside their profiles before anything else is read
        var runRefusal = StructuralRunRefusal(opt);
        // This refusal result records no fingerprint, node sizing or sizing line, because sizing
        // has not been read yet. The scope record repeats the same detail under RequestRefused.
        if (runRefusal is not null)
        {
            return new StructuralLayoutResult
            {
                Scope = new StructuralResult { Outcome = StructuralOutcome.RequestRefused, Detail = runRefusal, Policy = policy.ToString(), Budget = budget },
                Outcome = StructuralSearchOutcome.OutOfScope,
                Detail = runRefusal,
            };
        }
        // The router options are checked against the profile after the run refusal and before any
        // sizing is read. nameof(options) names the caller's parameter, not the defaulted local.
        RouterOptions.Check(opt.Router, opt.Profile, nameof(options));
        // Provider precedence is host sizes, then synthetic sizes, then native sizes. The cast
        // lets the ?? chain mix the three provider types under ISizeProvider.
        var provider = opt.HostSizes ?? opt.SyntheticSizes as ISizeProvider ?? opt.NativeSizes;
        // the node sizing in effect and its refusal are read from the
        // options and the size provider
        var (effectiveSizing, sizingLine) = TextBoxSizing.Effective(opt, provider);
        // Unlike the run refusal, a sizing refusal records the fingerprint of the requested
        // NodeSizing and the sizing line, so a caller can see which sizing was refused.
        var halting = TextBoxSizing.Refusal(opt, provider);
        if (halting is not null)
        {
            return new StructuralLayoutResult
            {
                Scope = new StructuralResult { Outcome = StructuralOutcome.RequestRefused, Detail = halting, Policy = policy.ToString(), Budget = budget },
                Outcome = StructuralSearchOutcome.OutOfScope,
                Detail = halting,
                Fingerprint = AlgorithmFingerprint.ForNodeSizing(opt.Profile, opt.NodeSizing),
                NodeSizing = opt.NodeSizing,
                SizingLine = sizingLine,
            };
        }
        // One bank serves the whole sized run unless the caller supplied one. After the run, its
        // Banked value is copied onto the result.
        var bank = opt.Bank ?? new WorkBank();
        // Sized receives the effective sizing, not the requested one, through a with-copy, so the
        // caller's options record is left as it was.
        var verdict = Sized(context, budget, cancellation, policy,
            opt with { NodeSizing = effectiveSizing, Bank = bank });
        // These three assignments overwrite whatever Sized set. Every path out of Sized, its early
        // refusals included, therefore reports the effective sizing, the sizing line and the
        // bank's count.
        verdict.NodeSizing = effectiveSizing;
        verdict.SizingLine = sizingLine;
        verdict.Banked = bank.Banked;
        // the placement rules are checked against a non-empty materialized winner
        if (verdict.Materialized is { Nodes.IsEmpty: false } placed)
        {
            // A DrawingContext set on the verdict takes precedence over the input context for the
            // placement check. An empty or missing materialized drawing skips the check.
            verdict.Placement = PlacementRules.Check(verdict.DrawingContext ?? context, placed);
        }
        // The verdict passes through ordering publication and then the reference-candidate
        // wrapper; each takes and returns a result.
        return ReferenceCandidate.AsSupplied(OrderingPublication.Publish(verdict));
    }

    /// <summary>
    /// Chooses the search path by profile and provider. Every return builds a
    /// StructuralLayoutResult, and Run then stamps sizing and bank fields onto it.
    /// </summary>
    private static StructuralLayoutResult Sized(AdmittedContext context, long budget, CancellationToken cancellation,
        LayoutPolicy policy, StructuralOptions opt)
    {
        // Only this profile goes through default readings, the empty frame, reference candidates
        // and the uniform-scale or free-placement search. Every other profile continues below the
        // branch.
        if (opt.Profile == "link-compact-lanes/5")
        {
            // the default readings are asked by the run rather than
            // required of its caller
            var defaults = DefaultReadings(context, opt);
            // The context and options are replaced, so every later step in this branch, refusals
            // and fingerprints included, sees the defaulted readings.
            context = defaults.Context;
            opt = defaults.Options;
            // the size provider is the host's, the synthetic one or the
            // native one; without any of them the run is withheld
            var refusal = opt.HostSizes is not null
                ? HostSizesRefusal(context, opt)
                : opt.SyntheticSizes is not null
                    ? SyntheticSizesRefusal(context, "link-compact-lanes/4", opt.SyntheticSizes)
                    : opt.NativeSizes is not null
                        ? NativeContextRefusal(context)
                        : "NativeSizingNotBound: profile link-compact-lanes/5 sizes through a synthetic or native size provider; neither is set";
            // This refusal also carries a fingerprint: the node-sizing fingerprint when NodeSizing
            // is set, otherwise the profile-and-router fingerprint. The same choice is repeated
            // for the run that proceeds.
            if (refusal is not null)
            {
                return new StructuralLayoutResult
                {
                    Scope = new StructuralResult { Outcome = StructuralOutcome.RequestRefused, Detail = refusal, Policy = policy.ToString(), Budget = budget },
                    Outcome = StructuralSearchOutcome.OutOfScope,
                    Detail = refusal,
                    Fingerprint = opt.NodeSizing is not null
                        ? AlgorithmFingerprint.ForNodeSizing(opt.Profile, opt.NodeSizing)
                        : AlgorithmFingerprint.For(opt.Profile, opt.Router),
                };
            }
            // Reaching this line means the chain above found at least one provider, since with
            // none set it returns the NativeSizingNotBound text. The precedence matches the one in
            // Run.
            var provider = opt.HostSizes ?? (ISizeProvider?)opt.SyntheticSizes ?? opt.NativeSizes!;
            var fingerprint = opt.NodeSizing is not null
                ? AlgorithmFingerprint.ForNodeSizing(opt.Profile, opt.NodeSizing)
                : AlgorithmFingerprint.For(opt.Profile, opt.Router);
            // An empty-frame drawing ends the branch unless WithoutEmptyFrame is set. A null from
            // Draw falls through to the normal search.
            if (!opt.WithoutEmptyFrame && EmptyFrame.Applies(context))
            {
                // The empty frame gets the full budget and the fingerprint computed above, so its
                // result is stamped like a searched one.
                var framed = EmptyFrame.Draw(context, budget, cancellation, policy, fingerprint);
                if (framed is not null)
                {
                    return framed;
                }
            }

            // The reference decision is computed from the defaulted context before the search. It
            // is handed to ReferenceCandidate.After together with the search result.
            var decided = ReferenceCandidate.Before(context, opt, provider, cancellation);
            // The free-placement queue is capped at 48,000,000. A budget of 100,000,000 gives it
            // 48,000,000, while a budget of 10,000,000 gives it 10,000,000.
            var queueBudget = Math.Min(budget, 48_000_000L);
            // WithoutUniformScale selects the fifth-profile search followed by the free-placement
            // stage, run on the context under size origin and slide obstacles. Otherwise the
            // uniform-scale search runs with the full budget.
            var searched = opt.WithoutUniformScale
                ? FreePlacementStage.After(
                    FifthProfileSearch.Search(context, budget, cancellation, policy, opt, provider, false, null),
                    context.UnderSizeOrigin().UnderSlideObstacles(), queueBudget, cancellation, opt, provider, null)
                : UniformScaleSearch.Search(context, budget, cancellation, policy, opt, provider);
            // The lambda lets After rerun the same search on a context it supplies. It repeats the
            // choice above with a fresh WorkBank, so a retry's work is not added to the bank of
            // the first search.
            return ReferenceCandidate.After(
                searched, decided, context, opt, cancellation,
                first =>
                {
                    // each reference candidate is measured from a fresh bank
                    var retryOptions = opt with { Bank = new WorkBank() };
                    if (retryOptions.WithoutUniformScale)
                    {
                        return FreePlacementStage.After(FifthProfileSearch.Search(first, budget, cancellation, policy, retryOptions, provider, false, null),
                            first.UnderSizeOrigin().UnderSlideObstacles(), queueBudget, cancellation, retryOptions, provider, null);
                    }
                    return UniformScaleSearch.Search(first, budget, cancellation, policy, retryOptions, provider);
                });
        }
        // the host's text fit sizes under link-compact-lanes/5 only
        if (opt.HostSizes is not null)
        {
            // The profile here is not link-compact-lanes/5, so HostSizesRefusal returns its
            // HostSizesOutsideProfile text at its first check, and the detail is never null.
            var refusal = HostSizesRefusal(context, opt);
            return new StructuralLayoutResult
            {
                Scope = new StructuralResult { Outcome = StructuralOutcome.RequestRefused, Detail = refusal, Policy = policy.ToString(), Budget = budget },
                Outcome = StructuralSearchOutcome.OutOfScope,
                Detail = refusal,
            };
        }
        // The stopwatch starts after the /5 branch. ElapsedTicks and FirstEligibleTicks measure
        // only the remaining paths, scope and adaptation included.
        var sw = Stopwatch.StartNew();
        var linkCompactLanes34 = opt.Profile is "link-compact-lanes/3" or "link-compact-lanes/4";
        var synthetic = opt.SyntheticSizes is not null;
        // Link-compact-lanes/3 and /4 with an accepted synthetic provider go to the third-profile
        // search. A refused provider falls through, and its refusal is reported after the scope
        // check.
        if (linkCompactLanes34 && synthetic && SyntheticSizesRefusal(context, opt.Profile, opt.SyntheticSizes) is null)
        {
            return ThirdProfileSearch.Search(context, budget, cancellation, policy, opt, opt.SyntheticSizes);
        }
        // Native delegation needs the native conventions and no size-origin refusal.
        // SizeOriginRefusal lets /4 carry size-origin/1 but refuses it under /3.
        if (linkCompactLanes34 && !synthetic && opt.NativeSizes is not null
            && NativeContextRefusal(context) is null && SizeOriginRefusal(context, opt.Profile) is null)
        {
            return ThirdProfileSearch.Search(context, budget, cancellation, policy, opt, opt.NativeSizes);
        }
        // For /3 and /4 the scope runs with the shared-ink capability and a final flag that is
        // true only for /4. Other profiles use the plain scope run.
        var scope = linkCompactLanes34
            ? StructuralScope.Run(context, budget, cancellation, policy.Family, policy.Version,
                AdmissionCapability.SharedInk, opt.Profile == "link-compact-lanes/4")
            : StructuralScope.Run(context, budget, cancellation, policy.Family, policy.Version);
        // The scope's spend seeds the running total that every later stage adds to and every
        // budget check compares against.
        var spent = scope.Spent;
        // rows gathers one entry per attempt, duplicates and failures included. built counts
        // proposals past the ceiling check, cheap counts those rejected before evaluation, and
        // solved counts those that reached validation.
        var rows = new List<ProposalRow>();
        var built = 0;
        var cheap = 0;
        var solved = 0;
        // Holds the stopwatch ticks at the first eligible proposal and stays null when none is
        // eligible.
        long? firstEligible = null;
        // Fail captures scope, rows and counters, so a failure this early reports an empty row
        // list and zero counts.
        if (scope.Outcome != StructuralOutcome.InScope)
        {
            return Fail(StructuralSearchOutcome.OutOfScope, $"{scope.Outcome}: {scope.Detail}");
        }
        // link-compact-lanes/3 is accepted here in addition to the producer's own profiles.
        if (!IsKnownProfile(opt.Profile))
        {
            return Fail(StructuralSearchOutcome.OutOfScope,
                $"UnknownProfile: the structural policy has no profile '{opt.Profile}'");
        }
        // The synthetic refusal is recomputed to report it. A /3 or /4 run whose provider was
        // accepted has already returned above.
        if (synthetic)
        {
            var identity = SyntheticSizesRefusal(context, opt.Profile, opt.SyntheticSizes);
            if (identity is not null)
            {
                return Fail(StructuralSearchOutcome.OutOfScope, identity);
            }
        }
        else
        {
            // native sizes need the profile's context identity
            var identity = ContextIdentityRefusal(context, opt.Profile);
            if (identity is not null)
            {
                return Fail(StructuralSearchOutcome.OutOfScope, identity);
            }
        }

        // A /3 or /4 run that arrives here had neither an accepted synthetic provider nor a usable
        // native one. It stops without building a proposal.
        if (linkCompactLanes34)
        {
            return Fail(StructuralSearchOutcome.OutOfScope,
                $"NativeSizingNotBound: profile {opt.Profile} sizes from native records through the measurement provider, whose classifier binding is not in this build; no proposal is built");
        }

        // Adaptation gets what remains of the budget, clamped at zero, so a scope that overspent
        // passes an empty budget rather than a negative one.
        var adaptSlice = new StageBudget(Math.Max(0L, budget - spent), cancellation);
        var adapted = ContextAdapter.Adapt(context,
            ConventionProfile.R9,
            linkCompactLanes34 ? AdmissionCapability.SharedInk : AdmissionCapability.FirstDomain,
            adaptSlice);
        spent += adaptSlice.Spent;
        // An interrupted adaptation stops the search. Cancellation takes precedence over budget
        // end in the outcome, and the adapter's detail is kept.
        if (adapted.Refusal == AdaptRefusal.Interrupted)
        {
            return Fail(cancellation.IsCancellationRequested ? StructuralSearchOutcome.Cancelled : StructuralSearchOutcome.BudgetEnded,
                adapted.Detail);
        }
        // adaptedRequest is captured by Attempt and passed to every Build and every Mandatory
        // check.
        var adaptedRequest = adapted.Adapted;
        // The arrangement count bounds the innermost loop. With a count of zero no slot is
        // attempted, and the search ends as NoEligibleDrawingInDeclaredSearch reporting 0
        // proposals built.
        var count = StructuralProducer.ArrangementCount(adaptedRequest.Request, opt.Profile);
        (ProposalRow Row, LeafOutcome Leaf, ProposalEnvelope Envelope, string Imbalance)? fallback = null;
        // order numbers every attempt, duplicates and place alternatives included, so row orders
        // increase by one per attempt.
        var order = 0;
        // Holds the latest attempt's proposal once it passed the ceiling check. Attempt clears it
        // first, so it stays null after a duplicate or an early return.
        StructuralProposal? last = null;
        // Declared order: default departure before tight, Gmin before Groom, uniform gap before
        // per-pair minimum, then arrangements from 0. With a count of 3 that gives 2×2×2×3 = 24
        // base slots, each at place 0.
        foreach (var d in new[] { Convention.DepartureDefault, Convention.DepartureTight })
        foreach (var axis in new[] { GapAlternative.Gmin, GapAlternative.Groom })
        foreach (var spacing in new[] { SpacingPolicy.UniformRequiredGap, SpacingPolicy.PerPairMinimum })
        for (var arrangement = 0; arrangement < count; arrangement++)
        {
            var slot = new ProposalSlot(d, axis, spacing, arrangement, 0);
            // Any non-null verdict ends the whole search, whichever loop level produced it.
            var verdict = Attempt(slot);
            if (verdict is not null)
            {
                return verdict;
            }
            // Only a proposal with a PlaceConflict outcome and a positive alternative count starts
            // the place visit. A cheap rejection qualifies, since last is set before the envelope
            // check.
            if (last is { Outcome: "PlaceConflict", PlaceAlternatives: > 0 })
            {
                // probe keeps the conflicting proposal because each further Attempt resets last.
                var probe = last;
                var orderBefore = order;
                // The eligible count before the visit decides whether a summary row is added after
                // it.
                var eligibleBefore = rows.Count(r => r.Eligible);
                // a place conflict is searched through its alternatives next
                for (var place = 1; place <= probe.PlaceAlternatives; place++)
                {
                    // Each alternative gets its own order and row. Only the base slot's proposal
                    // is inspected for a conflict, so an alternative's own conflict starts no
                    // nested visit.
                    verdict = Attempt(slot with { Place = place });
                    if (verdict is not null)
                    {
                        return verdict;
                    }
                }
                // Counts place 0 plus each alternative. With PlaceAlternatives at 5 the count is
                // 6, and the detail then adds the six-attempt limit sentence.
                var assignments = 1 + probe.PlaceAlternatives;
                // The summary row is added only when no alternative became eligible, with or
                // without crossings. It reuses orderBefore, the order of the place-0 attempt, and
                // records zero spend because each attempt already has its own row.
                if (rows.Count(r => r.Eligible) == eligibleBefore)
                {
                    rows.Add(new ProposalRow(orderBefore, slot, "PlaceDemand", "ScopedPlaceAlternativesExhausted",
                        $"{probe.Detail}; attempts made: {Ordinal(assignments)} (place 0 and {Ordinal(probe.PlaceAlternatives)} complete assignments), none eligible" +
                        (assignments == 6
                            ? $"; the visit stopped at the limit of {Ordinal(6)} attempts"
                            : "") +
                        "; a limit of this bounded family, not a claim that the request has no place assignment",
                        0, false, probe.Diagnostics, 0L));
                }
            }
        }

        // the minimal-crossing declared-order fallback
        if (fallback is not null)
        {
            // Reached only when the loops end without a crossing-free winner. The fallback's row,
            // drawing and envelope are reported with its crossing count.
            return Fail(StructuralSearchOutcome.FallbackWithCrossings, $"{Ordinal(fallback.Value.Row.Crossings)} crossing(s)", fallback);
        }
        // The detail lists each row's order and outcome. For example, a duplicate followed by two
        // built proposals reads "2 proposals built, none eligible: 1 Duplicate; 2 …; 3 …".
        return Fail(StructuralSearchOutcome.NoEligibleDrawingInDeclaredSearch,
            $"{Ordinal(built)} proposals built, none eligible: " + string.Join("; ", rows.Select(r => $"{Ordinal(r.Order)} {r.Outcome}")));

        // The run-name mark: empty on the native surface, the synthetic
        // provider's mark on every reason a synthetic run writes
        string Mark(string text) => synthetic ? SyntheticFixedSizeProvider.MarkOf(opt.SyntheticSizes!.Name) + "; " + text : text;
        // Null rows and native runs pass through unchanged. A synthetic run gets a copy with the
        // mark prefixed to its detail, and the stored row keeps its text.
        ProposalRow? MarkRow(ProposalRow? r) => r is null || !synthetic ? r : r with { Detail = Mark(r.Detail) };
        // Builds every result of the declared walk from captured state. A null winner leaves the
        // drawing fields and DepartureLength null and Crossings at zero. A winner's departure is
        // 14 for the default convention and 8 for tight, matching the evaluation. Every synthetic
        // run is marked Provisional.
        StructuralLayoutResult Fail(StructuralSearchOutcome o, string detail,
            (ProposalRow Row, LeafOutcome Leaf, ProposalEnvelope Envelope, string Imbalance)? winner = null) =>
            new()
            {
                Scope = scope,
                Outcome = o,
                Detail = Mark(detail),
                Drawing = winner?.Leaf.Validated,
                Materialized = winner?.Leaf.Materialized,
                Vector = winner?.Leaf.Vector,
                Envelope = winner?.Envelope,
                Winner = MarkRow(winner?.Row),
                DepartureLength = winner is null ? null : winner.Value.Row.Slot.D == Convention.DepartureDefault ? 14f : 8f,
                Crossings = winner?.Row.Crossings ?? 0,
                Proposals = ImmutableCollectionsMarshal.AsImmutableArray(rows.Select(r => MarkRow(r)!).ToArray()),
                ProposalsBuilt = built,
                ProposalsRejectedCheaply = cheap,
                CandidatesSolvedAndValidated = solved,
                FirstEligibleTicks = firstEligible,
                ElapsedTicks = sw.ElapsedTicks,
                Spent = spent,
                Imbalance = winner?.Imbalance,
                Provisional = synthetic,
            };

        // one proposal: built, evaluated and judged; a result ends the search
        StructuralLayoutResult? Attempt(ProposalSlot slot)
        {
            // order increments first, so even a cancelled or budget-ended attempt names the
            // proposal it stopped before.
            order++;
            last = null;
            // Cancellation is checked before budget, so when both hold the outcome is Cancelled.
            if (cancellation.IsCancellationRequested)
            {
                return Fail(StructuralSearchOutcome.Cancelled, "cancelled before proposal " + Ordinal(order), fallback);
            }
            // A budget end with a fallback in hand reports FallbackWithCrossings with that
            // fallback as winner, rather than an empty result.
            if (spent >= budget)
            {
                return Fail(fallback is null ? StructuralSearchOutcome.BudgetEnded : StructuralSearchOutcome.FallbackWithCrossings,
                    "budget ended before proposal " + Ordinal(order), fallback);
            }
            // The producer gets the remaining budget. The check above guarantees spent is below
            // budget, so the slice is positive.
            var slice = new StageBudget(budget - spent, cancellation);
            var proposal = StructuralProducer.Build(adaptedRequest, context, slot, slice, opt.Profile);
            spent += slice.Spent;
            // Duplicates get a row but are not counted as built and never reach the ceiling check.
            if (proposal.Duplicate)
            {
                rows.Add(new ProposalRow(order, slot, "Arrangement", "Duplicate", proposal.Detail, 0, false, proposal.Diagnostics, slice.Spent));
                return null;
            }
            // An interrupted build ends the search as cancelled, budget-ended, or fallback with
            // crossings when one is held.
            if (proposal.Outcome == "Interrupted")
            {
                return Fail(cancellation.IsCancellationRequested
                        ? StructuralSearchOutcome.Cancelled
                        : fallback is null ? StructuralSearchOutcome.BudgetEnded : StructuralSearchOutcome.FallbackWithCrossings,
                    proposal.Detail, fallback);
            }
            // The ceiling is checked after the build. The attempt that finds built already at 192
            // has spent its slice, but it ends the search without being counted or given a row.
            if (built >= ProposalCeiling)
            {
                return Fail(StructuralSearchOutcome.ProposalCeilingReached, "proposal " + Ordinal(order) + " and after were not built", fallback);
            }
            built++;
            last = proposal;
            // No envelope counts as a cheap construction rejection, and the row records only the
            // build spend. last still holds this proposal, so a PlaceConflict here starts the
            // place visit.
            if (proposal.Envelope is null)
            {
                cheap++;
                rows.Add(new ProposalRow(order, slot, "Construction", proposal.Outcome, proposal.Detail, 0, false, proposal.Diagnostics, slice.Spent));
                return null;
            }
            // An envelope whose policy or checker disagrees with the profile is also a cheap
            // rejection, recorded with the ProfileMismatch text.
            var mismatch = ProfileMismatch(proposal.Envelope, opt.Profile);
            if (mismatch is not null)
            {
                cheap++;
                rows.Add(new ProposalRow(order, slot, "Construction", "ProfileMismatch", mismatch, 0, false, proposal.Diagnostics, slice.Spent));
                return null;
            }
            // The departure length, 14 for the default convention and 8 for the tight one, is
            // passed to evaluation. Fail reports the same value for a winner.
            var departure = slot.D == Convention.DepartureDefault ? 14f : 8f;
            // Evaluation gets what the build left, clamped at zero. The out value is discarded.
            var leaf = ProposalEvaluator.EvaluateProposal(context, proposal.Envelope, departure, opt.Relaxations,
                Math.Max(0L, budget - spent), cancellation, out _);
            spent += leaf.Spent;
            // A cancelled evaluation reports Cancelled even when a fallback exists, while an
            // interrupted one reports the fallback when there is one.
            if (leaf.Kind == LeafKind.Cancelled)
            {
                return Fail(StructuralSearchOutcome.Cancelled, "cancelled during evaluation", fallback);
            }
            if (leaf.Kind == LeafKind.Interrupted)
            {
                return Fail(fallback is null ? StructuralSearchOutcome.BudgetEnded : StructuralSearchOutcome.FallbackWithCrossings,
                    "budget ended during evaluation", fallback);
            }
            // solved counts proposals that reached validation, whether they passed or failed.
            if (leaf.Kind is LeafKind.ValidationFailed or LeafKind.ValidationSucceeded)
            {
                solved++;
            }
            // Every kind other than a validation success gets an Evaluation row with the detail
            // cut to 600 characters and the build and evaluation spends added together.
            if (leaf.Kind != LeafKind.ValidationSucceeded)
            {
                rows.Add(new ProposalRow(order, slot, "Evaluation", leaf.Kind + " " + leaf.Name, Truncate(leaf.Detail),
                    0, false, proposal.Diagnostics, slice.Spent + leaf.Spent));
                return null;
            }
            // A validated proposal still has to meet Mandatory's conditions. Its crossings come
            // from the validated drawing.
            var (eligible, reason, imbalance) = Mandatory(adaptedRequest, leaf, proposal, opt);
            var crossings = leaf.Validated.Crossings.Length;
            // Ineligible wins over any crossing count. An eligible proposal is Eligible at zero
            // crossings and EligibleWithCrossings otherwise.
            var row = new ProposalRow(order, slot, "Eligibility",
                eligible ? crossings == 0 ? "Eligible" : "EligibleWithCrossings" : "Ineligible",
                reason + "; imbalance " + imbalance, crossings, eligible, proposal.Diagnostics, slice.Spent + leaf.Spent);
            rows.Add(row);
            if (!eligible)
            {
                return null;
            }
            // ??= keeps the ticks of the earliest eligible proposal only.
            firstEligible ??= sw.ElapsedTicks;
            // The first crossing-free eligible proposal in declared order wins at once, with no
            // comparison against later proposals.
            if (crossings == 0)
            {
                return Fail(StructuralSearchOutcome.FirstValidInDeclaredOrder, "proposal " + Ordinal(order) + " " + slot,
                    (row, leaf, proposal.Envelope, imbalance));
            }
            // The first eligible proposal with crossings becomes the fallback. A later one
            // replaces it only when BetterFallback prefers it.
            if (fallback is null || BetterFallback(row, leaf, fallback.Value.Row, fallback.Value.Leaf))
            {
                fallback = (row, leaf, proposal.Envelope, imbalance);
            }
            return null;
        }
    }

    /// <summary>
    /// Invariant-culture integer text, so counts and orders in details do not vary with the current
    /// culture.
    /// </summary>
    private static string Ordinal(int o) => o.ToString(CultureInfo.InvariantCulture);

    /// <summary>The run's default readings for link-compact-lanes/5: lane
    /// reorientation and both return-label producers on the context, and the
    /// loose-bands/2 retry in the options, each unless the options leave it
    /// out.</summary>
    internal static (AdmittedContext Context, StructuralOptions Options) DefaultReadings(AdmittedContext context, StructuralOptions opt)
    {
        // selecting loose-bands/2 and leaving it out contradict each other
        if (opt.WithoutLooseBandsTwo && string.Equals(opt.LooseFamily, "loose-bands/2", StringComparison.Ordinal))
        {
            // The contradiction is a caller error, so it throws instead of returning a refusal
            // text like the other checks.
            throw new ArgumentException("link-compact-lanes/5 cannot both select loose-bands/2 (LooseFamily) and leave it out (WithoutLooseBandsTwo)", nameof(opt));
        }
        // Each reading is applied to the result of the previous one: lane reorientation first,
        // then decision return labels, then process return labels.
        var defaulted = opt.WithoutLaneReorientation ? context : context.UnderLaneReorientation();
        defaulted = opt.WithoutDecisionReturnLabels ? defaulted : defaulted.UnderDecisionReturnLabels();
        defaulted = opt.WithoutProcessReturnLabels ? defaulted : defaulted.UnderProcessReturnLabels();
        // the loose-bands/2 retry is the default unless it was left out or
        // another family was named
        var options = !opt.WithoutLooseBandsTwo && opt.LooseFamily is null
            ? opt with { LooseFamily = "loose-bands/2" }
            : opt;
        // Options are replaced only when the loose family was unset and not left out. A family the
        // caller named, or an explicit opt-out, is kept as given.
        return (defaulted, options);
    }

    /// <summary>
    /// link-compact-lanes/3 is recognised here even though the producer's own list is consulted
    /// first.
    /// </summary>
    public static bool IsKnownProfile(string profile) =>
        StructuralProducer.IsKnownProfile(profile) || profile == "link-compact-lanes/3";

    /// <summary>The context identity each profile accepts:
    /// link-compact-lanes/3 and link-compact-lanes/4 need the native size
    /// convention, a native measurement convention and the HostTextFit basis;
    /// the other profiles refuse a context naming either native convention.
    /// </summary>
    public static string? ContextIdentityRefusal(AdmittedContext context, string profile)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A size-origin refusal is reported before any convention is compared.
        var orderingRefusal = SizeOriginRefusal(context, profile);
        if (orderingRefusal is not null)
        {
            return orderingRefusal;
        }
        var binding = context.Comparison;
        // A missing convention value is read as empty text, which matches neither the native size
        // convention nor the native measurement form.
        var size = binding.SizeConvention.Value ?? "";
        var measurement = binding.MeasurementConvention.Value ?? "";
        var nativeSize = string.Equals(size, "structural/size-classes-native-text/1", StringComparison.Ordinal);
        var nativeMeasurement = IsNativeMeasurementConvention(measurement);
        // /3 and /4 need all three: the native size convention, a native measurement convention
        // and the HostTextFit basis.
        if (profile is "link-compact-lanes/3" or "link-compact-lanes/4")
        {
            return nativeSize && nativeMeasurement && binding.Basis == MeasurementBasis.HostTextFit
                ? null
                : $"MeasurementBindingMismatch: profile {profile} sizes from native records only and needs size convention structural/size-classes-native-text/1, measurement convention host-native/<theme id>/1 and basis HostTextFit; the context carries size convention {size}, measurement convention {measurement} and basis {binding.Basis}";
        }
        // Any other profile passes when neither native convention is present, whatever its basis.
        if (!nativeSize && !nativeMeasurement)
        {
            return null;
        }
        // When the size convention is native it is named; otherwise the native measurement
        // convention is.
        return $"ProfileMismatch: the context's {(nativeSize ? $"size convention {size}" : $"measurement convention {measurement}")} belongs to link-compact-lanes/3, not to {profile}";
    }

    /// <summary><c>host-measured-text-need-provider/1</c> is
    /// link-compact-lanes/5-only, never combines with synthetic sizes, and
    /// needs a context admitted under the HostTextFit basis.</summary>
    public static string? HostSizesRefusal(AdmittedContext context, StructuralOptions opt)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(opt);
        // The checks run in order (profile, then a synthetic provider alongside, then basis), and
        // the first failure is the one reported.
        if (opt.Profile != "link-compact-lanes/5")
        {
            return "HostSizesOutsideProfile: host-measured-text-need-provider/1 sizes under link-compact-lanes/5 only, not " + opt.Profile;
        }
        if (opt.SyntheticSizes is not null)
        {
            return "HostSizesWithSyntheticSizes: a run sizes from the host's text fit or from synthetic sizes (" + opt.SyntheticSizes.Name + "), not both";
        }
        if (context.Comparison.Basis != MeasurementBasis.HostTextFit)
        {
            return "HostSizesNeedHostTextFit: host-measured-text-need-provider/1 sizes from the host's measurements, which only a context admitted under the HostTextFit basis (flowcharts-wpf-formattedtext/1) holds; this one is " + context.Comparison.Basis;
        }
        return null;
    }

    /// <remarks>
    /// A synthetic size provider's name starts with <c>synthetic-</c>.
    /// link-compact-lanes/4 takes only the scripted content-need provider;
    /// synthetic sizes serve link-compact-lanes/3 and link-compact-lanes/4
    /// only, and never a context naming a native convention or the
    /// HostTextFit basis.
    /// </remarks>
    public static string? SyntheticSizesRefusal(AdmittedContext context, string profile, ISyntheticSizeProvider? provider = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A null provider is checked under the default test provider name, which passes the prefix
        // test. It then fails the /4 scripted-provider check below, since null is no
        // SyntheticScriptedNeedProvider.
        var name = provider?.Name ?? "synthetic-fixed-size-test-provider/1";
        if (!name.StartsWith("synthetic-", StringComparison.Ordinal))
        {
            return $"SyntheticSizesNotNamed: a synthetic size provider's name starts with synthetic-, and '{name}' does not";
        }
        // The size-origin check comes before the profile checks, so a size-origin context under /1
        // gets UnsupportedSizePolicy and not SyntheticSizesOutsideProfile.
        var orderingRefusal = SizeOriginRefusal(context, profile);
        if (orderingRefusal is not null)
        {
            return orderingRefusal;
        }
        if (profile == "link-compact-lanes/4" && provider is not SyntheticScriptedNeedProvider)
        {
            return $"SyntheticHintAsNeed: {name} answers each node's incoming box, a size hint under size-origin/1, as its need; link-compact-lanes/4 takes scripted content needs (synthetic-scripted-content-need-provider/1)";
        }
        // For /1 or /2 the message says the provider serves /3 only. For other profiles it says /3
        // and /4.
        if (profile is not ("link-compact-lanes/3" or "link-compact-lanes/4"))
        {
            return $"SyntheticSizesOutsideProfile: {name} serves link-compact-lanes/3" +
                (profile is "link-compact-lanes/1" or "link-compact-lanes/2" ? " only, not " : " and link-compact-lanes/4 only, not ") + profile;
        }
        // a synthetic provider never stands in for native records
        var size = context.Comparison.SizeConvention.Value ?? "";
        var measurement = context.Comparison.MeasurementConvention.Value ?? "";
        // Any one of native size convention, native measurement convention or HostTextFit basis
        // refuses the synthetic provider.
        if (string.Equals(size, "structural/size-classes-native-text/1", StringComparison.Ordinal) || IsNativeMeasurementConvention(measurement) || context.Comparison.Basis == MeasurementBasis.HostTextFit)
        {
            return $"SyntheticSizesOnNativeContext: the context names size convention {size}, measurement convention {measurement} and basis {context.Comparison.Basis}; {name} never stands in for native records";
        }
        return null;
    }

    /// <remarks><c>size-origin/1</c> is an ordering frame
    /// link-compact-lanes/4 defines and no other profile reads: a context
    /// carrying it under any other profile is refused.</remarks>
    public static string? SizeOriginRefusal(AdmittedContext context, string profile)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A context without size-origin/1 passes under every profile, and one carrying it passes
        // only under /4.
        return context.SizeOrigin is null || profile == "link-compact-lanes/4"
            ? null
            : $"UnsupportedSizePolicy: the context is read under size-origin/1, which link-compact-lanes/4 defines; profile {profile} keeps authoredFloor as a minimum and refuses userMinimum and sizeHint";
    }

    /// <remarks>Native sizes need the native size convention and a native
    /// measurement convention on the context.</remarks>
    public static string? NativeContextRefusal(AdmittedContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var binding = context.Comparison;
        var size = binding.SizeConvention.Value ?? "";
        var measurement = binding.MeasurementConvention.Value ?? "";
        // Unlike ContextIdentityRefusal, this check reads only the two conventions and not the
        // measurement basis.
        return string.Equals(size, "structural/size-classes-native-text/1", StringComparison.Ordinal) && IsNativeMeasurementConvention(measurement)
            ? null
            : $"MeasurementBindingMismatch: native sizes need size convention structural/size-classes-native-text/1 and measurement convention host-native/<theme id>/1; the context carries size convention {size} and measurement convention {measurement}";
    }

    /// <summary>A host theme id: a further '/'-free segment, nonempty.</summary>
    private static bool IsNativeMeasurementConvention(string m)
    {
        const string prefix = "host-native/";
        const string suffix = "/1";
        // "host-native/dark/1" passes. "host-native/1" and "host-native//1" fail the length test
        // (13 and 14 are not above 14), and "host-native/a/b/1" fails the slash test.
        return m.StartsWith(prefix, StringComparison.Ordinal) &&
               m.EndsWith(suffix, StringComparison.Ordinal) &&
               m.Length > prefix.Length + suffix.Length &&
               m.AsSpan(prefix.Length, m.Length - prefix.Length - suffix.Length).IndexOf('/') < 0;
    }

    /// <summary>A diagnostic forced slot and the isolated structural run are
    /// link-compact-lanes/4 and link-compact-lanes/5 only, and never run
    /// together with ExistingFamiliesOnly.</summary>
    internal static string? StructuralRunRefusal(StructuralOptions opt)
    {
        // Options asking for neither a diagnostic slot nor an isolated run are never refused here.
        if (opt.DiagnosticSlot is null && !opt.IsolatedStructural)
        {
            return null;
        }
        if (opt.Profile is not ("link-compact-lanes/4" or "link-compact-lanes/5"))
        {
            return "StructuralRunOutsideProfile: a diagnostic forced slot and structural-isolated/1 run under link-compact-lanes/4 and link-compact-lanes/5's inner link-compact-lanes/4 only; the profile " + opt.Profile + " is refused";
        }
        // The profile check comes first, so a wrong profile is reported even when
        // ExistingFamiliesOnly is also set.
        if (opt.ExistingFamiliesOnly)
        {
            return "StructuralRunWithExistingFamiliesOnly: the structural runs do not run phase E, and ExistingFamiliesOnly runs phase E alone; the two are refused together";
        }
        return null;
    }

    /// <summary>
    /// Compares against the profile's own checker, never the combined structural one.
    /// </summary>
    public static string? ProfileMismatch(ProposalEnvelope envelope, string profile) =>
        ProfileMismatch(envelope, profile, false);

    /// <summary>The envelope's policy and checker against those the profile
    /// names; null when both agree.</summary>
    public static string? ProfileMismatch(ProposalEnvelope envelope, string profile, bool structural)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(profile);
        var policy = StructuralProducer.PolicyOf(profile);
        // The combined checker applies only when the structural flag is set and the profile is /4.
        // Otherwise the producer's checker for the profile is used.
        var checker = structural && profile == "link-compact-lanes/4"
            ? "link-compact-lanes/4+structural/1"
            : StructuralProducer.CheckerOf(profile);
        // Both strings are compared ordinally, so a difference in case is a mismatch.
        if (string.Equals(envelope.Policy, policy, StringComparison.Ordinal) &&
            string.Equals(envelope.Checker, checker, StringComparison.Ordinal))
        {
            return null;
        }
        return $"the envelope carries policy {envelope.Policy} and checker {envelope.Checker}; the profile {profile} needs policy {policy} and checker {checker}";
    }

    /// <summary>
    /// Details longer than 600 characters keep the first 600 followed by "...".
    /// </summary>
    private static string Truncate(string s) => s.Length <= 600 ? s : s.Substring(0, 600) + "...";

    /// <summary>Fewer crossings first, then the longer departure, then the
    /// accepted better score.</summary>
    private static bool BetterFallback(ProposalRow row, LeafOutcome leaf, ProposalRow best, LeafOutcome bestLeaf)
    {
        // A fallback with 1 crossing beats one with 2, whatever its departure or score.
        if (row.Crossings != best.Crossings)
        {
            return row.Crossings < best.Crossings;
        }
        if (row.Slot.D != best.Slot.D)
        {
            // With equal crossings, the slot whose D value compares greater is preferred.
            return row.Slot.D > best.Slot.D;
        }
        // Only an accepted comparison that orders the new vector first replaces the incumbent.
        // Ties and rejected comparisons keep the earlier fallback.
        var comparison = ScoreOrder.Compare(leaf.Vector, bestLeaf.Vector);
        return comparison.IsAccepted && comparison.Order < 0;
    }

    private static (bool Eligible, string Reason, string Imbalance) Mandatory(AdaptedRequest adapted, LeafOutcome leaf, StructuralProposal p, StructuralOptions opt)
    {
        // The exact cross and flow values are dropped; only the texts reach the proposal row.
        var (eligible, reason, imbalance, _, _) = MandatoryWithImbalance(adapted, leaf, p, opt);
        return (eligible, reason, imbalance);
    }

    /// <summary>The mandatory conditions of a validated proposal: uniform
    /// sizes per shape kind, lanes filling the pool, the content's cross and
    /// flow imbalance, and complete return evidence.</summary>
    internal static (bool Eligible, string Reason, string Imbalance, Dyadic Cross, Dyadic Flow) MandatoryWithImbalance(
        AdaptedRequest adapted, LeafOutcome leaf, StructuralProposal p, StructuralOptions opt)
    {
        var drawing = leaf.Materialized;
        var req = adapted.Request;
        var failures = new List<string>();
        // Size groups are skipped under /4. Elsewhere, two Decision nodes of 40×20 and one of
        // 40×24 give "SizeGroups Decision has 2 sizes".
        if (opt.Profile != "link-compact-lanes/4")
        {
            foreach (var kind in req.Nodes.Select(n => n.Kind).Distinct())
            {
                var sizes = drawing.Nodes
                    .Where(n => req.Node(n.Id).Kind == kind)
                    .Select(n => (n.Box.Width, n.Box.Height))
                    .Distinct()
                    .Count();
                if (sizes != 1)
                {
                    failures.Add($"SizeGroups {kind} has {Ordinal(sizes)} sizes");
                }
            }
        }

        // TopDown and BottomUp flow along y, so x is the cross axis. Left-right flows swap them.
        var vertical = req.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
        var inner = adapted.Sizes.Inner;
        var cross = vertical ? (inner.MinX, inner.MaxX) : (inner.MinY, inner.MaxY);
        var flow = vertical ? (inner.MinY, inner.MaxY) : (inner.MinX, inner.MaxX);
        // free starts as the full flow span and shrinks only for lane headers at its ends.
        var free = flow;

        (Dyadic, Dyadic) CrossSpan(Box32 b) => vertical
            ? (F(b.X), Add(F(b.X), F(b.Width)))
            : (F(b.Y), Add(F(b.Y), F(b.Height)));
        (Dyadic, Dyadic) FlowSpan(Box32 b) => vertical
            ? (F(b.Y), Add(F(b.Y), F(b.Height)))
            : (F(b.X), Add(F(b.X), F(b.Width)));

        if (drawing.Lanes.Length > 0)
        {
            var lanes = drawing.Lanes
                .Select(l => CrossSpan(l.Bounds))
                .OrderBy(x => x.Item1, Comparer<Dyadic>.Create((x, y) => x.CompareTo(y)))
                .ToList();
            // After sorting by cross start, the first lane must start and the last must end
            // exactly at the pool's cross bounds.
            if (lanes[0].Item1 != cross.Item1 || lanes[^1].Item2 != cross.Item2)
            {
                failures.Add("LanesDoNotFillPool on the cross axis");
            }
            // Each gap or overlap between neighbours adds its own LanesNotAdjacent entry, so the
            // reason can repeat it.
            for (var i = 1; i < lanes.Count; i++)
            {
                if (lanes[i].Item1 != lanes[i - 1].Item2)
                {
                    failures.Add("LanesNotAdjacent");
                }
            }
            foreach (var lane in drawing.Lanes)
            {
                var span = FlowSpan(lane.Bounds);
                if (span.Item1 != flow.Item1 || span.Item2 != flow.Item2)
                {
                    failures.Add("LaneDoesNotFillPool on the flow axis: " + lane.Id.Value);
                }
            }
            // a lane header at either end of the flow axis narrows the free span
            foreach (var lane in drawing.Lanes.Where(l => l.Header is not null))
            {
                var header = FlowSpan(lane.Header!.Value);
                // With flow 0..400, a header spanning 0..30 makes free 30..400, and a header
                // spanning 370..400 then makes it 30..370.
                if (header.Item1 == free.Item1 && header.Item2 > free.Item1)
                {
                    free = (header.Item2, free.Item2);
                }
                else if (header.Item2 == free.Item2 && header.Item1 < free.Item2)
                {
                    free = (free.Item1, header.Item1);
                }
            }
        }

        var halfStroke = Dyadic.Create(new BigInteger(3), -2);
        var arrowReach = Dyadic.FromInteger(3L);
        // xs and ys gather the extents of nodes, labels, route segments and arrowheads, and their
        // overall bounds become the content's extent.
        var xs = new List<(Dyadic, Dyadic)>();
        var ys = new List<(Dyadic, Dyadic)>();

        void AddBox(Box32 b)
        {
            xs.Add((F(b.X), Add(F(b.X), F(b.Width))));
            ys.Add((F(b.Y), Add(F(b.Y), F(b.Height))));
        }

        foreach (var node in drawing.Nodes)
        {
            AddBox(node.Box);
        }
        foreach (var label in drawing.Labels)
        {
            AddBox(label.Box);
        }
        foreach (var route in drawing.Routes)
        {
            // Each route segment is widened by halfStroke on both axes, so the stroke's width
            // counts toward the content extent.
            for (var k = 0; k + 1 < route.Points.Length; k++)
            {
                var from = route.Points[k];
                var to = route.Points[k + 1];
                xs.Add((Sub(MinD(F(from.Item1), F(to.Item1)), halfStroke), Add(MaxD(F(from.Item1), F(to.Item1)), halfStroke)));
                ys.Add((Sub(MinD(F(from.Item2), F(to.Item2)), halfStroke), Add(MaxD(F(from.Item2), F(to.Item2)), halfStroke)));
            }
            var end = route.Points[^1];
            var before = route.Points[^2];
            // A final segment of equal y widens the arrowhead's extent in y by arrowReach; any
            // other final segment widens it in x.
            if (end.Item2 == before.Item2)
            {
                xs.Add((MinD(F(end.Item1), F(before.Item1)), MaxD(F(end.Item1), F(before.Item1))));
                ys.Add((Sub(F(end.Item2), arrowReach), Add(F(end.Item2), arrowReach)));
            }
            else
            {
                ys.Add((MinD(F(end.Item2), F(before.Item2)), MaxD(F(end.Item2), F(before.Item2))));
                xs.Add((Sub(F(end.Item1), arrowReach), Add(F(end.Item1), arrowReach)));
            }
        }

        var crossSpans = vertical ? xs : ys;
        var flowSpans = vertical ? ys : xs;
        var crossMin = crossSpans.Select(v => v.Item1).Aggregate(MinD);
        var crossMax = crossSpans.Select(v => v.Item2).Aggregate(MaxD);
        var flowMin = flowSpans.Select(v => v.Item1).Aggregate(MinD);
        var flowMax = flowSpans.Select(v => v.Item2).Aggregate(MaxD);
        // Imbalance is the room after the content minus the room before it. With cross 0..400 and
        // content 50..330 it is (400−330)−(50−0) = 20, so a positive value means the content sits
        // toward the start.
        var crossImbalance = Sub(Sub(cross.Item2, crossMax), Sub(crossMin, cross.Item1));
        // Flow imbalance is measured inside free, so a lane header's band counts as neither side's
        // room.
        var flowImbalance = Sub(Sub(free.Item2, flowMax), Sub(flowMin, free.Item1));
        string imbalance;
        // Only /4 with lanes judges cross imbalance lane by lane; every other case reports both
        // values as measured.
        if (opt.Profile == "link-compact-lanes/4" && drawing.Lanes.Length > 0)
        {
            imbalance = LaneCentredImbalance(ref crossImbalance, flowImbalance, p, req, drawing);
        }
        else
        {
            imbalance = "cross " + crossImbalance.ToFractionString() + ", flow " + flowImbalance.ToFractionString() +
                (p.TranslationClamped ? " (translation clamped)" : "") + "; " + Travel(req, drawing);
        }
        // Only RequireZeroImbalance turns a non-zero imbalance into a failure. Under the
        // lane-centred reading, the judged cross value is already zero.
        if (opt.RequireZeroImbalance && (!crossImbalance.IsZero || !flowImbalance.IsZero))
        {
            failures.Add("ImbalanceNotZero " + imbalance);
        }
        // A request without analysis expects zero returns, so any envelope return then fails the
        // check.
        var returns = req.Analysis?.Returns.Length ?? 0;
        if (p.Envelope.Returns.Length != returns)
        {
            failures.Add($"ReturnEvidenceIncomplete {Ordinal(p.Envelope.Returns.Length)} of {Ordinal(returns)}");
        }
        return (failures.Count == 0,
            failures.Count == 0 ? "every mandatory condition met; native full-text evidence absent" : string.Join("; ", failures),
            imbalance, crossImbalance, flowImbalance);
    }

    /// <summary>Under lane-node-centering/1 the cross imbalance is judged
    /// lane by lane: the whole content's cross imbalance is reported and the
    /// judged value is zero.</summary>
    private static string LaneCentredImbalance(ref Dyadic cross, Dyadic flow, StructuralProposal p, DomainRequest req, MaterializedDrawing d)
    {
        // The ref parameter zeroes the caller's cross value, so the zero-imbalance check ignores
        // cross while the text still reports the whole content's value.
        var whole = cross;
        cross = Dyadic.Zero;
        return "cross 0, flow " + flow.ToFractionString() +
            " (lane-node-centering/1: centred lane by lane; whole content cross " + whole.ToFractionString() + ")" +
            (p.TranslationClamped ? " (translation clamped)" : "") + "; " + Travel(req, d);
    }

    /// <summary>Each route's travel against the flow direction and its bend
    /// count, in edge id order.</summary>
    private static string Travel(DomainRequest req, MaterializedDrawing d)
    {
        var vertical = req.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
        // TopDown and LeftRight count increasing coordinates as forward, and BottomUp and
        // RightLeft count decreasing ones.
        var forward = req.Map.Direction is FlowDirection.TopDown or FlowDirection.LeftRight ? 1 : -1;
        var total = Dyadic.Zero;
        var backward = new List<string>();
        var bends = new List<string>();
        foreach (var route in d.Routes.OrderBy(r => r.Id, EdgeId.Ordinal))
        {
            var travel = Dyadic.Zero;
            for (var m = 0; m + 1 < route.Points.Length; m++)
            {
                var step = vertical
                    ? Sub(F(route.Points[m + 1].Item2), F(route.Points[m].Item2))
                    : Sub(F(route.Points[m + 1].Item1), F(route.Points[m].Item1));
                // Only steps against the flow add to travel. Under TopDown, points at y 0, 50, 30
                // and 80 give steps +50, −20 and +50, so the backward travel is 20.
                if (forward * step.Sign < 0)
                {
                    travel = Add(travel, step.Sign < 0 ? -step : step);
                }
            }
            if (!travel.IsZero)
            {
                backward.Add(route.Id.Value + " " + travel.ToFractionString());
                total = Add(total, travel);
            }
            // Bends are the interior points, so the four-point route above reports 2 bends.
            if (route.Points.Length > 2)
            {
                bends.Add(route.Id.Value + " " + (route.Points.Length - 2).ToString(CultureInfo.InvariantCulture));
            }
        }
        return "backward travel " + total.ToFractionString() +
            (backward.Count > 0 ? " (" + string.Join(", ", backward) + ")" : "") +
            "; bends " + (bends.Count > 0 ? string.Join(", ", bends) : "none");
    }

    /// <summary>
    /// Reads the float's binary value exactly, so span comparisons above carry no rounding.
    /// </summary>
    private static Dyadic F(float f) => Dyadic.FromBinary32(f);

    /// <summary>
    /// A sum the Dyadic type cannot hold throws instead of returning a wrapped or rounded value.
    /// </summary>
    private static Dyadic Add(Dyadic a, Dyadic b) =>
        Dyadic.TryAdd(a, b, out var sum) ? sum : throw new InvalidOperationException("sum outside the domain");

    /// <summary>
    /// Subtraction adds the negation, so it shares Add's domain check.
    /// </summary>
    private static Dyadic Sub(Dyadic a, Dyadic b) => Add(a, -b);

    /// <summary>
    /// On equal values MinD and MaxD both return the first argument.
    /// </summary>
    private static Dyadic MinD(Dyadic a, Dyadic b) => a <= b ? a : b;

    private static Dyadic MaxD(Dyadic a, Dyadic b) => a >= b ? a : b;
}
