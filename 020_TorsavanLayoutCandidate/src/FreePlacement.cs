/*
 * Produces free-placement candidate drawings through FreeBuild and turns its refusals and budget
 * stops into named FreeOutcome refusals instead of exceptions. Draw builds one variant. It sends
 * an unbound loose scene through Slots, and when side steps are on it weighs a folded build
 * against a plain one whose cap leaves the fold's reserve unspent. DrawSeeded scores the seed
 * folds of variants 0 to 3 under two rule sets and builds the best one, settling some ties by
 * nearness to the reference geometry. FoldFits asks whether variant 0 or 2 folds to a fit. Built
 * is the shared build step: it lowers the budget's ceiling for one build and restores it
 * afterwards.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Free placement ("free-placement/1"): draws a candidate drawing for one departure variant and
/// one sweep, and refuses by name where it cannot.
/// </summary>
public static class FreePlacement
{
    public const string Version = "free-placement/1";

    /// <summary>The departure variants scored deterministically, in this order.</summary>
    public const int Variants = 4;

    public const int RingVariants = 4;

    public const int GrowthRounds = 24;

    /// <summary>The sweeps a draw accepts (0..Sweeps-1).</summary>
    public const int Sweeps = 5;

    /// <summary>
    /// Draws the drawing "free-placement/1" makes of <paramref name="adapted"/> for one departure
    /// variant, not yet scored.
    /// </summary>
    /// <remarks>
    /// A loose scene that is not bound yet is drawn slot by slot. When side steps are allowed and
    /// no rung is given, a folded drawing is weighed against the plain one built without side
    /// steps; otherwise only the plain one is built.
    /// </remarks>
    public static FreeOutcome Draw(
        AdaptedRequest adapted,
        Dyadic departure,
        int variant,
        StageBudget budget,
        int sweep = 0,
        FreeRules? rules = null,
        UniformScale? rung = null,
        bool rowsPerLane = false,
        RingMemo ringMemo = null,
        bool unmirrored = false,
        WorkBank bank = null)
    {
        ArgumentNullException.ThrowIfNull(adapted);
        ArgumentNullException.ThrowIfNull(budget);
        // A bad variant or sweep comes back as a named refusal, not an exception; variants 0
        // through 7 pass this check.
        if (variant < 0 || variant >= 8) return FreeOutcome.Refuse("FreeVariantOutOfRange", "variant " + variant.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " + 8.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (sweep < 0 || sweep >= Sweeps) return FreeOutcome.Refuse("FreeSweepOutOfRange", "sweep " + sweep.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " + Sweeps.ToString(System.Globalization.CultureInfo.InvariantCulture));
        try
        {
            // This call sits inside the try, so a StopException raised here or in any build below
            // ends as an "Interrupted" refusal naming the phase and the stop.
            budget.Enter(StagePhase.Factory);
            var loose = adapted.Sizes.LooseTwo;
            // An unbound loose scene is drawn slot by slot instead.
            if (loose is { IsBound: false }) return Slots(adapted, loose, departure, variant, budget, sweep, rules, rung, rowsPerLane);
            FreeRules resolved = rules ?? FreeRules.Default;
            // Captured once so the fold and plain builds share the caller's ceiling; Built lowers
            // budget.Ceiling for each build and puts it back.
            long ceiling = budget.Ceiling;
            // With side steps off or a fixed rung, one build is made with SideSteps forced off and
            // nothing is weighed.
            if (!resolved.SideSteps || rung != null)
            {
                return Built(adapted, departure, variant, sweep, budget, resolved with { SideSteps = false }, rung, rowsPerLane, ringMemo, unmirrored, bank, ceiling, out _, out _);
            }
            // The folded build reports how many side steps it took and, when it drew, the budget
            // units its drawing holds in reserve.
            FreeOutcome side = Built(adapted, departure, variant, sweep, budget, resolved, rung, rowsPerLane, ringMemo, unmirrored, bank, ceiling, out int steps, out long foldReserve);
            // A fold that took no side step is returned as it is, refusal included.
            if (steps == 0) return side; // nothing folded
            // A fold that stepped but drew nothing falls back to a plain build under the full
            // ceiling.
            if (side.Drawing is null) return Built(adapted, departure, variant, sweep, budget, resolved with { SideSteps = false }, rung, rowsPerLane, ringMemo, unmirrored, bank, ceiling, out _, out _);
            side.SideStepped = true;
            // The plain build never spends the fold's reserve.
            FreeOutcome plain;
            long plainReserve;
            // The plain cap leaves the fold's reserve untouched: with a ceiling of 1000, Units of
            // 800 and foldReserve of 300, the cap is 500.
            try { plain = Built(adapted, departure, variant, sweep, budget, resolved with { SideSteps = false }, rung, rowsPerLane, ringMemo, unmirrored, bank, Math.Min(ceiling, budget.Units - foldReserve), out _, out plainReserve); }
            catch (StageBudget.StopException refusal) when (refusal.Stop != StageStop.Cancelled) { side.CutShort = true; return side; }
            // These are the units still spendable after both builds; Better swaps in the plain
            // drawing only if they cover its reserve.
            long left = Math.Min(budget.Units, ceiling) - budget.Spent;
            FreeOutcome pick = Better(side, plain, plainReserve, left);
            // A better plain drawing that could not be afforded leaves the pick cut short.
            if (plain.CutShort || plain.Drawing is not null && plain.CompareRank(side) < 0 && left < plainReserve) pick.CutShort = true;
            return pick;
        }
        catch (FreeBuild.Refusal refusal) { return FreeOutcome.Refuse(refusal.Name, refusal.Detail); }
        catch (StageBudget.StopException stop) { return FreeOutcome.Refuse("Interrupted", stop.Phase + " " + stop.Stop); }
    }

    /// <summary>
    /// Draws the variant whose seed fold agrees best with the request, trying every variant with
    /// and without same-direction runs; among tied variants the one nearest the reference
    /// geometry wins. <paramref name="chosen"/> describes the pick.
    /// </summary>
    public static FreeOutcome DrawSeeded(
        AdaptedRequest adapted,
        Dyadic departure,
        StageBudget budget,
        out string chosen,
        int sweep = 0,
        FreeRules? rules = null,
        UniformScale? rung = null)
    {
        ArgumentNullException.ThrowIfNull(adapted);
        ArgumentNullException.ThrowIfNull(budget);
        // chosen stays empty on every refusal that comes before a seed is picked.
        chosen = "";
        var loose = adapted.Sizes.LooseTwo;
        // Unlike Draw, an unbound loose scene is refused here rather than drawn slot by slot.
        if (loose is { IsBound: false }) return FreeOutcome.Refuse("FreeSeedUnbound", "a request with loose nodes under loose-bands/2 waits for its slot; the seed does not choose one");
        try
        {
            budget.Enter(StagePhase.Factory);
            FreeRules resolved = rules ?? FreeRules.Default;
            (bool Fits, long Disagreements, int Variant, FreeRules Rules, int K, int Pass)? best = null;
            var tied = new List<(bool Fits, long Disagreements, int Variant, FreeRules Rules, int K, int Pass)>();
            FreeBuild.Refusal? lastRefusal = null;
            // Rules without same-direction runs are tried first, so among ties the entries from
            // that pass and the lower variants come first.
            foreach (FreeRules tried in new[] { resolved with { SameDirectionPass = false }, resolved with { SameDirectionPass = true } })
            {
                for (int candidate = 0; candidate < Variants; candidate++)
                {
                    try
                    {
                        // A variant whose SeedFold gives no result is skipped without counting as
                        // a refusal.
                        var fold = new FreeBuild(adapted, departure, candidate, sweep, budget, tried, rung, false).SeedFold();
                        if (fold is not { } folded) continue;
                        var (fits, disagreements, k, pass) = folded;
                        // For example, with a best of (fits, 3), a candidate (fits, 2) replaces it
                        // and resets the ties, while (misfit, 0) is neither better nor tied and is
                        // dropped.
                        if (!best.HasValue || (fits && !best.Value.Fits || fits == best.Value.Fits && disagreements < best.Value.Disagreements))
                        {
                            best = (fits, disagreements, candidate, tried, k, pass);
                            tied.Clear();
                            tied.Add(best.Value);
                        }
                        else if (fits == best.Value.Fits && disagreements == best.Value.Disagreements)
                        {
                            tied.Add((fits, disagreements, candidate, tried, k, pass));
                        }
                    }
                    catch (FreeBuild.Refusal refusal) { lastRefusal = refusal; }
                }
            }
            if (!best.HasValue)
            {
                // The last refusal is surfaced only when the reference geometry is current and
                // holds at least two nodes; otherwise FreeSeedNone is returned.
                if (lastRefusal is not null && adapted.Reference is { Stale: false } reference && reference.Nodes.Length >= 2)
                    return FreeOutcome.Refuse(lastRefusal.Name, lastRefusal.Detail);
                return FreeOutcome.Refuse("FreeSeedNone", "the request carries no current geometry that places two of its nodes, or no variant folds");
            }
            var seed = best.Value;
            // Ties are kept only when one of them is variant 3 under FlowMirror rules; otherwise
            // the list shrinks to the first best seed. tied holds at least that entry here, so the
            // removal count is never negative.
            if (!tied.Exists(t => t.Variant == 3 && t.Rules.FlowMirror)) tied.RemoveRange(1, tied.Count - 1);
            // This is written before any build, so if every tied build refuses, the summary still
            // names the first seed and gives no tie count.
            chosen = SeedSummary(seed, 1);
            if (tied.Count == 1)
            {
                // The seed's K and pass are handed to the build; a refusal here reaches the outer
                // handler.
                return new FreeBuild(adapted, departure, seed.Variant, sweep, budget, seed.Rules, rung, false) { SeedK = seed.K, SeedPass = seed.Pass }.Run();
            }
            FreeOutcome? nearest = null;
            (double Displacement, int RoutesOff) nearestCost = (double.MaxValue, int.MaxValue);
            foreach (var candidate in tied)
            {
                FreeOutcome outcome;
                try { outcome = new FreeBuild(adapted, departure, candidate.Variant, sweep, budget, candidate.Rules, rung, false) { SeedK = candidate.K, SeedPass = candidate.Pass }.Run(); }
                catch (FreeBuild.Refusal refusal) { outcome = FreeOutcome.Refuse(refusal.Name, refusal.Detail); }
                if (outcome.Drawing is null)
                {
                    // A refused outcome is kept only as a fallback; the null-drawing test below
                    // lets any later drawing replace it.
                    nearest ??= outcome;
                    continue;
                }
                (double Displacement, int RoutesOff) cost = (FreeBuild.Displacement(adapted.Reference, outcome.Drawing), FreeBuild.RoutesOff(adapted.Reference, outcome.Drawing));
                if (nearest?.Drawing is null
                    || cost.Displacement < nearestCost.Displacement
                    || cost.Displacement == nearestCost.Displacement && (cost.RoutesOff < nearestCost.RoutesOff || cost.RoutesOff == nearestCost.RoutesOff && outcome.CompareRank(nearest) < 0))
                {
                    seed = candidate;
                    nearestCost = cost;
                    nearest = outcome;
                }
            }
            // nearest was set on the first pass of the loop, because the list holds two or more
            // entries; the tie count reaches chosen only when a drawing was picked.
            if (nearest!.Drawing is not null) chosen = SeedSummary(seed, tied.Count);
            return nearest;
        }
        catch (FreeBuild.Refusal refusal) { return FreeOutcome.Refuse(refusal.Name, refusal.Detail); }
        catch (StageBudget.StopException stop) { return FreeOutcome.Refuse("Interrupted", stop.Phase + " " + stop.Stop); }
    }

    /// <summary>
    /// Whether a fold fits for the even variants; null when the budget stopped the check.
    /// </summary>
    public static bool? FoldFits(
        AdaptedRequest adapted,
        Dyadic departure,
        StageBudget budget,
        FreeRules rules,
        bool oneRun = false,
        UniformScale? rung = null,
        bool rowsPerLane = false)
    {
        ArgumentNullException.ThrowIfNull(adapted);
        ArgumentNullException.ThrowIfNull(budget);
        ArgumentNullException.ThrowIfNull(rules);
        var loose = adapted.Sizes.LooseTwo;
        // With an unbound loose scene no fold is tried, and the answer is true unless a single run
        // was asked for.
        if (loose is { IsBound: false }) return !oneRun;
        bool misfit = false;
        try
        {
            budget.Enter(StagePhase.Factory);
            // Only the even variants, 0 and 2, are checked.
            for (int variant = 0; variant < Variants; variant += 2)
            {
                try
                {
                    // rowsPerLane reaches the build only when oneRun is set.
                    if (new FreeBuild(adapted, departure, variant, 0, budget, rules, rung, oneRun && rowsPerLane).FoldFits(oneRun)) return true;
                    // A variant that builds but does not fit is recorded as a misfit.
                    misfit = true;
                }
                catch (FreeBuild.Refusal)
                {
                    // a refused variant is skipped
                }
            }
        }
        catch (StageBudget.StopException)
        {
            // A budget stop anywhere gives null rather than false, which leaves the question open.
            return null;
        }
        // Reached when nothing fit: the result is false if any variant misfit or oneRun is set,
        // and true only when every even variant was refused and oneRun is off.
        return !misfit && !oneRun;
    }

    static FreeOutcome Slots(
        AdaptedRequest adapted,
        LooseTwoScene scene,
        Dyadic departure,
        int variant,
        StageBudget budget,
        int sweep,
        FreeRules? rules,
        UniformScale? rung,
        bool rowsPerLane)
    {
        // Ends up as the latest failed build or, if no build failed, the first refused proposal.
        FreeOutcome? last = null;
        bool found = scene.TryFirstSlot(budget, out OrdinalVector lower, out OrdinalVector upper, out bool unpaid);
        while (found)
        {
            // Each slot is a lower and upper bound pair; ForProposal yields the scene bound to
            // that slot, or names why it cannot.
            LooseTwoScene? proposal = scene.ForProposal(lower, upper, departure, budget, out string name, out string detail);
            if (proposal is null)
            {
                last ??= FreeOutcome.Refuse(name, detail);
            }
            else
            {
                // The request's sizes are rebound to the proposal for this build only, and the
                // first slot that draws wins; a Refusal thrown by Run leaves Slots and is handled
                // in Draw.
                FreeOutcome outcome = new FreeBuild(adapted with { Sizes = LooseTwoSizes.Bound(adapted.Sizes, proposal, budget) }, departure, variant, sweep, budget, rules ?? FreeRules.Default, rung, rowsPerLane).Run();
                if (outcome.Drawing is not null) return outcome;
                last = outcome;
            }
            // unpaid records whether the budget could not pay for the next slot; the loop ends
            // when no further slot is found.
            found = scene.TryNextSlot(lower, upper, budget, out lower, out upper, out unpaid);
        }
        // This is checked after the loop, so a search that ran out of budget is reported as
        // interrupted even when earlier slots failed.
        if (unpaid) return FreeOutcome.Refuse("Interrupted", "the next loose-bands/2 slot could not be paid");
        return last ?? FreeOutcome.Refuse("FreeLooseNoSlot", "the loose-bands/2 scene offers no slot");
    }

    static FreeOutcome Built(
        AdaptedRequest adapted,
        Dyadic departure,
        int variant,
        int sweep,
        StageBudget budget,
        FreeRules rules,
        UniformScale? rung,
        bool rowsPerLane,
        RingMemo ringMemo,
        bool unmirrored,
        WorkBank bank,
        long cap,
        out int steps,
        out long reserve)
    {
        steps = 0;
        reserve = 0;
        long ceiling = budget.Ceiling;
        // The build runs under the smaller of the current ceiling and cap; the finally restores
        // the saved value even when a StopException escapes.
        budget.Ceiling = Math.Min(ceiling, cap);
        try
        {
            // The first attempt carries the ring memo; the side-split retry below is made without
            // it.
            var build = new FreeBuild(adapted, departure, variant, sweep, budget, rules, rung, rowsPerLane) { Memo = ringMemo, Unmirrored = unmirrored, RunBank = bank, Cap = cap };
            FreeBuild used = build;
            try
            {
                FreeOutcome outcome;
                try
                {
                    outcome = build.Run();
                }
                catch (FreeBuild.Refusal refusal) when (refusal.Name == "FreeNoFit" && build.SideSplittable)
                {
                    // Only a FreeNoFit refusal from a build that reports itself side-splittable is
                    // retried, with side splits on and the same cap.
                    used = new FreeBuild(adapted, departure, variant, sweep, budget, rules, rung, rowsPerLane) { SideSplits = true, Unmirrored = unmirrored, RunBank = bank, Cap = cap };
                    outcome = used.Run();
                }
                // Steps always come from the first build, even when the retry produced the
                // outcome.
                steps = build.SideStepCount;
                // The reserve is taken from whichever build drew and stays 0 when nothing was
                // drawn.
                if (outcome.Drawing is not null) reserve = used.ReserveOf(outcome);
                return outcome;
            }
            catch (FreeBuild.Refusal refusal)
            {
                // Refusals from either attempt become named refusal outcomes; budget stops are not
                // caught here and pass to the caller.
                steps = build.SideStepCount;
                return FreeOutcome.Refuse(refusal.Name, refusal.Detail);
            }
        }
        finally
        {
            budget.Ceiling = ceiling;
        }
    }

    internal static FreeOutcome Better(FreeOutcome side, FreeOutcome plain, long plainReserve, long left)
    {
        // The side outcome stands unless the plain one drew, ranks strictly better, and has a
        // reserve that fits in left. For example, a plainReserve of 200 with 150 left keeps side
        // even when plain ranks higher.
        if (plain.Drawing is null || plain.CompareRank(side) >= 0 || left < plainReserve) return side;
        return plain;
    }

    internal static string SeedSummary((bool Fits, long Disagreements, int Variant, FreeRules Rules, int K, int Pass) seed, int of)
    {
        // For example, this yields "variant 2 in same-direction runs, 3 rank(s) per run, pass 1, 0
        // disagreement(s), the nearest of 2 tied variants"; the misfit and tie clauses appear only
        // when they apply.
        return "variant " + seed.Variant.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + (seed.Rules.SameDirectionPass ? " in same-direction runs" : "")
            + ", " + seed.K.ToString(System.Globalization.CultureInfo.InvariantCulture) + " rank(s) per run, pass "
            + seed.Pass.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ", " + seed.Disagreements.ToString(System.Globalization.CultureInfo.InvariantCulture) + " disagreement(s)"
            + (seed.Fits ? "" : ", fits no estimate")
            + (of > 1 ? ", the nearest of " + of.ToString(System.Globalization.CultureInfo.InvariantCulture) + " tied variants" : "");
    }
}
