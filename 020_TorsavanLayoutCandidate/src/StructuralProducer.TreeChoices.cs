/*
 * Turns the run's trees into TreeChoice records, lays out a node's joining inputs as a two-flank
 * comb or a bus, and removes return-corridor sides whose spans would interleave. TreeChoices
 * handles each tree by its kind; plain forks and joins get their members ordered by the length of
 * the route segment at the tree node. CombJoin and BusJoin accept a node only if every forward
 * input qualifies, then hand the inputs to PlaceBus, except that CombJoin sets corridor shapes and
 * offsets itself when the arms exceed BusMemberLimit. SpanNodes gives the in-lane nodes between
 * two endpoints; InterleavesOn and WithoutInterleaving compare such spans. Each search or loop
 * iteration calls _b.Step().
 */
using System.Collections.Immutable;
using System.Text.Json;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    // ------------------------------------------------------------------ the run

    private sealed partial class Run
    {
        /// <summary>
        /// For plain (non-bus) forks and joins, routes must hold every member's edge id with at
        /// least two points; a missing id throws from the dictionary indexer, and a one-point route
        /// fails the r[1] or r[^2] index.
        /// </summary>
        private List<TreeChoice> TreeChoices(Dictionary<EdgeId, List<(Dyadic X, Dyadic Y)>> routes)
        {
            var result = new List<TreeChoice>();
            foreach (var tree in _trees)
            {
                _b.Step();
                // The checks run in a fixed order, so a tree that is both multiway and has a
                // family is treated only as multiway.
                if (tree.Multiway)
                {
                    result.Add(MultiwayTreeChoice(tree));
                    continue;
                }

                if (tree.Family != null)
                {
                    result.Add(FamilyChoice(tree));
                    continue;
                }

                if (tree.ProcessFork)
                {
                    result.Add(ForkChoice(tree));
                    continue;
                }

                if (tree.Bus)
                {
                    // The flag returned by TryGetValue is discarded; side keeps whatever the call
                    // writes into it.
                    PlaceMap.ToPhysical(_map, tree.Place).TryGetValue(out var side);
                    // A bus keeps its members in tree.Members order, unsorted, and carries
                    // Incoming and Construction over.
                    result.Add(new TreeChoice(true, tree.Node, side,
                        [.. tree.Members.Select(m => m.Spec.Id)])
                    {
                        Bus = true,
                        Incoming = tree.Incoming,
                        Construction = tree.Construction
                    });
                    continue;
                }

                var spread = new List<(EdgePlan Member, Dyadic Crossing)>();
                foreach (var m in tree.Members)
                {
                    var r = routes[m.Spec.Id];
                    // A join meets its node at the route's last point and a fork at its first;
                    // prev is the neighbouring point, so gap is the Manhattan length of that end
                    // segment, e.g. center (4,2) and prev (4,7) give 0 + 5 = 5.
                    var center = tree.Join ? r[^1] : r[0];

                    var prev = tree.Join ? r[^2] : r[1];
                    var gap = Add(
                        Sub(Max(center.X, prev.X), Min(center.X, prev.X)),
                        Sub(Max(center.Y, prev.Y), Min(center.Y, prev.Y)));

                    spread.Add((m, gap));
                }

                // Forks sort by ascending gap, joins by descending gap through the negated key,
                // with ordinal id as the tiebreak; join gaps 3 and 5 therefore put the 5 member
                // first.
                var order = spread.OrderBy(r => tree.Join ? -r.Crossing : r.Crossing, Comparer<Dyadic>.Create((x, y) => x.CompareTo(y)))
                    .ThenBy(r => r.Member.Spec.Id, EdgeId.Ordinal).ToList();
                // After sorting, equal gaps sit next to each other, so this pass catches every
                // pair of members leaving the spine at the same point.
                for (var i = 1; i < order.Count; i++)
                {
                    if (order[i].Crossing == order[i - 1].Crossing)
                    {
                        throw new Failure("TreeShapeNotSupported",
                            "members " + order[i - 1].Member.Spec.Id.Value + " and " +
                            order[i].Member.Spec.Id.Value + " leave the spine of " +
                            (tree.Join ? "the join" : "the fork") + " at " + tree.Node.Value + " at one point");
                    }
                }

                PlaceMap.ToPhysical(_map, tree.Place).TryGetValue(out var placeSide);
                result.Add(new TreeChoice(tree.Join, tree.Node, placeSide,
                    [.. order.Select(r => r.Member.Spec.Id)])
                {
                    Bundle = tree.Bundle,
                    SharedSide = tree.SharedSide
                });
            }

            // Logs each choice's id with its member ids, or "none" when there are no trees.
            Note("trees", result.Count == 0 ? "none" :
                string.Join("; ", result.Select(t => t.Id + " " +
                    string.Join(",", t.Members.Select(m => m.Value)))));
            return result;
        }

        /// <summary>Lane comb, join shape, the measured order first: branches against one flank, the unique successor against the other.</summary>
        private bool CombJoin(NodeId v)
        {
            // Requires the comb option to be on, the lane not yet laned, joins allowed at v, v's
            // top, left and right sides occupied and only its bottom free.
            if (!_v4 || _laned || !JoinAllowed(v) || Free(v, Side.Top) || Free(v, Side.Left) ||
                Free(v, Side.Right) || !Free(v, Side.Bottom)) return false;

            var ins = ForwardIn(v).ToList();
            if (ins.Count < 2) return false;

            var qualifiedArms = new List<EdgePlan>();
            foreach (var p in ins)
            {
                _b.Step();
                var u = p.Spec.From;
                // Any input that is assigned, deferred, forced, labelled, from another lane, from
                // a source that has inputs, or from a source whose right side is taken rejects the
                // whole comb.
                if (p.Assigned || _deferred.Contains(p.Spec.Id) ||
                    Forced(p) || p.Spec.HasLabel || LaneOf(u) != LaneOf(v) || InCount(u) != 0 ||
                    !Free(u, Side.Right)) return false;
                // A source that some return edge targets also rejects the comb.
                if (_e.Values.Any(q => q.Return && q.Spec.To.Equals(u))) return false;
                qualifiedArms.Add(p);
            }

            var decisionBranches = qualifiedArms.Where(p => p.DecisionBranch).ToList();
            // At most one decision branch is allowed; it becomes the continuation later.
            if (decisionBranches.Count > 1) return false;

            // Picks the arm with the largest LatestSourceInsertionIndex, breaking ties by ordinal
            // id, so the choice does not depend on the order of ForwardIn.
            var latest = qualifiedArms.OrderByDescending(p => LatestSourceInsertionIndex(p), IntOrder).ThenBy(p => p.Spec.Id, EdgeId.Ordinal).First();
            var s = latest.Spec.From;
            // Needs at least one arm from a source other than s with Structural hoist admission
            // and placed at Bottom; All is true on an empty set, so arms that all leave s reject
            // the comb.
            if (qualifiedArms.Where(p => !p.Spec.From.Equals(s)).All(p => p.HoistAdmission is not HoistAdmission.Structural ||
                                    PlaceOf(p.Spec.From) != Side.Bottom))
                return false;

            // Up to the member limit: the two-flank comb, measured order, unchanged.
            if (qualifiedArms.Count <= BusMemberLimit)
                return PlaceBus(v, qualifiedArms, decisionBranches.Count == 1 ? decisionBranches[0] : null);

            // Beyond the limit: the arms by id, split left and right of the continuation; the arms
            // inserted before the latest source run as inner corridors.
            var items = qualifiedArms.OrderBy(p => p.Spec.Id, EdgeId.Ordinal).ToList();
            var m = items.Count;
            // With no decision branch, an odd count puts the spine on the middle arm and an even
            // count between sources: m = 5 gives left items[0..1], continuation items[2], right
            // items[3..4]; m = 4 gives left items[0..1], right items[2..3], and continuationSide
            // items[1].
            var continuing = decisionBranches.Count == 1 ? decisionBranches[0] : m % 2 == 1 ? items[m / 2] : null;
            var cont = continuing is null ? m / 2 : items.IndexOf(continuing);
            var left = items.Take(cont).ToList();
            var right = items.Skip(continuing is null ? cont : cont + 1).ToList();
            var continuationSide = continuing ?? (left.Count > 0 ? left[^1] : right[0]);

            // Inner arms are those whose insertion index is below s's; ordered by that index, they
            // get offsets LT, LT+19, LT+38 and so on.
            var inner = items.Where(p => LatestSourceInsertionIndex(p) < LatestSourceInsertionIndex(s))
                .OrderBy(p => LatestSourceInsertionIndex(p), IntOrder).ThenBy(p => p.Spec.Id, EdgeId.Ordinal).ToList();
            for (var i = 0; i < inner.Count; i++) inner[i].CorridorOffset = Add(LT, Dyadic.FromInteger((long)(19 * i)));

            // Every inner tail at a distinct station, and the successor farthest out.
            if (continuing is null) continuationSide.CorridorOffset = Add(LT, Dyadic.FromInteger((long)(19 * inner.Count)));

            // A decision branch runs straight down from right to bottom; otherwise the
            // continuation arm becomes an around-side corridor like the inner arms.
            if (continuing != null)
                Set(continuing, Shape.Down, Side.Right, Side.Bottom, 1);
            else
                Defr(continuationSide, false);
            // The null-forgiving operator means the code relies on a join tree at v's bottom side
            // existing by this point.
            var tree = TreeAt(true, v, Side.Bottom)!;
            void Defr(EdgePlan p, bool isInner)
            {
                // Each such arm gets an AroundSide corridor from Left to Right at BusStep, and its
                // return footprint is marked accepted.
                Set(p, Shape.AroundSide, Side.Left, Side.Right, BusStep, isInner, true);
                p.ReturnOutcome = ReturnFootprintOutcome.Accepted;
            }

            foreach (var p in inner) Defr(p, true);
            // The tree's members run outermost first: the continuation, then the inner arms in reverse.
            tree.Members.Clear();
            tree.Members.Add(continuationSide);
            tree.Members.AddRange(inner.AsEnumerable().Reverse());
            Note("comb/2 " + v.Value + " Top", "R3's arms out of " +
                string.Join(",", qualifiedArms.Where(p => p.Return).Select(p => p.Spec.From.Value)) +
                " cannot clear " + s.Value + " on R5's aligned row; spine " +
                (continuing is null ? "between the sources" : "on " + continuing.Spec.From.Value) +
                "; left " + string.Join(",", left.Select(p => p.Spec.Id.Value)) +
                ", right " + string.Join(",", right.Select(p => p.Spec.Id.Value)) + "; runs " +
                string.Join(", ", tree.Members.Select(p => p.Spec.Id.Value + " " +
                    (p.Shape == Shape.Down ? "straight" : p.CorridorOffset.ToFractionString()))));
            return true;
        }

        /// <summary>Lane bus, join shape.</summary>
        private bool BusJoin(NodeId v)
        {
            // Unlike the comb, BusJoin does not check v's other sides or labels, but rejects
            // decision branches and caps inputs at BusMemberLimit.
            if (_laned || !Free(v, Side.Bottom)) return false;
            var ins = ForwardIn(v).ToList();
            if (ins.Count < 2 || ins.Count > BusMemberLimit) return false;
            foreach (var p in ins)
            {
                _b.Step();
                var u = p.Spec.From;
                if (p.Assigned || _deferred.Contains(p.Spec.Id) ||
                    Forced(p) || p.DecisionBranch || LaneOf(u) != LaneOf(v) || InCount(u) != 0 ||
                    !Free(u, Side.Right)) return false;
                if (_e.Values.Any(q => q.Return && q.Spec.To.Equals(u))) return false;
            }

            return PlaceBus(v, ins, null);
        }

        /// <summary>The nodes in u's lane on forward paths from h to u — BFS forward from h and backward
        /// from u, keeping the common reach. Indexed results are memoized with their charge.</summary>
        private HashSet<NodeId> SpanNodes(NodeId u, NodeId h)
        {
            ForwardSorted();
            // The indexed path replaces set-based search with preallocated arrays and memoizes by
            // the index pair (u, h).
            if (_indexed && IndexOf(u, out var ui) && IndexOf(h, out var hi))
            {
                if (!_spanMemo.TryGetValue(PairKey(ui, hi), out var hit))
                {
                    // A fresh stamp marks visits in _markFrom and _markTo, so marks left by
                    // earlier searches never count and the arrays need no clearing.
                    var stamp = NextStamp();
                    var charge = 0;
                    var qn = 0;
                    var qc = 0;
                    // Forward BFS from h: _q1 holds node indices and _id1 the matching node ids in
                    // step, so position i names the same node in both.
                    _q1[qc] = hi;
                    _id1[qc++] = h;
                    _markFrom[hi] = stamp;
                    while (qn < qc)
                    {
                        _b.Step();
                        charge++;
                        var x = _q1[qn++];
                        var outs = _outIdx[x];
                        var edges = _outEdges[x];
                        for (var i = 0; i < outs.Length; i++)
                        {
                            var y = outs[i];
                            if (_markFrom[y] != stamp)
                            {
                                _markFrom[y] = stamp;
                                _q1[qc] = y;
                                _id1[qc++] = edges[i].Spec.To;
                            }
                        }
                    }

                    // downstreamCount counts h plus every node reachable from it, the first
                    // downstreamCount entries of _q1 and _id1.
                    var downstreamCount = qc;
                    qn = 0;
                    qc = 0;
                    // Backward BFS from u over _inIdx marks every node that reaches u.
                    _q2[qc++] = ui;
                    _markTo[ui] = stamp;
                    while (qn < qc)
                    {
                        _b.Step();
                        charge++;
                        foreach (var y in _inIdx[_q2[qn++]])
                        {
                            if (_markTo[y] != stamp)
                            {
                                _markTo[y] = stamp;
                                _q2[qc++] = y;
                            }
                        }
                    }

                    var found = new HashSet<NodeId>();
                    // Keeps nodes reached from h that also reach u and share u's lane; the charge
                    // is the number of nodes dequeued across both searches.
                    for (var i = 0; i < downstreamCount; i++)
                        if (_markTo[_q1[i]] == stamp && LaneOf(_id1[i]) == LaneOf(u)) found.Add(_id1[i]);
                    _spanMemo[PairKey(ui, hi)] = (found, charge);
                    return found;
                }

                // On a hit, Replay receives the charge recorded by the first computation, and the
                // same set instance is returned.
                Replay(hit.Charge);
                return hit.Reach;
            }

            // Without indexes the same two searches run over HashSets; for a chain h→a→u with h in
            // another lane, the result is {a, u}.
            var toH = new HashSet<NodeId> { h };
            var q = new Queue<NodeId>([h]);
            while (q.Count > 0)
            {
                _b.Step();
                foreach (var p in ForwardOut(q.Dequeue()))
                    if (toH.Add(p.Spec.To)) q.Enqueue(p.Spec.To);
            }

            var toU = new HashSet<NodeId> { u };
            q.Enqueue(u);
            while (q.Count > 0)
            {
                _b.Step();
                foreach (var p in ForwardIn(q.Dequeue()))
                    if (toU.Add(p.Spec.From)) q.Enqueue(p.Spec.From);
            }

            return new HashSet<NodeId>(toH.Where(n => toU.Contains(n) && LaneOf(n) == LaneOf(u)));
        }

        /// <summary>The shapes whose corridor runs along a side of the lane.</summary>
        private static bool InLaneCorridor(Shape s) =>
            s is Shape.AroundSide or Shape.CorridorReturn or Shape.CheckDeepReturn;

        /// <summary>The first assigned return with a corridor on the given side in p's lane whose span
        /// overlaps p's without either containing the other; null if there is none.</summary>
        private EdgeId? InterleavesOn(EdgePlan p, Side side)
        {
            var pSpan = SpanNodes(p.Spec.From, p.Spec.To);
            // Candidates are assigned returns other than p with an in-lane corridor starting on
            // this side in p's lane; ToArray fixes the list before SpanNodes runs.
            foreach (var q in AllSorted().Where(q =>
                         q.Return && q.Assigned && !ReferenceEquals(q, p) && InLaneCorridor(q.Shape) &&
                         q.From == side && LaneOf(q.Spec.From) == LaneOf(p.Spec.From))
                     .ToArray())
            {
                _b.Step();
                var qSpan = SpanNodes(q.Spec.From, q.Spec.To);
                // Spans interleave when they overlap but neither contains the other: {a,b,c} and
                // {b,c,d} interleave, while {b,c} nested in {a,b,c,d} is allowed.
                if (pSpan.Overlaps(qSpan) && !pSpan.IsSubsetOf(qSpan) && !qSpan.IsSubsetOf(pSpan)) return q.Spec.Id;
            }

            return null;
        }

        /// <summary>The free sides on which p's corridor would not interleave with another return's;
        /// fails when none is left.</summary>
        private List<Side> WithoutInterleaving(EdgePlan p, List<Side> free)
        {
            // An empty side list fails at once as a side conflict.
            if (free.Count == 0) throw new ReturnSideConflict(p.Spec.Id, p.Spec.From, p.Spec.To);
            var kept = new List<Side>();
            var moved = new List<string>();
            foreach (var s in free)
            {
                var other = InterleavesOn(p, s);
                if (other != null) moved.Add(s + " interleaves with return " + other.Value);
                else kept.Add(s);
            }

            if (moved.Count > 0)
                Note("ReturnCorridorsInterleave " + p.Spec.Id.Value,
                    string.Join("; ", moved) + (kept.Count > 0 ? "; moved to " + string.Join(", ", kept) : ""));
            // Sides that pass keep their input order.
            if (kept.Count > 0) return kept;
            // A single free side that interleaves is reported as a side conflict; several sides
            // that all interleave fail with the interleaving reasons.
            if (free.Count == 1) throw new ReturnSideConflict(p.Spec.Id, p.Spec.From, p.Spec.To);
            throw new Failure("ReturnCorridorsInterleave",
                "return " + p.Spec.Id.Value + ": " + string.Join("; ", moved));
        }
    }
}
