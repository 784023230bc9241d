using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Torsavan.Layout;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The structural producer: choice counts for incoming distributions and
/// the per-target incoming sets offered to the construction.
/// </summary>
public static partial class StructuralProducer
{
    public const string Profile = "link-compact-lanes/1";

    public const string ProfileV2 = "link-compact-lanes/2";

    public const int PlaceAlternativeLimit = 6;

    public const int PlaceSurveyLimit = 4096;

    private const int SingleJunctionCapacity = 3;

    public const int RegionArrangement = int.MaxValue;
    public const string RegionTreeRule = "region-tree/1";

    public const string RegionFamily = "staggered-regions/1";

    public const string RegionFanInRule = "region-fan-in/1";

    public const string RegionSideStepRule = "region-side-step/1";

    public const string RegionReturnCorridorRule = "region-return-corridor/1";

    public const string RegionSpanBoundRule = "region-span-bound/1";

    internal const int RegionChainDomain = 5;

    public const int RegionFanInEntries = 3;

    public const string RegionOrderRule = "region-order/1";

    public const string RegionRolesRule = "region-roles/1";

    public const string RegionReturnSidesRule = "region-return-sides/1";

    internal const int RegionRoleDomain = 4;

    public const string RegionSplitAcrossRule = "region-split-across/1";

    public const int RegionSplitFirstValue = 4;

    public const int RegionSplitValues = 2;

    public const string RegionRefusalScopeRule = "region-refusal-scope/1";

    public const string RegionSideEntryRule = "region-side-entry/1";

    public const string RegionLadderRolesRule = "region-ladder-roles/1";

    public const string RegionReturnPairsRule = "region-return-pairs/1";
    internal const int PairPlaces = 3;

    public const string RegionLanesRule = "region-lanes/1";

    public const string CrossLaneLinkTooShort = "CrossLaneLinkTooShort";

    public const string OrderingRowsNote = "ordering-constraints/1 rows";

    /// <summary>Row conflict count note (rule row conflicts, reported beside rows).</summary>
    public const string OrderingConflictsNote = "ordering-constraints/1 conflicts";

    /// <summary>Which side's port an arriving forward edge meets at the
    /// target, by site.</summary>
    internal static Side IncomingSiteSide(int site) => site switch
    {
        0 => Side.Left,
        1 => Side.Right,
        2 => Side.Top,
        _ => Side.Bottom,
    };

    /// <summary>Each site's supported value entries in ascending order.
    /// Laned: only site 0 with more than one member, supporting value 0.
    /// Otherwise site 3 supports no values and site 0 supports value 0;
    /// other single-member sites support 0 and 1, other multi-member sites
    /// 1..m.
    /// </summary>
    public static int[] IncomingSupportedValues(int site, int members, bool laned = false)
    {
        if (laned)
        {
            return site == 0 && members > 1
                ? [0]
                : Array.Empty<int>();
        }

        if (site == 3)
        {
            return [];
        }

        // Sites 0 and 3 are fixed regardless of size; only sites 1 and 2 grow with the member
        // count.
        return members == 1
            ? site == 0 ? [0] : [0, 1]
            : site == 0 ? [0] : Enumerable.Range(1, members).ToArray();
    }

    /// <summary>Domain size of one greedy step at a site with the given
    /// tally: a single member has two values at sites 1 and 2 and one
    /// elsewhere; more members have one value more than members.</summary>
    public static int IncomingValueDomain(int site, int members) =>
        members == 1
            ? site is 1 or 2 ? members + 1 : members
            : members + 1;

    /// <summary>The exact choice counts over the given site sizes, in
    /// big-integer arithmetic whose work is charged to <paramref name="step"/>.
    /// Laned counts take no declared terms and a single scene orbit.</summary>
    public static IncomingChoiceCount IncomingChoiceCounts(
        System.Collections.Generic.IReadOnlyList<int> sizes, bool laned, Action? step)
    {
        BigInteger declared = BigInteger.One;
        BigInteger semantic = BigInteger.One;
        int district = 0;
        foreach (int members in sizes)
        {
            // One step per site, charged even for an empty site, so the budget grows with the
            // number of sites as well as with their sizes.
            step?.Invoke();
            district += members;
            semantic = CountTimes(semantic, GeneratedCount(SemanticTerms, members, step), step);
            // Declared stays one when laned, so the final semantic-minus-declared difference is
            // semantic minus one.
            if (!laned)
            {
                declared = CountTimes(declared, GeneratedCount(DeclaredTerms, members, step), step);
            }
        }

        // District is the total member count over all sites, so with sizes 2 and 3 the tuples are
        // 4^5 = 1024 and, unlaned, the orbits are 3^5 = 243.
        BigInteger naturalTuples = CountPower(4, district, step);
        // Laned counts keep one scene orbit, so the orbit difference becomes naturalTuples minus
        // one.
        BigInteger sceneOrbits = laned ? BigInteger.One : CountPower(3, district, step);
        return new(
            declared,
            semantic,
            naturalTuples,
            sceneOrbits,
            CountMinus(naturalTuples, sceneOrbits, step),
            CountMinus(semantic, declared, step));
    }

