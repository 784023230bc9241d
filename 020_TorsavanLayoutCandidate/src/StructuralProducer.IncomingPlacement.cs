/*
 * Places incoming edge groups during one run of the structural producer, then derives and checks
 * the target offsets those placements imply. PlaceDirectArrival, PlaceIncomingSide and
 * PlaceIncomingBank set a shape, ports and sign on each member and register shared trees in _trees
 * and _treeAt. They also record facts in _straightArrivals, _sideTargets, _bankMiddle and
 * _crossKey. BankTrackOffsets, SideTrackOffsets and StraightTrackOffsets later read those records
 * to add entries to an offset dictionary, and IncomingRoom measures the resulting offsets against
 * the room each construction needs. IncomingChoices reports the chosen partition, and the
 * remaining members serve laned-role placement and column lookup.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The structural producer. Coordinates are on the column-and-row grid. An incoming
/// group is placed as a direct arrival, as a side-aligned group whose members drop
/// onto a shared bus beside the target, or as a bank above the target. The target
/// offsets these constructions imply are derived from their sources, and the room
/// each construction needs is checked against the offsets.
/// </summary>
public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// Places a group's first member alone, choosing one of three routes: straight down when
        /// Site is 0, straight across when Value is 0, and otherwise down out of the source's
        /// bottom and then sideways into the target.
        /// </summary>
        private void PlaceDirectArrival(IncomingGroup group)
        {
            EdgePlan arrival = group.Members[0];
            if (arrival.Assigned)
            {
                // The member already carries a route from earlier placement, so placing it again
                // would overwrite that route.
                throw new Failure("IncomingSiteOccupied", "incoming-groups/2 at " + group.Target.Value + ": direct arrival " + arrival.Spec.Id.Value + " is placed already");
            }
            Side place = group.Place;
            // The target's port is checked before the source's, so an occupied target is reported
            // first.
            NeedFree(group.Target, place, "at " + group.Target.Value + " for direct arrival " + arrival.Spec.Id.Value);
            if (group.Site == 0)
            {
                NeedFree(arrival.Spec.From, Side.Bottom, "direct arrival " + arrival.Spec.Id.Value);
                Set(arrival, Shape.Down, Side.Bottom, Side.Top, 1);
                return;
            }
            if (group.Value == 0)
            {
                NeedFree(arrival.Spec.From, Opposite(place), "direct arrival " + arrival.Spec.Id.Value);
                // Sign -1 for a Right arrival means the target lies before the source along the
                // row; StraightTrackOffsets subtracts the span in that case.
                Set(arrival, Shape.Across, Opposite(place), place, place == Side.Right ? -1 : 1);
                (_straightArrivals ??= new()).Add(arrival.Spec.Id);
                return;
            }
            NeedFree(arrival.Spec.From, Side.Bottom, "direct arrival " + arrival.Spec.Id.Value);
            // The sign convention here is the reverse of the Across case: a Left arrival gets +1.
            Set(arrival, Shape.DownSide, Side.Bottom, place, place == Side.Left ? 1 : -1);
        }

        /// <summary>
        /// Places the collinear member straight across into the target's side. Every other member
        /// becomes a drop from its source's bottom onto a shared bus on that same side. Membership
        /// is validated for the whole group before any port is checked or any member is set.
        /// </summary>
        private void PlaceIncomingSide(IncomingGroup group)
        {
            NodeId target = group.Target;
            Side place = group.Place;
            EdgePlan collinear = group.Collinear;
            var drops = new List<EdgePlan>();
            foreach (EdgePlan member in group.Members)
            {
                _b.Step();
                if (member.Assigned)
                {
                    throw new Failure("IncomingSiteOccupied", "incoming-groups/2 at " + target.Value + ": member " + member.Spec.Id.Value + " is placed already");
                }
                if (!ReferenceEquals(member, collinear))
                {
                    drops.Add(member);
                }
            }
            // All port checks run before any Set call, so a failure leaves no member half placed.
            NeedFree(target, place, "at " + target.Value);
            NeedFree(collinear.Spec.From, Opposite(place), "member " + collinear.Spec.Id.Value);
            foreach (EdgePlan drop in drops)
            {
                NeedFree(drop.Spec.From, Side.Bottom, "member " + drop.Spec.Id.Value);
            }
            Set(collinear, Shape.Across, Opposite(place), place, place == Side.Right ? -1 : 1);
            (_straightArrivals ??= new()).Add(collinear.Spec.Id);
            var tree = new TreePlan { Join = true, Node = target, Place = place, Bus = true, Incoming = true, Construction = "side-aligned" };
            collinear.Tree = tree;
            _trees.Add(tree);
            _treeAt[(target, place)] = tree;
            int direction = place == Side.Left ? 1 : -1;
            foreach (EdgePlan drop in drops)
            {
                SetShared(drop, Shape.DownSide, Side.Bottom, place, direction, true);
            }
            // Tree membership is rebuilt so the drops come first in group order and the collinear
            // member comes last.
            tree.Members.Clear();
            tree.Members.AddRange(drops);
            tree.Members.Add(collinear);
            // The first drop in group order is treated as the nearest junction to the target.
            EdgePlan nearest = drops[0];
            // Reach is LT, or for a labelled nearest drop the larger of LT and half the label's
            // first size component plus _d. For example, with LT 1, that component 3 and _d 1/2,
            // reach is max(1, 2) = 2.
            Dyadic reach = nearest.Spec.HasLabel
                ? Max(new Dyadic[] { LT, Add(Half(_label[nearest.Spec.Id].Item1), _d) })
                : LT;
            (_sideTargets ??= new())[target] = (nearest.Spec.From, place == Side.Right ? -1 : 1, reach);
            Note("incoming-groups/2 " + target.Value + " " + place.ToString(),
                "side-aligned members " + string.Join(",", tree.Members.Select(m => m.Spec.Id.Value))
                + "; collinear " + collinear.Spec.Id.Value + " from " + collinear.Spec.From.Value + " on the target's row"
                + "; drops nearest first " + string.Join(",", drops.Select(m => m.Spec.Id.Value))
                + "; terminal reach " + reach.ToFractionString());
        }

        /// <summary>
        /// Builds a bank that drops every member onto a bus above the target. Sources in the
        /// target's lane are split into two arms around an optional middle stem. Sources in lower
        /// lanes extend the left arm and sources in higher lanes extend the right arm.
        /// </summary>
        private void PlaceIncomingBank(NodeId v, List<EdgePlan> all)
        {
            // All checks run before any member is placed.
            NeedFree(v, Side.Top, "at " + v.Value);
            foreach (EdgePlan member in all)
            {
                if (member.Assigned)
                {
                    throw new Failure("IncomingSiteOccupied", "incoming-groups/2 at " + v.Value + ": member " + member.Spec.Id.Value + " is placed already");
                }
                NeedFree(member.Spec.From, Side.Bottom, "member " + member.Spec.Id.Value);
            }
            int lane = LaneOf(v);
            var level = new List<EdgePlan>();
            var left = new List<EdgePlan>();
            var right = new List<EdgePlan>();
            foreach (EdgePlan member in all)
            {
                _b.Step();
                int sourceLane = LaneOf(member.Spec.From);
                (sourceLane == lane ? level : sourceLane < lane ? left : right).Add(member);
            }
            SortCharge(() => _b.Step(), left.Count + right.Count);
            // Both side lists end up nearest lane first: left by descending lane, right by
            // ascending lane.
            left = left.OrderByDescending(p => LaneOf(p.Spec.From), IntOrder).ToList();
            right = right.OrderBy(p => LaneOf(p.Spec.From), IntOrder).ToList();

            Dictionary<NodeId, Dyadic> keys = _crossKey;
            int count = level.Count;
            // Cross ordering of the same-lane sources is used only when _crossKey exists and holds
            // a key for every one of them.
            bool ordered = keys != null;
            foreach (EdgePlan member in level)
            {
                _b.Step();
                if (ordered)
                {
                    ordered = keys.ContainsKey(member.Spec.From);
                }
            }
            List<EdgePlan> sorted = level;
            if (ordered)
            {
                SortCharge(() => _b.Step(), count);
                sorted = level.OrderBy(p => keys[p.Spec.From], DyadicOrder).ToList();
                for (int u = 1; u < count && ordered; u++)
                {
                    _b.Step();
                    // Any tie between adjacent keys drops the cross order, and the split falls
                    // back to edge order.
                    ordered = keys[sorted[u - 1].Spec.From] != keys[sorted[u].Spec.From];
                }
                if (!ordered)
                {
                    sorted = level;
                }
            }

            // With an odd count the centre source becomes the stem. For sorted a,b,c the middle is
            // b, the left arm starts with a and the right arm with c. For a,b,c,d there is no
            // middle, the left arm is b,a and the right arm is c,d.
            EdgePlan middle = count % 2 == 1 ? sorted[count / 2] : null;
            var leftArm = new List<EdgePlan>();
            // The first half is reversed so each arm lists the source nearest the centre first.
            leftArm.AddRange(sorted.Take(count / 2).Reverse());
            leftArm.AddRange(left);
            var rightArm = new List<EdgePlan>();
            rightArm.AddRange(sorted.Skip(count / 2 + (middle != null ? 1 : 0)));
            rightArm.AddRange(right);
            // This branch requires count > 0. With an even count, leftArm[0] and rightArm[0] are
            // then the two innermost same-lane sources, so the target's key is their midpoint.
            // With keys 2 and 6, for example, it gets 4.
            if (ordered && count > 0)
            {
                _crossKey[v] = middle != null
                    ? keys[middle.Spec.From]
                    : Half(Add(keys[leftArm[0].Spec.From], keys[rightArm[0].Spec.From]));
                if (middle == null)
                {
                    (_bankMiddle ??= new())[v] = (leftArm[0].Spec.From, rightArm[0].Spec.From);
                }
            }

            var members = new List<EdgePlan>();
            if (middle != null)
            {
                members.Add(middle);
            }
            members.AddRange(leftArm);
            members.AddRange(rightArm);
            // Members are the optional middle, then the left arm, then the right arm. Indices in
            // [leftStart, rightStart) get direction 1 and later ones get -1.
            int leftStart = middle != null ? 1 : 0;
            int rightStart = leftStart + leftArm.Count;
            var tree = new TreePlan { Join = true, Node = v, Place = Side.Top, Bus = true, Incoming = true, Construction = "bank" };
            for (int x = 0; x < members.Count; x++)
            {
                _b.Step();
                EdgePlan member = members[x];
                Shape shape = ReferenceEquals(member, middle) ? Shape.Down : Shape.BusDrop;
                if (shape == Shape.BusDrop)
                {
                    // Every bus drop gets corridor offset LT, the same length reported as the
                    // stem.
                    member.CorridorOffset = LT;
                }
                int direction = x >= leftStart && x < rightStart ? 1 : -1;
                // The first member creates the route and registers the tree. Later members join it
                // through SetShared, so a bank with no members registers no tree.
                if (x == 0)
                {
                    Set(member, shape, Side.Bottom, Side.Top, shape == Shape.Down ? 1 : direction);
                    tree.Members.Add(member);
                    member.Tree = tree;
                    _trees.Add(tree);
                    _treeAt[(v, Side.Top)] = tree;
                }
                else
                {
                    SetShared(member, shape, Side.Bottom, Side.Top, direction, true);
                }
            }
            Note("incoming-groups/2 " + v.Value + " Top",
                "bank members " + string.Join(",", members.Select(p => p.Spec.Id.Value))
                + "; " + (middle == null ? "stem between the sources" : "stem under " + middle.Spec.From.Value + ", a four-arm junction")
                + "; left " + string.Join(",", leftArm.Select(p => p.Spec.Id.Value))
                + ", right " + string.Join(",", rightArm.Select(p => p.Spec.Id.Value))
                + "; stem " + LT.ToFractionString()
                + (ordered
                    ? "; sources in cross order " + string.Join(",", sorted.Select(p => p.Spec.From.Value))
                    : "; sources unordered, split in edge order")
                + (_laned
                    ? "; lanes: target " + Inv.S(lane) + ", " + string.Join(", ", all.Select(p => p.Spec.Id.Value + " from " + Inv.S(LaneOf(p.Spec.From))))
                    : ""));
        }

        /// <summary>
        /// Centres each bank target between its two innermost sources once both offsets are known
        /// and the target has none yet. Sources at 2 and 6, for example, place the target at 4.
        /// Returns true when at least one entry was added.
        /// </summary>
        private bool BankTrackOffsets(Dictionary<NodeId, Dyadic> off)
        {
            bool placed = false;
            foreach (var (target, (leftSource, rightSource)) in _bankMiddle)
            {
                _b.Step();
                if (!off.ContainsKey(target) && off.TryGetValue(leftSource, out Dyadic leftAt) && off.TryGetValue(rightSource, out Dyadic rightAt))
                {
                    off[target] = Half(Add(leftAt, rightAt));
                    placed = true;
                }
            }
            return placed;
        }

        /// <summary>
        /// Offsets a side-aligned target from its nearest drop's source by the target's half width
        /// plus the reach. With the source at 10, half width 1, reach 2 and direction -1, the
        /// target goes to 7, so its facing side sits 2 short of the source. Returns true when at
        /// least one entry was added.
        /// </summary>
        private bool SideTrackOffsets(Dictionary<NodeId, Dyadic> off)
        {
            bool placed = false;
            foreach (var (target, (source, direction, reach)) in _sideTargets)
            {
                _b.Step();
                if (!off.ContainsKey(target) && off.TryGetValue(source, out Dyadic sourceAt))
                {
                    Dyadic span = Add(HW(target), reach);
                    off[target] = direction > 0 ? Add(sourceAt, span) : Sub(sourceAt, span);
                    placed = true;
                }
            }
            return placed;
        }

        /// <summary>
        /// Unlike the other two passes, this one adds at most one offset per call, taking edges in
        /// ordinal id order so the choice is deterministic. The span is source half width plus gap
        /// plus target half width. With the source at 0, both half widths 1 and a gap of 2, a +1
        /// arrival puts the target at 4.
        /// </summary>
        private bool StraightTrackOffsets(Dictionary<NodeId, Dyadic> off)
        {
            SortCharge(() => _b.Step(), _straightArrivals.Count);
            foreach (EdgeId id in _straightArrivals.OrderBy(e => e, EdgeId.Ordinal))
            {
                _b.Step();
                EdgePlan plan = _e[id];
                NodeId source = plan.Spec.From;
                NodeId target = plan.Spec.To;
                if (!off.ContainsKey(target) && off.TryGetValue(source, out Dyadic sourceAt))
                {
                    Dyadic span = Add(Add(HW(source), StraightGap(plan)), HW(target));
                    off[target] = plan.Sign > 0 ? Add(sourceAt, span) : Sub(sourceAt, span);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An unlabelled arrival needs Unlabelled. A labelled one needs the larger of that and _d
        /// plus the label's first size component plus ProtectedArrival.
        /// </summary>
        private Dyadic StraightGap(EdgePlan p)
        {
            if (!p.Spec.HasLabel)
            {
                return Unlabelled;
            }
            return Max(new Dyadic[] { Unlabelled, Add(Add(_d, _label[p.Spec.Id].Item1), ProtectedArrival) });
        }

        /// <summary>
        /// Checks placed offsets against each construction's required room and throws a Failure
        /// when one is short. It reads off for every target and source involved, so those entries
        /// must already exist.
        /// </summary>
        private void IncomingRoom(Dictionary<NodeId, Dyadic> off)
        {
            Failure Short(string what) =>
                new Failure("IncomingCarrierTooShort", "incoming-groups/2: " + what + "; a limit of this candidate's spacing, not a claim that the request is infeasible");

            if (_incoming == null)
            {
                return;
            }
            foreach (IncomingParticipant participant in _incoming)
            {
                foreach (IncomingGroup group in participant.Groups)
                {
                    _b.Step();
                    NodeId target = group.Target;
                    if (group.Singleton)
                    {
                        EdgePlan arrival = group.Members[0];
                        if (StraightArrival(arrival))
                        {
                            NodeId source = arrival.Spec.From;
                            // Room is the gap between the facing sides of source and target. With
                            // the example from StraightTrackOffsets, the target's side is at 3 and
                            // the source's at 1, so the room is 2 and equals the gap.
                            Dyadic room = arrival.Sign > 0
                                ? Sub(Sub(off[target], HW(target)), Add(off[source], HW(source)))
                                : Sub(Sub(off[source], HW(source)), Add(off[target], HW(target)));
                            if (room < StraightGap(arrival))
                            {
                                throw Short("direct arrival " + arrival.Spec.Id.Value + " has " + room.ToFractionString() + " between its source and " + target.Value + "; it needs " + StraightGap(arrival).ToFractionString());
                            }
                        }
                    }
                    else if (group.Site != 0)
                    {
                        // Along measures a source's offset from the target's side facing away,
                        // positive away from the target.
                        int away = group.Site == 1 ? 1 : -1;
                        var (nearest, _, reach) = _sideTargets[target];
                        Dyadic side = away > 0 ? Add(off[target], HW(target)) : Sub(off[target], HW(target));

                        Dyadic Along(NodeId source) =>
                            away > 0 ? Sub(off[source], side) : Sub(side, off[source]);

                        if (Along(nearest) < reach)
                        {
                            throw Short("the side-aligned group at " + target.Value + " reaches its nearest junction " + Along(nearest).ToFractionString() + " from the target's side; it needs " + reach.ToFractionString());
                        }
                        Dyadic farthest = Along(nearest);
                        EdgePlan collinear = group.Collinear;
                        foreach (EdgePlan member in group.Members)
                        {
                            _b.Step();
                            if (ReferenceEquals(member, collinear))
                            {
                                continue;
                            }
                            Dyadic at = Along(member.Spec.From);
                            // Junctions must strictly move away from the target in member order. A
                            // tie is allowed only for a drop whose source is the nearest one,
                            // which lets the first drop pass.
                            if (at < farthest || at == farthest && !member.Spec.From.Equals(nearest))
                            {
                                throw new Failure("IncomingCrossOrderUnsupported", "incoming-groups/2: the side-aligned group at " + target.Value + " has " + member.Spec.Id.Value + "'s junction out of its attachment order; a limit of this producer's placement, not a claim that the request is infeasible");
                            }
                            farthest = at;
                        }
                        // The collinear member's source must stand clear of the farthest junction
                        // by LT, or by _d plus its label's first component plus LabelToJunction
                        // when labelled.
                        Dyadic alone = Sub(Along(collinear.Spec.From), Add(farthest, HW(collinear.Spec.From)));
                        Dyadic needed = collinear.Spec.HasLabel
                            ? Add(Add(_d, _label[collinear.Spec.Id].Item1), LabelToJunction)
                            : LT;
                        if (alone < needed)
                        {
                            throw Short("collinear member " + collinear.Spec.Id.Value + " runs " + alone.ToFractionString() + " on its own before the farthest junction; it needs " + needed.ToFractionString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports each participant's site for every edge and its group layout, with logical sides
        /// mapped to physical places through _map. Returns null when there are no incoming
        /// participants.
        /// </summary>
        private List<IncomingPartitionChoice> IncomingChoices()
        {
            if (_incoming == null)
            {
                return null;
            }
            var choices = new List<IncomingPartitionChoice>();
            foreach (IncomingParticipant participant in _incoming)
            {
                var arrivals = new List<IncomingArrivalChoice>();
                for (int i = 0; i < participant.Edges.Length; i++)
                {
                    _b.Step();
                    PlaceMap.ToPhysical(_map, IncomingSiteSide(participant.Sites[i])).TryGetValue(out PhysicalPlace place);
                    arrivals.Add(new IncomingArrivalChoice(participant.Edges[i], place));
                }
                var groups = new List<IncomingGroupChoice>();
                foreach (IncomingGroup group in participant.Groups)
                {
                    _b.Step();
                    PlaceMap.ToPhysical(_map, group.Place).TryGetValue(out PhysicalPlace place);
                    groups.Add(new IncomingGroupChoice(
                        place,
                        group.Construction,
                        ImmutableCollectionsMarshal.AsImmutableArray(group.Members.Select(m => m.Spec.Id).ToArray()),
                        !group.Singleton));
                }
                choices.Add(new IncomingPartitionChoice(
                    participant.Target,
                    ImmutableCollectionsMarshal.AsImmutableArray(arrivals.ToArray()),
                    ImmutableCollectionsMarshal.AsImmutableArray(groups.ToArray())));
            }
            return choices;
        }

        private Failure PlacementRefused(string outcome, string detail)
        {
            // Names the active laned-roles version in the refusal so the outcome reads as a limit
            // of that choice.
            return new Failure(outcome, detail + "; a limit of this choice of " + (_rolesTwo ? "laned-roles/2" : "laned-roles/1") + ", not a claim that the request is infeasible");
        }

        public int SinkRowAlternatives { get; private set; }

        internal bool CountedInSurvey => _countedInSurvey;

        public bool CountOnly => _countOnly;

        private bool Placing => _placementFamily != null;

        private bool SinkArrivalEdge(EdgePlan p)
        {
            HashSet<EdgeId> arrivals = _sinkArrivals;
            // A null set means no sink arrivals, so every edge answers false.
            return arrivals != null && arrivals.Contains(p.Spec.Id);
        }

        /// <summary>
        /// Linear search that returns the first role whose decision node matches, or null when none
        /// does.
        /// </summary>
        private LanedRole LanedRoleOf(NodeId decision)
        {
            foreach (LanedRole role in _lanedRoles)
            {
                if (role.Decision.Equals(decision))
                {
                    return role;
                }
            }
            return null;
        }

        /// <summary>
        /// Decodes the laned roles for one index of the family and copies its pending edges into a
        /// fresh set. Pending edges whose source is not a decision node are marked as pending and
        /// assigned, so the placers above treat them as already placed. SubColumns runs last, after
        /// this state is set.
        /// </summary>
        private void TakePlacement(PlacementFamily family, long index)
        {
            _placementFamily = family;
            _placementIndex = index;
            _lanedRoles = family.Decode(index);
            var pending = new HashSet<EdgeId>();
            foreach (EdgeId id in family.Pending)
            {
                pending.Add(id);
            }
            _pending = pending;
            foreach (EdgeId id in _pending)
            {
                EdgePlan plan = _e[id];
                if (!family.Decisions.Contains(plan.Spec.From))
                {
                    plan.Shape = Shape.Pending;
                    plan.Assigned = true;
                }
            }
            Note("laned-roles/1", family.Name(index) + (_slot.SinkRows > 0 ? "; sink-row choice " + Inv.S(_slot.SinkRows) : ""));
            SubColumns();
        }

        private int ColumnIndex(NodeId n)
        {
            Dictionary<NodeId, int> columns = _columnOf;
            // Returns -1 when no column map exists or the node has none.
            if (columns == null || !columns.TryGetValue(n, out int column))
            {
                return -1;
            }
            return column;
        }

        private int PositionOf(int column)
        {
            // A negative column, as ColumnIndex returns for an unmapped node, maps to position 0.
            if (column >= 0)
            {
                return _subColumns[column].Item4;
            }
            return 0;
        }
    }
}
