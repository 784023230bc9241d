/*
 * Computes each node's vertical position by expressing the edge layout as constraints over one y
 * variable per node and solving them. Populations sorts edges into members with a required
 * spacing: Down edges go into one list on the Y axis, and Across edges go into another on the X
 * axis. SolveFlow reads the Down members through GapOf to size each vertical gap. It then adds one
 * rule per edge shape, the tee merge, fork rows, column chain starts and ledger clearances before
 * calling Solve. GridRows builds its row map once and reuses it from _4.Rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// Spacing for an Across edge whose ends lie in different lanes. It starts from Between of
        /// the two lanes and hands that to LinkGap together with _d and, for a labelled edge, the
        /// first item of its label entry.
        /// </summary>
        private Dyadic Tx(EdgePlan p)
        {
            Dyadic a = Between(LaneOf(p.Spec.From), LaneOf(p.Spec.To));
            // A labelled cross-lane edge is only accepted as a decision branch, and this check
            // runs before any gap is computed.
            if (p.Spec.HasLabel && !p.DecisionBranch) { throw new Failure("UnsupportedCrossLaneLabel", "edge " + p.Spec.Id.Value + " is a labelled cross-lane edge that is not a decision branch"); }
            return LinkGap(_d,
                p.Spec.HasLabel ? _label[p.Spec.Id].Item1 : null,
                a);
        }

        /// <summary>
        /// Walks edges in AllSorted order and skips straight arrivals. Down edges become Y-axis
        /// members in the across list, and Across edges become X-axis members in the within list.
        /// No other shape adds a member, so SolveFlow must find exactly one member per Down edge it
        /// receives.
        /// </summary>
        private (List<Member> Across, List<Member> Within) Populations()
        {
            List<Member> across = new(_e.Count), within = new(_e.Count);

            foreach (EdgePlan p in AllSorted())
            {
                _b.Step();
                if (StraightArrival(p)) { continue; }
                bool sameLane = LaneOf(p.Spec.From) == LaneOf(p.Spec.To);
                if (p.Shape == Shape.Down)
                {
                    // A split edge is a join tree, has spine runs, or is a split member. Its label
                    // is not centred in the gap, so it falls back to the unlabelled requirement.
                    bool split = p.Tree?.Join == true || SpineRuns(p) != null || SplitMember(p);
                    Dyadic x = p.Spec.HasLabel && !split ? Centred(_label[p.Spec.Id].Item2) : Unlabelled;
                    // With _v3 on, a sibling demand can only raise the requirement, because Max
                    // keeps the larger value.
                    if (_v3 && SiblingDemand(p) is { } right) { x = Max([x, right]); }
                    across.Add(new(p, Axis.Y, true, x, p.Spec.HasLabel && !split, Zero));
                }
                else if (p.Shape == Shape.Across && sameLane)
                {
                    // A same-lane Across edge is paired only when it has a label, belongs to no
                    // tree family and is not sideways. If sideways, it takes SidewaysGap; if
                    // unpaired and not sideways, it takes Unlabelled.
                    bool paired = p.Spec.HasLabel
                        && p.Tree?.Family == null
                        && !Sideways(p);
                    within.Add(new(p, Axis.X, true,
                        paired ? Centred(_label[p.Spec.Id].Item1) : Sideways(p) ? SidewaysGap(p) : Unlabelled,
                        paired,
                        Zero));
                }
                else if (p.Shape == Shape.Across)
                {
                    // Cross-lane Across edges pass the Tx value twice and are flagged false,
                    // unlike same-lane ones.
                    Dyadic x = Tx(p);
                    within.Add(new(p, Axis.X, false, x, false, x));
                }
            }
            return (across, within);
        }

        /// <summary>
        /// The widest requirement in the population, or Zero if it is empty. For example,
        /// requirements 3/2, 2 and 5/4 give 2.
        /// </summary>
        private static Dyadic Uniform(List<Member> pop) =>
            pop.Count != 0 ? Max([.. pop.Select(m => m.Required)]) : Zero;

        /// <summary>
        /// With explicit slot spacing, each member keeps its own requirement. Otherwise every
        /// member gets at least the population-wide maximum, which gives all Down gaps one uniform
        /// size unless m.Tx is larger.
        /// </summary>
        private Dyadic GapOf(Member m, List<Member> pop) =>
            _slot.Spacing != default ? m.Required : Max([Uniform(pop), m.Tx]);

        /// <summary>
        /// Wraps a rule name and its keys into the provenance attached to every constraint, always
        /// with the flag false.
        /// </summary>
        private static ConstraintProvenance<string, string> Why(string rule, params string[] keys) =>
            new(rule, keys, false);

        /// <summary>
        /// Scans every edge, so each call costs a pass over _e. SolveFlow calls it per Down edge
        /// only when SharedExits holds.
        /// </summary>
        private bool EnteredAcrossFromAnotherLane(NodeId node)
        {
            foreach (EdgePlan p in _e.Values)
            {
                if (p.Shape == Shape.Across && p.Spec.To.Equals(node) && LaneOf(p.Spec.From) != LaneOf(node)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// True when a recorded column link is an Across edge touching the node at either end.
        /// Links of other shapes are ignored.
        /// </summary>
        private bool ColumnLinked(NodeId node)
        {
            foreach (EdgeId id in _columnLinks)
            {
                EdgePlan p = _e[id];
                if (p.Shape == Shape.Across && (p.Spec.From.Equals(node) || p.Spec.To.Equals(node))) { return true; }
            }
            return false;
        }

        private Dictionary<NodeId, Dyadic> SolveFlow(List<Member> pop)
        {
            // With _v4 on, the whole grid solver replaces this difference system.
            if (_v4) { return SolveFlowGrid(pop); }

            DifferenceSystem<string, string> sys = new("O", StringComparer.Ordinal);
            Variable origin = sys.Origin;
            Dictionary<NodeId, Variable> y = [];
            // Variables are created in ordinal id order, so the system is built the same way
            // whatever order _req.Nodes has.
            foreach (NodeSpec node in _req.Nodes.OrderBy(s => s.Id, NodeId.Ordinal))
            {
                y[node.Id] = sys.AddVariable("y:" + node.Id.Value);
            }
            foreach (NodeSpec node in _req.Nodes)
            {
                sys.AddLowerBound(y[node.Id], HH(node.Id), Why("ContentLow", node.Id.Value));
            }

            // Collects a text record of each Down gap for the closing note; it plays no part in
            // solving.
            List<string> gaps = [];
            foreach (EdgePlan p in AllSorted())
            {
                _b.Step();
                NodeId from = p.Spec.From, to = p.Spec.To;
                string id = p.Spec.Id.Value;
                switch (p.Shape)
                {
                    case Shape.Down:
                    {
                        // Single throws unless exactly one member in pop refers to this very
                        // EdgePlan instance.
                        Member m = pop.Single(x => ReferenceEquals(x.Edge, p));
                        Dyadic u = GapOf(m, pop);
                        gaps.Add(id + " " + u.ToFractionString());
                        // The gap is HH(from) plus u plus HH(to). For example, 2, 5/2 and 3 give
                        // 15/2.
                        Dyadic gap = Add(Add(HH(from), u), HH(to));
                        // The checks are tried in order and the first match wins through break:
                        // trees with side, comb or bus members, then long flows, then shared-exit
                        // targets. Each of these gets an inequality. Only when none matches is the
                        // gap fixed by an equality.
                        if (p.Tree is { } tree && tree.Members.Any(q => q.Shape is Shape.SideDown or Shape.CombDrop or Shape.BusDrop))
                        {
                            sys.AddConstraint(y[from], y[to], gap, Why("FlowGap", id));
                            break;
                        }
                        if (_longFlow.Contains(p.Spec.Id))
                        {
                            sys.AddConstraint(y[from], y[to], gap, Why("SharedTerminalGap", id));
                            break;
                        }
                        if (SharedExits && (EnteredAcrossFromAnotherLane(to) || ColumnLinked(to)))
                        {
                            sys.AddConstraint(y[from], y[to], gap, Why("AcrossRowGap", id));
                            break;
                        }
                        sys.AddEquality(y[from], y[to], gap, Why("FlowGap", id));
                        break;
                    }
                    case Shape.Across:
                        // Every Across edge puts both ends on the same row with zero offset.
                        sys.AddEquality(y[from], y[to], Zero, Why("SameRow", id));
                        break;
                    case Shape.SideDown:
                    {
                        bool join = p.Tree?.Join == true;
                        // A join arm needs only LT past HH(to), while other side-downs need
                        // ProtectedArrival.
                        sys.AddConstraint(y[from], y[to], Add(HH(to), join ? LT : ProtectedArrival), Why(join ? "JoinTerminal" : "ProtectedArrival", id));
                        // The tree's first Down member serves as the spine. The arm's source must
                        // clear the spine source by HH plus JunctionSpacing.
                        if (join && p.Tree!.Members.FirstOrDefault(q => q.Shape == Shape.Down) is { } spine)
                        {
                            sys.AddConstraint(y[spine.Spec.From], y[from], Add(HH(spine.Spec.From), JunctionSpacing), Why("JoinArmOnSpine", id, spine.Spec.Id.Value));
                        }
                        if (BentLabel(p))
                        {
                            sys.AddConstraint(y[from], y[to], Add(Add(SideDownLabelTop(p), _label[p.Spec.Id].Item2), Add(HH(to), ProtectedArrival)), Why("BentLabelOnFlowSegment", id));
                        }
                        // When the source has a space bend and the bend is licensed, the target
                        // shares a row with the target of the source's first forward Down edge.
                        if (_spaceBends.ContainsKey(from) && LicensedBend(p)
                            && ForwardOut(from).FirstOrDefault(q => q.Shape == Shape.Down) is { } down)
                        {
                            sys.AddEquality(y[down.Spec.To], y[to], Zero, Why("SpaceBendRow", id, down.Spec.Id.Value));
                        }
                        break;
                    }
                    case Shape.LicensedNearSide:
                        sys.AddConstraint(y[from], y[to], _d, Why("LicensedArrivalRun", id));
                        break;
                    case Shape.LicensedFarSide:
                        sys.AddConstraint(y[from], y[to], Add(HH(to), Add(_d, HalfStroke)), Why("LicensedRunOverTarget", id));
                        break;
                    case Shape.DownSide:
                    {
                        sys.AddConstraint(y[from], y[to], Add(HH(from), _d), Why("DepartureStub", id));
                        if (!BentLabel(p)) { break; }
                        // The gap below a bent label ends at the junction for join trees, or at
                        // the label ink plus half a stroke otherwise.
                        Dyadic tail = p.Tree?.Join == true ? LabelToJunction : Add(LabelInk, HalfStroke);
                        sys.AddConstraint(y[from], y[to], Add(Add(Add(HH(from), _d), _label[p.Spec.Id].Item2), tail), Why("BentLabelOnFlowSegment", id));
                        break;
                    }
                    case Shape.CombDrop:
                    {
                        // The comb drop clears the source by HH(from) and _d, shifted by the
                        // corridor offset, and then clears the target height.
                        sys.AddConstraint(y[from], y[to], Add(Add(Add(HH(from), _d), p.CorridorOffset), HH(to)), Why("CombDeparture", id));
                        EdgePlan? arm = p.Tree.Members.FirstOrDefault(q => q.Shape == Shape.Down);
                        if (arm == null) { break; }
                        sys.AddConstraint(y[arm.Spec.From], y[to], Add(Add(Add(HH(arm.Spec.From), JunctionSpacing), p.CorridorOffset), HH(to)), Why("CombArmBelowSpineSource", id, arm.Spec.Id.Value));
                        break;
                    }
                    case Shape.BusDrop:
                    {
                        // Only a labelled bus drop is lifted, by the label's second item plus
                        // LabelToJunction; otherwise the lift is Zero.
                        Dyadic lift = p.Spec.HasLabel ? Add(_label[p.Spec.Id].Item2, LabelToJunction) : Zero;
                        sys.AddConstraint(y[from], y[to], Add(Add(Add(Add(HH(from), _d), lift), p.CorridorOffset), HH(to)), Why("BusDeparture", id));
                        break;
                    }
                    case Shape.ForwardJog:
                        sys.AddConstraint(y[from], y[to], Add(Add(Add(HH(from), _d), ProtectedArrival), HH(to)), Why("JogRun", id));
                        break;
                    case Shape.SameRowReturn:
                        // The variables are reversed here, and the corridor offset is subtracted
                        // rather than added.
                        sys.AddConstraint(y[to], y[from], Sub(Add(HH(to), ProtectedArrival), p.CorridorOffset), Why("SameRowCorridor", id));
                        break;
                    case Shape.ForwardU:
                        // An unlabelled ForwardU edge adds no constraint at all.
                        if (UnderBoxesLabel(p))
                        {
                            sys.AddConstraint(y[from], y[to], Add(Add(BendClear, _label[p.Spec.Id].Item2), ArrowClear), Why("CorridorLabelUnderBoxes", id));
                        }
                        else if (p.Spec.HasLabel)
                        {
                            sys.AddConstraint(y[from], y[to], Add(Add(Add(HH(from), _d), _label[p.Spec.Id].Item2), Add(LabelInk, HalfStroke)), Why("CorridorLabel", id));
                        }
                        break;
                    case Shape.JoinCorridor:
                    {
                        Dyadic arm = p.Spec.HasLabel
                            ? Add(Add(_d, _label[p.Spec.Id].Item2), Add(LabelInk, HalfStroke))
                            : Add(_d, HalfStroke);
                        sys.AddConstraint(y[from], y[to], Add(Add(Add(HH(from), arm), LT), HH(to)), Why("JoinArm", id));
                        break;
                    }
                    case Shape.AroundSide:
                    case Shape.OuterCorridor:
                    case Shape.OuterCorridorTop:
                        // Returns whose label is not on the source run need a decision source, a
                        // process corridor label or AnySourceReturnLabel; otherwise they fail. The
                        // label row is then constrained from target to source.
                        if (p.Spec.HasLabel && !SourceRunLabel(p))
                        {
                            if (!IsDecision(from) && !ProcessCorridorLabel(p) && !AnySourceReturnLabel)
                            {
                                throw new Failure("UnsupportedReturnLabel", "return " + id + " has a label but its source is not a decision");
                            }
                            sys.AddConstraint(y[to], y[from], CorridorLabelRow(p), Why("ReturnLabelOnCorridor", id));
                        }
                        if (p.Shape == Shape.OuterCorridorTop)
                        {
                            sys.AddConstraint(y[to], y[from], Add(Add(HH(to), LT), HalfStroke), Why("CorridorAboveHeader", id));
                        }
                        break;
                    case Shape.BackSide:
                    case Shape.SideBack:
                    case Shape.UnderBack:
                    case Shape.AroundBack:
                        // Only a labelled BackSide edge, with View null and the label authority
                        // serving its source, places its label on the source run. Every other case
                        // falls through.
                        if (View == null && p.Shape == Shape.BackSide && p.Spec.HasLabel
                            && ReturnLabelAuthority.ServesSource(_ctx, p.Spec.Id, IsDecision(from)))
                        {
                            sys.AddConstraint(y[to], y[from], Add(Add(Add(HH(from), _d), _label[p.Spec.Id].Item2), Add(LabelInk, HalfStroke)), Why("ReturnLabelOnSourceRun", id));
                            break;
                        }
                        // ForwardAround edges stop here, so they skip both the label failure and
                        // the departure stub.
                        if (ForwardAround(p)) { break; }
                        if (p.Spec.HasLabel)
                        {
                            throw new Failure("UnsupportedReturnLabel", "cross-lane return " + id + " has a label");
                        }
                        sys.AddConstraint(y[to], y[from], Add(HH(from), _d), Why("DepartureStub", id));
                        break;
                }
            }

            if (_tee is { } tee)
            {
                // Without slot spacing, the tee merge gap is at least the uniform Down gap. With
                // slot spacing, it is just Unlabelled.
                Dyadic merge = _slot.Spacing == default ? Max([Uniform(pop), Unlabelled]) : Unlabelled;
                gaps.Add("T " + tee.Item1.Value + ">" + tee.Item2.Value + " at least " + merge.ToFractionString());
                sys.AddConstraint(y[tee.Item1], y[tee.Item2], Add(Add(HH(tee.Item1), merge), HH(tee.Item2)), Why("TeeMerge", tee.Item1.Value, tee.Item2.Value));
            }

            foreach (List<NodeId> row in _rows)
            {
                // Each fork row is chained pairwise, so a row of n nodes gives n-1 zero-offset
                // equalities.
                for (int i = 1; i < row.Count; i++)
                {
                    _b.Step();
                    sys.AddEquality(y[row[i - 1]], y[row[i]], Zero, Why("ForkRow", row[i - 1].Value, row[i].Value));
                }
            }

            if (ColumnMode(out Dictionary<NodeId, int> columns))
            {
                // Chain starts are nodes with no incoming edges that are not the target of a
                // return. The lowest ordinal id is kept per column, and the result is sorted.
                List<NodeId> starts = _req.Nodes.Select(s => s.Id)
                    .Where(n => InCount(n) == 0 && !_e.Values.Any(q => q.Return && q.Spec.To.Equals(n)))
                    .GroupBy(n => columns[n])
                    .Select(g => g.OrderBy(n => n, NodeId.Ordinal).First())
                    .OrderBy(n => n, NodeId.Ordinal)
                    .ToList();
                for (int i = 1; i < starts.Count; i++)
                {
                    _b.Step();
                    // Offsetting by the difference of HH values lines up the starts' boundaries,
                    // not their variables. For example, HH values 2 and 3 give y[starts[i]] one
                    // more than y[starts[0]].
                    sys.AddEquality(y[starts[0]], y[starts[i]], Sub(HH(starts[i]), HH(starts[0])), Why("ChainStart", starts[0].Value, starts[i].Value));
                }
                Note("R5 chain starts", string.Join(", ", starts.Select(n => n.Value)) + " share their flow-start boundary");
            }

            // A null end of a ledger row binds to the origin. The reason text comes from the third
            // item of the row's first history entry, so History must not be empty.
            foreach (ClearanceRow row in _ledger.On(Axis.Y))
            {
                _b.Step();
                sys.AddConstraint(
                    row.From == null ? origin : y[_byName[row.From]],
                    row.To == null ? origin : y[_byName[row.To]],
                    row.Weight,
                    Why("Clearance", row.History[0].Item3));
            }

            Note("flow gaps", string.Join(", ", gaps) + (pop.Count > 0 ? "; U " + Uniform(pop).ToFractionString() : ""));
            return Solve(sys, y, "flow");
        }

        private Dictionary<NodeId, int> GridRows()
        {
            // The row map is computed once and cached in _4.Rows; later calls return the same
            // dictionary.
            if (_4.Rows is { } cached) { return cached; }
            Dictionary<NodeId, int> rows = ForcedBendRows(OrderedRowMap());
            _4.Rows = rows;
            // The note groups nodes by row number, in IntOrder order.
            Note("grid-rows/2", string.Join("; ", rows
                .GroupBy(kv => kv.Value)
                .OrderBy(g => g.Key, IntOrder)
                .Select(g => "row " + Inv.S(g.Key) + " " + string.Join(",", g.Select(kv => kv.Key.Value)))));
            return rows;
        }
    }
}
