/*
 * Small holder classes nested in Run carry shared dictionaries, coordinates and a reference back
 * to the owning Run, so their methods can serve as predicates, selectors and sort keys over nodes,
 * edges, feeders and label or content tuples. Several chain through Outer fields: TrackScope and
 * LaneScope read the offsets and columns of a LabelScope, and TargetScope reaches Run through
 * SourceScope and then ColumnScope. Every field must be set before a method is called, and the
 * dictionary lookups throw KeyNotFoundException for a node or key they do not hold.
 */
namespace Torsavan.Layout.Candidate;

using System.Collections.Immutable;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// Gathers the labels whose first two anchor terms sit on one node, resolving their other
        /// two terms against the y coordinates in y.
        /// </summary>
        internal sealed class LabelScope
        {
            public Run Owner;
            public System.Collections.Generic.Dictionary<NodeId, Dyadic> y;
            /// <summary>
            /// Each entry holds the edge id, the shared anchor node, the two raw offsets from that
            /// node, and the values of the third and fourth terms evaluated against y.
            /// </summary>
            public System.Collections.Generic.List<System.ValueTuple<EdgeId, NodeId, Dyadic, Dyadic, Dyadic, Dyadic>> labels;
            public System.Collections.Generic.Dictionary<NodeId, Dyadic> off;
            public System.Collections.Generic.Dictionary<NodeId, int> columns;

            internal void CollectLabel(EdgePlan q)
            {
                // Owner._b.Step() runs on every call, including calls that end up adding nothing.
                Owner._b.Step();
                System.ValueTuple<Term, Term, Term, Term, int, Dyadic>? l = Owner.Label(q, y);

                // A label is skipped when Label returns null or when its first two terms are not
                // both anchored on the same node; for example, terms anchored at two different
                // nodes are dropped.
                if (l is null || !(l.Value.Item1.Node is NodeId e && l.Value.Item2.Node is NodeId f && e.Equals(f)))
                {
                    return;
                }

                labels.Add((q.Spec.Id, e, l.Value.Item1.Offset, l.Value.Item2.Offset, Run.Value(l.Value.Item3, y), Run.Value(l.Value.Item4, y)));
            }

            internal Dyadic Span(EdgePlan q)
            {
                // Gives the vertical distance between the edge's endpoints as max minus min, so y
                // values of 3 and 1 give 2 in either direction and equal values give 0; both
                // endpoints must be present in y.
                return StructuralProducer.Sub(StructuralProducer.Max(new[] { y[q.Spec.From], y[q.Spec.To] }), StructuralProducer.Min(y[q.Spec.From], y[q.Spec.To]));
            }
        }

        /// <summary>
        /// Measures offsets relative to node u, with sg choosing the direction.
        /// </summary>
        internal sealed class TrackScope
        {
            public int sg;
            public NodeId u;
            public int track;
            public NodeId h;
            public LabelScope Outer;

            internal Dyadic Offset(NodeId n, Dyadic offset)
            {
                if (sg <= 0)
                {
                    // A zero sg is treated like a negative one: with off[n]=5, off[u]=2 and
                    // offset=1 the result is 4 when sg is positive and −4 when sg is 0 or less.
                    return -StructuralProducer.Add(StructuralProducer.Sub(Outer.off[n], Outer.off[u]), offset);
                }

                return StructuralProducer.Add(StructuralProducer.Sub(Outer.off[n], Outer.off[u]), offset);
            }

            internal bool IsOnTrack(System.ValueTuple<EdgePlan, int, int, Dyadic, Dyadic, Dyadic> e)
            {
                // The tuple's second item must equal track and its third item must equal sg.
                return e.Item2 == track && e.Item3 == sg;
            }

            internal bool SharesTrack(NodeId n)
            {
                // The nodes u and h are excluded first, so they never count as sharing the track
                // even though they lie on it.
                return !n.Equals(u) && !n.Equals(h) && Outer.Owner.TrackOf(n, Outer.columns) == track;
            }
        }

        /// <summary>
        /// Does the same as TrackScope but measures offsets relative to h and tests lanes instead
        /// of tracks.
        /// </summary>
        internal sealed class LaneScope
        {
            public int sg;
            public NodeId h;
            public LabelScope Outer;

            internal Dyadic Offset(NodeId n, Dyadic offset)
            {
                if (sg <= 0)
                {
                    return -StructuralProducer.Add(StructuralProducer.Sub(Outer.off[n], Outer.off[h]), offset);
                }

                return StructuralProducer.Add(StructuralProducer.Sub(Outer.off[n], Outer.off[h]), offset);
            }

            internal bool SharesLane(NodeId n)
            {
                // Unlike SharesTrack, h itself is not excluded, so SharesLane(h) is true.
                return Outer.Owner.LaneOf(n) == Outer.Owner.LaneOf(h);
            }
        }

        internal sealed class ColumnScope
        {
            public Run Owner;
            public System.Collections.Generic.Dictionary<NodeId, int> column;
        }

        internal sealed class SourceScope
        {
            public NodeId source;
            public EdgePlan entry;
            public ColumnScope Outer;

            internal bool IsThreeWayPeer(NodeId n)
            {
                // The && chain short-circuits, so column lookups and Reaches run only for members
                // of _threeWay other than source.
                return Outer.Owner._threeWay.Contains(n) && !n.Equals(source) && Outer.column[n] == Outer.column[source] && Outer.Owner.Reaches(n, source);
            }
        }

        internal sealed class TargetScope
        {
            public NodeId d;
            public SourceScope Outer;

            internal bool IsParallelAcross(EdgePlan q)
            {
                // An edge qualifies only when it has Shape.Across, its target lies in the same
                // lane as d, its Sign matches the entry edge, and its id is not in _columnLinks.
                return q.Shape == Shape.Across && Outer.Outer.Owner.LaneOf(q.Spec.To) == Outer.Outer.Owner.LaneOf(d) && q.Sign == Outer.entry.Sign && !Outer.Outer.Owner._columnLinks.Contains(q.Spec.Id);
            }
        }

        internal sealed class FeederScope
        {
            public Run Owner;
            public System.Collections.Generic.Dictionary<NodeId, int> column;
            public NodeId v;

            internal NodeId ColumnHead(int c)
            {
                // Picks the node of column c with the smallest depth, counting a node with no
                // depth entry as 0 and breaking ties by ordinal id. First throws when column c has
                // no nodes, and every request node must have an entry in column.
                return Owner._req.Nodes
                    .Select(n => n.Id)
                    .Where(n => column[n] == c)
                    .OrderBy(n => Owner._depth.GetValueOrDefault(n), StructuralProducer.IntOrder)
                    .ThenBy(n => n, NodeId.Ordinal)
                    .First();
            }

            internal int CrossesColumn(EdgePlan p)
            {
                // Returns 0 when the edge starts in v's column and 1 otherwise.
                return column[p.Spec.From] == column[v] ? 0 : 1;
            }

            internal string HeadLabel(EdgePlan p)
            {
                // Returns an empty string for an edge from v's own column; otherwise it returns
                // the id text of the head node of the source column.
                return column[p.Spec.From] == column[v] ? "" : ColumnHead(column[p.Spec.From]).Value;
            }
        }

        /// <summary>
        /// Union-find over nodes, where parent maps each node to its parent and a root maps to
        /// itself.
        /// </summary>
        internal sealed class RowUnion
        {
            public System.Collections.Generic.Dictionary<NodeId, NodeId> parent;
            public System.Collections.Generic.Dictionary<NodeId, int> before;
            public System.Collections.Generic.Dictionary<NodeId, int> row;

            internal NodeId Find(NodeId n)
            {
                while (!parent[n].Equals(n))
                {
                    // Path halving points each visited node at its grandparent, which shortens
                    // later searches without changing which root is found.
                    parent[n] = parent[parent[n]];
                    n = parent[n];
                }

                return n;
            }

            internal void Union(NodeId a, NodeId c)
            {
                NodeId b = Find(a);
                NodeId d = Find(c);

                if (b.Equals(d))
                {
                    return;
                }

                // The root with the ordinally smaller id becomes the parent. When parent starts
                // with every node mapping to itself, each set's root is therefore its ordinally
                // smallest member, whatever order the unions come in.
                if (NodeId.Ordinal.Compare(b, d) < 0)
                {
                    parent[d] = b;
                    return;
                }

                parent[b] = d;
            }

            internal bool IsFirst(NodeId c)
            {
                // IsFirst and HasBefore both return false for a negative count.
                return before[c] == 0;
            }

            internal bool HasBefore(NodeId c)
            {
                return before[c] > 0;
            }

            internal int RowOf(NodeId n)
            {
                // row is keyed by the set's representative, so it needs an entry for each root
                // rather than for each member.
                return row[Find(n)];
            }
        }

        internal sealed class SolutionScope
        {
            public Solution<string, string> solution;

            internal Dyadic ValueOf(System.Collections.Generic.KeyValuePair<NodeId, Variable> kv)
            {
                return solution.Value(kv.Value);
            }
        }

        internal sealed class LaneContentScope
        {
            public Run Owner;
            public System.Collections.Generic.Dictionary<NodeId, Dyadic> off;

            /// <summary>
            /// Throws Failure when the term is not anchored on a node or its node lies in a
            /// different lane; otherwise it returns that node's offset plus the term's offset.
            /// </summary>
            internal Dyadic Place(Term term, int lane, string id)
            {
                if (term.Node is not NodeId a || Owner.LaneOf(a) != lane)
                {
                    throw new StructuralProducer.Failure("LaneContentNotRigid", "item " + id + " of lane " + Inv.S(lane) + " is not placed against that lane's track");
                }

                return StructuralProducer.Add(off[a], term.Offset);
            }
        }

        internal sealed class LaneFilter
        {
            public int l;
            public LaneContentScope Outer;

            internal bool InLane(NodeSpec n)
            {
                return Outer.Owner.LaneOf(n.Id) == l;
            }
        }

        /// <summary>
        /// Each feeder or bend tuple holds a source column, a target column, a side sign and an
        /// edge id; a negative sign means left, and zero or a positive sign means right.
        /// </summary>
        internal sealed class ColumnSummary
        {
            public int count;
            public System.Collections.Generic.List<System.ValueTuple<int, int, int, string>> feeders;
            public System.Collections.Generic.List<System.ValueTuple<int, int, int, string>> bends;
            public Run Owner;
            public System.Collections.Generic.List<int> mains;

            internal string Describe()
            {
                // With count 3 and no feeders or bends this yields "3 columns; side feeders none",
                // and the bends clause is left out entirely when the list is empty.
                return Inv.S(count) + " columns; side feeders "
                    + (feeders.Count == 0 ? "none" : string.Join(", ", feeders.Select(f => f.Item4 + " from column " + Inv.S(f.Item1) + " to the " + (f.Item3 < 0 ? "left" : "right") + " of column " + Inv.S(f.Item2))))
                    + (bends.Count == 0 ? "" : "; SpaceOverflow bends " + string.Join(", ", bends.Select(f => f.Item4 + " into column " + Inv.S(f.Item1) + " to the " + (f.Item3 < 0 ? "left" : "right") + " of column " + Inv.S(f.Item2))));
            }

            internal int JoinIndex(string edge)
            {
                // First throws when no edge has this id, so -1 is returned only for a plan that is
                // null or not in a join tree.
                EdgePlan plan = Owner._e.Values.First(p => string.Equals(p.Spec.Id.Value, edge, System.StringComparison.Ordinal));

                if (plan is null || plan.Tree is not { Join: true } tree)
                {
                    return -1;
                }

                // Otherwise the result is the plan's position in its tree's Members list.
                return tree.Members.IndexOf(plan);
            }

            internal int FeederGroups(int dir)
            {
                // All join feeders going in direction dir collapse into one key, -1, while each
                // other feeder keys on its list index. For example, two join feeders and one plain
                // feeder at index 2 give keys -1, -1 and 2, which count as 2 groups.
                return feeders.Where(f => f.Item3 == dir).Select(f => JoinIndex(f.Item4) >= 0 ? -1 : feeders.IndexOf(f)).Distinct().Count();
            }

            internal bool SingleTree(int dir)
            {
                // Trees are compared with Distinct, and a null Tree counts as one value. With no
                // feeders in that direction the count is 0, so the result is true.
                return feeders.Where(f => f.Item3 == dir).Select(f => Owner._e.Values.First(p => string.Equals(p.Spec.Id.Value, f.Item4, System.StringComparison.Ordinal)).Tree).Distinct().Count() <= 1;
            }

            internal bool FromMain(System.ValueTuple<int, int, int, string> f)
            {
                return mains.Contains(f.Item1);
            }

            internal int NegatedJoinIndex(System.ValueTuple<int, int, int, string> f)
            {
                // Ordering ascending by this value ranks higher join indexes first, and every
                // non-join feeder gets 1.
                return -JoinIndex(f.Item4);
            }

            internal int JoinIndexOf(System.ValueTuple<int, int, int, string> f)
            {
                return JoinIndex(f.Item4);
            }
        }

        internal sealed class ColumnLinksScope
        {
            public System.Collections.Generic.List<int> all;
            /// <summary>
            /// Each link tuple holds the column placed on the left, the column it goes left of, and
            /// the edge id.
            /// </summary>
            public System.Collections.Generic.List<System.ValueTuple<int, int, string>> left;
            public System.Collections.Generic.List<int> rest;

            internal string Describe()
            {
                return Inv.S(all.Count) + " columns; links " + string.Join(", ", left.Select(l => l.Item3 + " puts column " + Inv.S(l.Item1) + " left of column " + Inv.S(l.Item2)));
            }

            internal bool IsFree(int c)
            {
                // A column is free when no link places a column that is still in rest to its left.
                return !left.Any(l => l.Item2 == c && rest.Contains(l.Item1));
            }
        }

        internal sealed class Translation
        {
            public System.Collections.Generic.Dictionary<NodeId, Dyadic> x;
            public System.Collections.Generic.Dictionary<NodeId, Dyadic> y;
            /// <summary>
            /// Each content tuple holds an int key, an id and four coordinates, which AtAx, AtBx,
            /// AtAy and AtBy compare with ax, bx, ay and by.
            /// </summary>
            public System.Collections.Generic.List<System.ValueTuple<int, string, Dyadic, Dyadic, Dyadic, Dyadic>> content;
            public Dyadic ax;
            public Dyadic bx;
            public Dyadic ay;
            public Dyadic by;
            public Dyadic tx;
            public Dyadic ty;

            internal System.ValueTuple<Dyadic, Dyadic> Resolve(System.ValueTuple<Term, Term> q)
            {
                // The first term is resolved against x and the second against y.
                return (Run.Value(q.Item1, x), Run.Value(q.Item2, y));
            }

            internal string Listing(System.Func<System.ValueTuple<int, string, Dyadic, Dyadic, Dyadic, Dyadic>, bool> at)
            {
                // The filtered entries are sorted by their int key and then by ordinal id and
                // written as "key id", joined by commas with no spaces, so the same content always
                // gives the same text.
                return string.Join(",", content
                    .Where(at)
                    .OrderBy(c => c.Item1, StructuralProducer.IntOrder)
                    .ThenBy(c => c.Item2, System.StringComparer.Ordinal)
                    .Select(c => Inv.S(c.Item1) + " " + c.Item2));
            }

            internal bool AtAx(System.ValueTuple<int, string, Dyadic, Dyadic, Dyadic, Dyadic> c)
            {
                return c.Item3 == ax;
            }

            internal bool AtBx(System.ValueTuple<int, string, Dyadic, Dyadic, Dyadic, Dyadic> c)
            {
                return c.Item4 == bx;
            }

            internal bool AtAy(System.ValueTuple<int, string, Dyadic, Dyadic, Dyadic, Dyadic> c)
            {
                return c.Item5 == ay;
            }

            internal bool AtBy(System.ValueTuple<int, string, Dyadic, Dyadic, Dyadic, Dyadic> c)
            {
                return c.Item6 == by;
            }

            internal Dyadic ShiftX(System.Collections.Generic.KeyValuePair<NodeId, Dyadic> kv)
            {
                // ShiftX, ShiftY and ShiftPoint add the translation tx, ty to coordinates.
                return StructuralProducer.Add(kv.Value, tx);
            }

            internal Dyadic ShiftY(System.Collections.Generic.KeyValuePair<NodeId, Dyadic> kv)
            {
                return StructuralProducer.Add(kv.Value, ty);
            }

            internal System.Collections.Generic.List<System.ValueTuple<Dyadic, Dyadic>> ShiftRoute(System.Collections.Generic.KeyValuePair<EdgeId, System.Collections.Generic.List<System.ValueTuple<Dyadic, Dyadic>>> kv)
            {
                return kv.Value.Select(ShiftPoint).ToList();
            }

            internal System.ValueTuple<Dyadic, Dyadic> ShiftPoint(System.ValueTuple<Dyadic, Dyadic> q)
            {
                return (StructuralProducer.Add(q.Item1, tx), StructuralProducer.Add(q.Item2, ty));
            }

            internal System.ValueTuple<Dyadic, Dyadic, Dyadic, Dyadic, int, Dyadic> ShiftLabel(System.Collections.Generic.KeyValuePair<EdgeId, System.ValueTuple<Dyadic, Dyadic, Dyadic, Dyadic, int, Dyadic>> kv)
            {
                // The first two items are horizontal and move by tx, the next two are vertical and
                // move by ty, and the last two stay as they are.
                return (StructuralProducer.Add(kv.Value.Item1, tx), StructuralProducer.Add(kv.Value.Item2, tx), StructuralProducer.Add(kv.Value.Item3, ty), StructuralProducer.Add(kv.Value.Item4, ty), kv.Value.Item5, kv.Value.Item6);
            }
        }

        internal sealed partial class RowScope
        {
            public System.Collections.Generic.List<Dyadic> rows;
            public System.Collections.Generic.Dictionary<NodeId, int> rank;
            public System.Collections.Generic.Dictionary<NodeId, Dyadic> X;
            public Run Owner;
            public System.Collections.Generic.Dictionary<NodeId, Dyadic> Y;
            public System.Collections.Generic.Dictionary<EdgeId, System.Collections.Generic.List<System.ValueTuple<Dyadic, Dyadic>>> routes;
            public System.Collections.Generic.Dictionary<EdgeId, System.ValueTuple<Dyadic, Dyadic, Dyadic, Dyadic, int, Dyadic>> labels;
            public Dyadic[] borders;

            internal int RowIndex(System.Collections.Generic.KeyValuePair<NodeId, Dyadic> kv)
            {
                // Gives the position of the node's coordinate in rows by equality, or -1 when the
                // coordinate is not there.
                return rows.IndexOf(kv.Value);
            }

            internal System.ValueTuple<int, LaneId> RankAndLane(NodeSpec n)
            {
                // Builds a key of the node's rank and lane; the node must have an entry in rank.
                return (rank[n.Id], n.Lane);
            }
        }
    }
}