    /// <summary>Sums, over the terms whose J does not exceed n,
    /// C * n * (n-1) * ... * (n-J+1) * A^(n-J).</summary>
    private static BigInteger GeneratedCount(ChoiceTerm[] terms, int n, Action? step)
    {
        BigInteger count = BigInteger.Zero;
        foreach (ChoiceTerm term in terms)
        {
            step?.Invoke();
            // Terms needing more distinct members than the site has contribute nothing, so a
            // single member only picks up terms with J of 0 or 1.
            if (n < term.J)
            {
                continue;
            }

            // Falling factorial n*(n-1)*...*(n-J+1) scaled by C; with C=2, J=2, A=3, n=4 the term
            // is 2*4*3*3^2 = 216.
            var allocations = new BigInteger(term.C);
            for (int i = 0; i < term.J; i++)
            {
                allocations = CountTimes(allocations, n - i, step);
            }

            count = CountPlus(
                count,
                CountTimes(allocations, CountPower(term.A, n - term.J, step), step),
                step);
        }

        return count;
    }

    /// <summary>
    /// Words in the magnitude, plus one, so zero and values under 64 bits still cost one word; a
    /// 65-bit value counts as two.
    /// </summary>
    private static long CountWords(BigInteger v) => 1L + v.GetBitLength() / 64;

    private static void CountCharge(Action? step, long n)
    {
        if (step == null)
        {
            return;
        }

        for (long ignored = 0; ignored < n; ignored++)
        {
            step();
        }
    }

    private static BigInteger CountTimes(BigInteger a, BigInteger b, Action? step)
    {
        // A multiply costs the product of the operand word counts, so two 2-word operands charge 4
        // steps before the product is formed.
        CountCharge(step, (CountWords(a) * CountWords(b)));
        return a * b;
    }

    private static BigInteger CountPlus(BigInteger a, BigInteger b, Action? step)
    {
        CountCharge(step, Math.Max(CountWords(a), CountWords(b)));
        return a + b;
    }

    private static BigInteger CountMinus(BigInteger a, BigInteger b, Action? step)
    {
        CountCharge(step, Math.Max(CountWords(a), CountWords(b)));
        return a - b;
    }

    /// <summary>
    /// Repeated multiplication keeps the charge proportional to the exponent: 3^4 takes four steps
    /// of one word each; e of 0 yields one and charges nothing.
    /// </summary>
    private static BigInteger CountPower(int a, int e, Action? step)
    {
        var value = BigInteger.One;
        for (int i = 0; i < e; i++)
        {
            value = CountTimes(value, a, step);
        }

        return value;
    }

    /// <summary>Charges a sort of n items: n times the bit length of n
    /// steps.</summary>
    private static void SortCharge(Action? step, int n)
    {
        if (step == null)
        {
            return;
        }

        // Depth ends as the bit length of n: n of 5 gives depth 3 and 15 steps; n of 0 or 1 still
        // charges depth 1, and the cap of 31 keeps the shift inside an int.
        var depth = 1;
        while (1 << depth <= n && depth < 31)
        {
            depth++;
        }

        // The long cast keeps n times depth from overflowing int for large n.
        for (long i = 0; i < (long)n * depth; i++)
        {
            step();
        }
    }

