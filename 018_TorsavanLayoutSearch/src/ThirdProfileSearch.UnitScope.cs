/*
 * Nested helpers of Run that track one stage unit's budget and proposal search, tally unit
 * outcomes by stage, and query a schedule's unstarted sets. UnitScope holds a unit's slice, what
 * it has used, its proposal count and its best result. ProposeAttached walks the attachment
 * vectors of a loose two-size scene and hands each vector's slot to ProposeWhole. ProposeWhole
 * proposes the canonical slot, then its place alternatives (positive Place), then its return
 * assignments (negative Place), and lets run.ChooseReturns pick among the collected family. Each
 * returns an (outcome, used, proposals, best, note) tuple to end the unit, or null to let it
 * continue.
 */
namespace Torsavan.Layout.Search;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Id = Torsavan.Layout.Model.Identity;

internal static partial class ThirdProfileSearch
{
    private sealed partial class Run
    {
        /// <summary>
        /// Per-stage outcome tallies over the units recorded after a given row.
        /// </summary>
        private sealed class StageTally
        {
            public Run run;
            public Result incumbent;
            /// <summary>
            /// Number of entries of run.Units to skip, so Outcomes counts only units recorded after
            /// that position.
            /// </summary>
            public int rowsBefore;

            /// <summary>
            /// Delegates to run.DominationTerm for term 4 of the incumbent at index j; FifthTerm
            /// does the same for term 5.
            /// </summary>
            internal string FourthTerm(int j)
            {
                return run.DominationTerm(incumbent, 4, j);
            }

            internal string FifthTerm(int j)
            {
                return run.DominationTerm(incumbent, 5, j);
            }

            internal string Outcomes(int st)
            {
                // Walks UnitOutcome values in enum order and counts the later units whose Stage
                // matches this stage's name and whose Outcome matches; zero counts are dropped, so
                // two Evaluated and no Interrupted units give only the Evaluated entry.
                return run.Names[st] + " " + string.Join(", ", Enum.GetValues<UnitOutcome>()
                    .Select(o => (Outcome: o, Count: run.Units.Skip(rowsBefore).Count(u => u.Stage == run.Names[st] && u.Outcome == o)))
                    .Where(x => x.Count > 0)
                    .Select(x => x.Outcome.ToString() + " " + FormatCount(x.Count)));
            }
        }

        private sealed class UnstartedStages
        {
            public Schedule plan;

            internal bool HasUnstarted(int st)
            {
                // TryGetValue makes a stage missing from Unstarted, or one with an empty set,
                // report false.
                return plan.Unstarted.TryGetValue(st, out var a) && a.Count > 0;
            }

            internal long UnstartedCount(int st)
            {
                // The indexer throws for a stage missing from Unstarted, so callers check
                // HasUnstarted first.
                return plan.Unstarted[st].Count;
            }
        }

        /// <summary>
        /// The state one unit of a stage works under: the slice and what it has used,
        /// the proposals counted and the best result so far.
        /// </summary>
        private sealed partial class UnitScope
        {
            public Run run;
            public long slice;
            public long used;
            public SizeDescriptor desc;
            public int proposals;
            public Result best;
            public int stage;
            public int index;
            public Dyadic d;

            /// <summary>
            /// Cancellation is checked before the budget, so a cancelled token latches run.Latched
            /// and refuses even with budget left. The k &gt; slice - used test never forms used +
            /// k: with slice 100 and used 90, Spend(10) brings used to 100 and Spend(11) returns
            /// false, leaving used unchanged.
            /// </summary>
            internal bool Spend(long k)
            {
                if (run._token.IsCancellationRequested)
                {
                    run.Latched = true;
                    return false;
                }
                if (k > slice - used)
                {
                    return false;
                }
                used += k;
                return true;
            }

            internal (UnitOutcome, long, int, Result, string) Cut(string where)
            {
                // Reports zero proposals and no best result, and the note prefix depends on
                // whether cancellation was latched.
                return (UnitOutcome.Interrupted, used, 0, null, (run.Latched ? "cancelled " : "the slice ended ") + where);
            }

            internal NodeSizing SizingOf(KeyValuePair<Id.NodeId, (Dyadic, Dyadic)> kv)
            {
                // Needs and lines are looked up by node id at this scope's desc.Level, so a
                // missing pair throws.
                return new NodeSizing(
                    kv.Value.Item1,
                    kv.Value.Item2,
                    run._needs[(kv.Key, desc.Level)].Item1,
                    run._needs[(kv.Key, desc.Level)].Item2,
                    run._lines[(kv.Key, desc.Level)]);
            }

