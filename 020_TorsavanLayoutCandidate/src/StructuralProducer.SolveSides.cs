/*
 * Assigns each edge end a side of its node by a bounded search, and folds the result into the
 * run's forced sides. TakeSolved calls Solved, which builds a text key from the lane mode, nodes
 * and edges. Solved answers from the search-wide memo when it can; otherwise it runs SolveSides
 * and records a result, failure or budget stop under that key. SolveSides orders the edges and
 * gives each candidate shapes from ShapesOf, which carry row, column and lane constraints. It then
 * raises the allowed number of bends until an assignment is found. The merge members decide from a
 * canonical run's seen sites whether merged arrivals are offered or placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        private void TakeSolved()
        {
            // The flag is set before solving, so it stays set even when Solved throws or returns
            // null.
            _solved = true;
            var solved = Solved();
            if (solved is null)
                return;
            // Entries already in _forced overwrite the solved side for the same (node, edge) key,
            // so forced choices win.
            var merged = new Dictionary<(NodeId, EdgeId), Side>(solved);
            foreach (var (key, side) in _forced)
                merged[key] = side;
            _forced = merged;
        }

        private Dictionary<(NodeId, EdgeId), Side>? Solved()
        {
            var memo = SolveMemo;
            // Without a memo nothing is cached and every call solves afresh.
            if (memo is null)
                return SolveSides();
            // The key covers everything the solve depends on; for example, laned mode with a node
            // a of kind 1 in lane 0 starts "L|a:1:0". Sorting both lists makes equal structures
            // give equal keys whatever their input order.
            var key = new StringBuilder(_laned ? "L" : "U");
            foreach (var node in _req.Nodes.OrderBy(n => n.Id, NodeId.Ordinal))
            {
                // Building the key charges the step budget, so a large structure can stop here
                // before any lookup.
                _b.Step();
                key.Append('|').Append(node.Id.Value).Append(':').Append((int)node.Kind).Append(':').Append(Inv.S(LaneOf(node.Id)));
            }
            foreach (var p in AllSorted())
            {
                _b.Step();
                // The trailing letter marks a return edge (r), a decision branch (d) or any other
                // forward edge (f).
                key.Append('|').Append(p.Spec.Id.Value).Append(':').Append(p.Spec.From.Value).Append('>').Append(p.Spec.To.Value).Append(p.Return ? 'r' : p.DecisionBranch ? 'd' : 'f');
            }
            var memoKey = key.ToString();
            if (memo.Interrupted.TryGetValue(memoKey, out var stoppedAfter))
            {
                memo.InterruptedReads++;
                // A structure whose solve was stopped earlier, and has no cached result since, is
                // refused outright when this build has no more steps left than that solve had
                // already spent, since a repeat would stop again at or before that point.
                if (_b.Remaining <= stoppedAfter && !memo.Entries.ContainsKey(memoKey))
                    throw new Failure("SideSolveBeyondAllowance", "side-solve/1: this structure's solve stopped after " + Inv.S(stoppedAfter) + " steps earlier in this search, and this build has " + Inv.S(_b.Remaining) + " left");
            }
            if (memo.Entries.TryGetValue(memoKey, out var entry))
            {
                var note = entry.Note;
                if (note != null)
                    Note("side-solve/1", note + " (solved earlier in this search)");
                if (entry.Solution is null)
                    throw new Failure(entry.Outcome, entry.Detail + " (solved earlier in this search)");
                // A copy is returned so that TakeSolved's merge cannot change the cached solution.
                return new Dictionary<(NodeId, EdgeId), Side>(entry.Solution);
            }
            long spentBefore = _b.Spent;
            try
            {
                var solution = SolveSides();
                // The note is read after the solve so it holds the side-solve/1 diagnostic that
                // SolveSides just wrote, if any.
                memo.Entries[memoKey] = new SideSolveMemo.Entry(solution, null, null, _diag.TryGetValue("side-solve/1", out var solvedNote) ? solvedNote : null);
                return solution;
            }
            catch (Failure failure)
            {
                memo.Entries[memoKey] = new SideSolveMemo.Entry(null, failure.Outcome, failure.Message, null);
                throw;
            }
            catch (StageBudget.StopException)
            {
                // Only the steps spent inside this solve are counted, and the largest such count
                // seen for the key is kept.
                memo.Interrupted[memoKey] = Math.Max(memo.Interrupted.GetValueOrDefault(memoKey), _b.Spent - spentBefore);
                throw;
            }
        }

        private void SolvedSlot()
        {
            // Probe runs refuse this slot outright.
            if (Probe)
                throw new Failure("SideSolveSlot", "side-solve/1 is not built in a place probe: its places are the solved assignment's, not R3b's");
        }

        private Dictionary<(NodeId, EdgeId), Side> SolveSides()
        {
            var search = new SideSearch { Owner = this };
            // Node indices follow ordinal id order; the union-find arrays and ordering constraints
            // below all refer to these indices.
            search.Nodes = _req.Nodes.Select(n => n.Id).OrderBy(n => n, NodeId.Ordinal).ToList();
            search.Index = [];
            for (int i = 0; i < search.Nodes.Count; i++)
                search.Index[search.Nodes[i]] = i;
            foreach (var n in search.Nodes)
            {
                _b.Step();
                // Decisions with four or more forward branches in their lane are rejected before
                // any search.
                if (IsDecision(n) && ForwardOut(n).Count(p => search.BranchInLane(n, p)) >= 4)
                    throw new Failure("SideSolveOutOfScope", "side-solve/1: decision " + n.Value + " has four or more forward branches in its lane, which only multiway-split/1 places");
            }
            search.Order = [];
            var taken = new HashSet<EdgeId>();
            // Breadth-first from the roots, each forward edge is taken once, in the order its
            // source is dequeued.
            var queue = new Queue<NodeId>(search.Nodes.Where(search.IsRoot));
            var seen = new HashSet<NodeId>(queue);
            while (queue.Count > 0)
            {
                _b.Step();
                var at = queue.Dequeue();
                foreach (var p in ForwardOut(at))
                {
                    if (taken.Add(p.Spec.Id))
                        search.Order.Add(p);
                    if (seen.Add(p.Spec.To))
                        queue.Enqueue(p.Spec.To);
                }
            }
            // Forward edges not reachable from a root are appended afterwards in Forward's order,
            // and return edges always come last.
            foreach (var p in Forward)
            {
                if (taken.Add(p.Spec.Id))
                    search.Order.Add(p);
            }
            search.Order.AddRange(AllSorted().Where(q => q.Return));
            search.Options = search.Order.Select(search.Shapes).ToList();
            // Return edges fall in neither count, so they never use a bend allowance here.
            int branches = search.Order.Count(p => p.DecisionBranch && !p.Return);
            int others = search.Order.Count(p => !p.DecisionBranch && !p.Return);
            search.PrunedBranch = false;
            search.PrunedOther = false;
            search.Holders = [];
            search.Chosen = new SolveShape[search.Order.Count];
            search.RowParent = new int[search.Nodes.Count];
            search.ColParent = new int[search.Nodes.Count];
            search.Before = [];
            for (int i = 0; i < search.Nodes.Count; i++)
                search.RowParent[i] = search.ColParent[i] = i;
            if (_laned)
            {
                for (int u = 0; u < search.Nodes.Count; u++)
                {
                    for (int v = 0; v < search.Nodes.Count; v++)
                    {
                        // Only nodes in adjacent lanes get a column order, and the node in the
                        // lower lane comes first; lanes two apart are ordered through the lane
                        // between.
                        if (LaneOf(search.Nodes[u]) < LaneOf(search.Nodes[v]) && LaneOf(search.Nodes[v]) == LaneOf(search.Nodes[u]) + 1)
                            search.Before.Add((SolveOp.ColBefore, u, v));
                    }
                }
            }
            // If the lane constraints contradict each other, no edge shapes are tried at all.
            if (!search.OrdersConsistent())
                throw new Failure("SideAssignmentInfeasible", "side-solve/1: the lane order alone admits no assignment");
            // The allowance for bent decision branches rises from zero, so the first assignment
            // found uses the fewest bent branches. For each branch allowance the inner loop raises
            // the allowance for other bends from zero as well.
            for (int bent = 0; bent <= branches; bent++)
            {
                bool found = false;
                for (int otherBent = 0; otherBent <= others; otherBent++)
                {
                    search.Holders.Clear();
                    search.PrunedBranch = search.PrunedOther = false;
                    found = search.Search(0, bent, otherBent);
                    // The inner loop stops early when nothing was pruned for other bends, since a
                    // larger allowance for them would give the same result.
                    if (found || !search.PrunedOther)
                        break;
                }
                if (!found)
                {
                    // A larger branch allowance is tried only if the failed search pruned on
                    // branch bends; otherwise no allowance can succeed, and the loop ends in the
                    // failure below.
                    if (search.PrunedBranch)
                        continue;
                    break;
                }
                var sides = new Dictionary<(NodeId, EdgeId), Side>();
                var bends = new List<string>();
                for (int i = 0; i < search.Order.Count; i++)
                {
                    var p = search.Order[i];
                    var shape = search.Chosen[i];
                    sides[(p.Spec.From, p.Spec.Id)] = shape.From;
                    // For an edge whose ends are the same node, the To side overwrites the From
                    // side under the same key.
                    sides[(p.Spec.To, p.Spec.Id)] = shape.To;
                    if (shape.Bent && p.DecisionBranch && !p.Return)
                        bends.Add(p.Spec.Id.Value + " " + shape.From + ">" + shape.To);
                }
                Note("side-solve/1", "an assignment with " + Inv.S(bent) + " bent decision branch(es)" + (bends.Count > 0 ? ": " + string.Join(", ", bends) : ""));
                return sides;
            }
            throw new Failure("SideAssignmentInfeasible", "side-solve/1: no side assignment of the " + Inv.S(search.Order.Count) + " edges keeps one end per place with the row, column and lane orders consistent, even with every decision branch bent once; a proof for this place model");
        }

        private bool SolvedBranches(List<EdgePlan> inLane)
        {
            // Returns false before TakeSolved has run; once solved, every branch in the lane is
            // placed with DecisionBendPlaced.
            if (!_solved)
                return false;
            foreach (var p in inLane)
                DecisionBendPlaced(p);
            return true;
        }

        private List<SolveShape> ShapesOf(EdgePlan p, Dictionary<NodeId, int> index)
        {
            int from = index[p.Spec.From];
            int to = index[p.Spec.To];
            var shapes = new List<SolveShape>();
            int fromLane = LaneOf(p.Spec.From);
            int toLane = LaneOf(p.Spec.To);
            // Return edges get no bent flag, so none of their shapes counts against a bend
            // allowance.
            if (p.Return)
            {
                if (fromLane == toLane)
                {
                    foreach (var side in new[] { Side.Right, Side.Left })
                    {
                        shapes.Add(new SolveShape(side, side, [], false));
                        shapes.Add(new SolveShape(side, Side.Top, [], false));
                    }
                    // Leaving and entering on the bottom requires both ends to share a row.
                    shapes.Add(new SolveShape(Side.Bottom, Side.Bottom, [(SolveOp.RowSame, from, to)], false));
                }
                else
                {
                    var into = Facing(toLane, fromLane);
                    var outOf = Facing(fromLane, toLane);
                    shapes.Add(new SolveShape(Side.Top, into, [], false));
                    shapes.Add(new SolveShape(outOf, into, [], false));
                    shapes.Add(new SolveShape(Side.Bottom, Opposite(into), [], false));
                }
                return shapes;
            }
            if (fromLane != toLane)
            {
                var toward = Facing(fromLane, toLane);
                var away = Opposite(toward);
                // The lane constraint always puts the node of the lower lane before the other in
                // column order, whichever way the edge runs.
                var lanes = toLane > fromLane ? (SolveOp.ColBefore, from, to) : (SolveOp.ColBefore, to, from);
                // The straight cross-lane shape keeps both ends in one row; the two bent shapes
                // put the source row first.
                shapes.Add(new SolveShape(toward, away, [(SolveOp.RowSame, from, to), lanes], false));
                shapes.Add(new SolveShape(toward, Side.Top, [(SolveOp.RowBefore, from, to), lanes], true));
                shapes.Add(new SolveShape(Side.Bottom, away, [(SolveOp.RowBefore, from, to), lanes], true));
                return shapes;
            }
            // Seven same-lane shapes: straight down in one column, two straight sideways in one
            // row with matching column order, and four bent shapes with the source row first.
            shapes.Add(new SolveShape(Side.Bottom, Side.Top, [(SolveOp.ColSame, from, to), (SolveOp.RowBefore, from, to)], false));
            shapes.Add(new SolveShape(Side.Right, Side.Left, [(SolveOp.RowSame, from, to), (SolveOp.ColBefore, from, to)], false));
            shapes.Add(new SolveShape(Side.Left, Side.Right, [(SolveOp.RowSame, from, to), (SolveOp.ColBefore, to, from)], false));
            shapes.Add(new SolveShape(Side.Right, Side.Top, [(SolveOp.RowBefore, from, to), (SolveOp.ColBefore, from, to)], true));
            shapes.Add(new SolveShape(Side.Left, Side.Top, [(SolveOp.RowBefore, from, to), (SolveOp.ColBefore, to, from)], true));
            shapes.Add(new SolveShape(Side.Bottom, Side.Left, [(SolveOp.RowBefore, from, to), (SolveOp.ColBefore, from, to)], true));
            shapes.Add(new SolveShape(Side.Bottom, Side.Right, [(SolveOp.RowBefore, from, to), (SolveOp.ColBefore, to, from)], true));
            return shapes;
        }

        private bool MergeArrivalOn => _v4 && MergeArrival && View == null && !Regional;

        public Dictionary<NodeId, (Side Side, EdgeId Edge)>? MergeSites { get; init; }

        public int MergedArrivals => _mergeGroups?.Sum(g => g.Members.Count) ?? 0;

        private bool Merged => _mergeGroups != null;

        /// <summary>
        /// Offered only once per run: not after solving, not while a merge build is running, not
        /// when sites were supplied, and only after some merge sites were seen.
        /// </summary>
        private bool MergeOffered => MergeArrivalOn && !_solved && _mergeBuild == null && MergeSites == null && _mergeSeen.Count > 0;

        private static string MergeSitesText(Dictionary<NodeId, (Side Side, EdgeId Edge)> sites) =>
            string.Join(", ", sites.OrderBy(kv => kv.Key, NodeId.Ordinal).Select(kv => kv.Key.Value + " " + kv.Value.Side));

        private Dictionary<NodeId, (Side Side, EdgeId Edge)>? MergePlace(Run canonical)
        {
            if (!MergeArrivalOn || _solved || canonical._mergeSeen.Count == 0)
                return null;
            // The number of conflicts found by the canonical run's plan decides which place slot
            // surveys the merge; a plan with another outcome counts as zero.
            var plan = canonical.Plan(5);
            int found = plan.Outcome == "PlaceConflict" ? plan.Found.Count : 0;
            // For example, two conflicts found means only the run in place 3 goes on to the
            // survey.
            if (_slot.Place != found + 1)
                return null;
            // The survey works on a copy, so the canonical run's seen sites stay unchanged.
            return MergeSurvey(new Dictionary<NodeId, (Side Side, EdgeId Edge)>(canonical._mergeSeen));
        }

        private sealed partial class SideSearch
        {
            public Run Owner = null!;
            public List<NodeId> Nodes = null!;
            public Dictionary<NodeId, int> Index = null!;
            public List<EdgePlan> Order = null!;
            public List<List<SolveShape>> Options = null!;
            public bool PrunedBranch;
            public bool PrunedOther;
            /// <summary>
            /// Keyed by node index and side; each list holds the edges placed on that side with a
            /// flag per edge.
            /// </summary>
            public Dictionary<(int, Side), List<(EdgePlan, bool)>> Holders = null!;
            /// <summary>
            /// Holds one chosen shape for each edge in Order, at the same index.
            /// </summary>
            public SolveShape[] Chosen = null!;
            public int[] RowParent = null!;
            public int[] ColParent = null!;
            /// <summary>
            /// Ordering constraints as (operation, node index, node index), seeded with the lane
            /// order in laned mode.
            /// </summary>
            public List<(SolveOp, int, int)> Before = null!;
        }
    }
}
