/*
 * Spends a shared pool of work units on the units of a staged schedule, through the nested Run
 * driver. Alternate interleaves two lanes over the descriptors, Lend starts the units the schedule
 * still lists as never started, and Replay runs again units whose rows read Interrupted. Each
 * phase runs units through RunUnit, which appends UnitRow entries to Units, and keeps the best
 * Result, where a smaller Key is better. Stages close through DeclaredStageStopReached; a close
 * that raised FloorStops is noted in ClosedByFloor, and its skipped rows go to BoundRows. The
 * Schedule passed in carries Unstarted, Deferred, Closed and Bookkeeping between calls.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Validation;
using System.Numerics;
using System.Text.Json;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
    /// <summary>
    /// One resumable driver over a fixed schedule.
    /// </summary>
    private sealed partial class Run
    {
        /// <summary>
        /// All three conditions must hold for SliceOf to halve what remains instead of giving an
        /// even share.
        /// </summary>
        public bool Conserving => _options.Profile == "link-compact-lanes/4" && _options.WorkSchedule != "work-slices/1" && _options.ConservingSlices;

        /// <summary>The slice a unit is offered: half of what remains when
        /// conserving, otherwise one unit's share of it.</summary>
        private long SliceOf(long remaining, int offered) =>
            Conserving ? WorkSlices.Half(remaining, offered) : WorkSlices.Unit(remaining, offered);

        /// <summary>
        /// Lane 0 drives stage 2 under DepartureDefault and lane 1 drives stage 1 under
        /// DepartureTight; the tuple holds each lane's best and the units spent, pool minus what
        /// remains.
        /// </summary>
        public (ThirdProfileSearch.Result?, ThirdProfileSearch.Result?, long) Alternate(long pool, Schedule? plan = null)
        {
            long remaining = pool;
            int count = Descriptors.Count;
            int[] next = new[] { 0, 0 };
            ThirdProfileSearch.Result?[] best = new ThirdProfileSearch.Result?[2];
            bool[] stopped = new bool[2];
            // Lane 0 can also be held back by a fold block, so only lane 1 may run while
            // _foldBlocked is set.
            bool Active(int i) => !stopped[i] && next[i] < count && (i != 0 || _foldBlocked is null);
            int[] stage = new[] { 2, 1 };
            Dyadic[] constraint = new[] { Convention.DepartureDefault, Convention.DepartureTight };
            int begin = 0;
            // Two drivers interleave one unit at a time, so either can reach
            // its stop before the other runs. Lane 0 stops against the better
            // of both lanes' incumbents.
            while (Active(0) || Active(1))
            {
                // Turns alternate: with both lanes active and begin at 0, lane 0 runs and begin
                // becomes 1, so lane 1 runs next; an inactive lane hands its turn to the other.
                int lane = Active(begin) ? begin : 1 - begin;
                begin = 1 - lane;
                // Each driver's unit is a slice of what remains, shared among
                // the drivers still open.
                int eligible = (Active(0) ? Open(plan, stage[0], next[0], ref remaining) : 0)
                             + (Active(1) ? Open(plan, stage[1], next[1], ref remaining) : 0);
                // The position advances before the unit is funded, so a latched or unfunded unit
                // still uses up its descriptor.
                int index = next[lane]++;
                SizeDescriptor descriptor = Descriptors[index];
                int stageIndex = stage[lane];
                long slice;
                // Once latched, the loop keeps going and writes an Unreached row for every later
                // unit of both lanes until their descriptors run out.
                if (Latched || _token.IsCancellationRequested)
                {
                    Latched = true;
                    Units.Add(new UnitRow(Names[stageIndex], index, descriptor, UnitOutcome.Unreached, 0, 0, 0, "cancellation latched before the unit opened"));
                }
                else if ((slice = SliceOf(remaining, eligible)) == 0)
                {
                    // A zero slice with units left means the share rounded down to nothing; with
                    // none left the stage simply ran dry. On a second pass the row is deferred to
                    // the plan, and Lend writes it later from Deferred.
                    var outcome = remaining > 0 ? UnitOutcome.UnitUnfunded : UnitOutcome.Unreached;
                    var reason = remaining > 0 ? "a slice of 0 units" : "the stage's work ended";
                    if (plan is { Second: true }) plan.Defer(stageIndex, index, outcome, reason);
                    else Units.Add(new UnitRow(Names[stageIndex], index, descriptor, outcome, 0, 0, 0, reason));
                }
                else
                {
                    // RunUnit takes remaining by reference and lowers it by what the unit spends,
                    // which shrinks every later slice.
                    var result = RunUnit(stageIndex, index, descriptor, constraint[lane], slice, eligible, ref remaining, plan);
                    // The comparison is strict, so a tie keeps the earlier result.
                    if (result is not null && (best[lane] is null || result.Key.CompareTo(best[lane]!.Key) < 0)) best[lane] = result;
                    int before = FloorStops;
                    // Comparing FloorStops before and after the stop check shows whether this stop
                    // came from the floor; lane 1 is judged only against its own best.
                    if (lane == 1 && (stopped[1] = DeclaredStageStopReached(best[1], stage[1], Reachable(plan, stage[1], next[1]), plan)) && FloorStops > before) ClosedByFloor.Add(stage[1]);
                    // Lane 0 is judged against lane 1's best only when that is strictly better
                    // than its own.
                    var incumbent = best[1] is not null && (best[0] is null || best[1]!.Key.CompareTo(best[0]!.Key) < 0) ? best[1] : best[0];
                    before = FloorStops;
                    if (!stopped[0] && (stopped[0] = DeclaredStageStopReached(incumbent, stage[0], Reachable(plan, stage[0], next[0]), plan)) && FloorStops > before) ClosedByFloor.Add(stage[0]);
                }
            }
            // Without a plan, stopped stages are not recorded as closed.
            for (int i = 0; i < 2; i++) if (stopped[i] && plan is not null) plan.Closed.Add(stage[i]);
            // A stopped lane logs its unrun descriptors as skipped; an unstopped lane 0 held by a
            // fold block logs them with the block's outcome and detail instead.
            for (int lane = 0; lane < 2; lane++) for (int i = next[lane]; i < count; i++) if (stopped[lane])
            {
                Units.Add(new UnitRow(Names[stage[lane]], i, Descriptors[i], UnitOutcome.SkippedByDesign, 0, 0, 0, ClosedDetail(stage[lane])));
                // The index of the row just added is kept, so bound rows can be found again later.
                if (ClosedByFloor.Contains(stage[lane])) BoundRows.Add(Units.Count - 1);
            } else if (lane == 0 && _foldBlocked is { } blocked)
                Units.Add(new UnitRow(Names[stage[lane]], i, Descriptors[i], blocked.Item1, 0, 0, 0, blocked.Item2));
            return (best[0], best[1], pool - remaining);
        }

        /// <summary>
        /// Entries are sorted by NodeId.Ordinal, so equal assignments give equal keys whatever the
        /// dictionary order; the sizing prefix is added only when _ratio is set.
        /// </summary>
        private string AssignmentKey(Dictionary<NodeId, (Dyadic Width, Dyadic Height)> assignment)
            => (_ratio ? KindRatio.SizingBinding + (_textBox ? " text-box/1" : "") + "|" : "")
               + string.Join(";", assignment.OrderBy(kv => kv.Key, NodeId.Ordinal)
                   .Select(kv => $"{kv.Key.Value}={kv.Value.Width.ToFractionString()}x{kv.Value.Height.ToFractionString()}"));

        /// <summary>Runs sweeps over the never-started units of the schedule
        /// until a sweep can no longer start one, in the canonical stage
        /// order. Each sweep first reserves one unit per eligible stage plus
        /// one per never-started unit, then shares the rest of the pool among
        /// the stages and their units.</summary>
        public (long Spent, long Remaining, string Coverage) Lend(Schedule plan, long pool, Func<int, bool> open, Result?[] best)
        {
            // Taken before any sweep, because sweeps remove entries from Unstarted and the
            // coverage text reports the starting count.
            int never = plan.NeverStarted;
            int sweeps = 0, lent = 0;
            long spent = 0;
            string ended;
            for (;;)
            {
                // A stage that has closed takes its never-started units to the
                // skipped ledger first.
                foreach (int stage in CanonicalStages)
                    if (!open(stage) && plan.Unstarted.TryGetValue(stage, out var stranded) && stranded.Count > 0)
                    {
                        foreach (int index in stranded)
                        {
                            Units.Add(new UnitRow(Names[stage], index, Descriptors[index],
                                UnitOutcome.SkippedByDesign, 0, 0, 0,
                                "work-slices/2: never started, and its stage closed before lending reached it"));
                            if (ClosedByFloor.Contains(stage)) BoundRows.Add(Units.Count - 1);
                        }
                        // Cleared so the closing loop does not log these units a second time.
                        stranded.Clear();
                    }
                var stages = CanonicalStages.Where(s => plan.Unstarted.TryGetValue(s, out var waiting) && waiting.Count > 0).ToList();
                if (stages.Count == 0) { ended = "no never-started unit is eligible"; break; }
                if (Latched || _token.IsCancellationRequested) { Latched = true; ended = "cancellation latched"; break; }
                // One unit is reserved per stage plus one per waiting unit: stages holding 3 and 1
                // units need 2 + 4 = 6.
                long need = stages.Count + stages.Sum(s => (long)plan.Unstarted[s].Count);
                // The pool is left untouched when the reservation cannot be met.
                if (need > pool) { ended = $"BookkeepingUnfunded: a sweep needs {need} units and the pool holds {pool}"; break; }
                pool -= need;                        // first attempts are owed: scheduled, not forfeited
                plan.Bookkeeping += need; spent += need; sweeps++;
                // Interleave through every eligible stage in the order above;
                // each stage takes an equal integer share of the sweep pool,
                // the first ones taking one more of the remainder. A unit
                // returns whatever it leaves unspent to the pool.
                long each = pool; pool = 0;
                bool started = false;
                for (int s = 0; s < stages.Count; s++)
                {
                    int stage = stages[s];
                    // With 10 units over 3 stages, the shares are 4, 3 and 3.
                    long take = each / stages.Count + (s < each % stages.Count ? 1 : 0);
                    // Copied because units are removed from the live set while this loop walks it.
                    var list = plan.Unstarted[stage].ToList();
                    for (int k = 0; k < list.Count; k++)
                    {
                        // A unit whose share is zero stays unstarted for the next sweep; a stage
                        // that closed mid-sweep returns its shares to the pool.
                        long amount = take / list.Count + (k < take % list.Count ? 1 : 0);
                        if (!open(stage)) { pool += amount; continue; }
                        if (amount == 0) continue;
                        int index = list[k];
                        plan.Unstarted[stage].Remove(index);
                        plan.Deferred.Remove((stage, index));
                        started = true; lent++;
                        long left = amount;
                        // left starts at the full amount and RunUnit lowers it, so amount minus
                        // left is what the unit spent.
                        var result = RunUnit(stage, index, Descriptors[index], DOf(stage), amount, offered: 1, ref left, plan);
                        // Relies on the newest row being the one this unit just wrote.
                        Units[^1] = Units[^1] with { Detail = Units[^1].Detail + "; started by lending with " + amount + " units" };
                        spent += amount - left; pool += left;
                        if (result is not null && (best[stage] is null || result.Key.CompareTo(best[stage]!.Key) < 0)) best[stage] = result;
                        // Stage 2 is judged against stage 1's best when that is strictly better,
                        // as lane 0 is in Alternate.
                        var ceiling = stage == 2 && best[1] is not null && (best[2] is null || best[1]!.Key.CompareTo(best[2]!.Key) < 0) ? best[1] : best[stage];
                        int before = FloorStops;
                        // Descriptors.Count is passed as the next position, since lending does not
                        // walk the stage in order.
                        if (DeclaredStageStopReached(ceiling, stage, Reachable(plan, stage, Descriptors.Count), plan)) { plan.Closed.Add(stage); if (FloorStops > before) ClosedByFloor.Add(stage); }
                    }
                }
                // A sweep that funded no unit ends the lending; otherwise the next sweep draws its
                // reservation from the units returned.
                if (!started) { ended = $"a sweep started no unit (the pool held {each})"; break; }
            }
            foreach (int stage in CanonicalStages)
                if (plan.Unstarted.TryGetValue(stage, out var left))
                {
                    foreach (int index in left)
                    {
                        // Each unit still unstarted here is expected to have a Deferred entry; its
                        // recorded outcome is kept, with the reason lending ended added to it.
                        var (outcome, detail) = plan.Deferred[(stage, index)];
                        Units.Add(new UnitRow(Names[stage], index, Descriptors[index], outcome, 0, 0, 0,
                            detail + "; work-slices/2: not started by lending (" + ended + ")"));
                    }
                    left.Clear();
                }
            string coverage = $"lending {(never == 0 ? "inactive" : "active")}: {never} never-started unit(s) at the first pass's end holding 0 credits, {lent} started over {sweeps} sweep(s), ended: {ended}";
            // Spent counts both the sweep reservations and what the units used.
            return (spent, pool, coverage);
        }

        /// <summary>Replays, oldest first, the units a slice cut short — each
        /// on the slice it was cut on — as long as the run is not cancelled,
        /// the unit's stage is still open and not blocked from folding, and
        /// the current incumbent does not dominate it.</summary>
        public (Result? Incumbent, long Unspent, string Coverage) Replay(long credit, Schedule plan, Func<int, bool> open, Result? best)
        {
            var cuts = new List<int>();
            // Cut rows are gathered once up front, so rows written during the replay are not
            // replayed again.
            for (int i = 0; i < Units.Count; i++) if (Units[i].Outcome == UnitOutcome.Interrupted) cuts.Add(i);
            int replayed = 0, finished = 0;
            // WorkSlices.Replay is given each cut's original slice, a check deciding whether cut k
            // may run, and a runner that reports the units it spent.
            long used = WorkSlices.Replay(credit, cuts.Select(i => Units[i].Slice).ToList(), k =>
            {
                if (Latched || _token.IsCancellationRequested) { Latched = true; return false; }
                var cut = Units[cuts[k]];
                var stageIndex = Array.IndexOf(Names, cut.Stage);
                // Domination and lane-domination checks apply only to stage indexes below 8.
                bool closed = stageIndex < 8 && (Dominated(best, stageIndex, cut.Index) || LaneDominationTerm(best, stageIndex, cut.Index) is not null);
                return open(stageIndex) && !(Folded(stageIndex) && _foldBlocked is not null) && !closed;
            }, (k, slice) =>
            {
                int index = cuts[k];
                var cut = Units[index];
                var stage = Array.IndexOf(Names, cut.Stage);
                // Marks where the rows written by this rerun begin.
                int rows = Units.Count;
                // Lane stages see the replay's current incumbent.
                if (IsLane(stage)) _laneIncumbent = best;
                Result? result;
                long reported = slice;
                // The flag is set only around RunUnit and is cleared in finally even if the run
                // throws.
                _replay = true;
                try { result = RunUnit(stage, cut.Index, cut.Descriptor, DOf(stage), slice, offered: 1, ref reported, plan); }
                finally { _replay = false; }
                // Keep one row per started unit: fold the rows the run added
                // into the cut row, which becomes the replay's own outcome.
                var first = Units[^1];
                long spent = 0;
                int orderings = 0;
                for (int i = rows; i < Units.Count; i++) { spent += Units[i].Spent; orderings += Units[i].Proposals; }
                // Bound rows that point into the rows about to be removed are moved onto the cut
                // row.
                for (int i = 0; i < BoundRows.Count; i++) if (BoundRows[i] >= rows) BoundRows[i] = index;
                Units.RemoveRange(rows, Units.Count - rows);
                // The cut row takes the newest row's outcome, and Spent and Proposals add the
                // original cut to every row the rerun wrote.
                Units[index] = first with
                {
                    Spent = cut.Spent + spent, Proposals = cut.Proposals + orderings,
                    Detail = first.Detail + "; conserving-slices/1: run again on " + FormatUnits(slice) + " units after a slice of " + FormatUnits(cut.Slice) + " cut it (" + cut.Detail + ")",
                };
                replayed++;
                if (first.Outcome != UnitOutcome.Interrupted) finished++;
                if (result is not null && (best is null || result.Key.CompareTo(best.Key) < 0)) best = result;
                // Returns the units spent: the slice minus what RunUnit left in reported.
                return slice - reported;
            });
            string coverage = "conserving-slices/1 replay on " + FormatUnits(credit) + " units left above the sealing reserve: " + FormatUnits(cuts.Count) + " cut unit(s), " + FormatUnits(replayed) + " run again, " + FormatUnits(finished) + " of them to their end, " + FormatUnits(used) + " units spent";
            // Unspent is the credit minus what the replay used.
            return (best, credit - used, coverage);
        }
    }
}
