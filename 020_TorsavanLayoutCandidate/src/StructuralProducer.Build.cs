/*
 * Builds one structural layout proposal for a slot, and holds the helpers the build relies on.
 * Every Build overload fills in defaults and passes through to the last one. That one checks its
 * arguments and profile, enters the factory phase, binds the slot, runs a configured Run and
 * copies the Run's tallies onto the result. It turns each kind of exception it catches into a
 * proposal: rejected, counted duplicate or interrupted. SkeletonOf caches per-request edge
 * adjacency keyed by the set of return edges, TeeMergeOf finds the node where a two-way split
 * rejoins, and the dyadic helpers raise a DomainExceeded Failure when exact arithmetic fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    /// <summary>
    /// Splits the request's edges into return and forward edges and indexes the forward ones per
    /// node: edge positions leaving and entering each node, plus the node index at the far end of
    /// each. The result is cached so that repeat calls with an equal return set share one Skeleton.
    /// </summary>
    private static Skeleton SkeletonOf(DomainRequest req, ISet<EdgeId> returns)
    {
        // The cache lives in slot 3 of req.Kept and is created on first use, so it lasts as long
        // as the request does. Lookup is a linear scan, and the cast expects that slot to hold
        // this list type.
        var memo = (List<(HashSet<EdgeId> Returns, Skeleton Skeleton)>)(req.Kept[3] ??= new List<(HashSet<EdgeId>, Skeleton)>());
        foreach (var m in memo)
            if (m.Returns.Count == returns.Count && m.Returns.SetEquals(returns)) return m.Skeleton;
        var edges = req.Edges;
        var nodes = req.Nodes;
        bool[] isReturn = new bool[edges.Length];
        for (int i = 0; i < edges.Length; i++) isReturn[i] = returns.Contains(edges[i].Id);
        // Edge positions are sorted by EdgeId.Ordinal rather than by array order, so All, Forward
        // and every adjacency list follow id order; edges at positions 0,1,2 with ids "b","a","c"
        // give All = [1,0,2].
        var all = Enumerable.Range(0, edges.Length).OrderBy(i => edges[i].Id, EdgeId.Ordinal).ToArray();
        var fwd = all.Where(i => !isReturn[i]).ToArray();
        var index = new Dictionary<NodeId, int>(nodes.Length);
        for (int i = 0; i < nodes.Length; i++) index[nodes[i].Id] = i;
        // Indexed is false when any forward edge names an endpoint that is not a node id. The
        // adjacency lists then stay empty, so the OutIdx and InIdx lookups below have nothing to
        // resolve.
        bool indexed = fwd.All(i => index.ContainsKey(edges[i].From) && index.ContainsKey(edges[i].To));
        var outPos = new List<int>[nodes.Length];
        var inPos  = new List<int>[nodes.Length];
        for (int i = 0; i < nodes.Length; i++) { outPos[i] = new List<int>(); inPos[i] = new List<int>(); }
        if (indexed) foreach (int i in fwd) { outPos[index[edges[i].From]].Add(i); inPos[index[edges[i].To]].Add(i); }
        var skeleton = new Skeleton
        {
            IsReturn = isReturn, All = all, Forward = fwd, NodeIndex = index, Indexed = indexed,
            OutPos = outPos.Select(l => l.ToArray()).ToArray(),
            InPos = inPos.Select(l => l.ToArray()).ToArray(),
            OutIdx = outPos.Select(l => l.Select(i => index[edges[i].To]).ToArray()).ToArray(),
            InIdx = inPos.Select(l => l.Select(i => index[edges[i].From]).ToArray()).ToArray(),
        };
        // The return set is copied before it is stored, so later changes to the caller's set
        // cannot change the cache key.
        memo.Add((new HashSet<EdgeId>(returns), skeleton));
        return skeleton;
    }

    /// <summary>
    /// For a node d with exactly two forward exits to different targets, follows each branch down
    /// its spine. It returns the shared join node m only when both spines reach the same m, and m
    /// is not d, is a Process shape, touches no return edge and has exactly two forward arrivals.
    /// Otherwise it returns null.
    /// </summary>
    private static NodeId TeeMergeOf(DomainRequest req, ISet<EdgeId> returns, NodeId d)
    {
        var lane = req.Node(d).Lane;
        var forward = req.Edges.Where(e => !returns.Contains(e.Id)).ToList();
        var returnEnds = req.Edges.Where(e => returns.Contains(e.Id)).SelectMany(e => new[] { e.From, e.To }).ToHashSet();
        var targets = forward.Where(e => e.From.Equals(d)).ToList();
        // A node with one, three or more forward exits, or with both exits aimed at the same node,
        // has no tee to merge.
        if (targets.Count != 2 || targets[0].To.Equals(targets[1].To)) return null;
        // A branch's spine node: its target's run of single forward exits inside d's lane,
        // followed to the first node two forward edges arrive at; null when the run forks, leaves
        // the lane or ends first, or when the target is that node itself (a branch straight into
        // the join has no step of its own for the tee's chain to walk back from).
        NodeId Spine(NodeId n)
        {
            var seen = new HashSet<NodeId>();
            // The seen set ends the walk on a cycle, and a node outside d's lane, or unknown to
            // the request, ends it as well.
            while (n is not null && seen.Add(n) && Equals(req.Node(n)?.Lane, lane))
            {
                // For d→t→m, where m has two arrivals, the walk visits t (one exit, to m) and then
                // m, with seen.Count = 2, so m is returned; for d→m directly, seen.Count is 1 and
                // the result is null.
                if (forward.Count(e => e.To.Equals(n)) >= 2) return seen.Count > 1 ? n : null;
                var exits = forward.Where(e => e.From.Equals(n)).ToList();
                if (exits.Count != 1) return null;
                n = exits[0].To;
            }
            return null;
        }
        var m = Spine(targets[0].To);
        // Spine accepts two or more arrivals, but a tee join must have exactly two forward
        // arrivals, one from each branch.
        if (m is null || !m.Equals(Spine(targets[1].To)) || m.Equals(d) || req.Node(m).Kind != ShapeKind.Process
          || returnEnds.Contains(m) || forward.Count(e => e.To.Equals(m)) != 2) return null;
        return m;
    }

    #region dyadic arithmetic
    /// <summary>
    /// Exact sum of two dyadics; an overflow of the representation is reported as a DomainExceeded
    /// Failure naming both operands.
    /// </summary>
    private static Dyadic Add(Dyadic a, Dyadic b)
        => Dyadic.TryAdd(a, b, out var r) ? r : throw new Failure("DomainExceeded", a + " + " + b);

    /// <summary>
    /// Subtraction is addition of the negation, so it fails the same way.
    /// </summary>
    private static Dyadic Sub(Dyadic a, Dyadic b) => Add(a, -b);

    /// <summary>
    /// Halving lowers the exponent by one, exactly, and fails only when the exponent cannot go
    /// lower.
    /// </summary>
    private static Dyadic Half(Dyadic a)
        => a.TryScaleByPowerOfTwo(-1, out var r) ? r : throw new Failure("DomainExceeded", "half of " + a);

    private static Dyadic Twice(Dyadic a) => Add(a, a);
    /// <summary>
    /// Callers must pass at least one value, because v[0] seeds the maximum.
    /// </summary>
    private static Dyadic Max(params Dyadic[] v) { var m = v[0]; foreach (var x in v) if (x > m) m = x; return m; }
    private static Dyadic Min(Dyadic a, Dyadic b) => a <= b ? a : b;

    // The least integer that is `>=` a dyadic rational — exact, on the mantissa (a value with a
    // non-negative exponent is already an integer and is returned as it is).
    private static Dyadic CeilInt(Dyadic v)
    {
        // A non-negative exponent means the mantissa is scaled up by a power of two, so the value
        // already has no fraction.
        if (v.Exponent >= 0) return v;
        var d = BigInteger.One << -v.Exponent;
        // DivRem truncates toward zero, so only a positive remainder needs rounding up: 5·2⁻¹ =
        // 2.5 gives q = 2, rem = 1, so 3; −5·2⁻¹ = −2.5 gives q = −2, rem = −1, so it stays −2.
        var q = BigInteger.DivRem(v.Mantissa, d, out var rem);
        if (rem.Sign > 0) q += 1;
        return Dyadic.Create(q, 0);
    }

    /// <summary>Whether the value is exactly a finite binary32: narrowing it to a float and reading
    /// it back loses nothing.</summary>
    private static bool IsBinary32(Dyadic v)
        => float.IsFinite((float)((double)v.Mantissa * System.Math.Pow(2, v.Exponent)))
           && Dyadic.FromBinary32((float)((double)v.Mantissa * System.Math.Pow(2, v.Exponent))) == v;
    #endregion

    /// <summary>The planner's entry: no clearance seed, the default profile.</summary>
    public static StructuralProposal Build(AdaptedRequest adapted, AdmittedContext context,
        ProposalSlot slot, StageBudget b)
        => Build(adapted, context, slot, b, (IReadOnlyList<ClearanceDemand>)null, Profile);

    /// <summary>The planner's entry under a named profile, with no clearance seed.</summary>
    public static StructuralProposal Build(AdaptedRequest adapted, AdmittedContext context,
        ProposalSlot slot, StageBudget b, string profile)
        => Build(adapted, context, slot, b, (IReadOnlyList<ClearanceDemand>)null, profile);

    /// <summary>
    /// Internal entry with a clearance seed under the default profile.
    /// </summary>
    internal static StructuralProposal Build(AdaptedRequest adapted, AdmittedContext context,
        ProposalSlot slot, StageBudget b, IReadOnlyList<ClearanceDemand> clearanceSeed)
        => Build(adapted, context, slot, b, clearanceSeed, Profile);

    /// <summary>
    /// Adds the profile but asks for no capture and discards the layout.
    /// </summary>
    internal static StructuralProposal Build(AdaptedRequest adapted, AdmittedContext context,
        ProposalSlot slot, StageBudget b, IReadOnlyList<ClearanceDemand> clearanceSeed, string profile)
        => Build(adapted, context, slot, b, clearanceSeed, profile, capture: false, out _);

    /// <summary>
    /// Adds capture and returns the layout, with no band view.
    /// </summary>
    internal static StructuralProposal Build(AdaptedRequest adapted, AdmittedContext context,
        ProposalSlot slot, StageBudget b, IReadOnlyList<ClearanceDemand> clearanceSeed, string profile,
        bool capture, out BandLayout layout)
        => Build(adapted, context, slot, b, clearanceSeed, profile, capture, view: null, out layout);

    /// <summary>
    /// Public entry that exposes every feature flag. Here newFamilies has no default, and the seed,
    /// capture and view are always left off, with the layout discarded.
    /// </summary>
    public static StructuralProposal Build(AdaptedRequest adapted, AdmittedContext context,
        ProposalSlot slot, StageBudget b, string profile,
        bool newFamilies, bool regionRoles = true, bool regionSplit = true, bool regionSideEntry = true,
        bool regionLadderRoles = true, bool regionLanes = true, bool lanePool = false,
        bool returnScreen = false, bool captureHeld = false,
        IReadOnlyDictionary<(NodeId At, Side Side), EdgeId> heldAtReturns = null,
        bool entrySide = true, bool forcedBends = true, bool laneSides = true,
        bool decisionBends = true,
        bool branchBends = false,
        bool spanBound = false, bool spanBoundShadow = false,
        SideSolveMemo solveMemo = null,
        bool mergeArrival = true, bool returnAround = true, bool crossLaneJogs = true,
        bool returnJoin = true, bool sharedStretches = true, bool sidewaysTail = true,
        bool forwardAround = true, IReadOnlyList<OrderingEntry> honour = null)
        => Build(adapted, context, slot, b, (IReadOnlyList<ClearanceDemand>)null, profile, false, view: null, out _,
            newFamilies, regionRoles, regionSplit, regionSideEntry, regionLadderRoles, regionLanes, lanePool,
            returnScreen, captureHeld, heldAtReturns, entrySide, forcedBends, laneSides, decisionBends,
            branchBends, spanBound, spanBoundShadow, solveMemo, mergeArrival, returnAround, crossLaneJogs,
            returnJoin, sharedStretches, sidewaysTail, forwardAround, honour);

    /// <summary>
    /// The overload every other one reaches; it does all of the work.
    /// </summary>
    internal static StructuralProposal Build(AdaptedRequest adapted, AdmittedContext context,
        ProposalSlot slot, StageBudget b, IReadOnlyList<ClearanceDemand> clearanceSeed, string profile,
        bool capture, BandView view, out BandLayout layout,
        bool newFamilies = true, bool regionRoles = true, bool regionSplit = true, bool regionSideEntry = true,
        bool regionLadderRoles = true, bool regionLanes = true, bool lanePool = false,
        bool returnScreen = false, bool captureHeld = false,
        IReadOnlyDictionary<(NodeId At, Side Side), EdgeId> heldAtReturns = null,
        bool entrySide = true, bool forcedBends = true, bool laneSides = true,
        bool decisionBends = true,
        bool branchBends = false,
        bool spanBound = false, bool spanBoundShadow = false,
        SideSolveMemo solveMemo = null,
        bool mergeArrival = true, bool returnAround = true, bool crossLaneJogs = true,
        bool returnJoin = true, bool sharedStretches = true, bool sidewaysTail = true,
        bool forwardAround = true, IReadOnlyList<OrderingEntry> honour = null)
    {
        // The out parameter is assigned before anything can return early, so every exit leaves
        // layout set, and null unless the run completes.
        layout = null;
        ArgumentNullException.ThrowIfNull(adapted);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(b);
        ArgumentNullException.ThrowIfNull(profile);
        // An unknown profile is answered with a proposal rather than an exception, before any
        // budget phase is entered.
        if (!IsKnownProfile(profile))
            return new StructuralProposal { Slot = slot, Outcome = "UnknownProfile",
                Detail = "the structural producer has no profile '" + profile + "'" };
        // Ordinal-sorted diagnostics are filled by the Run and snapshotted into whichever proposal
        // ends the build.
        var diag = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Declared outside the try so the catch clauses can read how far the run got; it is still
        // null if a failure comes from BindSlot.
        Run run = null;
        try
        {
            // Entering the phase can raise StopException, which the last catch reports as
            // Interrupted.
            b.Enter(StagePhase.Factory);
            var bound = LooseTwoProducer.BindSlot(adapted, slot, view, profile, b,
                out var bindOutcome, out var bindDetail);
            // Binding has three results: a rebound request replaces the input, null with an
            // outcome refuses the slot, and null with no outcome keeps the request as given.
            if (bound is not null)
                adapted = bound;
            else if (bindOutcome is not null)
                return new StructuralProposal { Slot = slot, Outcome = bindOutcome, Detail = bindDetail };
            run = new Run(adapted, context, slot, b, diag, profile)
            {
                Seed = clearanceSeed, Capture = capture, View = view, NewFamilies = newFamilies,
                RegionRoles = regionRoles, RegionSplitAcross = regionSplit, RegionSideEntry = regionSideEntry,
                RegionLadderRoles = regionLadderRoles, RegionLanes = regionLanes, LanePool = lanePool,
                ReturnScreen = returnScreen, CaptureHeld = captureHeld, HeldBefore = heldAtReturns,
                EntrySide = entrySide, ForcedBends = forcedBends, LaneSides = laneSides,
                DecisionBends = decisionBends, BranchBends = branchBends, SpanBound = spanBound,
                SpanBoundShadow = spanBoundShadow, SolveMemo = solveMemo,
                MergeArrival = mergeArrival, ReturnAround = returnAround, CrossLaneJogs = crossLaneJogs,
                ReturnJoin = returnJoin, SharedStretches = sharedStretches,
                SidewaysTail = sidewaysTail, ForwardAroundOn = forwardAround, Honour = honour,
            };
            // Go produces the proposal; the lines that follow copy the counters the Run gathered
            // during it onto that proposal.
            var result = run.Go();
            if (run.HeldAtReturns is { } held) result.HeldAtReturns = held;
            result.MergedArrivals = run.MergedArrivals;
            result.AroundReturns = [.. run.AroundReturns()];
            result.ReturnJoins = run.ReturnJoins();
            result.SharedStretches = run.SharedStretchCount();
            result.OffsetSpines = run.OffsetSpineCount();
            result.SidewaysTails = run.SidewaysTailCount();
            result.SpanBoundExceededAt = run.SpanBoundExceededAt;
            result.OrderingShaped = run.OrderingShaped;
            result.OrderingTaken = run.OrderingTakenTurns;
            layout = run.Captured;
            return result;
        }
        catch (Failure f) when (run is { CountOnly: true })
        {
            // Join alternatives are reported only by place 0; every other place reports zero.
            int inPlaceCount = slot.Place == 0 ? run.JoinAlternatives : 0;
            // Sink-row alternatives are reported only when the survey of the normal rows was
            // counted; otherwise the count is zero and the detail says the failure came before any
            // sink row.
            bool normalRowsCertified = run.CountedInSurvey;
            return new StructuralProposal
            {
                Slot = slot, Duplicate = true, Counted = true, Diagnostics = diag.ToImmutableSortedDictionary(StringComparer.Ordinal),
                PlaceAlternatives = inPlaceCount,
                SinkRowAlternatives = normalRowsCertified ? run.SinkRowAlternatives : 0,
                Detail = "the normal joint choice of laned-roles/1"
                    + " (every family decision's normal assignment, every eligible sink at its normal row) is"
                    + " not a new choice; place " + Inv.S(slot.Place) + (normalRowsCertified
                        ? " counts " + Inv.S(run.SinkRowAlternatives) + " sink-row choice(s) of its own beyond it, "
                          + $"and its survey of the normal rows then ends {f.Outcome} ({f.Message})"
                        : $" ends {f.Outcome} before any sink row ({f.Message}), so every one of its own "
                          + "sink-row choices would, and none is built")
                    + (inPlaceCount > 0
                        ? "; its " + Inv.S(inPlaceCount) + " join alternative(s) count their own"
                        : ""),
            };
        }
        catch (Failure f)
        {
            // A plain rejection keeps as much of the Run's state as exists; each field falls back
            // to zero, empty, false or −1 when the failure came before the Run was built.
            var rejected = new StructuralProposal
            {
                Slot = slot, Outcome = f.Outcome, Detail = f.Message,
                Diagnostics = diag.ToImmutableSortedDictionary(StringComparer.Ordinal),
                RefusedInArrangement = run is not null && !run.Arranged,
                PlaceAlternatives = slot.Place == 0 && run is { } r0 ? r0.JoinAlternatives : 0,
                SinkRowAlternatives = run?.SinkRowAlternatives ?? 0,
                SinkRowDomains = run?.SinkRowDomains ?? System.Collections.Immutable.ImmutableArray<int>.Empty,
                RegionRoleHeld = run?.RegionRoleHeld ?? -1,
                RegionSeen = run?.RegionSeenBeforeArranged,
            };
            rejected.HeldAtReturns = run?.HeldAtReturns;
            rejected.SpanBoundExceededAt = run?.SpanBoundExceededAt;
            rejected.OrderingShaped = run?.OrderingShaped ?? false;
            rejected.OrderingTaken = run?.OrderingTakenTurns ?? System.Collections.Immutable.ImmutableArray<int>.Empty;
            return rejected;
        }
        catch (Run.Counted eof)
        {
            // Run.Counted ends a counting run normally and carries its place and sink-row
            // alternative counts; as above, only place 0 reports places.
            int inPlaceCount = slot.Place == 0 ? eof.Places : 0;
            return new StructuralProposal
            {
                Slot = slot, Duplicate = true, Counted = true, Diagnostics = diag.ToImmutableSortedDictionary(StringComparer.Ordinal),
                SinkRowAlternatives = eof.Alternatives, PlaceAlternatives = inPlaceCount,
                Detail = "the normal joint choice of laned-roles/1"
                    + " (every family decision's normal assignment, every eligible sink at its normal row) is"
                    + " not a new choice; place " + Inv.S(slot.Place) + " counts " + Inv.S(eof.Alternatives) + " sink-row choice(s) of its own beyond it"
                    + (inPlaceCount > 0
                        ? "; its " + Inv.S(inPlaceCount) + " place alternative(s) count their own"
                        : ""),
            };
        }
        catch (StageBudget.StopException eStop)
        {
            // A budget stop reports the phase and the stop reason, along with the diagnostics
            // gathered so far, but none of the Run's tallies.
            return new StructuralProposal { Slot = slot, Outcome = "Interrupted",
                Detail = eStop.Phase + " " + eStop.Stop, Diagnostics = diag.ToImmutableSortedDictionary(StringComparer.Ordinal) };
        }
    }

    /// <summary>
    /// With an InterveningTarget licence the result is Bottom whatever the facing side, so Right or
    /// Left both become Bottom; with any other kind, facing comes back unchanged.
    /// </summary>
    private static Side CertifiedSide(BendLicence licence, Side facing)
    {
        // Only an intervening-target licence widens the side to the flow side; every other kind of
        // licence keeps the facing side.
        if (licence.Kind != BendLicenceKind.InterveningTarget) return facing;
        return Side.Bottom;
    }
}
