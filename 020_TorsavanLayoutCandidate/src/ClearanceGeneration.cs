using System;
using System.Collections.Generic;

namespace Torsavan.Layout.Candidate;

/// <summary>One construction's result: the sound rows found, what the unchanged measure says about that problem afterwards, and why.</summary>
public sealed class ClearanceRun<T> where T : class
{
    public required ClearanceOutcome Outcome { get; init; }
    public string Detail { get; init; } = "";
    /// <summary>The converged skeleton; null for every other outcome.</summary>
    public T? Solution { get; init; }
    public required ClearanceLedger Ledger { get; init; }
    public int Rounds { get; init; }
    public int RecomputedViolations { get; init; }
    public int RecomputedPairs { get; init; }
    public long WorkStart { get; init; }
    public long WorkEnd { get; init; }
    public StageStop? Stop { get; init; }
}

/// <summary>Repeats: solve with the held clearances, ask the constraint objects for what a satisfying layout needs beyond them, add those as soon as the ledger allows. A round either adds a new separation or raises a known one, otherwise the construction stops. The round limit exists only to bound the work and never to decide feasibility.</summary>
public static class ClearanceGeneration
{
    /// <param name="scan">Of a repaired skeleton, a sound demand and why it is needed, or null when nothing says more space is needed.</param>
    /// <param name="seed">Sound separations known before the first solve, offered to the ledger in round 0; a demand naming the same identity still applies as usual.</param>
    /// <param name="recompute">Against the unchanged measure and law evaluator, the violation count and first justification. This exists so a scan that returns nothing still has an independent check before a result is called converged.</param>
    public static ClearanceRun<T> Run<T>(StageBudget b, int roundLimit,
        Func<ClearanceLedger, (T? Skeleton, string UnavailableReason)> solve,
        Func<T, (ClearanceDemand? Demand, string? Contradiction)> scan,
        Func<T, (int Violations, int Pairs, string FirstJustification)> recompute)
        where T : class => Run(b, roundLimit, null, solve, scan, recompute);

    public static ClearanceRun<T> Run<T>(StageBudget b, int roundLimit, IReadOnlyList<ClearanceDemand>? seed,
        Func<ClearanceLedger, (T? Skeleton, string UnavailableReason)> solve,
        Func<T, (ClearanceDemand? Demand, string? Contradiction)> scan,
        Func<T, (int Violations, int Pairs, string FirstJustification)> recompute)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(b);
        ArgumentNullException.ThrowIfNull(solve);
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(recompute);
        var ledger = new ClearanceLedger();
        var start = b.Spent;
        int round = 0;
        try
        {
            // Seed offers are made in round 0 and their outcomes are ignored, so a seed repeating
            // or contradicting an earlier seed is silently dropped.
            if (seed != null) foreach (var d in seed) ledger.Offer(d, round, b);
            for (;;)
            {
                // The stage is solved again every round against the grown ledger, so convergence is a statement about this round's solution.
                b.Step();
                var solved = solve(ledger);
                if (solved.Skeleton is null)
                    return done(ClearanceOutcome.ClearanceContradiction, "round " + Inv.S(round) + ", " + Inv.S(ledger.Rows.Count) + " generated rows: " + solved.UnavailableReason);
                var s = scan(solved.Skeleton);
                if (s.Contradiction != null)
                    return done(ClearanceOutcome.ClearanceContradiction, "round " + Inv.S(round) + ": " + s.Contradiction);
                if (s.Demand == null)
                {
                    // A scan that finds nothing is not by itself a converged result. One recomputation against the unchanged measure and law evaluator is the independent check that the two agree.
                    var r = recompute(solved.Skeleton);
                    return done(r.Violations == 0 ? ClearanceOutcome.Converged : ClearanceOutcome.ClearanceRecomputationDisagrees,
                        r.Violations == 0 ? "" : Inv.S(r.Violations) + " violations after the scan found none, first " + r.FirstJustification,
                        r.Violations == 0 ? solved.Skeleton : null, r.Violations, r.Pairs);
                }
                // Added and Strengthened both fall through to the next round; only NoProgress and
                // SideContradiction stop it here.
                var offer = ledger.Offer(s.Demand, round, b);
                if (offer == ClearanceOffer.NoProgress)
                    return done(ClearanceOutcome.ClearanceNoProgress, "round " + Inv.S(round) + ": " + s.Demand.Why + " repeats unchanged; the row " + ClearanceLedger.IdentityOf(s.Demand.Axis, s.Demand.From, s.Demand.To) + " already holds " + s.Demand.Weight.ToFractionString() + " or more");
                if (offer == ClearanceOffer.SideContradiction)
                    return done(ClearanceOutcome.ClearanceSideContradiction, "round " + Inv.S(round) + ": " + s.Demand.Why + " asks for the other side of the fixed row " + ClearanceLedger.IdentityOf(s.Demand.Axis, s.Demand.From, s.Demand.To));
                // The limit is checked only after this round has been scanned and offered, so the rows found here stay in the ledger and the outcome simply makes no convergence claim.
                if (round + 1 >= roundLimit)
                    return done(ClearanceOutcome.ClearanceRoundLimit, "the scoped construction limit of " + Inv.S(roundLimit) + " rounds; not an infeasibility claim");
                round++;
            }
        }
        catch (StageBudget.StopException ex)
        {
            // Interruption can come from any Step or a callback charging the budget, and the
            // ledger keeps whatever rows were already offered.
            return done(ClearanceOutcome.Interrupted, ex.Phase + " " + ex.Stop.ToString(), stop: ex.Stop);
        }
        ClearanceRun<T> done(ClearanceOutcome o, string detail, T? solution = null, int violations = 0, int pairs = 0, StageStop? stop = null) =>
            new()
            {
                Outcome = o,
                Detail = detail,
                Solution = solution,
                Ledger = ledger,
                Rounds = round + 1,
                RecomputedViolations = violations,
                RecomputedPairs = pairs,
                WorkStart = start,
                WorkEnd = b.Spent,
                Stop = stop
            };
    }
}
