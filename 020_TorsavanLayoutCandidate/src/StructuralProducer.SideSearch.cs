using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// side-solve/1's search: one shape per edge in order, each end on a place no other end
        /// holds, the shapes' row and column relations consistent, within the bent budgets.
        /// </summary>
        private sealed partial class SideSearch
        {
            /// <summary>A forward branch of <paramref name="n"/> that stays in its lane.</summary>
            public bool BranchInLane(NodeId n, EdgePlan p) => p.Spec.From.Equals(n) && Owner.LaneOf(p.Spec.To) == Owner.LaneOf(n);

            /// <summary>A node no forward edge enters.</summary>
            public bool IsRoot(NodeId n) => !Owner.ForwardIn(n).Any();

            public List<SolveShape> Shapes(EdgePlan p) => Owner.ShapesOf(p, Index);

            private static int Find(int[] parent, int i)
            {
                while (parent[i] != i) i = parent[i];
                return i;
            }

            /// <summary>
            /// The orders hold when no two nodes share both a row and a column, no order runs
            /// inside one class, and the classes' orders close no cycle.
            /// </summary>
            public bool OrdersConsistent()
            {
                for (int i = 0; i < Nodes.Count; i++)
                    for (int j = i + 1; j < Nodes.Count; j++)
                        if (Find(RowParent, i) == Find(RowParent, j) && Find(ColParent, i) == Find(ColParent, j)) return false;
                return Acyclic(SolveOp.RowBefore, RowParent) && Acyclic(SolveOp.ColBefore, ColParent);
            }

            private bool Acyclic(SolveOp op, int[] parent)
            {
                var arcs = Before.Where(b => b.Item1 == op).Select(b => (From: Find(parent, b.Item2), To: Find(parent, b.Item3))).ToList();
                if (arcs.Any(a => a.From == a.To)) return false;
                var nodes = arcs.SelectMany(a => new[] { a.From, a.To }).Distinct().ToList();
                var entering = nodes.ToDictionary(n => n, n => arcs.Count(a => a.To == n));
                var ready = new Queue<int>(nodes.Where(n => entering[n] == 0));
                var done = 0;
                while (ready.Count > 0)
                {
                    var n = ready.Dequeue();
                    done++;
                    foreach (var a in arcs.Where(a => a.From == n))
                        if (--entering[a.To] == 0) ready.Enqueue(a.To);
                }
                return done == nodes.Count;
            }

            /// <summary>
            /// Chooses shapes from edge <paramref name="i"/> on; a bent decision branch spends
            /// <paramref name="bent"/>, any other bent edge <paramref name="otherBent"/>. A shape
            /// refused for want of budget marks the budget pruned.
            /// </summary>
            public bool Search(int i, int bent, int otherBent)
            {
                if (i == Order.Count) return true;
                Owner._b.Step();
                var p = Order[i];
                var branch = p.DecisionBranch && !p.Return;
                foreach (var shape in Options[i])
                {
                    if (shape.Bent && (branch ? bent : otherBent) == 0)
                    {
                        if (branch) PrunedBranch = true; else PrunedOther = true;
                        continue;
                    }
                    var from = (Index[p.Spec.From], shape.From);
                    var to = (Index[p.Spec.To], shape.To);
                    if (Holders.TryGetValue(from, out var fh) && fh.Count > 0 || Holders.TryGetValue(to, out var th) && th.Count > 0) continue;
                    var rows = (int[])RowParent.Clone();
                    var cols = (int[])ColParent.Clone();
                    var before = Before.Count;
                    foreach (var (op, a, b) in shape.Relations)
                    {
                        if (op == SolveOp.RowSame) RowParent[Find(RowParent, a)] = Find(RowParent, b);
                        else if (op == SolveOp.ColSame) ColParent[Find(ColParent, a)] = Find(ColParent, b);
                        else Before.Add((op, a, b));
                    }
                    if (OrdersConsistent())
                    {
                        Hold(from, p, true);
                        Hold(to, p, false);
                        Chosen[i] = shape;
                        var spent = shape.Bent ? 1 : 0;
                        if (Search(i + 1, branch ? bent - spent : bent, branch ? otherBent : otherBent - spent)) return true;
                        Holders[from].RemoveAt(Holders[from].Count - 1);
                        Holders[to].RemoveAt(Holders[to].Count - 1);
                    }
                    RowParent = rows;
                    ColParent = cols;
                    Before.RemoveRange(before, Before.Count - before);
                }
                return false;
            }

            private void Hold((int, Side) place, EdgePlan p, bool source)
            {
                if (!Holders.TryGetValue(place, out var list)) Holders[place] = list = [];
                list.Add((p, source));
            }
        }
    }
}