            internal (UnitOutcome, long, int, Result, string)? ProposeAttached(ProposalSlot canonical, bool placing, RowReach reach, out StructuralProposal built, bool ceiling = true)
            {
                // A pool end ends the unit before anything is proposed, and built stays null.
                if (run._poolEndsUnit)
                {
                    built = null;
                    return run.PoolEnd(slice, used, proposals, best);
                }
                var scene = LooseTwoSizes.Of(run._ad.Sizes);
                // With no scene or no attached nodes, one whole proposal is made and the caller's
                // ceiling flag passes through.
                if (scene is null || scene.Attached.Length == 0)
                {
                    return ProposeWhole(canonical, placing, reach, out built, ceiling);
                }
                built = null;
                OrdinalVector attachments = default, bandOrder = default;
                bool cut = false;
                // Each enumeration step gets a fresh budget of the slice still left, and its Spent
                // is added to used, so enumeration and proposals draw on the same slice.
                var budget = new StageBudget(slice - used, run._token);
                bool found = scene.TryFirstSlot(budget, out attachments, out bandOrder, out cut);
                used += budget.Spent;
                // A cut is checked before found, so an interrupted enumeration ends the unit even
                // if a slot came back.
                if (cut)
                {
                    return AttachmentsCut(canonical);
                }
                if (!found)
                {
                    // No vector for this slot is counted, and null lets the unit go on.
                    run.AttachmentSlotsWithoutVector++;
                    return null;
                }
                // The finally block clears the flag on every exit, including the early returns
                // inside the loop.
                run._vectorsOpen = true;
                try
                {
                    while (found)
                    {
                        run.AttachmentVectorsReached++;
                        var slot = canonical with { Attachments = attachments, BandOrder = bandOrder };
                        // Every vector's slot is proposed with ceiling false, whatever the caller
                        // passed.
                        var ended = ProposeWhole(slot, placing, reach, out built, false);
                        if (ended.HasValue)
                        {
                            // ??= keeps only the first unit that ended inside the vectors.
                            run.AttachmentFirstNotReached ??= run.Names[stage] + " unit " + index.ToString(CultureInfo.InvariantCulture) + " ended at " + slot;
                            return ended;
                        }
                        budget = new StageBudget(slice - used, run._token);
                        // The next vector is derived from the current slot's attachments and band
                        // order.
                        found = scene.TryNextSlot(slot.Attachments, slot.BandOrder, budget, out attachments, out bandOrder, out cut);
                        used += budget.Spent;
                        if (cut)
                        {
                            return AttachmentsCut(slot);
                        }
                    }
                }
                finally
                {
                    run._vectorsOpen = false;
                }
                run.AttachmentSlotsCompleted++;
                // The unit ends as Evaluated here only when a stop was deferred and no row reach
                // is tracked; otherwise null continues it.
                if (!run._deferredStop || reach != null)
                {
                    return null;
                }
                return Stop("a zero-crossing result at the floor, the stop deferred to the end of the slot's attachment vectors: a later vector could tie every term before it and win on the imbalance or the place");
            }

            /// <summary>A stop the unit deferred: the zero-crossing result at the floor ends the unit
            /// as evaluated once the slot's vectors or rows are done.</summary>
            internal (UnitOutcome, long, int, Result, string) Stop(string? note)
            {
                // A null note falls back to the sink-rows wording.
                return (UnitOutcome.Evaluated, used, proposals, best, note ?? "a zero-crossing result at the floor, the stop deferred to the end of the arrangement's sink rows");
            }

            internal (UnitOutcome, long, int, Result, string) AttachmentsCut(ProposalSlot at)
            {
                // The token is re-read so Latched also records a cancellation that arrived while
                // the budget was being spent.
                if (run._token.IsCancellationRequested)
                {
                    run.Latched = true;
                }
                run.AttachmentFirstNotReached ??= run.Names[stage] + " unit " + index.ToString(CultureInfo.InvariantCulture) + " ended while the attachment vectors of " + at + " were enumerated";
                // Unlike Cut, this keeps the unit's proposal count and best result.
                return (UnitOutcome.Interrupted, used, proposals, best, (run.Latched ? "cancelled" : "the slice ended") + " while the attachment vectors of " + at + " were enumerated");
            }

