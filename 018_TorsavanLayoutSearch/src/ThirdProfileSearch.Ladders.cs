/*
 * These members of the run gate and widen a unit's structural ladders under one step budget. Each
 * budgeted method takes `slice` and a `ref used` counter, checks `slice - used` before working,
 * and adds what it or a `StageBudget` spent. Region tuples and pool refusals are learned from
 * earlier builds, and later slots consult them to prune. The shared, tail and around probes are
 * read once and cached in fields. The slot methods feed variants through `StructuralOne`, which
 * returns a five-part end tuple (outcome, used, proposals, best, reason) or null to go on.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
    private sealed partial class Run
    {
        /// <summary>
        /// Returns the lowest role among learned tuples that match `values`. It charges one step
        /// per learned tuple up front and sets `ended` when the slice cannot cover that. A null
        /// result with `ended` false means no tuple matched or the ladder is off.
        /// </summary>
        private int? RegionLearned(int[] values, int[][] ranks, long slice, ref long used, out bool ended)
        {
            ended = false;
            if (_options.WithoutRegionLadderRoles || _options.WithoutRegionRefusalScope || _regionLearned.Count == 0)
            {
                return null;
            }
            // The check is strict: with slice 10, used 5 and 5 tuples, the scan is not run and the
            // call ends.
            if (slice - used <= _regionLearned.Count)
            {
                ended = true;
                return null;
            }
            used += _regionLearned.Count;
            int? lowest = null;
            foreach ((int slot, int value, int other, int otherValue) in _regionLearned)
            {
                // A tuple matches when its slot holds its value and, if it names a second slot
                // (`other >= 0`), that slot holds its second value too.
                if (values[slot] != value || (other >= 0 && values[other] != otherValue))
                {
                    continue;
                }
                // The role is the second slot if it has more than one rank, else the first slot if
                // it does, else -2. For example, tuple (3, 1, -1, 0) with `ranks[3].Length` 2
                // gives role 3.
                int role = other >= 0 && ranks[other].Length > 1
                    ? other
                    : ranks[slot].Length > 1
                        ? slot
                        : -2;
                // Keeps the smallest role, so a -2 match beats any slot index.
                if (lowest is int current && role >= current)
                {
                    continue;
                }
                lowest = role;
            }
            return lowest;
        }

        /// <summary>
        /// Records which one or two slots, among those marked in `seen` with more than one rank,
        /// produced the current values. It returns false only when the slice runs out. When the
        /// ladder is off, `seen` and `ranks` differ in length, or zero or more than two slots
        /// qualify, it returns true and learns nothing.
        /// </summary>
        private bool RegionLearn(IReadOnlyList<bool> seen, int[] values, int[][] ranks, long slice, ref long used)
        {
            if (_options.WithoutRegionLadderRoles || _options.WithoutRegionRefusalScope || seen.Count != ranks.Length)
            {
                return true;
            }
            int first = -1;
            int second = -1;
            int count = 0;
            // Each slot costs one step, checked before it is charged, so the loop stops with false
            // once `used` reaches `slice`.
            for (int i = 0; i < ranks.Length; i++)
            {
                if (slice - used <= 0)
                {
                    return false;
                }
                used++;
                if (seen[i] && ranks[i].Length > 1)
                {
                    count++;
                    if (first < 0)
                    {
                        first = i;
                    } else
                    {
                        // With exactly two qualifying slots, `first` is the lower index and
                        // `second` the higher.
                        second = i;
                    }
                }
            }
            if (count < 1 || count > 2)
            {
                return true;
            }
            // Reserves one step for the add plus one per existing tuple for the linear `Contains`
            // scan.
            if (slice - used <= _regionLearned.Count)
            {
                return false;
            }
            used += 1 + _regionLearned.Count;
            (int, int, int, int) learned = (first, values[first], second, second >= 0 ? values[second] : 0);
            if (!_regionLearned.Contains(learned))
            {
                _regionLearned.Add(learned);
            }
            return true;
        }

        /// <summary>
        /// Builds the region-return-pair screen for this run. It returns null when the screen was
        /// built or the option is off, and an Interrupted end when the producer gave no screen or
        /// one with a different position count. `closed` is taken from the screen only when it is
        /// built.
        /// </summary>
        private (UnitOutcome, long, int, Result?, string)? RegionPairTable(
            int positions,
            bool roles,
            long slice,
            ref long used,
            int proposals,
            Result? best,
            out bool closed)
        {
            closed = false;
            // Cleared first, so a skipped or failed build leaves no screen from an earlier call
            // and `RegionPairScreenOf` returns -1.
            _regionPairs = null!;
            if (_options.WithoutRegionReturnPairs)
            {
                return null;
            }
            StageBudget budget = new StageBudget(slice - used, _token);
            RegionPairScreen? screen = StructuralProducer.RegionReturnPairs(_request.Request, budget, roles);
            used += budget.Spent;
            if (screen is null || screen.Positions != positions)
            {
                return (UnitOutcome.Interrupted, used, proposals, best,
                    "the slice ended while region-return-pairs/1 read the natural returns' ends");
            }
            closed = screen.Closed;
            _regionPairs = screen;
            return null;
        }

        /// <summary>
        /// Returns -1 when there is no screen, otherwise the screen's answer for `values`, with its
        /// cost charged.
        /// </summary>
        private int? RegionPairScreenOf(int[] values, long slice, ref long used)
        {
            RegionPairScreen? screen = _regionPairs;
            if (screen is null)
            {
                return -1;
            }
            StageBudget budget = new StageBudget(slice - used, _token);
            int? refused = screen.Screen(values, budget);
            used += budget.Spent;
            // A non-negative answer counts as a refusal. A null answer passes through uncounted,
            // because the lifted comparison is false.
            if (refused >= 0)
            {
                _regionPairRefused++;
            }
            return refused;
        }

        private string RegionPairNote()
        {
            // The note is added only after at least one refusal. Otherwise it is empty.
            return _regionPairRefused != 0
                ? "; region-return-pairs/1 refused " + _regionPairRefused.ToString(CultureInfo.InvariantCulture)
                    + " region cursor(s) unbuilt (RegionReturnEndsHeld)"
                : "";
        }

        /// <summary>
        /// Holds the detail of the first `LaneHeadersExceedPool` proposal. `??=` keeps that first
        /// detail.
        /// </summary>
        public string? PoolRefusal { get; private set; }

        /// <summary>
        /// Learns pool refusals from a built proposal and sets `_poolEndsUnit` for either refusal
        /// kind. The header refusal is stored once for the whole run. A content refusal is stored
        /// only under the current `_poolKey`, and only when that key is set. Other outcomes are
        /// ignored.
        /// </summary>
        private void LearnPool(StructuralProposal proposal)
        {
            if (_options.WithoutLanePoolBound)
            {
                return;
            }
            if (proposal.Outcome == "LaneHeadersExceedPool")
            {
                PoolRefusal ??= proposal.Detail;
                _poolEndsUnit = true;
                return;
            }
            if (proposal.Outcome == "LaneContentExceedsPool" && _poolKey is string key)
            {
                // `TryAdd` keeps the first detail seen for a key.
                _poolRefused.TryAdd(key, proposal.Detail);
                _poolEndsUnit = true;
            }
        }

        /// <summary>
        /// Ends the unit after a pool refusal, charging one step. Without that step it reports
        /// Interrupted, worded as cancelled when `Latched` is set.
        /// </summary>
        private (UnitOutcome, long, int, Result?, string) PoolEnd(long slice, long used, int proposals, Result? best)
        {
            if (slice - used < 1)
            {
                return (UnitOutcome.Interrupted, used, proposals, best,
                    (Latched ? "cancelled" : "the slice ended") + " before the lane-pool-bound/1 refusal was read");
            }
            // Prefers the run-wide header refusal, then the content refusal for the current key,
            // then the bare rule name.
            string reason = PoolRequestPruned()
                ?? (_poolKey is string key ? PoolAssignmentPruned(key) : null)
                ?? "lane-pool-bound/1";
            return (UnitOutcome.Evaluated, used + 1, proposals, best,
                reason + "; every later slot of the unit shares it, so none is built");
        }

        private string? PoolRequestPruned()
        {
            string? refusal = PoolRefusal;
            if (refusal is null)
            {
                return null;
            }
            return "LaneHeadersExceedPool (lane-pool-bound/1, learned from an earlier build): " + refusal;
        }

        private string? PoolAssignmentPruned(string key)
        {
            // The count test skips the lookup when nothing has been learned.
            if (_poolRefused.Count <= 0 || !_poolRefused.TryGetValue(key, out string? detail))
            {
                return null;
            }
            return "LaneContentExceedsPool (lane-pool-bound/1, learned from an earlier build of this size assignment): "
                + detail;
        }

        /// <summary>
        /// True once either kind of pool refusal has been learned.
        /// </summary>
        private bool PoolLearned => PoolRefusal is not null || _poolRefused.Count > 0;

        /// <summary>
        /// Passes the end tuple through unchanged. When it carries a best result, it sets
        /// `_structuralDrawn`, which closes the shared, tail, join and around ladders.
        /// </summary>
        private (UnitOutcome, long, int, Result?, string) Drawn((UnitOutcome, long, int, Result?, string) ended)
        {
            if (ended.Item4 is not null)
            {
                _structuralDrawn = true;
            }
            return ended;
        }

        /// <summary>
        /// Same latch for a best result held outside an end tuple.
        /// </summary>
        private void Drawn(Result? best)
        {
            if (best is not null)
            {
                _structuralDrawn = true;
            }
        }

        /// <summary>
        /// Reads the multiway discovery once and caches it. It caches null when the discovery is
        /// not offered or shares nothing.
        /// </summary>
        private MultiwayDiscovery? SharedLadder(long slice, ref long used)
        {
            if (_options.WithoutSharedStretches || !SharedLadderOpen || _structuralDrawn)
            {
                return null;
            }
            if (!_sharedRead)
            {
                // With no budget left it returns null without marking the discovery read, so a
                // later call can try again.
                if (slice - used <= 0)
                {
                    return null;
                }
                StageBudget budget = new StageBudget(slice - used, _token);
                MultiwayDiscovery? discovery = MultiwayDomain.Discover(_request.Request, budget, true);
                used += budget.Spent;
                if (discovery is null)
                {
                    return null;
                }
                // Set only after a non-null discovery. A null, budget-cut discovery leaves the
                // read pending.
                _sharedRead = true;
                _sharedDiscovery = discovery.Offered && !discovery.Shared.IsEmpty ? discovery : null!;
            }
            return _sharedDiscovery;
        }

        /// <summary>
        /// `_hasTail` is null until read, then records whether the producer's tail is non-empty. A
        /// null tail from the producer leaves it unread for a later call.
        /// </summary>
        private bool TailLadder(long slice, ref long used)
        {
            if (_options.WithoutSidewaysTail || !SharedLadderOpen || _structuralDrawn)
            {
                return false;
            }
            if (_hasTail is null)
            {
                if (slice - used <= 0)
                {
                    return false;
                }
                StageBudget budget = new StageBudget(slice - used, _token);
                ImmutableArray<NodeId>? tail = StructuralProducer.Tail(_request.Request, budget);
                used += budget.Spent;
                if (tail is null)
                {
                    return false;
                }
                _hasTail = !tail.Value.IsEmpty;
            }
            return _hasTail.Value;
        }

        /// <summary>
        /// A tail slot with no multiway part and no regions.
        /// </summary>
        private static bool PlainTail(ProposalSlot slot)
        {
            return slot.Tail != 0 && slot.Multiway.IsEmpty && !slot.Regions.HasValue;
        }

        /// <summary>
        /// Tries each arrangement variant with only the tail set. It then tries global-row multiway
        /// slots without a shared discovery, and then with the cached shared discovery when one is
        /// held. The first non-null end is returned.
        /// </summary>
        private (UnitOutcome, long, int, Result?, string)? TailSlots(
            int stage,
            int index,
            Dyadic d,
            GapAlternative gap,
            SpacingPolicy spacing,
            int tail,
            long slice,
            ref long used,
            ref int proposals,
            ref Result? best)
        {
            // `Math.Max` keeps at least variant 0 when `_arrangements` is zero or negative.
            for (int variant = 0; variant < Math.Max(1, _arrangements); variant++)
            {
                var ended = StructuralOne(stage, index, new ProposalSlot(d, gap, spacing, variant, 0) { Tail = tail }, 0,
                    slice, ref used, ref proposals, ref best);
                if (ended.HasValue)
                {
                    return ended;
                }
            }
            var globalEnded = GlobalRowMultiwaySlots(stage, index, d, gap, spacing, slice, ref used, ref proposals,
                ref best, null, tail);
            if (globalEnded.HasValue)
            {
                return globalEnded;
            }
            if (_sharedDiscovery is MultiwayDiscovery shared)
            {
                var sharedEnded = GlobalRowMultiwaySlots(stage, index, d, gap, spacing, slice, ref used, ref proposals,
                    ref best, shared, tail);
                if (sharedEnded.HasValue)
                {
                    return sharedEnded;
                }
            }
            return null;
        }

        private static bool PlainJoin(ProposalSlot slot)
        {
            return slot.JoinAny && slot.Multiway.IsEmpty && !slot.Regions.HasValue;
        }

        /// <summary>
        /// Spends no budget. It is open only when the request's analysis has at least one return
        /// and the ladder is not closed or drawn.
        /// </summary>
        private bool JoinLadder()
        {
            return !_options.WithoutReturnJoin
                && _request.Request.Analysis is StructuralAnalysis analysis
                && !analysis.Returns.IsEmpty
                && SharedLadderOpen
                && !_structuralDrawn;
        }

        /// <summary>
        /// Tries each arrangement variant with `JoinAny` set and returns the first end, or null if
        /// every variant continued.
        /// </summary>
        private (UnitOutcome, long, int, Result?, string)? JoinSlots(
            int stage,
            int index,
            Dyadic d,
            GapAlternative gap,
            SpacingPolicy spacing,
            long slice,
            ref long used,
            ref int proposals,
            ref Result? best)
        {
            for (int variant = 0; variant < Math.Max(1, _arrangements); variant++)
            {
                var ended = StructuralOne(stage, index, new ProposalSlot(d, gap, spacing, variant, 0) { JoinAny = true }, 0,
                    slice, ref used, ref proposals, ref best);
                if (ended.HasValue)
                {
                    return ended;
                }
            }
            return null;
        }

        /// <summary>
        /// An around slot with no multiway part and no regions.
        /// </summary>
        private static bool PlainAround(ProposalSlot slot)
        {
            return slot.Around != 0 && slot.Multiway.IsEmpty && !slot.Regions.HasValue;
        }

        /// <summary>
        /// Reads the around-candidate count once and returns it only when positive. A null count
        /// from the producer leaves it unread.
        /// </summary>
        private int? AroundLadder(long slice, ref long used)
        {
            if (_options.WithoutForwardAround || !SharedLadderOpen || _structuralDrawn)
            {
                return null;
            }
            if (_aroundCandidates is null)
            {
                if (slice - used <= 0)
                {
                    return null;
                }
                StageBudget budget = new StageBudget(slice - used, _token);
                int? count = StructuralProducer.AroundCandidateCount(_request.Request, budget);
                used += budget.Spent;
                if (count is null)
                {
                    return null;
                }
                _aroundCandidates = count;
            }
            // A zero count is cached too, so it is not re-read, and null is returned.
            return _aroundCandidates > 0 ? _aroundCandidates : null;
        }

        /// <summary>
        /// Tries each arrangement variant with the given around value and returns the first end, or
        /// null.
        /// </summary>
        private (UnitOutcome, long, int, Result?, string)? AroundSlots(
            int stage,
            int index,
            Dyadic d,
            GapAlternative gap,
            SpacingPolicy spacing,
            int around,
            long slice,
            ref long used,
            ref int proposals,
            ref Result? best)
        {
            for (int variant = 0; variant < Math.Max(1, _arrangements); variant++)
            {
                var ended = StructuralOne(stage, index, new ProposalSlot(d, gap, spacing, variant, 0) { Around = around }, 0,
                    slice, ref used, ref proposals, ref best);
                if (ended.HasValue)
                {
                    return ended;
                }
            }
            return null;
        }

        /// <summary>
        /// Walks the scene's attachment and band-order vectors, building each as the canonical slot
        /// with those two fields replaced. A budget cut during the walk gives an Interrupted end. A
        /// scene with no first vector is counted and returns null so the caller goes on. A full
        /// walk is counted, then checked against the structural floor.
        /// </summary>
        private (UnitOutcome, long, int, Result?, string)? StructuralVectors(
            LooseTwoScene scene,
            int stage,
            int index,
            ProposalSlot canonical,
            int multiwayFloor,
            int floor,
            long slice,
            ref long used,
            ref int proposals,
            ref Result? best)
        {
            OrdinalVector attachments = default;
            OrdinalVector bandOrder = default;
            bool unfunded = false;
            StageBudget budget = new StageBudget(slice - used, _token);
            bool found = scene.TryFirstSlot(budget, out attachments, out bandOrder, out unfunded);
            used += budget.Spent;
            if (unfunded)
            {
                return VectorsUnfunded(stage, index, canonical, used, proposals, best);
            }
            if (!found)
            {
                AttachmentSlotsWithoutVector++;
                return null;
            }
            // Marks the enumeration as running. `finally` clears it on every exit, including
            // exceptions.
            _vectorsOpen = true;
            try
            {
                while (found)
                {
                    AttachmentVectorsReached++;
                    ProposalSlot slot = canonical with { Attachments = attachments, BandOrder = bandOrder };
                    var ended = StructuralOne(stage, index, slot, multiwayFloor, slice, ref used, ref proposals, ref best);
                    if (ended.HasValue)
                    {
                        // `??=` records only the first place where vector enumeration ended.
                        AttachmentFirstNotReached ??= Names[stage] + " unit " + index.ToString(CultureInfo.InvariantCulture)
                            + " ended at " + slot;
                        return ended;
                    }
                    budget = new StageBudget(slice - used, _token);
                    // The next vector is found from the slot just built.
                    found = scene.TryNextSlot(slot.Attachments, slot.BandOrder, budget, out attachments, out bandOrder,
                        out unfunded);
                    used += budget.Spent;
                    if (unfunded)
                    {
                        return VectorsUnfunded(stage, index, slot, used, proposals, best);
                    }
                }
            }
            finally
            {
                _vectorsOpen = false;
            }
            AttachmentSlotsCompleted++;
            return StructuralFloorStop(floor, used, proposals, best);
        }

        /// <summary>
        /// Builds the Interrupted end for a vector walk cut short. It latches cancellation when the
        /// token asks for it and records the first such place.
        /// </summary>
        private (UnitOutcome, long, int, Result?, string) VectorsUnfunded(
            int stage,
            int index,
            ProposalSlot at,
            long used,
            int proposals,
            Result? best)
        {
            if (_token.IsCancellationRequested)
            {
                Latched = true;
            }
            AttachmentFirstNotReached ??= Names[stage] + " unit " + index.ToString(CultureInfo.InvariantCulture)
                + " ended while the attachment vectors of " + at + " were enumerated";
            return (UnitOutcome.Interrupted, used, proposals, best,
                (Latched ? "cancelled" : "the slice ended") + " while the attachment vectors of " + at + " were enumerated");
        }

        /// <summary>
        /// Stops the unit when no proof is lost and the best result has zero crossings, offset
        /// spines and runs, with licensed bends and against-flow within their floors. For example,
        /// floor 2 with 1 licensed bend stops. It also sets `_unitFloorStop`.
        /// </summary>
        private (UnitOutcome, long, int, Result?, string)? StructuralFloorStop(int floor, long used, int proposals, Result? best)
        {
            if (ProofLost is null
                && best?.Key is TotalKey key
                && key.Crossings == 0
                && key.OffsetSpines == 0
                && key.Runs == 0
                && key.Quality is StageQuality quality
                && quality.LicensedBends <= floor
                && quality.AgainstFlow <= AgainstFlowFloor)
            {
                FloorStops++;
                _unitFloorStop = true;
                return (UnitOutcome.Evaluated, used, proposals, best,
                    "a zero-crossing result at the structural floor (licensed bends "
                    + floor.ToString(CultureInfo.InvariantCulture) + ", against-flow at the return floor)");
            }
            return null;
        }

        /// <summary>
        /// Each entry equals its index modulo 4, for indexes 0 to 11.
        /// </summary>
        private static readonly int[] BaseOf = [0, 1, 2, 3, 0, 1, 2, 3, 0, 1, 2, 3];
        /// <summary>
        /// The four stage indexes in the order 0, 2, 1, 3.
        /// </summary>
        private static readonly int[] CanonicalStages = [0, 2, 1, 3];
    }
}
