/*
 * Finds the decision nodes that form multiway splits, gives each of their branches a mask of
 * admissible sites, and decodes a flat integer vector into per-decision site and tree-topology
 * choices. Discovery scans the request's nodes and edges with return edges set aside, orders the
 * chosen decisions by forward depth, and records branch masks and cross-lane flags in one flat
 * sequence across all decisions. Parse reads site coordinates against that same sequence, then one
 * topology block per occupied site. TopologyDomains fixes the length and per-coordinate range of
 * each topology block, and both NextTopology and Parse follow it. Work is charged to a shared
 * StageBudget as it goes, and Discover turns the budget's StopException into a null result.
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

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The domain of the modeled decisions in the multiway-split/1 space.
///
/// A vector holds its level, then a site for every non-return branch of every decision,
/// and then, per decision, the topology of each site that holds two or more branches:
///
/// <code>
/// [ level ]
/// [ site(d, b) ] for each non-return edge b of d, in ordinal order
/// [ topology(d, s) ] for each occupied site s, in site order End, Right, Left
/// [ order(d, s) ] the topology's Lehmer code and continuation bits
/// </code>
///
/// Level 0 admits only the canonical topology. A branch that goes to another lane
/// must have its site to itself. A decision whose branches do not fit the projection
/// is reported, not offered.
/// </summary>
public static class MultiwayDomain
{
    /// <summary>
    /// Site numbers serve both as coordinate values in a vector and as bit positions in a site
    /// mask, so a mask of 7 admits all three sites. Parse visits sites in this numeric order, which
    /// fixes the order of topology blocks.
    /// </summary>
    public const int FlowEnd = 0, RightSite = 1, LeftSite = 2;

    /// <summary>The plan side of a site.</summary>
    public static Side SideOf(int site) => site switch
    {
        FlowEnd => Side.Bottom,
        RightSite => Side.Right,
        _ => Side.Left,
    };

    /// <summary>
    /// Maps back only Bottom, Right and Left; any other side gives -1, which discovery treats as an
    /// authored flow-start source and turns into mask 0 with a defect.
    /// </summary>
    public static int SiteOf(Side side) => side switch
    {
        Side.Bottom => FlowEnd,
        Side.Right => RightSite,
        Side.Left => LeftSite,
        _ => -1,
    };

    /// <summary>The discovery, or null when the budget stops it.</summary>
    public static MultiwayDiscovery Discover(DomainRequest req, StageBudget b, bool sharedStretches = false)
    {
        // Both arguments are checked before any budget work is charged.
        ArgumentNullException.ThrowIfNull(req);
        ArgumentNullException.ThrowIfNull(b);
        // A StopException raised anywhere inside, including in a restarted discovery, surfaces as
        // null; other exceptions propagate.
        try { return Discovered(req, b, sharedStretches); } catch (StageBudget.StopException) { return null; }
    }

    /// <summary>
    /// Lets a budget stop propagate to the caller, and starts with no excluded shared-stretch
    /// decisions.
    /// </summary>
    internal static MultiwayDiscovery Discovered(DomainRequest req, StageBudget b, bool sharedStretches = false) =>
        Discovered(req, b, sharedStretches, null);

    /// <summary>
    /// The left set holds shared-stretch candidates already found to have a defect; a restart
    /// passes it back in so they are not picked again.
    /// </summary>
    private static MultiwayDiscovery Discovered(DomainRequest req, StageBudget b, bool sharedStretches,
        HashSet<NodeId> left)
    {
        // Lane index of a node, used throughout to tell same-lane branches from branches that go
        // to a lower or higher lane.
        int Lane(NodeId n) => req.LaneIndex(req.Node(n).Lane);

        // With no analysis the set is empty, so every edge counts as a forward edge.
        var returns = InputSized.Set<EdgeId>(b, req.Analysis?.Returns.Length ?? 0, "multiway.discovery.returns");
        foreach (var r in req.Analysis?.Returns ?? [])
        {
            b.Step();
            returns.Add(r.Edge);
        }
        // counts holds each decision's non-return out-edges; ret holds how many of those stay in
        // the decision's own lane.
        var counts = InputSized.Map<NodeId, int>(b, req.Nodes.Length, "multiway.discovery.counts");
        var ret = InputSized.Map<NodeId, int>(b, req.Nodes.Length, "multiway.discovery.counts");
        foreach (var e in req.Edges)
        {
            b.Step();
            if (returns.Contains(e.Id) || req.Node(e.From).Kind != ShapeKind.Decision) continue;
            counts[e.From] = counts.GetValueOrDefault(e.From) + 1;
            if (Lane(e.From) == Lane(e.To)) ret[e.From] = ret.GetValueOrDefault(e.From) + 1;
        }
        List<NodeId> decisions = null, shared = null;
        foreach (var n in req.Nodes)
        {
            b.Step();
            var c = counts.GetValueOrDefault(n.Id);
            var r = ret.GetValueOrDefault(n.Id);
            // A decision qualifies with four or more branches, or with exactly three same-lane
            // branches when it touches a loop. For example, three same-lane branches plus one
            // cross-lane branch give c = 4 and qualify. Only when neither holds, and shared
            // stretches are on, can a node with two or more same-lane branches join as a shared
            // decision, unless an earlier pass excluded it.
            if (c >= 4 || (r == 3 && Touched(req, returns, n.Id, b)))
                (decisions ??= InputSized.List<NodeId>(b, req.Nodes.Length, "multiway.discovery.decisions")).Add(n.Id);
            else if (sharedStretches && r >= 2 && (left == null || !left.Contains(n.Id)))
            {
                (decisions ??= InputSized.List<NodeId>(b, req.Nodes.Length, "multiway.discovery.decisions")).Add(n.Id);
                (shared ??= InputSized.List<NodeId>(b, req.Nodes.Length, "multiway.discovery.shared")).Add(n.Id);
            }
        }
        // With no decision the product of zero site counts is 1 and the floor is 0; the incoming
        // and shared fields keep their defaults.
        if (decisions == null)
        {
            return new MultiwayDiscovery
            {
                Decisions = ImmutableArray<NodeId>.Empty,
                Branches = ImmutableArray<ImmutableArray<EdgeId>>.Empty,
                SiteMasks = ImmutableArray<int>.Empty,
                CrossLane = ImmutableArray<bool>.Empty,
                SiteVectors = BigInteger.One,
                Floor = 0,
                OutsideProjection = ImmutableArray<string>.Empty,
            };
        }
        // Decisions are laid out shallowest first, with ties broken by ordinal; Parse reads
        // coordinates in this same order.
        var depth = ForwardDepth(req, returns, b);
        Charge(b, SortSteps(decisions.Count));
        decisions.Sort((x, y) => depth[x] == depth[y] ? NodeId.Ordinal.Compare(x, y) : depth[x].CompareTo(depth[y]));
        var branches = InputSized.Builder<ImmutableArray<EdgeId>>(b, decisions.Count, "multiway.discovery.branches");
        // Masks and cross-lane flags form single flat sequences over every branch of every
        // decision, and Parse walks them with one running offset.
        var siteMasks = InputSized.Builder<int>(b, req.Edges.Length, "multiway.discovery.masks");
        var crossLane = InputSized.Builder<bool>(b, req.Edges.Length, "multiway.discovery.masks");
        var outsideProjection = InputSized.List<string>(b, decisions.Count, "multiway.discovery.outside");
        // Holds the product of the number of admissible sites per branch. For example, four
        // same-lane branches with no hints give 3^4 = 81, and a single mask of 0 makes the product
        // 0.
        var siteVectors = BigInteger.One;
        var floor = 0;
        foreach (var d in decisions)
        {
            // Branches are found by a full edge scan per decision, so this costs decisions times
            // edges in steps.
            var members = InputSized.List<EdgeId>(b, counts.GetValueOrDefault(d), "multiway.discovery.branches");
            foreach (var e in req.Edges)
            {
                b.Step();
                if (e.From.Equals(d) && !returns.Contains(e.Id)) members.Add(e.Id);
            }
            Charge(b, SortSteps(members.Count));
            // Ordinal order is the canonical member order; site coordinates and Lehmer codes both
            // index into it.
            members.Sort(EdgeId.Ordinal);
            branches.Add(ImmutableCollectionsMarshal.AsImmutableArray(members.ToArray()));
            // Adds the branches beyond three, so a five-branch decision adds 2.
            floor += Math.Max(0, members.Count - 3);
            var lane = Lane(d);
            // Only the first defect found for a decision is kept.
            string defect = null;
            int right = 0, left2 = 0;
            EdgeId rightBranch = null, leftBranch = null;
            foreach (var e in members)
            {
                b.Step();
                var x = req.Edge(e);
                var tl = Lane(x.To);
                int mask;
                // A branch to a lower lane can use only the Left site, and one to a higher lane
                // only the Right site. A second branch going the same way is a defect, because a
                // cross-lane branch must have its site to itself. A same-lane branch may use any
                // of the three sites.
                if (tl < lane)
                {
                    left2++;
                    leftBranch ??= e;
                    if (left2 == 2 && defect == null)
                        defect = $"branches {leftBranch.Value} and {e.Value} both need the Left site";
                    mask = 1 << LeftSite;
                }
                else if (tl > lane)
                {
                    right++;
                    rightBranch ??= e;
                    if (right == 2 && defect == null)
                        defect = $"branches {rightBranch.Value} and {e.Value} both need the Right site";
                    mask = 1 << RightSite;
                }
                else mask = (1 << FlowEnd) | (1 << RightSite) | (1 << LeftSite);
                // An authored source side narrows the mask to that one site. For example, a
                // same-lane branch hinted Right goes from 7 to 2, while a lower-lane branch hinted
                // Right gets 4 & 2 = 0 and a defect. When the side has no plan mapping, the hint
                // is ignored.
                if (x.FromSide is { } hinted)
                {
                    var side = PlaceMap.ToPlan(req.Map, hinted);
                    if (side.TryGetValue(out var s))
                    {
                        var site = SiteOf(s);
                        mask = site < 0 ? 0 : mask & (1 << site);
                        if (site < 0 && defect == null)
                            defect = $"MultiwayAuthoredFlowStart: branch {e.Value} authors its source on the plan flow-start side of {d.Value}";
                        else if (mask == 0 && defect == null)
                            defect = $"branch {e.Value} authors a source side its lane does not admit";
                    }
                }
                // The mask is recorded even for a defective decision, which keeps the flat
                // sequence aligned with the branch order.
                siteMasks.Add(mask);
                crossLane.Add(tl != lane);
                siteVectors *= BitOperations.PopCount((uint)mask);
            }
            // Only three-branch decisions are checked for entry from a decision in another lane,
            // and only when no defect was found earlier.
            if (defect == null && members.Count == 3 && EnteredFromAnotherLane(req, returns, d, b)) defect = "entered from another lane";
            // A defective shared-stretch decision is not reported. Instead it is excluded and
            // discovery restarts from scratch, with the budget still charging. Each restart adds a
            // node not yet in the set, so there are at most as many restarts as nodes.
            if (defect != null && shared != null && shared.Contains(d))
            {
                left ??= InputSized.Set<NodeId>(b, req.Nodes.Length, "multiway.discovery.shared");
                left.Add(d);
                return Discovered(req, b, sharedStretches, left);
            }
            // Other defects are reported as the decision's value, a colon and the reason.
            if (defect != null) outsideProjection.Add(d.Value + ": " + defect);
        }
        var incoming = ImmutableArray<int>.Empty;
        // Incoming sizes are computed only when nothing lies outside the projection. They hold the
        // reference count of each offered entry, in the order OfferedIncoming returns them.
        if (outsideProjection.Count == 0)
        {
            var offered = StructuralProducer.OfferedIncoming(req, returns, () => b.Step()).Item1;
            var sizes = InputSized.Builder<int>(b, offered.Count, "multiway.discovery.incoming");
            foreach (var (_, refs) in offered) sizes.Add(refs.Length);
            incoming = sizes.MoveToImmutable();
        }
        var sharedRows = ImmutableArray<NodeId>.Empty;
        if (shared != null)
        {
            var rows = InputSized.Builder<NodeId>(b, shared.Count, "multiway.discovery.shared");
            // Shared rows follow the depth-sorted decision order, not discovery order.
            foreach (var d in decisions)
            {
                b.Step();
                if (shared.Contains(d)) rows.Add(d);
            }
            sharedRows = rows.MoveToImmutable();
        }
        return new MultiwayDiscovery
        {
            Decisions = ImmutableCollectionsMarshal.AsImmutableArray(decisions.ToArray()),
            Branches = branches.MoveToImmutable(),
            SiteMasks = siteMasks.ToImmutable(),
            CrossLane = crossLane.ToImmutable(),
            SiteVectors = siteVectors,
            Floor = floor,
            OutsideProjection = ImmutableCollectionsMarshal.AsImmutableArray(outsideProjection.ToArray()),
            IncomingSizes = incoming,
            IncomingLaned = req.Lanes.Length > 0,
            Shared = sharedRows,
        };
    }

    /// <summary>
    /// A decision is touched by a loop when it is the source or header of a return edge. It is also
    /// touched when the header, the return's source and the decision share one lane, the decision
    /// is reachable from the header, and the return's source is reachable from the decision, all
    /// through same-lane forward edges.
    /// </summary>
    private static bool Touched(DomainRequest req, HashSet<EdgeId> returns, NodeId d, StageBudget b)
    {
        foreach (var r in req.Analysis?.Returns ?? [])
        {
            b.Step();
            var from = req.Edge(r.Edge).From;
            var header = r.Header;
            if (from.Equals(d) || header.Equals(d)) return true;
            var lane = req.LaneIndex(req.Node(from).Lane);
            if (req.LaneIndex(req.Node(header).Lane) == lane
                && req.LaneIndex(req.Node(d).Lane) == lane
                && Reaches(req, returns, header, d, lane, b)
                && Reaches(req, returns, d, from, lane, b)) return true;
        }
        return false;
    }

    /// <summary>
    /// Runs a depth-first search (the list is used as a stack) over non-return edges whose targets
    /// lie in the given lane; the start node itself is not lane-checked. It returns true at once
    /// when from equals to. Each popped node scans every edge.
    /// </summary>
    private static bool Reaches(DomainRequest req, HashSet<EdgeId> returns, NodeId from, NodeId to, int lane, StageBudget b)
    {
        var seen = InputSized.Set<NodeId>(b, req.Nodes.Length, "multiway.discovery.span");
        var queue = InputSized.List<NodeId>(b, req.Nodes.Length, "multiway.discovery.span");
        seen.Add(from);
        queue.Add(from);
        while (queue.Count > 0)
        {
            var node = queue[^1];
            queue.RemoveAt(queue.Count - 1);
            if (node.Equals(to)) return true;
            foreach (var e in req.Edges)
            {
                b.Step();
                if (e.From.Equals(node) && !returns.Contains(e.Id)
                    && req.LaneIndex(req.Node(e.To).Lane) == lane && seen.Add(e.To)) queue.Add(e.To);
            }
        }
        return false;
    }

    /// <summary>
    /// Only non-return edges from decision nodes count; an entry from a non-decision node in
    /// another lane does not.
    /// </summary>
    private static bool EnteredFromAnotherLane(DomainRequest req, HashSet<EdgeId> returns, NodeId d, StageBudget b)
    {
        var lane = req.LaneIndex(req.Node(d).Lane);
        foreach (var e in req.Edges)
        {
            b.Step();
            if (e.To.Equals(d) && !returns.Contains(e.Id)
                && req.Node(e.From).Kind == ShapeKind.Decision
                && req.LaneIndex(req.Node(e.From).Lane) != lane) return true;
        }
        return false;
    }

    /// <summary>
    /// Runs Kahn's topological pass over non-return edges, giving each node its longest-path
    /// distance from a node with no forward in-edges. For example, with A→B, A→C and B→C, the
    /// depths are A 0, B 1, C 2. Nodes on a forward cycle are never dequeued and keep whatever
    /// depth their processed predecessors gave them, or 0.
    /// </summary>
    private static Dictionary<NodeId, int> ForwardDepth(DomainRequest req, HashSet<EdgeId> returns, StageBudget b)
    {
        var indegree = InputSized.Map<NodeId, int>(b, req.Nodes.Length, "multiway.discovery.depth");
        var depth = InputSized.Map<NodeId, int>(b, req.Nodes.Length, "multiway.discovery.depth");
        foreach (var n in req.Nodes)
        {
            b.Step();
            indegree[n.Id] = 0;
            depth[n.Id] = 0;
        }
        foreach (var e in req.Edges)
        {
            b.Step();
            if (!returns.Contains(e.Id)) indegree[e.To]++;
        }
        var queue = InputSized.List<NodeId>(b, req.Nodes.Length, "multiway.discovery.depth");
        foreach (var n in req.Nodes) if (indegree[n.Id] == 0) queue.Add(n.Id);
        for (var i = 0; i < queue.Count; i++)
        {
            var node = queue[i];
            foreach (var e in req.Edges)
            {
                b.Step();
                if (!e.From.Equals(node) || returns.Contains(e.Id)) continue;
                if (depth[node] + 1 > depth[e.To]) depth[e.To] = depth[node] + 1;
                if (--indegree[e.To] == 0) queue.Add(e.To);
            }
        }
        return depth;
    }

    /// <summary>
    /// Skips zero or negative amounts, such as the sort cost of an empty list.
    /// </summary>
    private static void Charge(StageBudget b, long k) { if (k > 0) b.Charge(k); }

    /// <summary>The steps charged for sorting <paramref name="n"/> items: n times the number of binary passes.</summary>
    public static long SortSteps(int n)
    {
        // Finds the smallest p ≥ 1 with 2^p > n, capped at 31. For n = 5 that gives p = 3 and a
        // cost of 15, while n = 0 costs 0 and n = 1 costs 1.
        var passes = 1;
        while ((1 << passes) <= n && passes < 31) passes++;
        return (long)n * passes;
    }

    /// <summary>The signed folded stem value, split into the low count and whether a through member comes first.</summary>
    public static (int Low, bool ThroughFirst) StemDecode(int s, int k)
    {
        // Unfolds s = 0, 1, 2, 3, 4 into stems 0, -1, 1, -2, 2, then shifts by k. For a head in
        // 0..2k, stem + k lies in 0..2k; half of it is the low count and its parity marks a
        // through member. For example, k = 3 and s = 0 give low 1 with through first, and s = 2k
        // gives low k with no through member.
        var stem = s == 0 ? 0 : s % 2 == 1 ? -((s + 1) / 2) : s / 2;
        return ((stem + k) / 2, (stem + k) % 2 == 1);
    }

    /// <summary>
    /// A bus member set has a stem head, a Lehmer code over all its members and a
    /// continuation bit for each non-empty side of the stem. A plant member set has a
    /// through head, a Lehmer code over the remaining members and one continuation bit.
    /// </summary>
    public static int[] TopologyDomains(bool bus, int k, int head)
    {
        if (bus)
        {
            var (Low, ThroughFirst) = StemDecode(head, k);
            // Whatever is not low or through is high; for example, k = 3 with low 1 and through
            // leaves high = 1.
            var high = k - Low - (ThroughFirst ? 1 : 0);
            var continuations = (Low > 0 ? 1 : 0) + (high > 0 ? 1 : 0);
            // The layout is the head, then k Lehmer digits with ranges k down to 1, then one
            // binary bit per non-empty side. For k = 3 and head 0 the domains are [7,3,2,1,2,2].
            var d = new int[1 + k + continuations];
            d[0] = 2 * k + 1;
            for (var i = 0; i < k; i++) d[1 + i] = k - i;
            for (var i = 0; i < continuations; i++) d[1 + k + i] = 2;
            return d;
        }
        // A head below k picks that member as through and leaves k-1 to permute, while head k
        // leaves all k. For example, k = 2 and head 0 give [3,1,2], and head 2 gives [3,2,1,2].
        var n = k - (head < k ? 1 : 0);
        var plant = new int[1 + n + (n >= 1 ? 1 : 0)];
        plant[0] = k + 1;
        for (var i = 0; i < n; i++) plant[1 + i] = n - i;
        if (n >= 1) plant[1 + n] = 2;
        return plant;
    }

    /// <summary>Advance one ordered topology. A change to a coordinate resets the coordinates after it.</summary>
    public static bool NextTopology(List<int> t, bool bus, int k, Action step)
    {
        ArgumentNullException.ThrowIfNull(t);
        ArgumentNullException.ThrowIfNull(step);
        var domains = TopologyDomains(bus, k, t[0]);
        for (var i = t.Count - 1; i >= 0; i--)
        {
            step();
            if (t[i] + 1 < domains[i])
            {
                t[i]++;
                if (i == 0)
                {
                    var d = TopologyDomains(bus, k, t[0]);
                    t.RemoveRange(1, t.Count - 1);
                    for (var j = 1; j < d.Length; j++) t.Add(0);
                }
                else
                    for (var j = i + 1; j < t.Count; j++) t[j] = 0;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The all-zero vector for head 0; Parse counts any all-zero topology as canonical.
    /// </summary>
    public static List<int> FirstTopology(bool bus, int k) =>
        new(new int[TopologyDomains(bus, k, 0).Length]);

    /// <summary>Apply a Lehmer code, a factorial number, to a canonical member list.</summary>
    private static List<EdgeId> Lehmer(ImmutableArray<EdgeId> items, ReadOnlySpan<int> code, StageBudget b)
    {
        // Each digit must be below the current pool size, which the falling domains k, k-1, ...
        // ensure. For example, [a,b,c] with code [2,0,0] gives c, a, b. Each pick is charged for
        // the elements that RemoveAt shifts.
        var pool = InputSized.List<EdgeId>(b, items.Length, "multiway.lehmer");
        pool.AddRange(items);
        var order = InputSized.List<EdgeId>(b, items.Length, "multiway.lehmer");
        foreach (var c in code)
        {
            Charge(b, 1 + pool.Count - c);
            order.Add(pool[c]);
            pool.RemoveAt(c);
        }
        return order;
    }

    /// <summary>Parse one vector.</summary>
    public static MultiwayChoice Parse(MultiwayDiscovery disc, ImmutableArray<int> v, StageBudget b, out string defect)
    {
        ArgumentNullException.ThrowIfNull(disc);
        ArgumentNullException.ThrowIfNull(b);
        defect = null;
        // The vector length is charged up front, before any validation.
        Charge(b, 1 + (long)v.Length);
        if (!disc.Offered)
        {
            defect = disc.Decisions.IsEmpty ? "the request has no family decision of multiway-split/1"
                : "a family decision lies outside the projection (" + string.Join("; ", disc.OutsideProjection) + ")";
            return null;
        }
        var n = disc.BranchCount;
        // All site coordinates come before any topology coordinate, so this length check fails
        // early.
        if (v.Length < 1 + n)
        {
            defect = $"the vector {Text(v)} is shorter than its level and its {Inv.S(n)} site(s)";
            return null;
        }
        var level = v[0];
        // The unsigned cast rejects negative levels and levels above 1 in one comparison.
        if ((uint)level > 1) { defect = $"the level {Inv.S(level)} is neither 0 nor 1"; return null; }
        var pos = 1;
        var parts = InputSized.Builder<MultiwayDecisionChoice>(b, disc.Decisions.Length, "multiway.parts");
        var canonicalTopology = true;
        // offset runs across the branches of all decisions in discovery order, matching the flat
        // masks and cross-lane flags.
        var offset = 0;
        for (var di = 0; di < disc.Decisions.Length; di++)
        {
            var members = disc.Branches[di];
            var sites = InputSized.Builder<int>(b, members.Length, "multiway.parts");
            for (var j = 0; j < members.Length; j++)
            {
                var s = v[1 + offset];
                // The site must be 0 to 2 and have its bit in the branch's mask; for example, a
                // Left-only branch (mask 4) given site 1 fails.
                if (s is < 0 or > 2 || (disc.SiteMasks[offset] & (1 << s)) == 0)
                { defect = $"the site {Inv.S(s)} of branch {members[j].Value} is not one of its admissible sites"; return null; }
                sites.Add(s);
                offset++;
            }
            // After the last decision, pos points at the first topology coordinate.
            pos = 1 + offset;
            var sitesArr = sites.MoveToImmutable();
            // Applies the rule that a cross-lane branch has its site to itself, checked only after
            // all of that decision's sites are read.
            for (var j = 0; j < members.Length; j++)
                if (disc.CrossLane[offset - members.Length + j])
                    for (var k = 0; k < members.Length; k++)
                        if (k != j && sitesArr[k] == sitesArr[j])
                        { defect = $"branch {members[j].Value} goes to another lane and shares its site with {members[k].Value}; it is a direct branch only"; return null; }
            // Trees stay empty here and are filled in a second pass, because topology blocks
            // follow all site coordinates.
            parts.Add(new MultiwayDecisionChoice { Decision = disc.Decisions[di], Branches = members, Sites = sitesArr,
                Trees = ImmutableArray<MultiwayTreeShape>.Empty });
        }
        var fixedParts = parts.MoveToImmutable();
        var wide = InputSized.Builder<MultiwayDecisionChoice>(b, fixedParts.Length, "multiway.parts");
        foreach (var chosen in fixedParts)
        {
            var trees = InputSized.List<MultiwayTreeShape>(b, 3, "multiway.parts");
            for (var site = 0; site < 3; site++)
            {
                var members = InputSized.Builder<EdgeId>(b, chosen.Branches.Length, "multiway.members");
                for (var i = 0; i < chosen.Branches.Length; i++) if (chosen.Sites[i] == site) members.Add(chosen.Branches[i]);
                // A site with fewer than two branches has no tree and uses no coordinates.
                if (members.Count < 2) continue;
                var items = members.ToImmutable();
                var k = items.Length;
                // The flow-end tree is the bus shape; the side sites use the plant shape.
                var bus = site == FlowEnd;
                if (pos >= v.Length) { defect = $"the vector {Text(v)} ends before the topology of the tree at site {Inv.S(site)} of {chosen.Decision.Value}"; return null; }
                var head = v[pos];
                // The head is checked first, because the head decides the length of the rest of
                // the block.
                if (head < 0 || head >= (bus ? 2 * k + 1 : k + 1)) { defect = $"the topology head {Inv.S(head)} of the tree at site {Inv.S(site)} of {chosen.Decision.Value} is outside its domain"; return null; }
                var domains = TopologyDomains(bus, k, head);
                if (pos + domains.Length > v.Length) { defect = $"the vector {Text(v)} ends inside the topology of the tree at site {Inv.S(site)} of {chosen.Decision.Value}"; return null; }
                for (var i = 0; i < domains.Length; i++)
                {
                    var value = v[pos + i];
                    if (value < 0 || value >= domains[i])
                    { defect = $"topology coordinate {Inv.S(i)} of the tree at site {Inv.S(site)} of {chosen.Decision.Value} is {Inv.S(value)}, outside its domain of {Inv.S(domains[i])}"; return null; }
                    // Any non-zero coordinate marks the choice as non-canonical; this is checked
                    // against level 0 at the end.
                    if (value != 0) canonicalTopology = false;
                }
                // These are the Lehmer digits after the head: k for a bus, and for a plant k-1 or
                // k depending on whether a through member is taken.
                var order = v.AsSpan(pos + 1, bus ? k : k - (head < k ? 1 : 0));
                MultiwayTreeShape tree;
                if (bus)
                {
                    // The whole member set is permuted. The first low entries go to Low in
                    // reverse, the next entry is Through when one is present, and the rest go to
                    // High. For example, k = 3, head 0 and code [0,0,0] give Low [a], Through b,
                    // High [c].
                    var (low, throughFirst) = StemDecode(head, k);
                    var lowSeq = Lehmer(items, order, b);
                    var lowOrder = InputSized.Builder<EdgeId>(b, low, "multiway.members");
                    for (var i = low - 1; i >= 0; i--) lowOrder.Add(lowSeq[i]);
                    var highFrom = low + (throughFirst ? 1 : 0);
                    var highOrder = InputSized.Builder<EdgeId>(b, k - highFrom, "multiway.members");
                    for (var i = highFrom; i < k; i++) highOrder.Add(lowSeq[i]);
                    // The continuation bits follow the k digits: a low bit only when Low is
                    // non-empty, then a high bit only when High is non-empty, as TopologyDomains
                    // laid them out.
                    var bits = pos + 1 + k;
                    var lowContinues = low > 0 && v[bits++] == 1;
                    var highContinues = (k - highFrom) > 0 && v[bits] == 1;
                    tree = new MultiwayTreeShape { Site = site, Through = throughFirst ? lowSeq[low] : null,
                        Low = lowOrder.MoveToImmutable(), High = highOrder.MoveToImmutable(),
                        LowContinues = lowContinues, HighContinues = highContinues };
                }
                else
                {
                    // A head below k removes that member as Through, and the remaining members
                    // keep canonical order before the Lehmer code permutes them into Low. Head k
                    // takes no through member.
                    var through = head < k ? items[head] : null;
                    var order2 = InputSized.Builder<EdgeId>(b, k, "multiway.members");
                    for (var i = 0; i < k; i++) if (i != head) order2.Add(items[i]);
                    var low = Lehmer(order2.ToImmutable(), order, b);
                    // The single continuation bit sits just after the Lehmer digits and exists
                    // only when at least one member was permuted.
                    var lowContinues = low.Count >= 1 && v[pos + 1 + low.Count] == 1;
                    tree = new MultiwayTreeShape { Site = site, Through = through, Low = ImmutableCollectionsMarshal.AsImmutableArray(low.ToArray()),
                        High = ImmutableArray<EdgeId>.Empty, LowContinues = lowContinues };
                }
                trees.Add(tree);
                pos += domains.Length;
            }
            wide.Add(new MultiwayDecisionChoice { Decision = chosen.Decision, Branches = chosen.Branches, Sites = chosen.Sites,
                Trees = ImmutableCollectionsMarshal.AsImmutableArray(trees.ToArray()) });
        }
        // Every coordinate must be consumed; trailing positions are reported with their count.
        if (pos != v.Length) { defect = $"the vector {Text(v)} has {Inv.S(v.Length - pos)} position(s) after its last topology coordinate"; return null; }
        // Level 0 is accepted only with all-zero topology coordinates.
        if (level == 0 && !canonicalTopology) { defect = "a level-0 vector names a non-canonical topology"; return null; }
        return new MultiwayChoice { Level = level, Decisions = wide.MoveToImmutable(), CanonicalTopology = canonicalTopology };
    }

    /// <summary>
    /// Formats the vector as a parenthesized, comma-separated list for defect messages.
    /// </summary>
    private static string Text(ImmutableArray<int> v) => "(" + string.Join(",", v.Select(i => Inv.S(i))) + ")";
}
