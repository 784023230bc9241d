/*
 * Finds nodes where two forward edges compete for the same side, then builds and places merge
 * groups for them. It also enumerates and counts the around-side choices for returns, computes a
 * return's source margin, and decides when returns and forward edges may join at a node's Left or
 * Right. MergeSurvey repeatedly runs probe copies of Run, in which SeeMerge records sites into
 * _mergeSeen, until no new site appears. TakeMerged turns those sites into _mergeGroups, and
 * PlaceMergeGroups later registers each group in _incoming and places it. The shared state is _e,
 * _ends, _mergeSeen, _mergeGroups and _incoming.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// Fixed-point search that runs at most one round per request node and mutates and returns
        /// the caller's dictionary. Each probe is given the sites known so far through MergeSites,
        /// so SeeMerge skips those nodes and only reports new ones.
        /// </summary>
        private Dictionary<NodeId, (Side Side, EdgeId Edge)> MergeSurvey(Dictionary<NodeId, (Side Side, EdgeId Edge)> sites)
        {
            for (int round = 0; round < _req.Nodes.Length; round++)
            {
                _b.Step();
                // The probe copies this run's settings but gets a copy of sites, so the probe
                // cannot change the caller's dictionary during its survey.
                var probe = new Run(_a, _ctx, _slot with { Place = 0 }, _b,
                    new SortedDictionary<string, string>(StringComparer.Ordinal), _profile)
                {
                    View = View,
                    NewFamilies = NewFamilies,
                    Probe = true,
                    RegionRoles = RegionRoles,
                    RegionSplitAcross = RegionSplitAcross,
                    RegionSideEntry = RegionSideEntry,
                    RegionLadderRoles = RegionLadderRoles,
                    RegionLanes = RegionLanes,
                    EntrySide = EntrySide,
                    ForcedBends = ForcedBends,
                    LaneSides = LaneSides,
                    DecisionBends = DecisionBends,
                    SolveMemo = SolveMemo,
                    MergeArrival = MergeArrival,
                    ReturnAround = ReturnAround,
                    CrossLaneJogs = CrossLaneJogs,
                    ReturnJoin = ReturnJoin,
                    SharedStretches = SharedStretches,
                    SidewaysTail = SidewaysTail,
                    ForwardAroundOn = ForwardAroundOn,
                    MergeSites = new Dictionary<NodeId, (Side Side, EdgeId Edge)>(sites),
                };
                probe.ReadSizes();
                probe.Classify();
                try
                {
                    probe.Survey();
                }
                catch (Failure)
                {
                    // A failing probe ends the search without surfacing the error; the sites
                    // gathered in earlier rounds are still returned.
                    break;
                }
                bool grew = false;
                // Ordinal order makes the additions deterministic, and TryAdd keeps the first site
                // found for a node rather than overwriting it.
                foreach (var (node, site) in probe._mergeSeen.OrderBy(kv => kv.Key, NodeId.Ordinal))
                {
                    _b.Step();
                    if (sites.TryAdd(node, site)) grew = true;
                }
                // No new site means the next probe would start from the same MergeSites, so the
                // fixed point has been reached.
                if (!grew) break;
            }
            return sites;
        }

        /// <summary>
        /// Converts each merge site into an IncomingGroup and stores the list in _mergeGroups for
        /// PlaceMergeGroups. Bottom sites are always rejected, and laned requests accept only Top.
        /// </summary>
        private void TakeMerged(Dictionary<NodeId, (Side Side, EdgeId Edge)> sites)
        {
            var groups = new List<IncomingGroup>();
            foreach (var (node, (side, holder)) in sites.OrderBy(kv => kv.Key, NodeId.Ordinal))
            {
                _b.Step();
                if (side == Side.Bottom)
                {
                    throw new Failure("MergeArrivalOutOfScope",
                        "merge-arrival/1 at " + node.Value + ": two forward entries meet at its flow-end side, where no group is built");
                }
                if (_laned && side != Side.Top)
                {
                    throw new Failure("MergeArrivalOutOfScope",
                        "merge-arrival/1 at " + node.Value + ": in a laned request only a bank at the flow-start side is built, and its entries meet at " + side);
                }
                var members = ForwardIn(node).OrderBy(p => p.Spec.Id, EdgeId.Ordinal).ToList();
                // Any side other than Top or Right maps to 2; after the checks above, that can
                // only be Left.
                int site = side == Side.Top ? 0 : side == Side.Right ? 1 : 2;
                var group = new IncomingGroup { Target = node, Site = site, Members = members };
                // Side groups store the 1-based position of the holding edge among the sorted
                // members. For example, members [e1,e2,e3] with holder e2 give FindIndex 1 and
                // Value 2; a holder not among the members gives -1+1=0, which is raised to 1.
                if (site != 0) group.Value = Math.Max(1, members.FindIndex(p => p.Spec.Id.Equals(holder)) + 1);
                AuthoredSidesFit(node, group);
                groups.Add(group);
            }
            _mergeGroups = groups;
            // The note lists, for each group, the target, place, construction, the collinear edge
            // for side-aligned groups, and the member ids.
            Note("merge-arrival/1", string.Join("; ", groups.Select(g =>
                g.Target.Value + " " + g.Place + " " + g.Construction
                + (g.Construction == "side-aligned" ? " (collinear " + g.Collinear.Spec.Id.Value + ")" : "")
                + " " + string.Join(",", g.Members.Select(m => m.Spec.Id.Value)))));
        }

        /// <summary>
        /// Records at most one merge site per node from a place conflict, and only when both
        /// competing edges are forward edges ending at that node.
        /// </summary>
        private void SeeMerge(PlaceDemandConflict conflict)
        {
            if (!MergeArrivalOn || conflict is not PlaceConflict c || _mergeSeen.ContainsKey(c.Node)
                || (MergeSites?.ContainsKey(c.Node) ?? false))
                return;
            _b.Step();
            var claimant = _e[c.Claimant];
            if (claimant.Return || !claimant.Spec.To.Equals(c.Node)) return;
            // With a known holder, the conflict's own Place is used as the side, but only if it is
            // a Side.
            if (c.Holder is { } holderId)
            {
                var holder = _e[holderId];
                if (c.Place is Side place && !holder.Return && holder.Spec.To.Equals(c.Node))
                    _mergeSeen[c.Node] = (place, holderId);
                return;
            }
            // Without a holder, the first forward edge other than the claimant that holds Top,
            // then Left, then Right wins. Bottom is not scanned, consistent with TakeMerged
            // rejecting Bottom sites.
            foreach (var side in new[] { Side.Top, Side.Left, Side.Right })
            {
                _b.Step();
                if (_ends.TryGetValue((c.Node, side), out var id))
                {
                    var plan = _e[id];
                    if (!plan.Return && plan.Spec.To.Equals(c.Node) && !id.Equals(c.Claimant))
                    {
                        _mergeSeen[c.Node] = (side, id);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing until TakeMerged has set _mergeGroups. Each group becomes its own
        /// IncomingParticipant, and every member gets the group's site.
        /// </summary>
        private void PlaceMergeGroups()
        {
            if (_mergeGroups == null) return;
            foreach (var group in _mergeGroups)
            {
                At("merge-arrival/1", group.Target);
                // The capacity equals the member count and exactly one id is added per member,
                // which MoveToImmutable requires.
                var ids = ImmutableArray.CreateBuilder<EdgeId>(group.Members.Count);
                foreach (var member in group.Members)
                {
                    _b.Step();
                    ids.Add(member.Spec.Id);
                }
                var memberSites = new int[group.Members.Count];
                Array.Fill(memberSites, group.Site);
                (_incoming ??= new()).Add(new IncomingParticipant(group.Target, ids.MoveToImmutable(), memberSites,
                    new List<IncomingGroup> { group }));
                // Site 0 (Top) is placed as a bank; sites 1 and 2 are placed as side groups.
                if (group.Site == 0) PlaceIncomingBank(group.Target, group.Members);
                else PlaceIncomingSide(group);
            }
        }

        /// <summary>
        /// When d's flow-end side is held by an incoming tree edge, routes one or two in-lane edges
        /// Across into d's Right or Left instead. It returns false in every other case.
        /// </summary>
        private bool MergeFlowHeld(NodeId d, List<EdgePlan> inLane)
        {
            if (!Merged || inLane.Count > 2 || inLane.Count == 0
                || !_ends.TryGetValue((d, Side.Bottom), out var member)
                || _e[member].Tree is not { Incoming: true })
                return false;
            _b.Step();
            var sides = new List<Side>();
            foreach (var p in inLane)
            {
                _b.Step();
                // Bottom serves as the "no side" sentinel. Each edge takes the first of Right or
                // Left that is unused, free at d, and free on the opposite side at the edge's
                // target; two edges therefore get Right then Left when both sides fit.
                var side = new[] { Side.Right, Side.Left }
                    .FirstOrDefault(x => !sides.Contains(x) && Free(d, x) && Free(p.Spec.To, Opposite(x)), Side.Bottom);
                // All sides are chosen before any Set, so a failure here leaves every plan
                // unchanged.
                if (side == Side.Bottom) return false;
                sides.Add(side);
            }
            for (int k = 0; k < inLane.Count; k++)
            {
                var p = inLane[k];
                var s = sides[k];
                // The sign is +1 for an entry from the Right and -1 for an entry from the Left.
                Attempt(p, () => Set(p, Shape.Across, s, Opposite(s), s == Side.Right ? 1 : -1));
                Note("merge-arrival/1 flow " + d.Value + " " + p.Spec.Id.Value,
                    "across from " + s + ": the flow-end side holds the merge member " + member.Value);
            }
            return true;
        }

        /// <summary>
        /// Routes an unlabeled, non-decision forward edge between different lanes from the source's
        /// Bottom into the target's Top. The jog direction follows the lane facing.
        /// </summary>
        private bool CrossLaneJog(EdgePlan p)
        {
            NodeId from = p.Spec.From;
            NodeId to = p.Spec.To;
            if (!_v4 || !CrossLaneJogs || p.DecisionBranch || p.Spec.HasLabel || LaneOf(from) == LaneOf(to)
                || !Free(to, Side.Top) || !Free(from, Side.Bottom))
                return false;
            // The pair is recorded before the shape is set, so the target's Top counts as asked
            // for by this edge.
            _asked.Add((to, p.Spec.Id));
            int sign = Facing(LaneOf(from), LaneOf(to)) == Side.Right ? 1 : -1;
            Set(p, Shape.ForwardJog, Side.Bottom, Side.Top, sign);
            Note("forward-jog/2 " + p.Spec.Id.Value,
                "into " + to.Value + "'s Top from " + from.Value + "'s flow-end side, across the lanes " + (sign > 0 ? "+X" : "-X"));
            return true;
        }

        /// <summary>
        /// Returns the ids of AroundBack plans in ordinal order, so callers see a stable order.
        /// </summary>
        public List<EdgeId> AroundReturns()
        {
            var returns = new List<EdgeId>();
            foreach (var plan in _e.Values)
            {
                if (plan.Shape == Shape.AroundBack) returns.Add(plan.Spec.Id);
            }
            returns.Sort(EdgeId.Ordinal);
            return returns;
        }

        /// <summary>
        /// Extends the ReturnOptions entries whose first side is Top with one more side, the
        /// opposite of their second. Such an entry must have at least two sides.
        /// </summary>
        internal static List<(EdgeId Edge, NodeId Node, Side[] Sides)> AroundOptions(DomainRequest req)
        {
            var options = ReturnOptions(req);
            for (int i = 0; i < options.Count; i++)
            {
                var (edge, node, sides) = options[i];
                if (sides[0] == Side.Top) options[i] = (edge, node, [.. sides, Opposite(sides[1])]);
            }
            return options;
        }

        /// <summary>
        /// Counts the combinations in which at least one 4-side entry takes its fourth, appended
        /// option. For example, entries of 4 and 2 sides give all=8 and plain=6, for a count of 2.
        /// This matches the "extended" rule in AroundAssignment.
        /// </summary>
        internal static long AroundCount(DomainRequest req)
        {
            long all = 1;
            long plain = 1;
            foreach (var (_, _, sides) in AroundOptions(req))
            {
                all *= sides.Length;
                plain *= sides.Length == 4 ? 3 : sides.Length;
            }
            return all - plain;
        }

        /// <summary>
        /// Computes the rounded-up outward offset q.SourceMarginOffset for return q's source u. Rel
        /// expresses positions relative to u, with the sign flipped by q.Sign, so that larger
        /// values lie further out on the return's side.
        /// </summary>
        private void SourceMargin(EdgePlan q, Dictionary<NodeId, Dyadic> y, Dictionary<NodeId, Dyadic> off, Dyadic run,
            Dyadic gap, List<(EdgeId, NodeId, Dyadic, Dyadic, Dyadic, Dyadic)> labels)
        {
            NodeId u = q.Spec.From;
            int lane = LaneOf(u);
            bool beyond = q.Sign < 0;
            Dyadic Rel(NodeId o, Dyadic offset) =>
                beyond ? Add(Sub(off[o], off[u]), offset) : -Add(Sub(off[o], off[u]), offset);

            // The starting margin is the larger of HW(u)+gap and HW(u)+_d. A labeled
            // forward-around edge also needs room for the label's first extent plus BendClear.
            Dyadic margin = Max([Add(HW(u), gap), Add(HW(u), _d)]);
            if (ForwardAround(q) && q.Spec.HasLabel)
                margin = Max([margin, Add(Add(Add(HW(u), _d), _label[q.Spec.Id].Item1), BendClear)]);
            foreach (var node in _req.Nodes)
            {
                _b.Step();
                NodeId f = node.Id;
                // The negated comparisons treat touching spans as overlapping. Only same-lane
                // nodes whose vertical span meets the range from y[u] to run push the margin.
                if (LaneOf(f) == lane && !(Add(y[f], HH(f)) < y[u]) && !(Sub(y[f], HH(f)) > run))
                {
                    margin = Max([margin, Add(Add(Rel(f, Dyadic.Zero), HW(f)), gap)]);
                    // Another node that straddles y[u] on the outer side would sit in the return's
                    // path, so the layout fails instead of widening the margin.
                    if (!f.Equals(u) && Sub(y[f], HH(f)) <= y[u] && Add(y[f], HH(f)) >= y[u] && Rel(f, Dyadic.Zero) > Dyadic.Zero)
                    {
                        throw new Failure("ReturnSideBlocked",
                            "node " + f.Value + " lies between return " + q.Spec.Id.Value + "'s source " + u.Value + " and its outer margin");
                    }
                }
            }
            // Label boxes in the lane and row range push the margin past the further of their two
            // x edges.
            foreach (var (_, owner, x0, x1, y0, y1) in labels)
            {
                _b.Step();
                if (LaneOf(owner) == lane && !(y1 < y[u]) && !(y0 > run))
                    margin = Max([margin, Add(Max([Rel(owner, x0), Rel(owner, x1)]), gap)]);
            }
            q.SourceMarginOffset = CeilInt(margin);
        }

        /// <summary>
        /// Walks every combination as a mixed-radix counter in which the last option varies
        /// fastest, and returns the k-th (1-based) combination that uses an appended fourth side.
        /// For lengths [2,4], index 3 gives pick 3 for the second option, which is the first match.
        /// A k of zero or less, or a k above the count, throws.
        /// </summary>
        private Dictionary<(NodeId, EdgeId), Side> AroundAssignment(List<(EdgeId Edge, NodeId Node, Side[] Sides)> options, long k)
        {
            long total = 1;
            foreach (var (_, _, sides) in options) total *= sides.Length;
            long found = 0;
            for (long index = 0; index < total; index++)
            {
                _b.Step();
                var assignment = new Dictionary<(NodeId, EdgeId), Side>();
                bool extended = false;
                long rest = index;
                for (int i = options.Count - 1; i >= 0; i--)
                {
                    var (edge, node, sides) = options[i];
                    int pick = (int)(rest % sides.Length);
                    assignment[(node, edge)] = sides[pick];
                    if (sides.Length == 4 && pick == 3) extended = true;
                    rest /= sides.Length;
                }
                if (extended && ++found == k) return assignment;
            }
            throw new Failure("ReturnAlternativeOutOfRange", "around alternative " + Inv.S(k) + " of " + Inv.S(found));
        }

        /// <summary>
        /// Counts the return plans whose tree is marked as a join.
        /// </summary>
        public int ReturnJoins()
        {
            int joins = 0;
            foreach (var plan in _e.Values)
            {
                if (plan.Return && plan.Tree is { Join: true }) joins++;
            }
            return joins;
        }

        /// <summary>
        /// Decides whether p, arriving at its target's Left or Right, may join the edge already
        /// holding that end. Either a forward DownSide joins a return, or an AroundSide or
        /// OuterCorridor return joins a forward edge.
        /// </summary>
        private bool ReturnJoinsAt(EdgePlan p, Shape shape, Side to)
        {
            if (!ReturnJoin || !_v4 || Probe || to is not (Side.Left or Side.Right)
                || !_ends.TryGetValue((p.Spec.To, to), out var holder)
                || !(JoinAllowed(p.Spec.To) || JoinAnyNode(p.Spec.To)))
                return false;
            return (shape == Shape.DownSide && !p.Return && ReturnJoinable(_e[holder], to))
                || (p.Return && (shape is Shape.AroundSide or Shape.OuterCorridor) && ForwardJoinable(_e[holder], to));
        }

        /// <summary>
        /// Repeats the flag and probe checks, so it gives false on its own whenever joins are off
        /// or this run is a probe.
        /// </summary>
        private bool ReturnJoinable(EdgePlan holder, Side place) =>
            ReturnJoin && _v4 && !Probe && holder.Return
            && (place is Side.Left or Side.Right)
            && (holder.Shape is Shape.AroundSide or Shape.OuterCorridor)
            && holder.To == place;

        /// <summary>
        /// A forward Across holder qualifies only when its target allows joins at any node; a
        /// DownSide holder needs no such condition.
        /// </summary>
        private bool ForwardJoinable(EdgePlan holder, Side place) =>
            ReturnJoin && _v4 && !Probe && !holder.Return
            && (place is Side.Left or Side.Right)
            && (holder.Shape == Shape.DownSide || (holder.Shape == Shape.Across && JoinAnyNode(holder.Spec.To)))
            && holder.To == place;
    }
}
