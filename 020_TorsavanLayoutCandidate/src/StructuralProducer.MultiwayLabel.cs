/*
 * Adds the multiway and region parts of the Run class. On the multiway side, MultiwayLabel places
 * a member's label box on the leg it follows. CheckMultiway and MultiwayOrigins then test the
 * routed result, MultiwayRestrictions pins each member's bus level or spine, and MultiwayChoices
 * and MultiwayTreeChoice report what was chosen. On the region side, RegionStart must run first
 * because it builds _regionPositions, _regionRead and _regionSteps and checks the cursor against
 * them. RegionBranch, RegionChains and RegionStraight each read their positions and mark them
 * read, and RegionArranged afterwards rejects any unread position whose value is not the canonical
 * one.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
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
        // The label box of a multiway member: two terms along the run the
        // label sits on, two across it, the segment index and its offset.
        private (Term, Term, Term, Term, int, Dyadic) MultiwayLabel(EdgePlan p, Dictionary<NodeId, Dyadic> y)
        {
            // The indexers throw KeyNotFoundException for an edge with no multiway role or no
            // label size, so only multiway members may be passed in.
            var (structure, member) = _multiwayRole[p.Spec.Id];
            NodeId from = p.Spec.From;
            NodeId to = p.Spec.To;
            var (labelW, labelH) = _label[p.Spec.Id];
            var (start, end) = MultiwayRows.Ends(member);
            bool through = member.Kind == MultiwayKind.Through;

            // At site 0 the vertical legs are measured in y and the shared horizontal part is the
            // bus term. At every other site the shared part is a spine whose cross value is read
            // from the decision, and runs are measured across it.
            if (structure.Site == 0)
            {
                if (member.Kind == MultiwayKind.Direct)
                {
                    var below = new Term(from, HH(from));
                    // The rise is the gap from the source's lower term to the target's top edge
                    // (y[to] minus HH(to)). For example, with that term at y 10 and the target's
                    // top at 90, Leg gets 80 together with the label height.
                    Dyadic rise = Leg(Sub(Sub(y[to], HH(to)), TermY(below, y)), labelH, start, end);
                    var (a0, a1) = Centred(new Term(from, Zero), labelW);
                    var (b0, b1) = Along(below, 1, rise, labelH);
                    return (a0, a1, b0, b1, 0, rise);
                }

                Term bus = BusOf(structure);
                if (member.Kind is MultiwayKind.Through or MultiwayKind.Drop)
                {
                    Dyadic drop = Leg(Sub(Sub(y[to], HH(to)), TermY(bus, y)), labelH, start, end);
                    var (a0, a1) = Centred(new Term(through ? from : to, Zero), labelW);
                    var (b0, b1) = Along(bus, 1, drop, labelH);
                    Dyadic lift = Sub(TermY(bus, y), Add(y[from], HH(from)));
                    // A through member's label is on segment 0, and its offset adds the lift from
                    // the source's lower edge down to the bus. A drop member's label is on segment
                    // 2, so its offset is just the drop.
                    return (a0, a1, b0, b1, through ? 0 : 2, through ? Add(lift, drop) : drop);
                }

                // Members heading to negative cross values sit in the Low row and the rest in
                // High. prior is the junction cross of the member before this one in the same row,
                // or 0 for the first, so each label spans only its own stretch of the bus.
                List<MultiwayMember> row = member.Sign < 0 ? structure.Low : structure.High;
                Dyadic prior = member.Index == 0
                    ? Zero
                    : CrossOf(structure.Decision, MultiwayVar.JunctionCross(structure.Name, row[member.Index - 1].Edge));
                // A corner ends at its own junction cross. Any other kind ends at the near side of
                // its target: the centre plus HW when heading negative, minus HW when heading
                // positive.
                Dyadic reach = member.Kind == MultiwayKind.Corner
                    ? CrossOf(structure.Decision, MultiwayVar.JunctionCross(structure.Name, member.Edge))
                    : Add(CrossOf(structure.Decision, MultiwayVar.Cross(to)), member.Sign < 0 ? HW(to) : -HW(to));
                // The span is oriented so it is positive in the direction of travel. For example,
                // with sign -1, prior -20 and reach -100, Leg gets 80.
                Dyadic span = Leg(member.Sign < 0 ? Sub(prior, reach) : Sub(reach, prior), labelW, start, end);
                var (c0, c1) = Along(new Term(from, prior), member.Sign, span, labelW);
                var (d0, d1) = Centred(bus, labelH);
                // The offset turns the signed prior into a distance from the source before adding
                // the span. With prior -20 and a span of 80 it is 100.
                return (c0, c1, d0, d1, 1, Add(member.Sign < 0 ? -prior : prior, span));
            }

            int sign = structure.Sign;
            Dyadic spine = CrossOf(structure.Decision, MultiwayVar.Spine(structure.Name));
            // cross is the near side of the target as seen from the spine: its centre minus HW
            // when sign is positive, plus HW otherwise.
            Dyadic cross = Add(CrossOf(structure.Decision, MultiwayVar.Cross(to)), sign > 0 ? -HW(to) : HW(to));
            if (member.Kind == MultiwayKind.Direct)
            {
                // A direct member leaves from the source's own side edge rather than from the
                // spine.
                Dyadic edge = sign > 0 ? HW(from) : -HW(from);
                Dyadic run = Leg(sign > 0 ? Sub(cross, edge) : Sub(edge, cross), labelW, start, end);
                var (a0, a1) = Along(new Term(from, edge), sign, run, labelW);
                var (b0, b1) = Centred(new Term(from, Zero), labelH);
                return (a0, a1, b0, b1, 0, run);
            }

            if (member.Kind is MultiwayKind.Through or MultiwayKind.Drop)
            {
                Dyadic run = Leg(sign > 0 ? Sub(cross, spine) : Sub(spine, cross), labelW, start, end);
                var (a0, a1) = Along(new Term(from, spine), sign, run, labelW);
                var (b0, b1) = Centred(new Term(through ? from : to, Zero), labelH);
                // The offset counts from the source's side edge out to the spine. For example,
                // with sign +1, spine 40 and HW(from) 10 it is 30. A through member then adds the
                // run.
                Dyadic offset = Sub(sign > 0 ? spine : -spine, HW(from));
                return (a0, a1, b0, b1, through ? 0 : 2, through ? Add(offset, run) : run);
            }

            // Vertical members step down the spine. Each one starts at the y of the previous Low
            // member's target, or at the source's y for the first member.
            Dyadic top = member.Index == 0 ? y[from] : y[structure.Low[member.Index - 1].Target];
            // A corner ends at its target's centre y, and every other kind ends at the target's
            // top edge.
            Dyadic bottom = member.Kind == MultiwayKind.Corner ? y[to] : Sub(y[to], HH(to));
            Dyadic fall = Leg(Sub(bottom, top), labelH, start, end);
            var (e0, e1) = Centred(new Term(from, spine), labelW);
            // The along term is stored relative to the source's y, so the same top minus y[from]
            // value also starts the offset returned below.
            var (f0, f1) = Along(new Term(from, Sub(top, y[from])), 1, fall, labelH);
            return (e0, e1, f0, f1, 1, Add(Sub(top, y[from]), fall));
        }

        /// <summary>
        /// Checks only structures without a direct member, walking each row in its stored order.
        /// Every trunk (route points 0 to 1) must be at least LT long. Junctions (points 1 to 2)
        /// must grow by at least JunctionSpacing from one member to the next. The first member is
        /// measured from 0, so its junction distance alone is compared.
        /// </summary>
        private void CheckMultiway(Dictionary<EdgeId, List<(Dyadic, Dyadic)>> routes)
        {
            foreach (MultiwayDecisionPlan plan in _multiwayParts.Values)
            {
                foreach (MultiwayStructure structure in new[] { plan.FlowEnd, plan.Right, plan.Left })
                {
                    if (structure == null || structure.Direct != null)
                    {
                        continue;
                    }

                    foreach (List<MultiwayMember> row in new[] { structure.Low, structure.High })
                    {
                        Dyadic previous = Zero;
                        bool first = true;
                        foreach (MultiwayMember member in row)
                        {
                            _b.Step();
                            // Each member's route needs at least two points, and three unless the
                            // member is a Continue, because the loop leaves the row on a Continue
                            // before reading route[2].
                            List<(Dyadic, Dyadic)> route = routes[member.Edge];
                            Dyadic trunk = Distance(route[0], route[1]);
                            if (trunk < LT)
                            {
                                throw new Failure(
                                    "MultiwayJunctionSpacing",
                                    "the trunk of " + structure.Name + " is " + trunk.ToFractionString() + " long; LT is " + LT.ToFractionString());
                            }

                            if (member.Kind == MultiwayKind.Continue)
                            {
                                break;
                            }

                            Dyadic junction = Distance(route[1], route[2]);
                            if (Sub(junction, previous) < JunctionSpacing && (!first || junction < JunctionSpacing))
                            {
                                throw new Failure(
                                    "MultiwayJunctionSpacing",
                                    "the junction of " + member.Edge.Value + " on " + structure.Name + " is " + Sub(junction, previous).ToFractionString() + " from the one before it; at least 19 are needed");
                            }

                            previous = junction;
                            first = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Manhattan distance between two points. For example, (0, 0) and (3, -4) give 7.
        /// </summary>
        private static Dyadic Distance((Dyadic, Dyadic) a, (Dyadic, Dyadic) b) =>
            Add(
                a.Item1 >= b.Item1 ? Sub(a.Item1, b.Item1) : Sub(b.Item1, a.Item1),
                a.Item2 >= b.Item2 ? Sub(a.Item2, b.Item2) : Sub(b.Item2, a.Item2));

        /// <summary>
        /// Entries are visited in EdgeId.Ordinal order, so when several labels fail the same one is
        /// always reported. Only edges with a multiway role are tested, on the first and third
        /// values of their tuple.
        /// </summary>
        private void MultiwayOrigins(Dictionary<EdgeId, (Dyadic, Dyadic, Dyadic, Dyadic, int, Dyadic)> labels)
        {
            foreach (var (edge, label) in labels.OrderBy(kv => kv.Key, EdgeId.Ordinal))
            {
                _b.Step();
                if (_multiwayRole.ContainsKey(edge) && (!IsBinary32(label.Item1) || !IsBinary32(label.Item3)))
                {
                    throw new Failure(
                        "NonRepresentableLabelCentre",
                        "the centred label of " + edge.Value + " has its origin at (" + label.Item1.ToFractionString() + ", " + label.Item3.ToFractionString() + "), which is not binary32");
                }
            }
        }

        /// <summary>
        /// Each multiway trunk or branch member gets one restriction on its track. Members leaving
        /// the bottom are pinned in y to route[1], the bus level. The rest are pinned in x to
        /// route[1], the spine.
        /// </summary>
        private void MultiwayRestrictions(List<MetricRestriction> restrictions, Dictionary<EdgeId, List<(Dyadic, Dyadic)>> routes)
        {
            foreach (EdgePlan plan in AllSorted()
                .Where(p => (p.Shape is Shape.MultiwayTrunk or Shape.MultiwayBranch) && this.MultiwayMember(p))
                .ToArray())
            {
                List<(Dyadic, Dyadic)> route = routes[plan.Spec.Id];
                bool bus = plan.From == Side.Bottom;
                restrictions.Add(new MetricRestriction(
                    bus ? "multiway-bus-level" : "multiway-spine",
                    bus ? Axis.Y : Axis.X,
                    new MetricTerm(MetricTermKind.Track, null, plan.Spec.Id, 1),
                    MetricTerm.Origin,
                    bus ? route[1].Item2 : route[1].Item1));
            }
        }

        /// <summary>
        /// If the place does not map to a physical place, TryGetValue leaves place at its default
        /// and the choice is still built.
        /// </summary>
        private TreeChoice MultiwayTreeChoice(TreePlan tree)
        {
            PlaceMap.ToPhysical(_map, tree.Place).TryGetValue(out PhysicalPlace place);
            return new TreeChoice(false, tree.Node, place, tree.Members.Select(m => m.Spec.Id).ToImmutableArray())
            {
                Multiway = true,
                Topology = tree.Topology,
                Straight = tree.Straight?.Spec.Id,
            };
        }

        /// <summary>
        /// Returns null when no multiway parts exist, which is kept distinct from an empty list
        /// where parts exist but yield nothing.
        /// </summary>
        private List<MultiwayPartitionChoice> MultiwayChoices()
        {
            Dictionary<NodeId, MultiwayDecisionPlan> parts = _multiwayParts;
            if (parts == null)
            {
                return null;
            }

            var choices = new List<MultiwayPartitionChoice>();
            foreach (MultiwayDecisionPlan plan in parts.Values)
            {
                var branches = new List<MultiwayBranchChoice>();
                var sites = new List<MultiwaySiteChoice>();
                foreach (MultiwayStructure structure in new[] { plan.FlowEnd, plan.Right, plan.Left })
                {
                    if (structure == null)
                    {
                        continue;
                    }

                    // Each structure's site is mapped to a physical place. Every branch of that
                    // structure shares this place, and a failed mapping leaves the default.
                    PlaceMap.ToPhysical(_map, MultiwayDomain.SideOf(structure.Site)).TryGetValue(out PhysicalPlace place);
                    ImmutableArray<EdgeId> edges = MembersOf(structure)
                        .Select(m => m.Edge)
                        .OrderBy(e => e, EdgeId.Ordinal)
                        .ToImmutableArray();
                    // The site flag is true exactly when the structure has no direct member. This
                    // is the same test CheckMultiway uses to decide which structures to check.
                    sites.Add(new MultiwaySiteChoice(place, structure.Direct == null, edges));
                    foreach (EdgeId edge in edges)
                    {
                        branches.Add(new MultiwayBranchChoice(edge, place));
                    }
                }

                // Branches from all structures of one decision are sorted together by edge, while
                // sites keep the FlowEnd, Right, Left order of the loop above.
                choices.Add(new MultiwayPartitionChoice(
                    plan.Decision,
                    ImmutableCollectionsMarshal.AsImmutableArray(branches.OrderBy(b => b.Edge, EdgeId.Ordinal).ToArray()),
                    ImmutableCollectionsMarshal.AsImmutableArray(sites.ToArray())));
            }

            return choices;
        }

        private int RegionValue(int i) => RegionSee(i);

        private void RegionStart()
        {
            // Laned requests are only accepted when RegionLanes is on.
            if (_laned && !RegionLanes)
            {
                throw new Failure(
                    "RegionLanedOutOfScope",
                    "a region slot of staggered-regions/1 places lane-free requests only in this build; laned regions (lane-columns/1) are another slice");
            }

            RegionLaneNote();
            // Role positions come last in the list. They are dropped when roles are off, or when
            // the cursor's length equals the count without them. For example, with 5 positions, 2
            // of them roles, a cursor of length 3 drops them and a cursor of length 5 keeps them.
            _regionPositions = RegionPositions(_req, _b, out _regionTree, out int roleCount, true);
            OrdinalVector cursor = _slot.Regions.Value;
            if (roleCount > 0 && (!RegionRoles || cursor.Length == _regionPositions.Count - roleCount))
            {
                _regionPositions.RemoveRange(_regionPositions.Count - roleCount, roleCount);
            }

            if (cursor.Length != _regionPositions.Count)
            {
                throw new Failure(
                    "ArrangementOutOfRange",
                    "region cursor " + cursor.ToString() + " has " + Inv.S(cursor.Length) + " positions; the request has " + Inv.S(_regionPositions.Count));
            }

            // Every cursor value must lie in [0, RegionValueLimit(i)). _regionSplitHeld becomes
            // true if any position's value sets it and stays true afterwards.
            for (int i = 0; i < cursor.Length; i++)
            {
                if (cursor[i] < 0 || cursor[i] >= RegionValueLimit(i))
                {
                    throw new Failure(
                        "ArrangementOutOfRange",
                        "region cursor " + cursor.ToString() + ": position " + Inv.S(i) + " holds " + Inv.S(cursor[i]) + " of " + Inv.S(RegionValueLimit(i)));
                }

                _regionSplitHeld |= RegionSplitValue(i, cursor[i]);
            }

            // These must be rebuilt on each start, since the readers below index _regionRead by
            // position and RegionChains fills _regionSteps.
            _regionRead = new bool[cursor.Length];
            RegionSeenStart(cursor.Length);
            _regionSteps = new Dictionary<EdgeId, int>();
            Note(RegionTreeRule, _regionTree.Describe());
        }

        /// <summary>
        /// Linear search for the first position matching both kind and node, returning -1 when none
        /// does.
        /// </summary>
        private int RegionPositionOf(RegionPositionKind kind, NodeId node)
        {
            for (int i = 0; i < _regionPositions.Count; i++)
            {
                _b.Step();
                if (_regionPositions[i].Kind == kind && _regionPositions[i].Node.Equals(node))
                {
                    return i;
                }
            }

            return -1;
        }

        private bool RegionBranch(EdgePlan p)
        {
            if (!Regional)
            {
                return false;
            }

            int position = RegionPositionOf(RegionPositionKind.Branch, p.Spec.To);
            if (position < 0)
            {
                return false;
            }

            // The position is marked read before its value is tested, so a value of 0 still counts
            // as offered when RegionArranged checks.
            _regionRead[position] = true;
            int value = RegionValue(position);
            if (value == 0)
            {
                return false;
            }

            // Value 1 means Right and any other non-zero value means Left. The target is entered
            // from the opposite side, and both places must be free before Set is called.
            Side side = value == 1 ? Side.Right : Side.Left;
            if (!Free(p.Spec.From, side) || !Free(p.Spec.To, Opposite(side)))
            {
                throw RegionOccupied(
                    position,
                    p,
                    side,
                    Opposite(side),
                    new Failure("RegionPlaceOccupied", "branch " + p.Spec.Id.Value + " cannot run across on plan " + side.ToString() + ": a place of its ends is taken"));
            }

            Set(p, Shape.Across, side, Opposite(side), side == Side.Right ? 1 : -1);
            Note("region branch " + p.Spec.Id.Value, "across into a new local column on plan " + side.ToString());
            return true;
        }

        private void RegionChains()
        {
            if (!Regional)
            {
                return;
            }

            for (int i = 0; i < _regionPositions.Count; i++)
            {
                _b.Step();
                RegionPosition position = _regionPositions[i];
                if (position.Kind != RegionPositionKind.Chain)
                {
                    continue;
                }

                _regionRead[i] = true;
                int value = RegionValue(i);
                if (value == 0)
                {
                    continue;
                }

                EdgePlan plan = _e[position.Edge];
                // Chain values 1 and 3 mean Right and 2 and 4 mean Left. Values of 3 and above
                // step across on the source's row. Values 1 and 2 leave from the side and come
                // down into the target's Top.
                Side side = value is 1 or 3 ? Side.Right : Side.Left;
                if (value >= 3)
                {
                    // An edge already assigned by an earlier step counts as occupied here, just
                    // like a taken side on either node.
                    if (plan.Assigned || !Free(plan.Spec.From, side) || !Free(plan.Spec.To, Opposite(side)))
                    {
                        throw RegionOccupied(
                            i,
                            plan,
                            side,
                            Opposite(side),
                            new Failure("RegionPlaceOccupied", "edge " + plan.Spec.Id.Value + " cannot step across from " + plan.Spec.From.Value + " on plan " + side.ToString() + " into " + plan.Spec.To.Value + ": a place is taken"));
                    }

                    Set(plan, Shape.Across, side, Opposite(side), side == Side.Right ? 1 : -1);
                    Note("region-side-step/1 " + plan.Spec.Id.Value, "across into a new local column on plan " + side.ToString() + ", on its source's row");
                }
                else
                {
                    if (plan.Assigned || !Free(plan.Spec.From, side) || !Free(plan.Spec.To, Side.Top))
                    {
                        throw RegionOccupied(
                            i,
                            plan,
                            side,
                            Side.Top,
                            new Failure("RegionPlaceOccupied", "edge " + plan.Spec.Id.Value + " cannot leave " + plan.Spec.From.Value + " on plan " + side.ToString() + " into " + plan.Spec.To.Value + "'s Top: a place is taken"));
                    }

                    int step = side == Side.Right ? 1 : -1;
                    Set(plan, Shape.SideDown, side, Side.Top, step);
                    // Only side-down steps are recorded, and they are listed in edge order in the
                    // note below.
                    _regionSteps[plan.Spec.Id] = step;
                }
            }

            if (_regionSteps.Count > 0)
            {
                Note(
                    "region chains",
                    string.Join(", ", _regionSteps
                        .OrderBy(kv => kv.Key, EdgeId.Ordinal)
                        .Select(kv => kv.Key.Value + (kv.Value > 0 ? " Right" : " Left"))));
            }
        }

        private EdgePlan RegionStraight(NodeId v, EdgePlan latest)
        {
            if (!Regional)
            {
                return latest;
            }

            int position = RegionPositionOf(RegionPositionKind.Merge, v);
            if (position < 0)
            {
                return latest;
            }

            _regionRead[position] = true;
            int value = RegionValue(position);
            if (value == 0)
            {
                return latest;
            }

            // The current straight entry is left out, so value k picks the k-th of the remaining
            // entries. For example, with three forward entries two remain: value 2 picks the
            // second and value 3 fails.
            List<EdgePlan> others = ForwardIn(v).Where(q => !ReferenceEquals(q, latest)).ToList();
            if (value - 1 >= others.Count)
            {
                throw new Failure("ArrangementOutOfRange", "merge " + v.Value + " has " + Inv.S(others.Count + 1) + " entries");
            }

            EdgePlan entry = others[value - 1];
            if (entry.Assigned)
            {
                throw new Failure("RegionPlaceOccupied", "entry " + entry.Spec.Id.Value + " of merge " + v.Value + " is already placed");
            }

            Note("region merge " + v.Value, "entry " + entry.Spec.Id.Value + " takes the straight place");
            return entry;
        }

        /// <summary>
        /// Must run after every reader above. Otherwise positions they would have read still look
        /// unread and a valid cursor would be rejected.
        /// </summary>
        private void RegionArranged()
        {
            if (!Regional)
            {
                return;
            }

            for (int i = 0; i < _regionPositions.Count; i++)
            {
                _b.Step();
                if (!_regionRead[i] && RegionValue(i) != RegionPosition.Canonical)
                {
                    throw new Failure(
                        "RegionChoiceNotOffered",
                        "position " + Inv.S(i) + " (" + _regionPositions[i].Kind.ToString() + " at " + _regionPositions[i].Node.Value + ") was not read by the arrangement, so its value " + Inv.S(RegionValue(i)) + " repeats the canonical one");
                }
            }
        }

        private List<int> RegionColumnOrder(Dictionary<NodeId, int> columns)
        {
            if (!Regional)
            {
                return null;
            }

            // A Failure from LinkedColumnOrder is turned into null, the same result as a
            // non-regional run, so callers cannot tell the two apart.
            try
            {
                return LinkedColumnOrder(columns);
            }
            catch (Failure)
            {
                return null;
            }
        }

        private bool RegionNests => Regional;
    }
}
