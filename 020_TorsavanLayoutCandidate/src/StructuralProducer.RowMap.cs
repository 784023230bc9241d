/*
 * Assigns every node a row index and works out how tall each row band is. RowMap first joins nodes
 * that must share a row into groups with a union-find. It then links groups with "later row"
 * relations and numbers them with a topological sweep, so each group sits one row below its
 * deepest predecessor. RowBandHalves takes that map and, for each row, keeps the largest
 * half-height among its nodes and the labels of same-row links.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>The row of every node: nodes held on one row are merged, and each later-row relation puts its target
        /// below its source. Relations that contradict each other, or that form a cycle, fail.</summary>
        private Dictionary<NodeId, int> RowMap(HashSet<EdgeId>? skip, IReadOnlyList<OrderingEntry>? ordering = null)
        {
            // Ordinal sorting keeps group roots, dictionary contents and queue order the same from
            // run to run; each node starts as its own group.
            var nodes = _req.Nodes.Select(n => n.Id).OrderBy(n => n, NodeId.Ordinal).ToList();
            var parent = new Dictionary<NodeId, NodeId>(nodes.Count);
            foreach (var n in nodes) parent[n] = n;

            // Down plans are held back until every union is done, because a group's root is not
            // final until then.
            var down = new List<EdgePlan>();
            foreach (var plan in Forward)
            {
                _b.Step();
                if (skip is not null && skip.Contains(plan.Spec.Id)) continue;
                if (ForwardAround(plan)) continue;
                // Across links and multiway horizontal links put both ends on one row; every other
                // plan that is not skipped or ForwardAround needs its target on a later row.
                if (plan.Shape == Shape.Across || MultiwayHorizontal(plan)) Union(plan.Spec.From, plan.Spec.To);
                else down.Add(plan);
            }

            // Joining each pair of neighbours chains the whole held list into one group.
            foreach (var held in _rows)
                for (var t = 1; t < held.Count; t++) Union(held[t - 1], held[t]);

            if (_sameRow is not null)
                foreach (var (a, c) in _sameRow) Union(a, c);

            foreach (var plan in Forward)
            {
                // When a licensed SideDown bend leaves a node in _spaceBends, its target shares a
                // row with the target of the first Down plan from the same node; with no such
                // plan, nothing is joined.
                if (plan.Shape != Shape.SideDown || !_spaceBends.ContainsKey(plan.Spec.From) || !LicensedBend(plan)) continue;
                var straight = ForwardOut(plan.Spec.From).FirstOrDefault(q => q.Shape == Shape.Down);
                if (straight is not null) Union(straight.Spec.To, plan.Spec.To);
            }

            if (ordering is not null)
                foreach (var entry in ordering)
                    if (entry.Kind == OrderingKind.SameLevel) Union(entry.Target, entry.Anchor);

            // Roots are read only after the last Union; a later union would leave the after and
            // before keys stale.
            var roots = nodes.Select(Find).Distinct().OrderBy(c => c, NodeId.Ordinal).ToList();
            var after = roots.ToDictionary(c => c, _ => new List<NodeId>());
            var before = roots.ToDictionary(c => c, _ => 0);

            foreach (var plan in down)
            {
                _b.Step();
                var from = Find(plan.Spec.From);
                var to = Find(plan.Spec.To);
                // A target already grouped with its source cannot also sit below it.
                if (from.Equals(to))
                    throw new Failure("GridRowConflict", $"edge {plan.Spec.Id.Value} ({plan.Shape}) puts {plan.Spec.To.Value} on a later row than {plan.Spec.From.Value}, and the row map's same-row relations put them on one row");
                // Parallel relations each add one entry and one count; the sweep removes them one
                // at a time, so duplicates stay consistent.
                after[from].Add(to);
                before[to]++;
            }

            if (_laterRow is not null)
                foreach (var (earlier, later) in _laterRow)
                {
                    _b.Step();
                    var from = Find(earlier);
                    var to = Find(later);
                    if (from.Equals(to))
                        throw new Failure("GridRowConflict", "a single-junction tree puts " + later.Value + " on a later row than " + earlier.Value + ", and the row map's same-row relations put them on one row");
                    after[from].Add(to);
                    before[to]++;
                }

            if (ordering is not null)
                foreach (var entry in ordering)
                {
                    if (entry.Kind != OrderingKind.AlongFlowOrder) continue;
                    _b.Step();
                    var (earlier, later) = Along(entry);
                    var from = Find(earlier);
                    var to = Find(later);
                    if (from.Equals(to))
                        throw new Failure("GridRowConflict", "ordering entry " + Inv.S(entry.Turn) + " puts " + later.Value + " on a later row than " + earlier.Value + ", and the row map's same-row relations put them on one row");
                    after[from].Add(to);
                    before[to]++;
                }

            // Kahn's sweep gives each group its longest distance from a group with no
            // predecessors. For A→B, B→C and A→C: A is row 0, B is row 1, and C becomes 1 and then
            // 2.
            var row = roots.ToDictionary(c => c, _ => 0);
            var ready = new Queue<NodeId>(roots.Where(NoneBefore));
            var seen = 0;
            while (ready.Count > 0)
            {
                _b.Step();
                var c = ready.Dequeue();
                seen++;
                foreach (var next in after[c])
                {
                    // Keeping the larger value lets the deepest predecessor decide the row.
                    if (row[c] + 1 > row[next]) row[next] = row[c] + 1;
                    if (--before[next] == 0) ready.Enqueue(next);
                }
            }

            // Groups on a cycle never reach a zero count, so fewer than all roots are seen; the
            // message lists every group whose count is still positive.
            if (seen != roots.Count)
                throw new Failure("GridRowConflict", "the later-row relations of the arrangement form a cycle through the rows of " + string.Join(", ", roots.Where(SomeBefore).Select(c => c.Value)));

            // Each node takes the row of its group.
            return nodes.ToDictionary(n => n, RowOf);

            // Union-find over the rows: each group is named by its root, the smaller id of the two
            // joined, so roots do not depend on the order of the unions.
            NodeId Find(NodeId n)
            {
                while (!parent[n].Equals(n)) n = parent[n] = parent[parent[n]];
                // Path halving points each visited node at its grandparent, which shortens later
                // lookups.
                return n;
            }
            void Union(NodeId a, NodeId c)
            {
                var (ra, rc) = (Find(a), Find(c));
                if (ra.Equals(rc)) return;
                // The smaller root by ordinal order becomes the parent.
                if (NodeId.Ordinal.Compare(ra, rc) < 0) parent[rc] = ra; else parent[ra] = rc;
            }
            bool NoneBefore(NodeId c) => before[c] == 0;
            bool SomeBefore(NodeId c) => before[c] > 0;
            int RowOf(NodeId n) => row[Find(n)];
        }

        /// <summary>Half the height of each row band: the tallest node on the row, or half the label of a link across it.</summary>
        private Dictionary<int, Dyadic> RowBandHalves(Dictionary<NodeId, int> rows)
        {
            var halves = new Dictionary<int, Dyadic>();
            // Nodes are visited in ordinal order, and each row keeps the larger value seen so far.
            foreach (var (node, r) in rows.OrderBy(kv => kv.Key, NodeId.Ordinal))
            {
                _b.Step();
                halves[r] = halves.TryGetValue(r, out var h) ? Max(new[] { h, HH(node) }) : HH(node);
            }

            foreach (var plan in Forward)
            {
                _b.Step();
                if (plan.Shape != Shape.Across && !MultiwayHorizontal(plan)) continue;
                // Only labelled links whose ends share a row can widen the band, to half the
                // label's second measure.
                if (plan.Spec.HasLabel && rows[plan.Spec.From] == rows[plan.Spec.To])
                    halves[rows[plan.Spec.From]] = Max(new[] { halves[rows[plan.Spec.From]], Half(_label[plan.Spec.Id].Item2) });
            }
            return halves;
        }

        private static Dyadic RowBandGap => NodePair;
    }
}
