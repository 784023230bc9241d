/*
 * Routes the pending entries of one sink node by where each source's row sits against the sink's
 * row, and keeps the run's placement records and process-fork choice. ShapeSinkEntries splits
 * entries into same-row, earlier-row and later-row groups. Same-row entries go across, and in-lane
 * ones open a sub-column. Earlier-row entries go straight, bent or through a licensed structural
 * bend. Later-row entries reach the sink's Bottom alone or as a join tree of two or three. The
 * sub-columns, sideways edges and sink arrivals recorded here are read back by PlacementRecords,
 * FirstSideways and LanedRoleChoices, and PlaceProcessForks places only what TakeForkVector chose.
 */
namespace Torsavan.Layout.Candidate;

using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        private void ShapeSinkEntries(NodeId s, Dictionary<NodeId, int> rows)
        {
            // Only edges still pending into s are taken, in AllSorted order, and each group below
            // keeps that order; rows must hold s and every source, or the indexer throws.
            System.Collections.Generic.List<EdgePlan> last = [.. AllSorted().Where(q => q.Spec.To.Equals(s) && _pending.Contains(q.Spec.Id))];
            System.Collections.Generic.List<EdgePlan> mine = [.. last.Where(q => rows[q.Spec.From] == rows[s])];
            System.Collections.Generic.List<EdgePlan> early = [.. last.Where(q => rows[q.Spec.From] < rows[s])];
            System.Collections.Generic.List<EdgePlan> late = [.. last.Where(q => rows[q.Spec.From] > rows[s])];
            foreach (EdgePlan q in mine)
            {
                _b.Step();
                NodeId f = q.Spec.From;
                bool inLane = LaneOf(f) == LaneOf(s);
                Side ps;
                if (_pendingSide.TryGetValue(q.Spec.Id, out Side ss))
                {
                    // A branch from the sink's own row leaves a lateral side; one
                    // from another lane must leave the side facing the sink's lane.
                    if (ss is not (Side.Left or Side.Right) || (!inLane && ss != Facing(LaneOf(f), LaneOf(s))))
                    {
                        throw PlacementRefused("SinkRowInfeasible", "entry " + q.Spec.Id.Value
                            + " from the sink's row leaves " + f.Value + "'s " + ss + ", not a side facing " + s.Value);
                    }
                    ps = ss;
                }
                else if (!inLane)
                {
                    // With no recorded side, a cross-lane source leaves the side facing the sink's
                    // lane; an in-lane source with no recorded side is refused just below.
                    ps = Facing(LaneOf(f), LaneOf(s));
                }
                else
                {
                    throw PlacementRefused("SinkRowInfeasible", "in-lane entry " + q.Spec.Id.Value + " of a non-decision source on the sink's row has no straight shape");
                }

                if (inLane)
                {
                    // A same-lane entry seats the sink in its own sub-column one
                    // position beside its source's, towards the branch's side; a
                    // position is taken once per lane.
                    _subColumns ??= [];
                    _columnOf ??= [];
                    // The position is one step from the source's column, for example source
                    // position 2 gives 3 for a Right branch and 1 for a Left one; position 0, a
                    // position already used in the sink's lane, or a sink already seated in a
                    // sub-column is refused.
                    int p = PositionOf(ColumnIndex(f)) + (ps == Side.Right ? 1 : -1);
                    if (p == 0 || _subColumns.Any(c => c.Item1 == LaneOf(s) && c.Item4 == p) || _columnOf.ContainsKey(s))
                    {
                        throw PlacementRefused("SideColumnConflict", "the sideways choice " + q.Spec.Id.Value + " of " + f.Value
                            + " asks for column position " + Inv.S(p) + " in lane " + Inv.S(LaneOf(s))
                            + (_columnOf.ContainsKey(s) ? ", and " + s.Value + " already belongs to a sub-column" : HeldBy(p)));
                    }
                    // The tuple holds lane, edge, source, position and member list; _columnOf then
                    // maps s to this new entry, which is why Count - 1 is read after the Add.
                    _subColumns.Add((LaneOf(s), q.Spec.Id, f, p, [s]));
                    _columnOf[s] = _subColumns.Count - 1;
                    (_sideways ??= []).Add(q.Spec.Id);
                }

                // Both in-lane and cross-lane same-row entries take the Across shape from ps into
                // the sink's opposite side, with sign +1 for Right and -1 for Left.
                Set(q, Shape.Across, ps, Opposite(ps), ps == Side.Right ? 1 : -1);
            }

            // Earlier rows are taken nearest first (descending source row), ties by edge id; i
            // counts every entry in that order, including those leaving through a structural bend,
            // so only the nearest entry can become straight.
            foreach ((EdgePlan q, int i) in early.OrderBy(q => -rows[q.Spec.From], IntOrder).ThenBy(q => q.Spec.Id, EdgeId.Ordinal).Select((q, i) => (q, i)))
            {
                _b.Step();
                if (_pendingSide.TryGetValue(q.Spec.Id, out Side s1))
                {
                    bool inLane = LaneOf(q.Spec.From) == LaneOf(s);
                    Side want = Facing(LaneOf(q.Spec.From), LaneOf(s));
                    // For a cross-lane branch a side other than want is still accepted when the
                    // edge's bend licence certifies that side for want.
                    bool cross = !inLane && _structuralBends.TryGetValue(q.Spec.Id, out BendLicence? bl)
                        && CertifiedSide(bl, want) == s1;
                    if (inLane ? s1 != Side.Bottom : (s1 != want && !cross))
                    {
                        throw PlacementRefused("SinkRowInfeasible", "entry " + q.Spec.Id.Value
                            + " from an earlier row leaves " + q.Spec.From.Value + "'s " + s1
                            + ", which reaches no shape into " + s.Value + " from above");
                    }

                    if (!inLane)
                    {
                        // A cross-lane branch with a recorded side always needs a licence whose
                        // certified side for want equals s1, even when s1 is want itself.
                        if (!_structuralBends.TryGetValue(q.Spec.Id, out BendLicence? licence) || CertifiedSide(licence, want) != s1)
                        {
                            throw PlacementRefused("SinkRowInfeasible", "cross-lane branch " + q.Spec.Id.Value
                                + " from an earlier row would bend without a licence into " + s.Value);
                        }

                        StructuralBend(q, want, licence);
                        continue;
                    }
                }

                // Entries without a recorded side, and in-lane ones leaving Bottom, end here: the
                // first in order goes straight only if in-lane, every other one is bent.
                if (i == 0 && LaneOf(q.Spec.From) == LaneOf(s))
                {
                    Straight(q);
                }
                else
                {
                    Bent(q);
                }
            }

            // With no later-row entries the sink's Bottom side is not used here.
            if (late.Count == 0)
            {
                return;
            }

            System.Collections.Generic.List<TreeMember> tree = [];
            foreach (EdgePlan q in late)
            {
                _b.Step();
                NodeId f = q.Spec.From;
                // This loop only checks and collects; no later-row edge is shaped until all of
                // them pass, and a missing recorded side refuses the whole group.
                if (!_pendingSide.TryGetValue(q.Spec.Id, out Side side))
                {
                    throw PlacementRefused("SinkArrivalOutsideFamily", "entry " + q.Spec.Id.Value + " from a later row is no family decision's branch; sink-arrival/1 here routes decision branches only");
                }

                if (side == Side.Top)
                {
                    if (LaneOf(f) != LaneOf(s) || ColumnIndex(f) != ColumnIndex(s))
                    {
                        throw PlacementRefused("SinkArrivalOutsideFamily", "branch " + q.Spec.Id.Value
                            + " leaves " + f.Value + "'s Top, and " + s.Value
                            + " is not in its column; the straight-up route needs one column");
                    }

                    tree.Add(new(q.Spec.Id, TreeRole.Straight, Shape.SinkUp, Side.Top, Side.Bottom, 1));
                }
                else
                {
                    // Example: sink in lane 2 and source in lane 1 give sign +1, so the branch
                    // must leave Right; within one lane the column positions decide, and equal
                    // positions give 0, which matches neither side.
                    int sign = Math.Sign(LaneOf(s) - LaneOf(f));
                    if (sign == 0)
                    {
                        sign = Math.Sign(PositionOf(ColumnIndex(s)) - PositionOf(ColumnIndex(f)));
                    }

                    if (side is not (Side.Left or Side.Right) || sign != (side == Side.Right ? 1 : -1))
                    {
                        throw PlacementRefused("SinkArrivalOutsideFamily", "branch " + q.Spec.Id.Value
                            + " leaves " + f.Value + "'s " + side + ", which does not face " + s.Value
                            + "'s column; the side-then-up route turns once");
                    }

                    tree.Add(new(q.Spec.Id, TreeRole.Turn, Shape.SinkSideUp, side, Side.Bottom, side == Side.Right ? 1 : -1));
                }
            }

            foreach (TreeMember m in tree)
            {
                // Every later-row member is recorded as a sink arrival before the single-or-join
                // choice and before the join checks below.
                _sinkArrivals.Add(m.Edge);
            }

            if (tree.Count == 1)
            {
                // One entry from a later row enters the sink's Bottom side
                // directly: straight from the same column, or turning once
                // from the side.
                TreeMember m = tree[0];
                EdgePlan q = _e[m.Edge];
                Set(q, m.Shape, m.From, Side.Bottom, m.Sign);
                return;
            }

            // Two or three members go on to the shared junction; more than three are refused.
            if (tree.Count > 3)
            {
                throw PlacementRefused("SinkArrivalOutsideFamily", "sink " + s.Value + " has " + Inv.S(tree.Count) + " entries from later rows; one junction takes at most " + Inv.S(3));
            }

            // Several entries from later rows share the Bottom tail's junction,
            // at most one from each approach.
            if (tree.Count(m => m.Role == TreeRole.Straight) > 1 || tree.Count(m => m.Role == TreeRole.Turn && m.From == Side.Right) > 1 || tree.Count(m => m.Role == TreeRole.Turn && m.From == Side.Left) > 1)
            {
                throw PlacementRefused("SinkArrivalOutsideFamily", "two entries of " + s.Value + " would reach its Bottom tail's junction from one side");
            }

            // With at least two members and at most one straight, turns has at least one member,
            // so turns[0] exists; all turning members must leave the same row.
            System.Collections.Generic.List<TreeMember> turns = [.. tree.Where(m => m.Role == TreeRole.Turn)];
            for (int i = 1; i < turns.Count; i++)
            {
                if (rows[_e[turns[i].Edge].Spec.From] != rows[_e[turns[0].Edge].Spec.From])
                {
                    throw PlacementRefused("SinkArrivalOutsideFamily", "the turning members " + turns[0].Edge.Value
                        + " and " + turns[i].Edge.Value + " of " + s.Value
                        + "'s Bottom tail leave different rows, so they reach no one junction");
                }
            }

            // The straight member must leave a later row than the turns: turns from row 4 with a
            // straight from row 4 are refused, from row 5 accepted.
            if (tree.FirstOrDefault(m => m.Role == TreeRole.Straight) is { } straight
                && rows[_e[straight.Edge].Spec.From] <= rows[_e[turns[0].Edge].Spec.From])
            {
                throw PlacementRefused("SinkArrivalOutsideFamily", "the straight member " + straight.Edge.Value
                    + " of " + s.Value + "'s Bottom tail does not leave a row after its turning members'");
            }

            // The depths computed here are only a sort key for the members; every member's source
            // must appear in depth.
            Dictionary<NodeId, int> depth = ForwardDepths(_req, _returns, () => _b.Step());

            // Members advance in forward depth order, then by lane and edge.
            tree = [.. tree
                .OrderBy(m => depth[_e[m.Edge].Spec.From], IntOrder)
                .ThenBy(m => LaneOf(_e[m.Edge].Spec.From), IntOrder)
                .ThenBy(m => m.Edge, EdgeId.Ordinal)];
            // The join tree is placed on the sink's Bottom side, in the member order just sorted.
            TreePlan joinPlan = new()
            {
                Join = true,
                Node = s,
                Place = Side.Bottom,
                Family = "laned-fan-in/1",
            };
            PlaceTree(joinPlan, [.. tree], "LanedFanInTargetSideOccupied");
            Note("sink-arrival/1 " + s.Value, "Bottom tail of " + string.Join(", ",
                tree.Select(m => m.Edge.Value + " " + m.Role)));
        }

        /// <summary>
        /// Yields null unless Placing; otherwise sub-columns become choices carrying their lane's
        /// id, edge, position and members, and sink arrivals are sorted by edge id, with the rule
        /// name chosen by _rolesTwo.
        /// </summary>
        private PlacementChoice? PlacementRecords()
            => Placing ? new([.. (_subColumns ?? []).Select(c => new SubColumnChoice(_req.Lanes[c.Item1].Id, c.Item2, c.Item4, [.. c.Item5]))],
                [.. _sinkRowRecords ?? []],
                [.. (_sinkArrivals ?? []).OrderBy(e => e, EdgeId.Ordinal)])
            { Rule = _rolesTwo ? "laned-roles/2" : "laned-roles/1" } : null;

        /// <summary>
        /// Returns the sideways edge with the smallest ordinal id, or null when none was recorded
        /// or the set is empty.
        /// </summary>
        private EdgePlan? FirstSideways()
        {
            if (_sideways is null)
            {
                return null;
            }

            EdgePlan? first = null;
            foreach (EdgeId a in _sideways)
            {
                if (first is null || EdgeId.Ordinal.Compare(a, first.Spec.Id) < 0)
                {
                    first = _e[a];
                }
            }

            return first;
        }

        /// <summary>
        /// Each laned role's decision with its sideways-seated outgoing edges;
        /// under <c>arrangement-roles/2</c> the complete role choices instead.
        /// </summary>
        private IEnumerable<RoleChoice> LanedRoleChoices()
        {
            if (!_rolesTwo)
            {
                // Keeps only the role edges seated sideways; with no sideways set each decision
                // gets an empty list.
                return _lanedRoles.Select(r => new RoleChoice(r.Decision,
                    [.. r.Roles.Where(x => _sideways?.Contains(x.Item1) == true).Select(x => x.Item1)]));
            }

            IEnumerable<RoleChoice> chosen = CompleteRoleChoices();
            return chosen;
        }

        private int ForkWaveIndex(System.Collections.Generic.List<ArrangementEntry> order, ref PlacementFamily? ten)
        {
            // The laned placement family is computed only when the caller passes null, and through
            // ref the caller keeps it for later calls.
            ten ??= LanedPlacement(_req, _returns, () => _b.Step(), _licences);
            long offered = Offered(order) + (ten?.Count ?? 0);

            // Example: 5 offered by the order plus a family of 3 gives 8, and 9 when the second
            // laned-roles wave is offered.
            long wave12 = offered + (LanedRolesTwo(_req, _returns, () => _b.Step(), _licences, ten) is { Offered: true } ? 1 : 0);
            // A count beyond int range is reported as -1.
            return wave12 <= int.MaxValue ? (int)wave12 : -1;
        }

        private void TakeForkVector(OrdinalVector vector)
        {
            System.Collections.Generic.List<ValueTuple<NodeId, ImmutableArray<EdgeId>>> roots = OfferedForkRoots(_req, _returns, () => _b.Step()).Item1;
            // The vector needs one position per eligible root, in the order OfferedForkRoots
            // returns them.
            if (vector.Length != roots.Count)
            {
                throw new Failure("ArrangementOutOfRange", "process-fork vector " + vector.ToString()
                    + " for " + Inv.S(roots.Count) + " eligible root(s) of process-bus-fork/1");
            }

            System.Collections.Generic.List<ValueTuple<NodeId, ImmutableArray<EdgeId>>> forks = [];
            for (int i = 0; i < roots.Count; i++)
            {
                // Example: roots A, B, C with vector 1,0,1 select A and C as forks; any value
                // other than 0 or 1 refuses the whole vector.
                if (vector[i] is not (0 or 1))
                {
                    throw new Failure("ArrangementOutOfRange", "process-fork vector " + vector.ToString()
                        + ": position " + Inv.S(i) + " is neither 0 (ordinary) nor 1 (fork)");
                }

                if (vector[i] == 1)
                {
                    forks.Add(roots[i]);
                }
            }

            // This replaces any earlier selection; a vector of all zeros leaves an empty list, so
            // no fork is placed.
            _forkRoots = forks;

            Note("arrangement-order/6", "wave 12 process-fork vector " + vector.ToString() + ": "
                + string.Join(", ", roots.Select((r, i) => r.Item1.Value + (vector[i] == 1 ? " fork" : " ordinary"))));
        }

        private void PlaceProcessForks()
        {
            // Nothing is placed until TakeForkVector has run; forks are then placed in root order.
            if (_forkRoots is null)
            {
                return;
            }

            foreach ((NodeId root, ImmutableArray<EdgeId> edges) in _forkRoots)
            {
                PlaceProcessFork(root, edges);
            }
        }
    }
}
