using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// The normal joint choice of a laned placement family is counted, not built: its sink-row
        /// alternatives and its place alternatives travel to the proposal that reports it.
        /// </summary>
        internal sealed class Counted(int alternatives, int places)
            : Exception("the normal joint choice is counted, not built")
        {
            public int Alternatives { get; } = alternatives;
            public int Places { get; } = places;
        }

        /// <summary>
        /// Reads the admitted sizes into the run's plan frame: the inner box, every node's half
        /// extents, every label's extents, each node's lane and name, and the header bands.
        /// </summary>
        internal void ReadSizes()
        {
            _inner = _map.ToPlan(_a.Sizes.Inner);
            _laned = _req.Lanes.Length > 0;
            // An unlaned request is one lane: every node stands on track 0.
            _lanes = Math.Max(1, _req.Lanes.Length);
            foreach (var n in _req.Nodes)
            {
                _b.Step();
                if (!_a.Sizes.Nodes.TryGetValue(n.Id, out var size))
                    throw new Failure("UnsizedNode", "node " + n.Id.Value + " has no admitted size");
                var s = _map.ToPlan(size);
                _half[n.Id] = (Half(s.Width), Half(s.Height));
                _lane[n.Id] = Math.Max(0, _req.LaneIndex(n.Lane));
                _byName[n.Id.Value] = n.Id;
            }
            foreach (var e in _req.Edges.Where(e => e.HasLabel))
            {
                _b.Step();
                if (!_a.Sizes.Labels.TryGetValue(e.Id, out var size))
                    throw new Failure("UnsizedLabel", "the label of " + e.Id.Value + " has no admitted size");
                var s = _map.ToPlan(size);
                _label[e.Id] = (s.Width, s.Height);
            }
            _headerMin = new Dyadic[_lanes];
            // A flow that runs up or down has its header bands across it, their thickness vertical.
            HeaderBands(_map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp);
        }

        /// <summary>
        /// Builds this slot's proposal: the sizes and edge classes, the arrangement the slot names
        /// (a return alternative for a negative place, a place assignment of the canonical
        /// survey for a positive one), the duplicate test of a spacing variant, then the flow
        /// and cross solves and the bound envelope.
        /// </summary>
        public StructuralProposal Go()
        {
            ReadSizes();
            Classify();
            if (_slot.Place < 0)
            {
                if (ReturnAlternative() is { } repeat) return repeat;
            }
            else if (_slot.Place > 0)
            {
                var canonical = CanonicalSurvey();
                if (MergePlace(canonical) is { } merge) _mergeBuild = merge;
                else
                {
                    var plan = canonical.Plan(5);
                    if (plan.Outcome != "PlaceConflict" || _slot.Place > plan.Found.Count)
                        throw new Failure("PlaceAlternativeOutOfRange", "place " + Inv.S(_slot.Place) + ": " + plan.Outcome + ", " + plan.Detail);
                    _forced = plan.Found[_slot.Place - 1];
                    Note("place-choice/1", "place " + Inv.S(_slot.Place) + ": " + Describe(plan.Found[_slot.Place - 1]));
                }
                // A place alternative that meets a conflict of its own is refused, as a return
                // alternative is (ForcedRoute raises it by design).
                try { Arrange(); }
                catch (PlaceDemandConflict e) { throw new Failure("PlaceConflict", "place " + Inv.S(_slot.Place) + " (" + Describe(_forced) + "): " + e.Message); }
            }
            else
            {
                // A place conflict at place 0 is the proposal's outcome: the canonical survey's
                // complete assignments are offered as places 1 to N.
                try { Arrange(); }
                catch (PlaceDemandConflict conflict)
                {
                    var plan = CanonicalSurvey().Plan(5);
                    return new StructuralProposal
                    {
                        Slot = _slot, Outcome = plan.Outcome, Detail = conflict.Message + "; " + plan.Detail,
                        PlaceAlternatives = plan.Outcome == "PlaceConflict" ? plan.Found.Count : 0,
                        SinkRowAlternatives = SinkRowAlternatives, SinkRowDomains = SinkRowDomains,
                        Diagnostics = _diag.ToImmutableSortedDictionary(StringComparer.Ordinal),
                    };
                }
            }
            // A spacing variant that lays out exactly as the minimum uniform gap does is not a
            // new candidate.
            if ((_slot.Gap != GapAlternative.Gmin || _slot.Spacing != SpacingPolicy.UniformRequiredGap) && Duplicate())
                return new StructuralProposal
                {
                    Slot = _slot, Duplicate = true,
                    Detail = _slot.Gap + " " + _slot.Spacing + " repeats the minimum uniform gap's layout",
                    Diagnostics = _diag.ToImmutableSortedDictionary(StringComparer.Ordinal),
                };
            var (across, within) = Populations();
            var y = SolveFlow(across);
            var x = SolveCross(within, y);
            return Finish(x, y);
        }

        /// <summary>
        /// Places the family's sinks at their normal rows (each node's forward depth): the
        /// entries into each sink are shaped by their rows, and the normal joint choice is then
        /// counted rather than built. Any other sink-row choice lies outside what this family
        /// offers.
        /// </summary>
        private void PlaceSinks()
        {
            At("sink-rows/1", null);
            _reachedSinks = true;
            var sinks = _placementFamily.Sinks;
            SinkRowDomains = [.. sinks.Select(_ => 1)];
            if (_slot.SinkRows != 0 || !_slot.Rows.IsEmpty)
            {
                _outOfRange = true;
                throw new Failure("SinkRowOutOfRange", "sink-row choice " + RowChoice(_slot)
                    + ": every sink of " + string.Join(", ", sinks.Select(s => s.Value)) + " has its normal row only");
            }
            var rows = new Dictionary<NodeId, int>(_depth);
            _sinkRowRecords ??= [];
            foreach (var s in sinks)
            {
                _b.Step();
                _sinkRowRecords.Add(new SinkRowChoice(s, 0, rows[s]));
                // The entries held back as pending are released to the sink's own shapes.
                foreach (var q in _e.Values.Where(q => q.Spec.To.Equals(s) && q.Shape == Shape.Pending))
                {
                    q.Shape = Shape.Unassigned;
                    q.Assigned = false;
                }
                ShapeSinkEntries(s, rows);
            }
            if (_countOnly)
            {
                _countedInSurvey = _survey;
                throw new Counted(SinkRowAlternatives, JoinAlternatives);
            }
        }

        /// <summary>Every decision's complete role choice: each branch chosen to leave a side.</summary>
        private IEnumerable<RoleChoice> CompleteRoleChoices() =>
            _lanedRoles.Select(r => new RoleChoice(r.Decision,
                [.. r.Roles.Where(x => x.Role != Side.Bottom).Select(x => x.Edge)]));

        /// <summary>A family's placement starts with no sub-column, sink row or sink arrival.</summary>
        private void SubColumns()
        {
            _subColumns = [];
            _columnOf = [];
            _sinkArrivals = [];
            _sinkRowRecords = [];
        }

        /// <summary>
        /// Draws a laned role: each branch leaves the side its role names, a branch into a family
        /// sink waiting for the sinks; Bottom runs straight down, a lateral side across.
        /// </summary>
        private void PlaceLanedRoles(LanedRole role)
        {
            At("laned-roles/1", role.Decision);
            foreach (var (id, side) in role.Roles)
            {
                _pendingSide[id] = side;
                if (_pending?.Contains(id) == true) continue;
                var p = _e[id];
                if (side == Side.Bottom)
                    Attempt(p, () => Set(p, Shape.Down, Side.Bottom, Side.Top, 1));
                else
                {
                    (_sideways ??= []).Add(id);
                    Attempt(p, () => Set(p, Shape.Across, side, Opposite(side), SideSign(side)));
                }
            }
        }

        /// <summary>A multiway member of edge <paramref name="e"/>, measured from its label and target.</summary>
        private MultiwayMember NewMember(EdgeId e, MultiwayKind kind, int sign, int index)
        {
            var spec = _e[e].Spec;
            var labelled = spec.HasLabel;
            return new MultiwayMember
            {
                Edge = e, Target = spec.To, Kind = kind, Sign = sign, Index = index, Labelled = labelled,
                LabelW = labelled ? _label[e].X : Zero, LabelH = labelled ? _label[e].Y : Zero,
                TargetHalfW = HW(spec.To), TargetHalfH = HH(spec.To),
            };
        }

        /// <summary>A return drawn in a corridor of its own beside the track.</summary>
        private static bool IsProcess(EdgePlan p) => p.Return && p.Shape is Shape.AroundSide or Shape.OuterCorridor or Shape.OuterCorridorTop;

        /// <summary>A term's cross position relative to its lane's track.</summary>
        private Dyadic TrackX(Term t, int lane, string id, Dictionary<NodeId, Dyadic> off)
        {
            if (t.Node is null) return t.Offset;
            if (LaneOf(t.Node) != lane)
                throw new Failure("RelativeGeometryInconsistent", "item " + id + " is measured from " + t.Node.Value + " outside lane " + Inv.S(lane));
            return Add(off[t.Node], t.Offset);
        }

        /// <summary>The refusal of a sideways branch whose lane cannot hold its run.</summary>
        private Failure SidewaysBranchTooShort(EdgePlan sideways, Dyadic total, Dyadic pool, Dyadic spare) =>
            PlacementRefused("SidewaysBranchTooShort", "sideways branch " + sideways.Spec.Id.Value + " of "
                + sideways.Spec.From.Value + ": the lanes need " + total.ToFractionString() + " across and the pool is "
                + pool.ToFractionString() + ", " + (-spare).ToFractionString() + " short");

        /// <summary>
        /// The open ordering entries as local rows: a same-level pair shares a row, an along-flow
        /// pair keeps its later node one band gap below the earlier. An entry the row map found in
        /// conflict (GridRows runs first) is left out: a preference, never a pin.
        /// </summary>
        private void RegionOrderingRows(DifferenceSystem<string, string> sys, Dictionary<NodeId, Variable> v)
        {
            foreach (var e in OrderingOpen().Except(_orderingConflicts ?? []))
            {
                _b.Step();
                if (e.Kind == OrderingKind.SameLevel)
                    sys.AddEquality(v[e.Anchor], v[e.Target], Zero, Why("OrderingRow", e.Anchor.Value, e.Target.Value));
                else
                {
                    var (low, high) = Along(e);
                    sys.AddConstraint(v[low], v[high], Add(Add(HH(low), RowBandGap), HH(high)), Why("OrderingRow", low.Value, high.Value));
                }
            }
        }

        /// <summary>Whether a shared-exit ladder places the decision's two branches.</summary>
        private bool RegionLadderPlaces(NodeId d, List<EdgePlan> inLane) =>
            _ladders.ContainsKey(d) || inLane.Count == 2 && LadderSide(d, inLane[1]) is not null;
    }
}
