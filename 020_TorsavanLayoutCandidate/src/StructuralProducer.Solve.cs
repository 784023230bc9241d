/*
 * Computes a flow-axis coordinate for each node in the request by building one
 * difference-constraint system and solving it. SolveFlowGrid creates the variables and a lower
 * bound per node, then walks the edges in sorted order, turning each edge's shape into zero, one
 * or more constraints tagged with a rule name and keys. Tee-merge, tree, fork, multiway, row-band,
 * shared-track, loose-pair and ledger clearance constraints are added after the edges. Solve runs
 * the system within the budget tracked by _b and maps each node to its variable's value; on a
 * conflict it builds a Failure from the rule names along the cycle. RegionSpanBound then receives
 * the solved values before they are returned.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    sealed partial class Run
    {
        /// <summary>The flow-axis solve over the request's nodes: one variable per grid row,
        /// or one per node on a regional select, with each edge's shape adding its gap or
        /// clearance as a difference constraint.</summary>
        Dictionary<NodeId, Dyadic> SolveFlowGrid(List<Member> pop)
        {
            // Grid row index per node; it picks the shared row variable for each node and is
            // checked again by the Across and row-band steps.
            var rows = GridRows();
            // The origin variable is named "O", and names are compared ordinally, so variable
            // creation does not depend on culture.
            var sys = new DifferenceSystem<string, string>("O", StringComparer.Ordinal);
            // The origin stands in for a missing end on a ledger clearance further down.
            var o = sys.Origin;
            var row = new Dictionary<int, Variable>();
            // Each distinct row gets one variable, created in ascending row order so the system is
            // built the same way on every run.
            foreach (var r in rows.Values.Distinct().OrderBy(r => r, IntOrder))
                row[r] = sys.AddVariable("row:" + Inv.S(r));
            var x = new Dictionary<NodeId, Variable>();
            foreach (var n in _req.Nodes.OrderBy(n => n.Id, NodeId.Ordinal))
                x[n.Id] = Regional ? sys.AddVariable("y:" + n.Id.Value) : row[rows[n.Id]];
            foreach (var n in _req.Nodes)
                sys.AddLowerBound(x[n.Id], HH(n.Id), Why("ContentLow", n.Id.Value));

            // Collects a readable "edge at least gap" entry for each Down edge and for the tee
            // merge; it is only used in the note before solving.
            var named = new List<string>();
            foreach (var p in AllSorted())
            {
                // Each edge is charged one step against _b before its constraints are added.
                _b.Step();
                (var from, var to) = (p.Spec.From, p.Spec.To);
                switch (p.Shape)
                {
                    case Shape.Down:
                        // Single requires exactly one member of pop to carry this edge; with none
                        // or with several it throws instead of choosing.
                        var dm = pop.Single(x => x.Edge == p);
                        var g = GapOf(dm, pop);
                        named.Add(p.Spec.Id.Value + " at least " + g.ToFractionString());
                        // The weight sums both nodes' HH values and the gap. For example, HH(from)
                        // 10, gap 15 and HH(to) 20 give a required separation of 45.
                        sys.AddConstraint(x[from], x[to], Add(Add(HH(from), g), HH(to)),
                            Why("FlowGap", p.Spec.Id.Value));
                        break;
                    case Shape.Across:
                        // A straight-across edge adds no constraint. In grid mode both ends must
                        // already share a row, otherwise the layout cannot draw it and fails.
                        if (rows[from] != rows[to])
                            throw new Failure("GridRowConflict", "edge " + p.Spec.Id.Value
                                + " runs straight across between rows " + Inv.S(rows[from])
                                + " and " + Inv.S(rows[to]));
                        break;
                    case Shape.SideDown:
                        // A fan-in joins on the junction; any other side-down
                        // edge keeps the protected arrival above its target.
                        var sj = p.Tree is { Join: true };
                        // A fan-in member joining on the junction needs only LT beyond HH(to); any
                        // other side-down edge needs ProtectedArrival.
                        sys.AddConstraint(x[from], x[to], Add(HH(to), sj ? LT : ProtectedArrival),
                            Why(sj ? "JoinTerminal" : "ProtectedArrival", p.Spec.Id.Value));
                        if (sj)
                        {
                            // The first Down member of the tree is taken as the spine. If the tree
                            // has none, the arm-on-spine constraint is left out.
                            var otherSide = p.Tree.Members.FirstOrDefault(q => q.Shape == Shape.Down);
                            if (otherSide is not null)
                                sys.AddConstraint(x[otherSide.Spec.From], x[from],
                                    Add(HH(otherSide.Spec.From), JunctionSpacing),
                                    Why("JoinArmOnSpine", p.Spec.Id.Value, otherSide.Spec.Id.Value));
                        }
                        // A bent label adds a second, stronger bound on the same pair: label top
                        // plus label run plus the protected arrival above the target.
                        if (BentLabel(p))
                            sys.AddConstraint(x[from], x[to], Add(Add(SideDownLabelTop(p), _label[p.Spec.Id].Item2),
                                Add(HH(to), ProtectedArrival)),
                                Why("BentLabelOnFlowSegment", p.Spec.Id.Value));
                        break;
                    case Shape.LicensedNearSide:
                        // The near-side licensed run needs only _d, with no node sizes added.
                        sys.AddConstraint(x[from], x[to], _d,
                            Why("LicensedArrivalRun", p.Spec.Id.Value));
                        break;
                    case Shape.LicensedFarSide:
                        sys.AddConstraint(x[from], x[to],
                            Add(HH(to), Add(_d, HalfStroke)),
                            Why("LicensedRunOverTarget", p.Spec.Id.Value));
                        break;
                    case Shape.DownSide:
                        // Every down-side edge gets the departure stub; only a bent label adds the
                        // longer bound below, which shrinks to LabelToJunction when the edge
                        // belongs to a join tree.
                        sys.AddConstraint(x[from], x[to], Add(HH(from), _d),
                            Why("DepartureStub", p.Spec.Id.Value));
                        // The departure stub gives the labelled choice its own
                        // run above its row axis: the label row clears it by the
                        // label ink, or by the junction spacing on a fan.
                        if (BentLabel(p))
                            sys.AddConstraint(x[from], x[to],
                                Add(Add(Add(HH(from), _d), _label[p.Spec.Id].Item2),
                                    p.Tree is { Join: true } ? LabelToJunction : Add(LabelInk, HalfStroke)),
                                Why("BentLabelOnFlowSegment", p.Spec.Id.Value));
                        break;
                    case Shape.CombDrop:
                        // The comb drop's corridor offset is added between the source's stub and
                        // the target.
                        sys.AddConstraint(x[from], x[to],
                            Add(Add(Add(HH(from), _d), p.CorridorOffset), HH(to)),
                            Why("CombDeparture", p.Spec.Id.Value));
                        // When the comb's tree has a Down member, the target must also clear that
                        // member's source by the junction spacing plus the same offset.
                        var ca = p.Tree.Members.FirstOrDefault(q => q.Shape == Shape.Down);
                        if (ca is not null)
                            sys.AddConstraint(x[ca.Spec.From], x[to],
                                Add(Add(Add(HH(ca.Spec.From), JunctionSpacing), p.CorridorOffset), HH(to)),
                                Why("CombArmBelowSpineSource", p.Spec.Id.Value, ca.Spec.Id.Value));
                        break;
                    case Shape.BusDrop:
                        // An unlabelled fan-out arrow enters its target on axis;
                        // a labelled one adds the label's run and its spacing to
                        // the junction to the drop.
                        var bt = p.Spec.HasLabel ? Add(_label[p.Spec.Id].Item2, LabelToJunction) : Zero;
                        sys.AddConstraint(x[from], x[to],
                            Add(Add(Add(Add(HH(from), _d), bt), p.CorridorOffset), HH(to)),
                            Why("BusDeparture", p.Spec.Id.Value));
                        break;
                    case Shape.ForkDrop:
                        // A fork drop uses LT where the other drops use _d, and adds no label
                        // term.
                        sys.AddConstraint(x[from], x[to],
                            Add(Add(Add(HH(from), p.CorridorOffset), LT), HH(to)),
                            Why("ForkDrop", p.Spec.Id.Value));
                        break;
                    case Shape.ForwardJog:
                        sys.AddConstraint(x[from], x[to],
                            Add(Add(Add(HH(from), _d), ProtectedArrival), HH(to)),
                            Why("JogRun", p.Spec.Id.Value));
                        break;
                    case Shape.SameRowReturn:
                        // The arguments are reversed, so the target is the first variable. The
                        // offset is subtracted, so a corridor offset of 12 against HH(to) 10 plus
                        // ProtectedArrival 8 leaves a weight of 6, and a larger offset makes it
                        // negative.
                        sys.AddConstraint(x[to], x[from],
                            Sub(Add(HH(to), ProtectedArrival), p.CorridorOffset),
                            Why("SameRowCorridor", p.Spec.Id.Value));
                        break;
                    case Shape.ForwardU:
                        // An unlabelled forward U adds nothing on this axis; the label under the
                        // boxes is tested before the plain labelled case.
                        if (UnderBoxesLabel(p))
                            // Corridors run under both rows: the run below the
                            // boxes is the whole clear.
                            sys.AddConstraint(x[from], x[to],
                                Add(Add(BendClear, _label[p.Spec.Id].Item2), ArrowClear),
                                Why("CorridorLabelUnderBoxes", p.Spec.Id.Value));
                        else if (p.Spec.HasLabel)
                        {
                            // Corridors run under both rows, so the run in its
                            // own corridor is the whole clear.
                            sys.AddConstraint(x[from], x[to],
                                Add(Add(Add(HH(from), _d), _label[p.Spec.Id].Item2), Add(LabelInk, HalfStroke)),
                                Why("CorridorLabel", p.Spec.Id.Value));
                        }
                        break;
                    case Shape.JoinCorridor:
                        // A labelled join arm reserves the label run and label ink beyond _d; an
                        // unlabelled one reserves only _d plus half a stroke.
                        var jB = p.Spec.HasLabel ? Add(Add(_d, _label[p.Spec.Id].Item2), Add(LabelInk, HalfStroke)) : Add(_d, HalfStroke);
                        sys.AddConstraint(x[from], x[to], Add(Add(Add(HH(from), jB), JoinRun(p)), HH(to)),
                            Why("JoinArm", p.Spec.Id.Value));
                        break;
                    case Shape.ForkCorridor:
                    case Shape.LoopCorridor:
                        // Fork and loop corridors share one demand, computed by BundleFlowDemand.
                        sys.AddConstraint(x[from], x[to], BundleFlowDemand(p), Why("BundleBranch", p.Spec.Id.Value));
                        break;
                    case Shape.SinkUp:
                        // Edges that belong to a tree add nothing here.
                        if (p.Tree is not null) break;
                        var sb = p.Spec.HasLabel ? Add(Add(_d, _label[p.Spec.Id].Item2), ProtectedArrival)
                            : Max(_d, ProtectedArrival);
                        sys.AddConstraint(x[to], x[from], Add(Add(HH(from), HH(to)), sb),
                            Why("SinkUpRun", p.Spec.Id.Value));
                        break;
                    case Shape.SinkSideUp:
                        if (p.Tree is not null) break;
                        sys.AddConstraint(x[to], x[from], Add(HH(to), ProtectedArrival), Why("SinkUpArrival", p.Spec.Id.Value));
                        break;
                    case Shape.AroundSide:
                        // Unlabelled returns, and those whose label sits on the source run, need
                        // no corridor row here.
                        if (!p.Spec.HasLabel || SourceRunLabel(p)) break;
                        // A corridor label is accepted only on a decision source, a
                        // process-corridor label, or when AnySourceReturnLabel holds; otherwise
                        // the request fails.
                        if (!IsDecision(from) && !ProcessCorridorLabel(p)
                            && !AnySourceReturnLabel)
                            throw new Failure("UnsupportedReturnLabel",
                                "return " + p.Spec.Id.Value + " has a label but its source is not a decision");
                        sys.AddConstraint(x[to], x[from], CorridorLabelRow(p), Why("ReturnLabelOnCorridor", p.Spec.Id.Value));
                        break;
                    case Shape.BackSide:
                    case Shape.SideBack:
                    case Shape.UnderBack:
                    case Shape.AroundBack:
                        // Only a labelled BackSide with no View, whose label ReturnLabelAuthority
                        // assigns to the source, takes this branch. The other three shapes always
                        // fall through.
                        if (View is null && p.Shape == Shape.BackSide
                            && p.Spec.HasLabel
                            && ReturnLabelAuthority.ServesSource(_ctx, p.Spec.Id, IsDecision(from)))
                        {
                            // Single-region only: the label sits on its source's
                            // run below the boxes.
                            sys.AddConstraint(x[to], x[from], Add(Add(Add(HH(from), _d), _label[p.Spec.Id].Item2), Add(LabelInk, HalfStroke)),
                                Why("ReturnLabelOnSourceRun", p.Spec.Id.Value));
                            break;
                        }
                        // A forward direct return has no corridor.
                        if (ForwardAround(p)) break;
                        if (p.Spec.HasLabel)
                            throw new Failure("UnsupportedReturnLabel",
                                "cross-lane return " + p.Spec.Id.Value + " has a label");
                        // Remaining unlabelled returns get only the departure stub, with the
                        // target as the first variable.
                        sys.AddConstraint(x[to], x[from], Add(HH(from), _d),
                            Why("DepartureStub", p.Spec.Id.Value));
                        break;
                    case Shape.OuterCorridor:
                    case Shape.OuterCorridorTop:
                        // The label check runs for both outer shapes; the top variant then adds
                        // its own clearance above the target's header.
                        if (p.Spec.HasLabel && !SourceRunLabel(p))
                        {
                            if (!IsDecision(from) && !ProcessCorridorLabel(p)
                                && !AnySourceReturnLabel)
                                throw new Failure("UnsupportedReturnLabel",
                                    "return " + p.Spec.Id.Value + " has a label but its source is not a decision");
                            sys.AddConstraint(x[to], x[from], CorridorLabelRow(p), Why("ReturnLabelOnCorridor", p.Spec.Id.Value));
                        }
                        if (p.Shape == Shape.OuterCorridorTop)
                            sys.AddConstraint(x[to], x[from],
                                Add(Add(HH(to), LT), HalfStroke),
                                Why("CorridorAboveHeader", p.Spec.Id.Value));
                        break;
                }
            }

            // A tee merge uses the larger of Uniform(pop) and Unlabelled when no slot spacing is
            // set, and Unlabelled alone otherwise.
            if (_tee is { } tr)
            {
                var spc = _slot.Spacing == default
                    ? Max(Uniform(pop), Unlabelled)
                    : Unlabelled;
                named.Add("T " + tr.Item1.Value + ">" + tr.Item2.Value + " at least "
                    + spc.ToFractionString());
                sys.AddConstraint(x[tr.Item1], x[tr.Item2], Add(Add(HH(tr.Item1), spc), HH(tr.Item2)),
                    Why("TeeMerge", tr.Item1.Value, tr.Item2.Value));
            }
            // These helpers add their own constraints to the same system, so they must run before
            // Solve.
            TreeFlow(sys, x);
            ForkFlow(sys, x);
            // Row-band half sizes per row; MultiwayFlow and the row-band loop below both read
            // them.
            var rows2 = RowBandHalves(rows);
            MultiwayFlow(sys, x, rows, rows2);
            // Adjacent grid rows i and i+1 are kept apart by both halves plus RowBandGap, for
            // example 12 + 9 + gap. On a regional select the condition skips every row.
            foreach (var (i, rv) in row.OrderBy(kv => kv.Key, IntOrder))
                if (!Regional && row.TryGetValue(i + 1, out var below))
                    sys.AddConstraint(rv, below, Add(Add(rows2[i], rows2[i + 1]), RowBandGap),
                        Why("RowBand", "row" + Inv.S(i)));
            // On a regional select, region rows are constrained instead of row bands.
            if (Regional) RegionRows(sys, x);

            // Without a View there are no shared-track floors. A floor is used only when both rows
            // exist.
            var floors = View?.RowFloors;
            if (floors is not null)
                foreach (var (i, floor) in floors.OrderBy(kv => kv.Key, IntOrder))
                    if (row.TryGetValue(i, out var rvAbove)
                        && row.TryGetValue(i + 1, out var rvBelow))
                        sys.AddConstraint(rvAbove, rvBelow, floor,
                            Why("SharedTrack", "row" + Inv.S(i)));
            LooseTwoProducer.OrderRows(_a.Sizes.LooseTwo, sys, x, _b);
            // Ledger clearances on the Y axis map a null end to the origin. The provenance key
            // comes from the first history entry, so each listed clearance needs at least one.
            foreach (var ln in _ledger.On(Axis.Y))
            {
                _b.Step();
                var why = Why("Clearance", ln.History[0].Item3);
                sys.AddConstraint(ln.From is null ? o : x[_byName[ln.From]],
                    ln.To is null ? o : x[_byName[ln.To]], ln.Weight, why);
            }
            // The U term appears only when pop has members.
            Note("flow gaps", string.Join(", ", named)
                 + (pop.Count <= 0 ? "" : "; U " + Uniform(pop).ToFractionString())
                 + "; one centre line and one band per row, "
                 + RowBandGap.ToFractionString() + " apart");
            var ys = Solve(sys, x, "flow");
            RegionSpanBound(ys);
            return ys;
        }

        Dictionary<NodeId, Dyadic> Solve(DifferenceSystem<string, string> sys,
            Dictionary<NodeId, Variable> v, string axis)
        {
            // The solver always gets a budget of at least 1, even when nothing remains.
            var r = sys.Solve(Math.Max(1L, _b.Remaining), _b.Cancellation);
            // The charge is capped at what remains, so reported work beyond the budget is not
            // counted twice.
            _b.Charge(Math.Min(r.WorkSpent, _b.Remaining)); // the solver's serial-work bound
            switch (r)
            {
                case Solution<string, string> s:
                    // Nodes sharing a row variable receive the same value.
                    return v.ToDictionary(kv => kv.Key, kv => s.Value(kv.Value));
                case Conflict<string, string> c:
                    // The cycle's rules and keys are joined into one message that every conflict
                    // failure below carries.
                    var walk = axis + " axis cycle of weight " + c.TotalWeight + ": "
                        + string.Join(" ; ", c.Walk.Select(w => w.Provenance.Rule + "("
                            + string.Join(",", w.Provenance.Keys) + ")"));
                    // Specific codes are tested in order and the first match wins; both tree
                    // checks apply only when _treeRole is set.
                    if (_treeRole is not null
                        && c.Walk.Any(w => w.Provenance.Rule == "SplitTrunk"))
                        throw new Failure("DecisionSplitTrunkTooShort", "the trunk cannot hold its label and 13.5 to the junction: " + walk);
                    if (_treeRole is not null && c.Walk.Any(w => w.Provenance.Rule == "FanInLabelBeforeJunction"))
                        throw new Failure("LanedFanInBranchTooShort", "a member's own branch cannot hold its label and 13.5 to the junction: " + walk);
                    var los = _a.Sizes.LooseTwo;
                    // OrderConflict gets a chance to report loose-pair ordering first; if it
                    // returns, the general checks continue.
                    if (los is not null && !los.OrderRows.IsEmpty)
                        LooseTwoProducer.OrderConflict(c, walk, _b);
                    if (Regional && ThroughReturnCorridor(c))
                        throw new Failure("ReturnCorridorBlocked", "region-return-corridor/1: no corridor outside the local columns between the return's ends: " + walk);
                    // CentredLinkShort supplies a more specific code when it finds one; otherwise
                    // the generic inconsistency code is used.
                    throw new Failure(CentredLinkShort(c) ?? "RelativeGeometryInconsistent", walk);
                default: break;
            }
            // Any result other than a solution or a conflict is polled and then reported as an
            // interrupted solve, naming the result type.
            _b.Poll();
            throw new Failure("Interrupted", axis + " axis solve stopped: " + r.GetType().Name);
        }
    }
}
