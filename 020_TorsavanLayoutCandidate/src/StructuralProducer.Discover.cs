/*
 * Builds and counts structural arrangement offers for a layout request. RoleOffers pins each
 * eligible decision's one or two outgoing non-return edges to distinct sides. TreeWaves lists
 * split, fan-in and role offers in that order, and TreeWaveNames and Discover rebuild the same
 * three lists, so an entry's Choice index finds the same offer each time. Discover numbers offer
 * names after the arrangement order's offered entries, then counts laned placements, lane role
 * vectors, fork roots and incoming targets into one NewFamilyOffers. Each enumerated item calls
 * the budget's Step, so a long enumeration can be stopped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    /// <summary>
    /// Gives 3 offers for a decision with one eligible edge and 3 × 2 = 6 for two, since the second
    /// side must differ from the first. A decision is skipped when it is three-way, has zero or
    /// more than two outgoing non-return edges, has any licensed edge, or sends two edges to the
    /// same target.
    /// </summary>
    private static List<RoleOffer> RoleOffers(DomainRequest req, ISet<EdgeId> returns, Action step, ImmutableArray<BendLicence> licences)
    {
        var offers = new List<RoleOffer>();
        // A request with lanes gets no role offers here, only an empty list.
        if (req.Lanes.Length > 0)
        {
            return offers;
        }

        var licensed = new HashSet<EdgeId>();
        // A default ImmutableArray cannot be enumerated, so an unset licence array is treated as
        // having no licensed branches.
        if (!licences.IsDefault)
        {
            foreach (BendLicence licence in licences)
            {
                licensed.UnionWith(licence.Branches);
            }
        }

        HashSet<NodeId> threeWay = ThreeWayDecisions(req, returns, step).ToHashSet();
        Side[] sides = [Side.Bottom, Side.Right, Side.Left];

        foreach (NodeId decision in req.Nodes.Where(n => n.Kind == ShapeKind.Decision).Select(n => n.Id))
        {
            step?.Invoke();
            if (threeWay.Contains(decision))
            {
                continue;
            }

            // Ordinal ordering keeps outgoing[0] and outgoing[1] the same on every call, so offer
            // indices stay stable between separate enumerations.
            List<EdgeSpec> outgoing = req.Edges
                .Where(e => e.From.Equals(decision) && !returns.Contains(e.Id))
                .OrderBy(e => e.Id, EdgeId.Ordinal)
                .ToList();
            if (outgoing.Count > 2 || outgoing.Count == 0)
            {
                continue;
            }
            if (outgoing.Any(e => licensed.Contains(e.Id)))
            {
                continue;
            }
            // Two edges to one target are skipped, because a count of distinct targets below the
            // edge count shows a shared target.
            if (outgoing.Select(e => e.To).Distinct().Count() != outgoing.Count)
            {
                continue;
            }

            // For two edges the pairs come out as (Bottom, Right), (Bottom, Left), (Right,
            // Bottom), (Right, Left), (Left, Bottom), (Left, Right).
            foreach (Side first in sides)
            {
                if (outgoing.Count == 1)
                {
                    offers.Add(new RoleOffer(decision, [(outgoing[0].Id, first)]));
                    continue;
                }
                foreach (Side second in sides)
                {
                    if (second != first)
                    {
                        offers.Add(new RoleOffer(decision, [(outgoing[0].Id, first), (outgoing[1].Id, second)]));
                    }
                }
            }
        }
        return offers;
    }

    /// <summary>
    /// Appends one entry per offer, with Choice set to the offer's index in its own list. Other
    /// methods rely on this to look the offer up again in a rebuilt list.
    /// </summary>
    private static void TreeWaves(DomainRequest req, ISet<EdgeId> returns, Action step, AdmittedContext context, ImmutableArray<BendLicence> licences, List<ArrangementEntry> list)
    {
        List<SplitOffer> splits = SplitOffers(req, returns, step, context, licences);
        for (int index = 0; index < splits.Count; index++)
        {
            list.Add(new ArrangementEntry(ArrangementKind.Split, splits[index].Decision, index, null));
        }

        List<FanInOffer> fanIns = FanInOffers(req, returns, step, licences, null);
        for (int index = 0; index < fanIns.Count; index++)
        {
            list.Add(new ArrangementEntry(ArrangementKind.FanIn, fanIns[index].Target, index, null));
        }

        List<RoleOffer> roles = RoleOffers(req, returns, step, licences);
        for (int index = 0; index < roles.Count; index++)
        {
            list.Add(new ArrangementEntry(ArrangementKind.Role, roles[index].Decision, index, null));
        }
    }

    /// <summary>
    /// Names each tail entry of the arrangement order by finding its Choice in freshly built split,
    /// fan-in or role lists. This works only because those lists come out the same as when the
    /// order was built. Each name sits at offset plus its position in the tail.
    /// </summary>
    public static List<(int, string)> TreeWaveNames(AdaptedRequest adapted, AdmittedContext context)
    {
        ArgumentNullException.ThrowIfNull(adapted);
        ArgumentNullException.ThrowIfNull(context);

        DomainRequest req = adapted.Request;
        HashSet<EdgeId> returns = req.Analysis?.Returns.Select(r => r.Edge).ToHashSet() ?? new HashSet<EdgeId>();
        // A no-op step is passed because this path runs with no budget.
        ImmutableArray<BendLicence> licences = Licences(adapted, context, () => { });

        List<ArrangementEntry> order = ArrangementOrder(req, returns, null, SpaceBent(req, licences), null, context, licences, true);
        // At most four non-tail entries come before the tail; with six of them the offset is 4, so
        // the first tail entry is named at index 4.
        int offset = Math.Min(order.Count(e => !Tail(e.Kind)), 4);
        List<ArrangementEntry> tail = order.Where(e => Tail(e.Kind)).ToList();

        List<SplitOffer> splits = SplitOffers(req, returns, null, context, licences);
        List<FanInOffer> fanIns = FanInOffers(req, returns, null, licences, null);
        List<RoleOffer> roles = RoleOffers(req, returns, null, licences);

        var names = new List<(int, string)>();
        for (int index = 0; index < tail.Count; index++)
        {
            if (tail[index].Kind == ArrangementKind.Split)
            {
                names.Add((offset + index, splits[tail[index].Choice].Name));
            }
            else if (tail[index].Kind == ArrangementKind.FanIn)
            {
                names.Add((offset + index, fanIns[tail[index].Choice].Name));
            }
            else if (tail[index].Kind == ArrangementKind.Role)
            {
                names.Add((offset + index, roles[tail[index].Choice].Name));
            }
        }
        return names;
    }

    /// <summary>
    /// Enters the factory phase before discovery. A budget stop or a Failure, including the
    /// placement overflow raised in Discover, turns into a null result instead of an exception.
    /// </summary>
    public static NewFamilyOffers DiscoverNewFamilies(AdaptedRequest adapted, AdmittedContext context, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(adapted);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(b);
        try
        {
            b.Enter(StagePhase.Factory);
            return Discover(adapted, context, b);
        }
        catch (StageBudget.StopException)
        {
            return null;
        }
        catch (Failure)
        {
            return null;
        }
    }

    private static NewFamilyOffers Discover(AdaptedRequest adapted, AdmittedContext context, StageBudget b)
    {
        DomainRequest req = adapted.Request;

        // Every enumeration below charges the same budget through this local function.
        void Step() => b.Step();

        HashSet<EdgeId> returns = req.Analysis?.Returns.Select(r => r.Edge).ToHashSet() ?? new HashSet<EdgeId>();
        ImmutableArray<BendLicence> licences = Licences(adapted, context, Step);
        // New names are numbered from the count of entries the arrangement order already offers.
        int offset = Offered(ArrangementOrder(req, returns, Step, SpaceBent(req, licences), null, context, licences, false));

        var fanInSides = new List<(NodeId, Side, int)>();
        List<SplitOffer> splits = SplitOffers(req, returns, Step, context, licences);
        List<FanInOffer> fanIns = FanInOffers(req, returns, Step, licences, fanInSides);
        List<RoleOffer> roles = RoleOffers(req, returns, Step, licences);

        var names = new List<(int, string)>();
        // Names run on consecutively across all three lists: with offset 3, two splits and one
        // fan-in, they get 3, 4 and 5.
        foreach (SplitOffer split in splits)
        {
            Step();
            names.Add((offset + names.Count, split.Name));
        }
        foreach (FanInOffer fanIn in fanIns)
        {
            Step();
            names.Add((offset + names.Count, fanIn.Name));
        }
        foreach (RoleOffer role in roles)
        {
            Step();
            names.Add((offset + names.Count, role.Name));
        }

        PlacementFamily placement = LanedPlacement(req, returns, Step, licences);
        long placements = placement?.Count ?? 0L;
        // Placements must fit in the index range left after the offset and the named offers;
        // beyond that a Failure is thrown.
        if (placements > RegionArrangement - offset - names.Count)
        {
            throw new Failure("PlacementCombinationsBeyondIndex", "laned placement offers " + placements + " role combinations, beyond the arrangement index");
        }
        // This loop only charges one budget step per placement.
        for (long index = 0L; index < placements; index++)
        {
            Step();
        }

        RoleDomain laneRoles = LanedRolesTwo(req, returns, Step, licences, placement);
        if (laneRoles != null)
        {
            foreach (NodeId decision in laneRoles.Family.Decisions)
            {
                Step();
            }
        }
        // Role data is reported only when the lane role domain exists and marks itself offered.
        bool rolesOffered = laneRoles != null && laneRoles.Offered;

        var (forkRoots, forkUnsupported) = OfferedForkRoots(req, returns, Step);
        foreach (var forkRoot in forkRoots)
        {
            Step();
        }

        var (incoming, incomingUnsupported) = OfferedIncoming(req, returns, Step);
        foreach (var target in incoming)
        {
            Step();
        }

        List<string> overCapacity = ForkRootsOverCapacity(req, forkRoots, incoming, Step);
        // Incoming choices count as laned only when the request has lanes and at least one
        // incoming target.
        bool laned = req.Lanes.Length > 0 && incoming.Count > 0;

        ImmutableArray<bool> proofCovered = ImmutableArray<bool>.Empty;
        // ProofCovered stays empty unless some fork root is over capacity; otherwise it holds one
        // flag per name, in name order.
        if (overCapacity.Count > 0)
        {
            var over = new HashSet<string>(StringComparer.Ordinal);
            foreach (string root in overCapacity)
            {
                Step();
                over.Add(root);
            }

            // An offer is covered when any of its edges starts at a node whose id value is in the
            // over-capacity set.
            bool Covered(IEnumerable<EdgeId> edges) =>
                edges.Any(edge => req.Edges.Any(spec => spec.Id.Equals(edge) && over.Contains(spec.From.Value)));

            // MoveToImmutable needs the count to equal the capacity, which holds because one flag
            // is added per split, fan-in and role, matching names.Count.
            ImmutableArray<bool>.Builder covered = ImmutableArray.CreateBuilder<bool>(names.Count);
            foreach (SplitOffer split in splits)
            {
                covered.Add(Covered(split.Members.Select(m => m.Edge).Concat(split.Others.Select(m => m.Edge))));
            }
            foreach (FanInOffer fanIn in fanIns)
            {
                covered.Add(Covered(fanIn.Members.Select(m => m.Edge)));
            }
            foreach (RoleOffer role in roles)
            {
                covered.Add(Covered(role.Roles.Select(x => x.Item1)));
            }
            proofCovered = covered.MoveToImmutable();
        }

        IncomingChoiceCount incomingCounts = incoming.Count != 0
            ? IncomingChoiceCounts([.. incoming.Select(p => p.Item2.Length)], laned, Step)
            : null;

        // The joint count is one less than 2^forkRoots × (declared + 1); with 2 fork roots and 3
        // declared choices that is 4 × 4 − 1 = 15. It is zero when there are no incoming targets.
        BigInteger incomingJoint = incomingCounts is null
            ? BigInteger.Zero
            : CountMinus(CountTimes(CountPower(2, forkRoots.Count, Step), CountPlus(incomingCounts.Declared, BigInteger.One, Step), Step), BigInteger.One, Step);

        BigInteger? roleVectors = null;
        if (rolesOffered)
        {
            // The number of role vectors is the product of the per-decision counts, e.g. counts
            // [2, 3] give 6.
            BigInteger product = BigInteger.One;
            foreach (int count in laneRoles.Counts)
            {
                product = CountTimes(product, count, Step);
            }
            roleVectors = product;
        }

        // Fork vectors are reported only with fork roots and no incoming targets, as 2^n − 1, so 3
        // roots give 7.
        BigInteger? forkVectors = forkRoots.Count <= 0 || incoming.Count != 0
            ? null
            : CountMinus(CountPower(2, forkRoots.Count, Step), BigInteger.One, Step);

        return new NewFamilyOffers(offset, names, fanInSides.Select(h => (h.Item1.Value, h.Item2.ToString(), h.Item3)).ToList())
        {
            Placements = (int)placements,
            PlacementName = placement == null ? null : new Func<long, string>(placement.Name),
            PlacementSinks = placement != null ? [.. placement.Sinks.Select(s => s.Value)] : [],
            RoleCounts = rolesOffered ? laneRoles.Counts : ImmutableArray<int>.Empty,
            RoleName = rolesOffered ? new Func<OrdinalVector, string>(laneRoles.Family.NameOf) : null,
            RoleSinks = rolesOffered ? [.. laneRoles.Family.Sinks.Select(s => s.Value)] : [],
            RoleReport = laneRoles?.Report,
            RoleVectors = roleVectors,
            ForkRoots = [.. forkRoots.Select(f => f.Item1.Value)],
            ForkUnsupported = forkUnsupported,
            ForkOverCapacity = overCapacity,
            ProofCovered = proofCovered,
            ForkVectors = forkVectors,
            IncomingTargets = [.. incoming.Select(p => p.Item1.Value)],
            IncomingSizes = [.. incoming.Select(p => p.Item2.Length)],
            IncomingLaned = laned,
            IncomingCounts = incomingCounts,
            IncomingJoint = incomingJoint,
            IncomingEdges = incoming.Sum(p => p.Item2.Length),
            IncomingUnsupported = incomingUnsupported,
        };
    }

    /// <summary>
    /// Looks the node up in the request and returns the position of its lane among the request's
    /// lanes.
    /// </summary>
    private static int LaneIndexOf(DomainRequest req, NodeId n)
    {
        return req.LaneIndex(req.Node(n).Lane);
    }
}
