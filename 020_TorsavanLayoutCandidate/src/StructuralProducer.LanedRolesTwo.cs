/*
 * Builds the laned-roles/2 placement domain for a diagram whose nodes sit in lanes. It keeps each
 * decision that has one or two forward out-edges to distinct targets, collects the sinks fed only
 * by those decisions, and for each decision enumerates every assignment of distinct sides to its
 * branches. Forward edges are the edges not in the returns set, and lanes are compared by their
 * index in req.Lanes. Each decision's role list puts the map matching its normal assignment first,
 * and a note records each branch's sides and whether that assignment is supported. The finished
 * family is then compared with the family passed as `one`, and a remark is attached when they
 * match.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    /// <summary>
    /// The laned-roles/2 domain: every decision with one or two forward out-edges to distinct
    /// targets, its branches' semantic and supported sides, and the eligible sinks its branches
    /// feed; null when the request has no lanes or no such decision.
    /// </summary>
    private static RoleDomain LanedRolesTwo(DomainRequest req, ISet<EdgeId> returns, Action step, ImmutableArray<BendLicence> licences, PlacementFamily one)
    {
        if (req.Lanes.Length == 0)
        {
            return null;
        }

        // Forward edges are sorted by ordinal id, so branch order, and with it map order, role
        // order and note text, stays deterministic for the same input.
        var forward = req.Edges.Where(e => !returns.Contains(e.Id)).OrderBy(e => e.Id, EdgeId.Ordinal).ToList();
        // Both ends of every return edge are collected here; decisions and sink candidates
        // touching a return edge are skipped later.
        var onReturn = req.Edges.Where(e => returns.Contains(e.Id)).SelectMany(e => new[] { e.From, e.To }).ToHashSet();
        var threeWay = ThreeWayDecisions(req, returns, step).ToHashSet();

        // Branches named by a SpaceOverflow licence; a decision with any such out-edge is left out
        // of the domain. The IsDefault check is needed because enumerating a default
        // ImmutableArray throws.
        var spaceBent = new HashSet<EdgeId>();
        if (!licences.IsDefault)
        {
            foreach (var licence in licences.Where(l => l.Kind == BendLicenceKind.SpaceOverflow))
            {
                spaceBent.UnionWith(licence.Branches);
            }
        }

        var structural = StructuralLicences(licences);
        // Nodes with no forward out-edge are the only sink candidates.
        var tails = req.Nodes.Select(n => n.Id).Where(n => !forward.Any(e => e.From.Equals(n))).ToHashSet();

        // Returns the index of the node's lane in req.Lanes, or -1 when the node or its lane is
        // not found. An unplaced node therefore compares as left of every lane, and a branch
        // toward it faces Left.
        int LaneOf(NodeId node)
        {
            for (int lane = 0; lane < req.Lanes.Length; lane++)
            {
                if (Equals(req.Node(node)?.Lane, req.Lanes[lane].Id))
                {
                    return lane;
                }
            }

            return -1;
        }

        // Breadth-first search over forward edges only; it answers true as soon as an edge lands
        // on `to`, so `from` equal to `to` is true only through a forward cycle.
        bool Reaches(NodeId from, NodeId to)
        {
            var seen = new HashSet<NodeId> { from };
            var pending = new Queue<NodeId>();
            pending.Enqueue(from);
            while (pending.Count > 0)
            {
                var node = pending.Dequeue();
                foreach (var edge in forward.Where(e => e.From.Equals(node)))
                {
                    if (edge.To.Equals(to))
                    {
                        return true;
                    }

                    if (seen.Add(edge.To))
                    {
                        pending.Enqueue(edge.To);
                    }
                }
            }

            return false;
        }

        var members = new List<NodeId>();
        foreach (var decision in req.Nodes.Where(n => n.Kind == ShapeKind.Decision).Select(n => n.Id))
        {
            step?.Invoke();
            var outs = forward.Where(e => e.From.Equals(decision)).ToList();
            var ins = forward.Where(e => e.To.Equals(decision)).ToList();
            // A decision with three or more forward out-edges, none, a three-way role, or a return
            // edge is excluded. A decision with more than one forward in-edge is skipped as well.
            bool excluded = threeWay.Contains(decision) || onReturn.Contains(decision) || outs.Count > 2 || outs.Count == 0;
            if (excluded || ins.Count > 1)
            {
                continue;
            }

            // Two out-edges to the same target, for example both branches into one merge node,
            // would make the sides ambiguous, so the decision is dropped.
            if (outs.Select(e => e.To).Distinct().Count() != outs.Count)
            {
                continue;
            }

            // The decision also has to have no space-bent branch and no tee merge, which is shown
            // by TeeMerge returning null.
            if (!outs.Any(e => spaceBent.Contains(e.Id)) && TeeMerge(req, returns, decision) is null)
            {
                members.Add(decision);
            }
        }

        if (members.Count == 0)
        {
            return null;
        }

        var depth = ForwardDepths(req, returns, step);
        // Members are ordered by forward depth and then by id. This order fixes the order of the
        // family's Decisions and Options.
        members = members.OrderBy(d => depth[d], IntOrder).ThenBy(d => d, NodeId.Ordinal).ToList();
        var memberSet = members.ToHashSet();

        var sinks = new List<NodeId>();
        var pendingEntries = new HashSet<EdgeId>();
        // A sink is a tail that is not on a return edge and has at least one forward entry, every
        // one of them from a member. All of those entries are recorded as pending.
        foreach (var node in req.Nodes.Select(n => n.Id))
        {
            step?.Invoke();
            if (!tails.Contains(node) || onReturn.Contains(node))
            {
                continue;
            }

            var entries = forward.Where(e => e.To.Equals(node)).ToList();
            if (entries.Count == 0 || !entries.Any(e => memberSet.Contains(e.From)) || entries.Any(e => !memberSet.Contains(e.From)))
            {
                continue;
            }

            sinks.Add(node);
            foreach (var entry in entries)
            {
                pendingEntries.Add(entry.Id);
            }
        }

        sinks = sinks.OrderBy(s => s, NodeId.Ordinal).ToList();
        var sinkSet = sinks.ToHashSet();

        var options = new List<ImmutableArray<LanedRole>>();
        var notes = new List<string>();
        foreach (var d in members)
        {
            var branches = forward.Where(e => e.From.Equals(d)).ToList();
            var semantic = new List<Side[]>();
            var supported = new List<Side[]>();
            var descriptions = new List<string>();
            var unimplemented = new List<string>();

            foreach (var branch in branches)
            {
                step?.Invoke();
                // For example, with d in lane 1, a target in lane 2 faces Right and a target in
                // lane 0 faces Left. For own-lane targets the facing value is not used, because
                // cert stays null.
                bool ownLane = LaneOf(branch.To) == LaneOf(d);
                Side facing = LaneOf(branch.To) > LaneOf(d) ? Side.Right : Side.Left;
                BendLicence cert = ownLane ? null : structural.GetValueOrDefault(branch.Id);
                // Without a structural licence the only lateral side is the facing one. With a
                // licence, the certified side is added, and both are kept in RoleSideOrder.
                Side[] lateral = cert is null
                    ? [facing]
                    : RoleSideOrder.Where(s => s == facing || s == CertifiedSide(cert, facing)).ToArray();

                Side[] semanticSides;
                Side[] supportedSides;
                // A sink target may semantically take any side. Only an own-lane sink is supported
                // on every side, while a sink in another lane is limited to its lateral sides.
                if (sinkSet.Contains(branch.To))
                {
                    semanticSides = RoleSideOrder;
                    supportedSides = ownLane ? RoleSideOrder : lateral;
                }
                else if (ownLane)
                {
                    // An own-lane target that is not a sink never takes Top.
                    semanticSides = [Side.Bottom, Side.Right, Side.Left];
                    supportedSides = [Side.Bottom, Side.Right, Side.Left];
                }
                else
                {
                    semanticSides = lateral;
                    supportedSides = lateral;
                }

                semantic.Add(semanticSides);
                supported.Add(supportedSides);

                bool toSink = sinkSet.Contains(branch.To);
                descriptions.Add(
                    branch.Id.Value + " to " + branch.To.Value
                    + (toSink ? " (eligible sink" : " (")
                    + (toSink ? ", " : "") + (ownLane ? "own lane)" : "another lane)")
                    + " semantic " + string.Join(",", semanticSides)
                    + " supported " + string.Join(",", supportedSides)
                    + (cert is not null
                        ? ", certified bend " + cert.Kind + " from its "
                          + (CertifiedSide(cert, facing) == facing ? "facing side" : "flow side")
                          + ", its checked construction kept in the projection"
                        : ""));

                // Sides that are semantic but not supported can arise only for a sink in another
                // lane, since every other case gives both lists the same sides. That is why the
                // text names another lane.
                var missing = semanticSides.Where(x => !supportedSides.Contains(x)).ToList();
                if (missing.Count > 0)
                {
                    unimplemented.Add(branch.Id.Value + " from " + string.Join(", ", missing) + " toward " + branch.To.Value + " in another lane");
                }
            }

            // In-lane branches are sorted by target depth, and the Reaches check below can reverse
            // them.
            var inLane = branches
                .Where(e => LaneOf(e.To) == LaneOf(d))
                .OrderBy(e => depth[e.To], IntOrder)
                .ThenBy(e => e.Id, EdgeId.Ordinal)
                .ToList();
            // Two in-lane targets are ordered by forward depth and then by id. If the first target
            // reaches the second, the list is reversed so the downstream target is first. Only
            // the first entry's branch takes the normal Down side.
            if (inLane.Count == 2 && Reaches(inLane[0].To, inLane[1].To))
            {
                inLane.Reverse();
            }

            // The normal map gives each cross-lane branch its facing side, or its certified side
            // when a structural licence covers it. The first in-lane branch then takes Bottom.
            var normal = new Dictionary<EdgeId, Side>();
            foreach (var branch in branches.Where(e => LaneOf(e.To) != LaneOf(d)))
            {
                Side facing = LaneOf(branch.To) > LaneOf(d) ? Side.Right : Side.Left;
                normal[branch.Id] = structural.TryGetValue(branch.Id, out var licence) ? CertifiedSide(licence, facing) : facing;
            }

            if (inLane.Count >= 1)
            {
                normal[inLane[0].Id] = Side.Bottom;
            }

            if (inLane.Count == 2)
            {
                // The second in-lane branch takes Left only when the first other forward entry
                // into its target, in id order, comes from a lane left of d's. For example, with d
                // in lane 2 and the other entry from lane 0, it takes Left; otherwise it takes
                // Right.
                var entryLanes = forward
                    .Where(e => e.To.Equals(inLane[1].To) && !e.From.Equals(d))
                    .Select(e => LaneOf(e.From))
                    .ToList();
                normal[inLane[1].Id] = entryLanes.Count > 0 && entryLanes[0] < LaneOf(d) ? Side.Left : Side.Right;
            }

            string normalText = string.Join(", ", branches.Select(e => e.Id.Value + " " + normal[e.Id]));

            string normalFails = null;
            // Stops at the first branch whose normal side repeats an earlier branch's side or
            // falls outside that branch's supported sides. The result only affects the note; roles
            // are built regardless.
            for (int later = 0; later < branches.Count && normalFails == null; later++)
            {
                for (int earlier = 0; earlier < later; earlier++)
                {
                    if (normal[branches[earlier].Id] == normal[branches[later].Id])
                    {
                        normalFails = branches[earlier].Id.Value + " and " + branches[later].Id.Value + " both claim " + normal[branches[later].Id];
                    }
                }

                if (normalFails == null && !supported[later].Contains(normal[branches[later].Id]))
                {
                    normalFails = branches[later].Id.Value + " " + normal[branches[later].Id] + " is outside the supported projection";
                }
            }

            var maps = new List<ImmutableArray<(EdgeId, Side)>>();

            // Backtracks over each branch's supported sides in order and skips any side already
            // taken, so every map gives distinct sides. For example, two branches each supporting
            // Bottom, Right and Left yield 3 × 2 = 6 maps.
            void CollectMaps(int index, List<(EdgeId, Side)> chosen)
            {
                if (index == branches.Count)
                {
                    maps.Add(chosen.ToImmutableArray());
                    return;
                }

                foreach (var side in supported[index])
                {
                    if (chosen.Any(c => c.Item2 == side))
                    {
                        continue;
                    }

                    chosen.Add((branches[index].Id, side));
                    CollectMaps(index + 1, chosen);
                    chosen.RemoveAt(chosen.Count - 1);
                }
            }

            // Counts complete maps over the semantic sides in the same way, without building them.
            // The note sets this count beside the number of supported maps.
            int CountSemantic(int index, List<Side> chosen)
            {
                if (index == branches.Count)
                {
                    return 1;
                }

                int count = 0;
                foreach (var side in semantic[index])
                {
                    if (chosen.Contains(side))
                    {
                        continue;
                    }

                    chosen.Add(side);
                    count += CountSemantic(index + 1, chosen);
                    chosen.RemoveAt(chosen.Count - 1);
                }

                return count;
            }

            // Every map names every branch, so at most one map can match the normal assignment.
            bool IsNormal(ImmutableArray<(EdgeId, Side)> map) => map.All(r => normal[r.Item1] == r.Item2);

            CollectMaps(0, new List<(EdgeId, Side)>());
            int semanticCount = CountSemantic(0, new List<Side>());

            var roles = new List<LanedRole>();
            // The normal map, if it is supported, is listed first and flagged true; every other
            // map follows with a false flag.
            foreach (var map in maps.Where(IsNormal))
            {
                roles.Add(new LanedRole(d, map, true));
            }

            foreach (var map in maps.Where(m => !IsNormal(m)))
            {
                roles.Add(new LanedRole(d, map, false));
            }

            // AsImmutableArray wraps the new array without copying it, and the array is not
            // touched afterwards.
            options.Add(ImmutableCollectionsMarshal.AsImmutableArray(roles.ToArray()));
            // The note's supported count is roles.Count, which equals the number of maps built
            // from the supported sides.
            notes.Add(
                d.Value + ": " + string.Join("; ", descriptions)
                + "; normal " + normalText
                + (normalFails == null ? " supported" : " failed: " + normalFails)
                + "; complete maps semantic " + Inv.S(semanticCount)
                + ", supported " + Inv.S(roles.Count)
                + (unimplemented.Count == 0
                    ? ""
                    : "; unimplemented: " + string.Join(", ", unimplemented) + " (no route template of this family departs there; the track-graph router)"));
        }

        var family = new PlacementFamily(
            ImmutableCollectionsMarshal.AsImmutableArray(members.ToArray()),
            ImmutableCollectionsMarshal.AsImmutableArray(options.ToArray()),
            ImmutableCollectionsMarshal.AsImmutableArray(sinks.ToArray()),
            ImmutableHashSet.Create<EdgeId>(pendingEntries.ToArray()));

        // Decisions must match in order, while sinks and pending entries are compared as sets.
        bool same = one != null
            && one.Decisions.SequenceEqual(family.Decisions)
            && one.Sinks.ToHashSet().SetEquals(family.Sinks)
            && one.Pending.SetEquals(family.Pending);

        // Each option is then compared role by role on its decision, normal flag and side map, and
        // the loop stops at the first difference.
        for (int option = 0; same && option < family.Options.Length; option++)
        {
            step?.Invoke();
            var previous = one.Options[option];
            var current = family.Options[option];
            same = previous.Length == current.Length;
            for (int role = 0; same && role < previous.Length; role++)
            {
                same = previous[role].Decision.Equals(current[role].Decision)
                    && previous[role].Normal == current[role].Normal
                    && previous[role].Roles.SequenceEqual(current[role].Roles);
            }
        }

        // The remark is attached only when the whole comparison matched; otherwise it is null.
        return new RoleDomain(
            family,
            ImmutableCollectionsMarshal.AsImmutableArray(notes.ToArray()),
            same ? "its members and every decision's options in order, its eligible sinks and their entries, equal laned-roles/1's, so its supported role and row domain is wave 10's" : null);
    }
}
