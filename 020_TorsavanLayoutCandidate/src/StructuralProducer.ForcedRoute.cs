/*
 * Places each edge plan onto sides ("places") of its end nodes and runs the surveys that collect
 * place demands. Straight tries a direct route and hands over to Bent, and Bent sends edges with
 * declared sides to DecisionRoute after a solve or to ForcedRoute before one. Otherwise Bent tries
 * the free sides of the target in order, then JoinHeldReturn, then CrossLaneJog, and fails with
 * PlaceConflict. While _survey is set, Attempt records place demand conflicts and defers the edge
 * instead of aborting. NewProbe builds a fresh Run that shares this run's settings, which
 * CanonicalSurvey and Beyond use to read the places at another row choice.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// In normal order the flow plan goes Right and the other plan goes Left; Mirror swaps
        /// them. Each leg goes through Attempt, so during a survey a conflict defers that one edge
        /// and the other leg is still placed.
        /// </summary>
        private void PairAcross(NodeId d, EdgePlan flow, EdgePlan other, bool normal)
        {
            var (left, right) = normal ? (other, flow) : (flow, other);

            Attempt(right, () => Set(right, Shape.Across, Side.Right, Side.Left, 1));
            Attempt(left, () => Set(left, Shape.Across, Side.Left, Side.Right, -1));
            Note("pair-wave/1 " + d.Value, (normal ? "Normal" : "Mirror") + ": " + right.Spec.Id.Value +
                " across to plan Right, " + left.Spec.Id.Value +
                " across to plan Left, the flow place empty");
        }

        /// <summary>
        /// Gathers the lanes of sources of forward edges into h that lie outside h's lane. With
        /// none it returns Right. Otherwise it returns the side opposite the one Facing gives from
        /// h's lane toward the first such lane, e.g. Right when that lane is reached through Left.
        /// </summary>
        private Side PreferredReturnSide(NodeId h)
        {
            var lanes = ForwardIn(h).Select(q => LaneOf(q.Spec.From)).Where(l => l != LaneOf(h)).ToList();
            if (lanes.Count <= 0)
                return Side.Right;
            return Opposite(Facing(LaneOf(h), lanes[0]));
        }

        /// <summary>
        /// Sets nothing and returns false when the needed places are taken. A same-lane edge needs
        /// the source Bottom, the target Top and no SplitColumn between them, and becomes Down. A
        /// cross-lane edge leaves by the side facing the target lane and enters by its opposite,
        /// with step 1 going Right and -1 going Left.
        /// </summary>
        private bool TryStraight(EdgePlan p)
        {
            var (from, to) = (p.Spec.From, p.Spec.To);
            if (LaneOf(from) == LaneOf(to))
            {
                if (Free(from, Side.Bottom) && Free(to, Side.Top) && !SplitColumn(from, to))
                {
                    Set(p, Shape.Down, Side.Bottom, Side.Top, 1);
                    return true;
                }
                return false;
            }
            var facing = Facing(LaneOf(from), LaneOf(to));
            if (Free(from, facing) && Free(to, Opposite(facing)))
            {
                Set(p, Shape.Across, facing, Opposite(facing), facing == Side.Right ? 1 : -1);
                return true;
            }
            return false;
        }

        private void Straight(EdgePlan p)
        {
            // After a solve, a forced edge skips the straight attempt so that its declared sides
            // are routed by Bent.
            if (_solved && Forced(p))
            {
                Bent(p);
                return;
            }
            if (!TryStraight(p))
                Bent(p);
        }

        private void Bent(EdgePlan p)
        {
            var (from, to) = (p.Spec.From, p.Spec.To);
            if (Forced(p))
            {
                if (_solved)
                {
                    DecisionRoute(p);
                    return;
                }
                ForcedRoute(p);
                return;
            }
            // An in-lane edge reaches here only when it could not go straight, and it is bent only
            // under _v2.
            if (LaneOf(from) == LaneOf(to))
            {
                if (!_v2)
                    throw new Failure("UnsupportedEdgeShape",
                        "in-lane edge " + p.Spec.Id.Value + " has no straight place and no declared bent shape");
                InLaneBent(p);
                return;
            }
            var facing = Facing(LaneOf(from), LaneOf(to));
            int step = facing == Side.Right ? 1 : -1;
            // Tries the target's Top, then its far side, then its near side; e.g. a target lane to
            // the Right gives Top, Left, Right. Top pairs with the source's facing side as
            // SideDown, and a side entry pairs with the source Bottom as DownSide. Step is 1 for a
            // Left entry and -1 for a Right entry.
            foreach (var side in new[] { Side.Top, Opposite(facing), facing })
            {
                if (Free(to, side) && !FarSideScreened(p, side, facing))
                {
                    if (side == Side.Top && Free(from, facing))
                    {
                        // The demand on the target place is recorded for the edge just before the
                        // shape is set.
                        _asked.Add((to, p.Spec.Id));
                        Set(p, Shape.SideDown, facing, Side.Top, step);
                        return;
                    }
                    if (side != Side.Top && Free(from, Side.Bottom))
                    {
                        _asked.Add((to, p.Spec.Id));
                        Set(p, Shape.DownSide, Side.Bottom, side, side == Side.Left ? 1 : -1);
                        return;
                    }
                }
            }
            // Both fallbacks run only when no target side worked, and a failed jog ends in a
            // conflict at the target.
            if (JoinHeldReturn(p, facing))
                return;
            if (CrossLaneJog(p))
                return;
            throw new PlaceConflict(to, null, p.Spec.Id, null);
        }

        private void ForcedRoute(EdgePlan p)
        {
            var (u, v) = (p.Spec.From, p.Spec.To);
            // A missing entry in _forced means that end may use any place; the messages say "any
            // place" for it.
            Side? atSource = _forced.TryGetValue((u, p.Spec.Id), out var sourceSide) ? sourceSide : null;
            Side? atTarget = _forced.TryGetValue((v, p.Spec.Id), out var targetSide) ? targetSide : null;

            Failure Undeclared() => new Failure("UnsupportedEdgeShape",
                "edge " + p.Spec.Id.Value + " has no declared shape from " + (atSource?.ToString() ?? "any place") +
                " of " + u.Value + " into " + (atTarget?.ToString() ?? "any place") + " of " + v.Value);

            // The target demand is recorded before any check, so it remains even when this method
            // then throws.
            _asked.Add((v, p.Spec.Id));
            if (LaneOf(u) == LaneOf(v))
            {
                if (_v2)
                {
                    // Under _v2 an in-lane edge that declares anything other than Bottom to Top
                    // takes one of two bent shapes: DownSide into a declared Left or Right of the
                    // target, or SideDown from the source side opposite FacingOrLeft into Top.
                    if (atSource.GetValueOrDefault(Side.Bottom) != Side.Bottom ||
                        atTarget.GetValueOrDefault(Side.Top) != Side.Top)
                    {
                        if ((atTarget is Side.Left or Side.Right) && atSource.GetValueOrDefault(Side.Bottom) == Side.Bottom)
                        {
                            Set(p, Shape.DownSide, Side.Bottom, atTarget.Value, atTarget == Side.Left ? 1 : -1);
                            return;
                        }
                        var facing = FacingOrLeft(u, v);
                        if (atTarget == Side.Top && atSource == Opposite(facing))
                        {
                            Set(p, Shape.SideDown, Opposite(facing), Side.Top, facing == Side.Left ? 1 : -1);
                            return;
                        }
                        throw Undeclared();
                    }
                }
                // Otherwise an in-lane edge may only run Down from Bottom to Top; any other
                // declared side is undeclared.
                if (atSource.GetValueOrDefault(Side.Bottom) != Side.Bottom ||
                    atTarget.GetValueOrDefault(Side.Top) != Side.Top)
                    throw Undeclared();
                Set(p, Shape.Down, Side.Bottom, Side.Top, 1);
                return;
            }

            var d = Facing(LaneOf(u), LaneOf(v));
            int step = d == Side.Right ? 1 : -1;
            if (atTarget is { } f)
            {
                // A declared Top entry with a Bottom exit, or with an undeclared exit whose facing
                // side is taken, tries a jog first. If the jog fails, an undeclared exit still
                // falls to SideDown below, and a Bottom exit ends in Undeclared.
                if (f == Side.Top && (atSource == Side.Bottom || atSource is null && !Free(u, d)))
                {
                    if (CrossLaneJog(p))
                        return;
                }
                if (f == Side.Top && atSource.GetValueOrDefault(d) == d)
                {
                    Set(p, Shape.SideDown, d, Side.Top, step);
                    return;
                }
                if ((f is Side.Left or Side.Right) && atSource.GetValueOrDefault(Side.Bottom) == Side.Bottom)
                {
                    Set(p, Shape.DownSide, Side.Bottom, f, f == Side.Left ? 1 : -1);
                    return;
                }
                throw Undeclared();
            }
            // Only the exit was declared, on the facing side. Across into the opposite side is
            // preferred, then SideDown into Top.
            if (atSource == d)
            {
                if (Free(v, Opposite(d)))
                {
                    Set(p, Shape.Across, d, Opposite(d), step);
                    return;
                }
                if (Free(v, Side.Top))
                {
                    Set(p, Shape.SideDown, d, Side.Top, step);
                    return;
                }
                throw new PlaceConflict(v, null, p.Spec.Id, null);
            }
            if (atSource != Side.Bottom)
                throw Undeclared();
            // The exit is Bottom here, so the far side of the target is tried before the near
            // side, skipping any screened side.
            foreach (var side in new[] { Opposite(d), d })
            {
                if (Free(v, side) && !FarSideScreened(p, side, d))
                {
                    Set(p, Shape.DownSide, Side.Bottom, side, side == Side.Left ? 1 : -1);
                    return;
                }
            }
            if (CrossLaneJog(p))
                return;
            throw new PlaceConflict(v, null, p.Spec.Id, null);
        }

        /// <summary>
        /// Sets the rule and node that RuleAt puts into survey end messages.
        /// </summary>
        private void At(string rule, NodeId node)
        {
            _rule = rule;
            _ruleNode = node;
        }

        private string RuleAt() =>
            "in " + _rule + (_ruleNode is not null ? " at node " + _ruleNode.Value : "");

        /// <summary>
        /// An edge counts as forced when either of its ends has a declared side.
        /// </summary>
        private bool Forced(EdgePlan p) =>
            _forced.ContainsKey((p.Spec.From, p.Spec.Id)) || _forced.ContainsKey((p.Spec.To, p.Spec.Id));

        /// <summary>
        /// Orders entries by edge, then node, both ordinal, so the text is the same whatever the
        /// dictionary order.
        /// </summary>
        private static string Describe(IReadOnlyDictionary<(NodeId, EdgeId), Side> assignment) =>
            string.Join(", ", assignment
                .OrderBy(kv => kv.Key.Item2, EdgeId.Ordinal)
                .ThenBy(kv => kv.Key.Item1, NodeId.Ordinal)
                .Select(kv => kv.Key.Item2.Value + " " + kv.Value + " of " + kv.Key.Item1.Value));

        /// <summary>
        /// Outside a survey, placement exceptions propagate. In a survey, only PlaceDemandConflict
        /// is caught: it is recorded and the edge joins _deferred.
        /// </summary>
        private void Attempt(EdgePlan p, Action place)
        {
            if (!_survey)
            {
                place();
                return;
            }
            try
            {
                place();
            }
            catch (PlaceDemandConflict conflict)
            {
                Record(conflict);
                _deferred.Add(p.Spec.Id);
            }
        }

        private Run NewProbe(ProposalSlot slot)
        {
            // The probe gets its own empty diagnostics, so its notes stay out of this run's notes,
            // and Probe is set. ReadSizes and Classify run before it is returned, ready for a
            // survey.
            var probe = new Run(_a, _ctx, slot, _b, new SortedDictionary<string, string>(StringComparer.Ordinal), _profile)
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
                BranchBends = BranchBends,
                SpanBound = SpanBound,
                SpanBoundShadow = SpanBoundShadow,
                SolveMemo = SolveMemo,
                MergeArrival = MergeArrival,
                ReturnAround = ReturnAround,
                CrossLaneJogs = CrossLaneJogs,
                ReturnJoin = ReturnJoin,
                SharedStretches = SharedStretches,
                SidewaysTail = SidewaysTail,
                ForwardAroundOn = ForwardAroundOn,
            };
            probe.ReadSizes();
            probe.Classify();
            return probe;
        }

        private Run CanonicalSurvey()
        {
            // Place 0 is read at the current row choice first. If that choice is out of range, the
            // survey is repeated at the normal row choice, SinkRows 0 with no explicit rows.
            var probe = NewProbe(_slot with { Place = 0 });
            var refusal = probe.SurveyOfPlaces();
            if (probe._outOfRange)
            {
                Note("canonical survey", "place 0 has no row choice " + RowChoice(_slot) +
                    "; the places of its normal row choice are read");
                probe = NewProbe(_slot with { Place = 0, SinkRows = 0, Rows = default });
                refusal = probe.SurveyOfPlaces();
            }
            if (refusal != null)
                Note("canonical survey refusal", refusal);
            return probe;
        }

        /// <summary>
        /// Explicit rows take precedence; otherwise the sink row count is shown.
        /// </summary>
        private static string RowChoice(ProposalSlot s) =>
            !s.Rows.IsEmpty ? s.Rows.ToString() : Inv.S(s.SinkRows);

        private StructuralProposal Beyond(string why)
        {
            var probe = NewProbe(_slot with { SinkRows = 0, Rows = default });
            var refusal = probe.SurveyOfPlaces();
            // The count starts at the probe's JoinAlternatives. When the survey found units,
            // Plan(5) replaces it with the number found for a PlaceConflict outcome, or 0 for any
            // other outcome.
            int alternatives = probe.JoinAlternatives;
            if (probe._units.Count > 0)
            {
                var plan = probe.Plan(5);
                Note("place demand", "at the normal row choice: " + plan.Detail);
                alternatives = plan.Outcome == "PlaceConflict" ? plan.Found.Count : 0;
            }
            if (refusal != null)
                Note("canonical survey refusal", refusal);
            return new StructuralProposal
            {
                Slot = _slot,
                Outcome = "SinkRowOutOfRange",
                Detail = why + "; the " + Inv.S(alternatives) +
                    " place alternative(s) of its normal row choice are offered at this row choice",
                PlaceAlternatives = alternatives,
                Diagnostics = _diag.ToImmutableSortedDictionary(StringComparer.Ordinal),
                SinkRowAlternatives = SinkRowAlternatives,
                SinkRowDomains = SinkRowDomains,
            };
        }

        private string SurveyOfPlaces()
        {
            // A Failure becomes a refusal text only when the row choice is out of range, or when
            // the normal choice reached the sinks with no units; any other Failure propagates, and
            // success returns null.
            try
            {
                Survey();
                return null;
            }
            catch (Failure failure) when (_outOfRange || _normalChoice && _reachedSinks && _units.Count == 0)
            {
                return failure.Outcome + " after the sink rows (" + failure.Message + ")";
            }
        }

        private void Survey()
        {
            // Setting _survey switches Attempt into collecting mode, and the finally block clears
            // it even when a failure propagates.
            _survey = true;
            try
            {
                Arrange();
            }
            catch (Failure failure) when (_units.Count > 0)
            {
                _surveyEnd = RuleAt() + ": " + failure.Outcome + " (" + failure.Message + ")";
            }
            catch (PlaceDemandConflict conflict)
            {
                Record(conflict);
                _surveyEnd = RuleAt() + ": a place demand conflict outside an arrangement step, " + conflict.Message;
            }
            finally
            {
                _survey = false;
            }
            // Units are ordered by key node, then non-return before return, then by their first
            // mover's edge id, ordinal.
            _units.Sort((p, q) =>
            {
                int byKey = NodeOrder.Compare(p.Key, q.Key);
                if (byKey != 0)
                    return byKey;
                if (p.Return != q.Return)
                    return p.Return ? 1 : -1;
                return EdgeId.Ordinal.Compare(p.Movers[0].Edge, q.Movers[0].Edge);
            });
        }

        private Mover MoverOf(EdgeId e, NodeId node, Side? asked)
        {
            var plan = _e[e];
            var spec = plan.Spec;
            // Under _v4 a cross-lane return edge moves as a whole: anchored at its source, with no
            // partner or side, and its target as the last field.
            if (_v4 && plan.Return && LaneOf(spec.From) != LaneOf(spec.To))
                return new Mover(e, spec.From, null, null, spec.To);
            // A same-lane return's partner is its other end. Only a decision branch that is not a
            // return gets a side: the asked side, or else the plan's side at this node. It gets
            // none at the target when StrictBend holds.
            NodeId partner = plan.Return && LaneOf(spec.From) == LaneOf(spec.To)
                ? spec.From.Equals(node) ? spec.To : spec.From
                : null;
            Side? side = null;
            if (plan.DecisionBranch && !plan.Return)
            {
                if (!spec.To.Equals(node) || !StrictBend(e))
                    side = asked ?? (spec.From.Equals(node) ? plan.From : plan.To);
            }
            return new Mover(e, node, partner, side, null);
        }

        /// <summary>
        /// Lists, in PlaceOrder, the sides of node that are not reserved and either unoccupied or
        /// held by one of the movers, so movers may reuse their own places.
        /// </summary>
        private List<Side> FreeAt(NodeId node, HashSet<EdgeId> movers) =>
            PlaceOrder
                .Where(s => !Reserved(node, s) && (!_ends.TryGetValue((node, s), out var end) || movers.Contains(end)))
                .ToList();
    }
}