    /// <summary>The incoming sets: for each target with at least two
    /// arriving forward edges, those edges ordered by edge id; targets
    /// ordered by node id.</summary>
    internal static List<(NodeId Target, ImmutableArray<EdgeId> Edges)> IncomingParticipants(
        DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns, Action? step)
    {
        var byTo = new Dictionary<NodeId, List<EdgeId>>();
        foreach (EdgeSpec e in req.Edges)
        {
            step?.Invoke();
            // Return edges are excluded before grouping, so only forward arrivals count toward the
            // two-edge threshold.
            if (!returns.Contains(e.Id))
            {
                if (!byTo.TryGetValue(e.To, out List<EdgeId>? forward))
                {
                    byTo[e.To] = forward = [];
                }

                forward.Add(e.Id);
            }
        }

        // Charged once up front for the node ordering, independent of how many targets qualify.
        SortCharge(step, req.Nodes.Length);
        var list = new List<(NodeId Target, ImmutableArray<EdgeId> Edges)>();
        foreach (NodeSpec n in req.Nodes.OrderBy(n => n.Id, NodeId.Ordinal))
        {
            step?.Invoke();
            // Targets with a single forward arrival are dropped; the dictionary only holds targets
            // that have at least one.
            if (byTo.TryGetValue(n.Id, out List<EdgeId>? edges) && edges.Count >= 2)
            {
                SortCharge(step, edges.Count);
                // Sorting by ordinal edge id makes each set's order independent of request edge
                // order.
                list.Add((n.Id, ImmutableCollectionsMarshal.AsImmutableArray(edges.OrderBy(e => e, EdgeId.Ordinal).ToArray())));
            }
        }

        return list;
    }

    /// <summary>The incoming sets the construction offers from the
    /// request's incoming sets (<see cref="IncomingParticipants"/>). A set
    /// is not offered when one of its edges is a forward decision branch,
    /// or when, in a laned request, two of its edges leave the same lane
    /// other than the target's. The note lists the targets not offered, or
    /// is null when all are.
    /// </summary>
    internal static (List<(NodeId Target, System.Collections.Immutable.ImmutableArray<EdgeId> Edges)> Offered,
        string? LimitNote) OfferedIncoming(DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns, Action? step)
    {
        List<(NodeId Target, ImmutableArray<EdgeId> Edges)> all = IncomingParticipants(req, returns, step);
        var offered = new List<(NodeId, System.Collections.Immutable.ImmutableArray<EdgeId>)>();
        var excluded = new List<string>();
        var laneAt = new Dictionary<LaneId, int>();
        int LaneOf(NodeId id)
        {
            LaneId? l = req.Node(id).Lane;
            // Nodes without a lane map to -1, so two laneless sources into a laned target share
            // the key -1 and trip the same-lane rule.
            return l is null ? -1 : laneAt[l];
        }

        // Lane indices follow request order; LaneOf is only used after this loop fills the map.
        for (var i = 0; i < req.Lanes.Length; i++)
        {
            step?.Invoke();
            laneAt[req.Lanes[i].Id] = i;
        }

        foreach ((NodeId Target, System.Collections.Immutable.ImmutableArray<EdgeId> Edges) in all)
        {
            string? dependence = null;
            var forwardLane = new Dictionary<int, EdgeId>();
            int targetLane = LaneOf(Target);
            foreach (EdgeId ei in Edges)
            {
                step?.Invoke();
                // Only the first reason found is kept per target, so the note names one cause per
                // excluded target.
                if (dependence is not null)
                {
                    break;
                }

                EdgeSpec e = req.Edge(ei);
                int l = LaneOf(e.From);
                if (req.Node(e.From).Kind == ShapeKind.Decision)
                {
                    dependence = ei.Value + " is a forward decision branch";
                }
                else if (req.Lanes.Length > 0 && l != targetLane && !forwardLane.TryAdd(l, ei))
                {
                    dependence = forwardLane[l].Value + " and " + ei.Value
                        + " both leave lane " + req.Lanes[l].Id.Value
                        + ", which the laned bank gives one member's track";
                }
            }

            if (dependence is null)
            {
                offered.Add((Target, Edges));
            }
            else
            {
                // Exclusions keep the node-id order of the incoming sets, so the note's list is in
                // that order.
                excluded.Add(Target.Value + ": " + dependence);
            }
        }

        return (
            offered,
            excluded.Count == 0
                ? null
                : "incoming-groups/2 not offered at " + Inv.S(excluded.Count) + " target(s)"
                  + " (IncomingConstructionUnsupported): "
                  + string.Join("; ", excluded)
                  + "; a limit of this construction projection,"
                  + " not evaluated geometrically and not a claim that no layout exists");
    }
}