            internal (UnitOutcome, long, int, Result, string)? ProposeWhole(ProposalSlot canonical, bool placing, RowReach reach, out StructuralProposal built, bool ceiling = true)
            {
                // The family list exists only when return alternatives are configured; it gathers
                // results for ChooseReturns.
                var family = run.ReturnFamily > 0L ? new List<Result>() : null;
                var (stop, proposal) = run.Propose(stage, index, canonical, slice, ref used, ref proposals, ref best, family, !placing & ceiling, run.HeldScreen(family, canonical), null);
                built = proposal;
                reach?.Absorb(built);
                run.RowPremise(reach);
                var first = built;
                // A ZeroCrossing stop ends the unit only if run.StopsAt agrees; any other non-null
                // stop always ends it.
                if (stop != null && (stop != "ZeroCrossing" || run.StopsAt(stage, best, canonical, placing, reach)))
                {
                    return EndedAt(stop, canonical, family);
                }
                // Place alternatives run from 1 to the first proposal's PlaceAlternatives, each
                // passing false where the first call passed run.HeldScreen.
                if (first != null && first.PlaceAlternatives > 0)
                {
                    for (int place = 1; place <= first.PlaceAlternatives; place++)
                    {
                        var (placeStop, placed) = run.Propose(stage, index, canonical with { Place = place }, slice, ref used, ref proposals, ref best, family, !placing & ceiling, false, null);
                        reach?.Absorb(placed);
                        run.RowPremise(reach);
                        if (placeStop != null && (placeStop != "ZeroCrossing" || run.StopsAt(stage, best, canonical, placing, reach)))
                        {
                            return EndedAt(placeStop, canonical with { Place = place }, family);
                        }
                    }
                }
                // Without a family there are no return alternatives to try.
                if (family == null)
                {
                    return null;
                }
                long returns = run.ReturnFamily;
                string conflict = first?.ConflictBeforeReturns;
                // A conflict met before returns adds one row recording that no return was built
                // and sets returns to 0, so the loop is skipped while ChooseReturns still runs on
                // the family.
                if (conflict != null)
                {
                    run._order++;
                    string count = returns.ToString(CultureInfo.InvariantCulture);
                    run.Rows.Add(new ProposalRow(
                        run._order,
                        canonical with { Place = -1 },
                        run.Names[stage] + " Arrangement",
                        "ReturnAssignmentConflict",
                        "avoided coverage: return alternatives 1 to " + count + " of " + count + " not built; the arrangement meets " + conflict + " before R4 places a return, and no return assignment is read before that",
                        0,
                        false,
                        first.Diagnostics,
                        0L));
                    returns = 0L;
                }
                var held = run.HeldOf(first, canonical);
                for (long q = 1L; q <= returns; q++)
                {
                    // Return q maps to Place -q; ReturnFamily 3 gives Place -1, -2 and -3.
                    var slot = canonical with { Place = -(int)q };
                    var (returnStop, returned) = run.Propose(stage, index, slot, slice, ref used, ref proposals, ref best, family, false, false, held);
                    reach?.Absorb(returned);
                    run.RowPremise(reach);
                    // Here any non-null stop ends the unit without a StopsAt check; stopping at q
                    // = 3 reports 2 of the assignments explored.
                    if (returnStop != null)
                    {
                        return EndedAt(returnStop, slot, family,
                            "; return-choice/1 explored " + (q - 1L).ToString(CultureInfo.InvariantCulture) + " of " + run.ReturnFamily.ToString(CultureInfo.InvariantCulture) + " return assignments, best found within the explored ones");
                    }
                }
                var chosen = run.ChooseReturns(family, true);
                if (chosen == null)
                {
                    // No chosen result lets the unit continue.
                    return null;
                }
                // A lower Key replaces best, so a chosen result only improves it.
                if (best == null || chosen.Key.CompareTo(best.Key) < 0)
                {
                    best = chosen;
                }
                if (chosen.Key.Crossings == 0 && run.StopsAt(stage, best, canonical, placing, reach))
                {
                    return (UnitOutcome.Evaluated, used, proposals, best, "a zero-crossing result; " + ReturnNote(chosen));
                }
                return null;
            }

            private (UnitOutcome, long, int, Result, string) EndedAt(string stop, ProposalSlot at, List<Result> family, string explored = "")
            {
                // Only the "Interrupted" stop maps to Interrupted; every other stop text counts as
                // Evaluated.
                var outcome = stop == "Interrupted" ? UnitOutcome.Interrupted : UnitOutcome.Evaluated;
                // The tuple carries run.Held(best, family) rather than best itself.
                var held = run.Held(best, family);
                string note;
                if (stop == "Interrupted")
                {
                    note = (run.Latched ? "cancelled" : "the slice ended") + " at proposal " + at + explored;
                }
                else
                {
                    // A "Recheck" stop names run._recheck in its note, and any other stop is
                    // reported as a zero-crossing result.
                    note = stop == "Recheck" ? "the final-pair recheck re-sized " + run._recheck : "a zero-crossing result";
                }
                return (outcome, used, proposals, held, note);
            }
        }
    }
}
