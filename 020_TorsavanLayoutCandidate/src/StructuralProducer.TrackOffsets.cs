/*
 * Works out each node's cross-axis offset from its track and then solves the cross-axis placement.
 * TrackOffsets gives roots an offset of zero and repeats the placement rules until a full pass
 * adds nothing, then checks that every node has exactly one consistent offset. SolveCross stores
 * that map in _trackOff and builds a difference system. In it, each node variable is tied by
 * equality to its lane or column variable at that offset, so only whole tracks move relative to
 * each other. Per-shape edge gaps, lane-order separations, column, tree, region and ledger rows
 * are then added before Solve runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// Returns one offset per node. Throws Failure "RelativeGeometryInconsistent" when two
        /// rules give a node different offsets, when a node is left without one, or when a down
        /// link joins nodes with different offsets.
        /// </summary>
        private Dictionary<NodeId, Dyadic> TrackOffsets(List<Member> pop)
        {
            var off = new Dictionary<NodeId, Dyadic>();
            // Roots get offset zero. These are nodes that are not the target of a same-lane across
            // link, and are not placed by a tee, down link, row position, fork, bank, side, multiway
            // or region rule. Every other node gets its offset propagated from a root in the loop
            // below.
            foreach (var n in _req.Nodes
                .Where(n => !_e.Values.Any(p => p.Shape == Shape.Across && LaneOf(p.Spec.From) == LaneOf(p.Spec.To)
                    && p.Spec.To.Equals(n.Id) && !_columnLinks.Contains(p.Spec.Id)))
                .OrderBy(n => n.Id, NodeId.Ordinal))
            {
                // The tee's second node copies the first node's offset in the loop below, so it
                // must not also be seeded at zero.
                if (_tee is { } t && t.Item2.Equals(n.Id))
                    continue;
                // Under _v2, down-link targets copy their source's offset in the loop, so seeding
                // them here could clash with that copy.
                if (_v2 && _e.Values.Any(p => p.Shape == Shape.Down && p.Spec.To.Equals(n.Id)))
                    continue;
                // IndexOf > 0 skips every row member after the first, since each is placed from
                // its predecessor. A node that is in no row gives -1 and is not skipped.
                if (_rows.Any(r => r.IndexOf(n.Id) > 0))
                    continue;
                if (_forkTargets != null && _forkTargets.Contains(n.Id))
                    continue;
                if (_bankMiddle != null && _bankMiddle.ContainsKey(n.Id))
                    continue;
                if (_sideTargets != null && _sideTargets.ContainsKey(n.Id))
                    continue;
                if (MultiwayPlaced(n.Id))
                    continue;
                if (RegionStaggered(n.Id))
                    continue;
                // Roots are visited in ordinal id order, so the seeded set does not depend on how
                // _req.Nodes is ordered.
                off[n.Id] = Zero;
            }
            // Fixed-point loop: each pass runs every rule and ORs whether it assigned anything
            // into ch. The loop ends after a pass that assigns nothing.
            bool ch = true;
            while (ch)
            {
                _b.Step();
                ch = false;
                // Each optional rule group runs only when its data was built, and shares off with
                // the other rules.
                if (_forkRank != null) ch |= ForkTrackOffsets(off);
                if (_multiwayParts != null) ch |= MultiwayTrackOffsets(off);
                if (_bankMiddle != null) ch |= BankTrackOffsets(off);
                if (_sideTargets != null) ch |= SideTrackOffsets(off);
                if (_regionSteps != null) ch |= RegionTrackOffsets(off);
                // Copies only once the source is known and the target is still unset, so a tee
                // never overwrites an offset.
                if (_tee is { } tn && off.TryGetValue(tn.Item1, out var tof) && !off.ContainsKey(tn.Item2))
                {
                    off[tn.Item2] = tof;
                    ch = true;
                }
                foreach (var row in _rows)
                    for (int i = 1; i < row.Count; i++)
                        if (off.TryGetValue(row[i - 1], out var o0) && !off.ContainsKey(row[i]))
                        {
                            // The next row member sits past its predecessor by HW(prev) +
                            // Unlabelled + HW(cur). For example, 0 with HW(prev)=3, Unlabelled=2
                            // and HW(cur)=4 gives 9.
                            off[row[i]] = Add(o0, Add(Add(HW(row[i - 1]), Unlabelled), HW(row[i])));
                            ch = true;
                        }
                // Down links keep source and target on one offset, which the check after the loop
                // also demands for every down link.
                if (_v2)
                    foreach (var p in AllSorted().Where(p => p.Shape == Shape.Down).ToArray())
                        if (off.TryGetValue(p.Spec.From, out var dof) && !off.ContainsKey(p.Spec.To))
                        {
                            off[p.Spec.To] = dof;
                            ch = true;
                        }
                // Same-lane across links propagate by their gap. Column links and straight
                // arrivals are left out because they are constrained or placed elsewhere.
                foreach (var p in AllSorted().Where(p => p.Shape == Shape.Across
                    && LaneOf(p.Spec.From) == LaneOf(p.Spec.To) && !_columnLinks.Contains(p.Spec.Id)
                    && !StraightArrival(p)).ToArray())
                {
                    var (f, t) = (p.Spec.From, p.Spec.To);
                    if (!off.TryGetValue(f, out var fo))
                        continue;
                    // Single throws unless exactly one population member wraps this edge.
                    var g = GapOf(pop.Single(x => ReferenceEquals(x.Edge, p)), pop);
                    // Sign picks the direction. For example, fo=10, HW(f)=3, g=2 and HW(t)=4 give
                    // 19 for a positive sign and 1 for a negative one.
                    var to = p.Sign > 0 ? Add(fo, Add(Add(HW(f), g), HW(t))) : Sub(fo, Add(Add(HW(f), g), HW(t)));
                    if (off.TryGetValue(t, out var thave))
                    {
                        // A second, equal derivation is accepted. A different one is a
                        // contradiction in the relative geometry and fails rather than
                        // overwriting.
                        if (thave != to)
                            throw new Failure("RelativeGeometryInconsistent",
                                $"node {t.Value} gets two track offsets, {thave.ToString()} and {to.ToString()}");
                        continue;
                    }
                    off[t] = to;
                    ch = true;
                }
                // Straight arrivals are tried only when no other rule progressed, so they see
                // every offset the other rules can derive. If they return true, another pass runs.
                if (!ch && _straightArrivals != null)
                    ch = StraightTrackOffsets(off);
            }
            // Catches nodes that no root reaches through any rule.
            foreach (var n in _req.Nodes)
                if (!off.ContainsKey(n.Id))
                    throw new Failure("RelativeGeometryInconsistent", $"node {n.Id.Value} has no track offset");
            // The indexer cannot miss here because the check above guarantees every node has an
            // offset.
            foreach (var p in _e.Values.Where(p => p.Shape == Shape.Down))
                if (off[p.Spec.From] != off[p.Spec.To])
                    throw new Failure("RelativeGeometryInconsistent", $"edge {p.Spec.Id.Value} runs down a column whose ends have different track offsets");
            IncomingRoom(off);
            return off;
        }

        /// <summary>
        /// Builds the cross-axis difference system from the offsets and pop's gaps and returns
        /// Solve's result. y is passed on to Corridors, Items, RegionAnchor, ColumnGaps and
        /// RegionReturnCorridors.
        /// </summary>
        private Dictionary<NodeId, Dyadic> SolveCross(List<Member> pop, Dictionary<NodeId, Dyadic> y)
        {
            var off = TrackOffsets(pop);
            // Stored in _trackOff so that the helpers called below can read the offsets.
            _trackOff = off;
            // D-SCA.5/EC5-4: which corridor each entry rides is fixed here, per KD1-2's
            // precedence and D-SCA.1's choice, before either member's tracks are solved
            if (_v4)
                Corridors(y, off);
            // Laned v4 runs return from SolveCrossLanes and skip everything below.
            if (_v4 && _laned)
                return SolveCrossLanes(pop, y, off);
            var sys = new DifferenceSystem<string, string>("O", StringComparer.Ordinal);
            var O = sys.Origin;
            var ln = new Dictionary<int, Variable>();
            var ix = new Dictionary<NodeId, Variable>();
            // v3: one track per column, the column's x range covering its node and corridors
            var column = ColumnMode(out var colOf);
            if (column && _regionStretch)
                // F33-10: the cut's clearance between adjacent columns as one formula,
                // with the deepest transition as the protected-arrival anchor (F33-9)
                RegionStretchTracks(sys, ix, O, off, RegionAnchor(pop, y));
            else if (column)
            {
                // One variable per distinct column, created in IntOrder.
                foreach (var c in colOf.Values.Distinct().OrderBy(c => c, IntOrder))
                    ln[c] = sys.AddVariable("c:" + Inv.S(c));
                foreach (var n in _req.Nodes.OrderBy(n => n.Id, NodeId.Ordinal))
                {
                    ix[n.Id] = sys.AddVariable("x:" + n.Id.Value);
                    // The equality fixes x at the column variable plus off, so nodes sharing a
                    // column keep the spacing that TrackOffsets derived.
                    sys.AddEquality(ln[colOf[n.Id]], ix[n.Id], off[n.Id], Why("ColumnTrack", n.Id.Value));
                }
            }
            else
            {
                // F29-5: lanes without nodes have no track
                for (int k = 0; k < _lanes; k++)
                    if (_req.Nodes.Any(n => LaneOf(n.Id) == k))
                        ln[k] = sys.AddVariable("t:" + Inv.S(k));
                // Lanes without nodes got no variable above, so ln[LaneOf(n.Id)] always exists
                // here: the node's own lane has at least that node.
                foreach (var n in _req.Nodes.OrderBy(n => n.Id, NodeId.Ordinal))
                {
                    ix[n.Id] = sys.AddVariable("x:" + n.Id.Value);
                    sys.AddEquality(ln[LaneOf(n.Id)], ix[n.Id], off[n.Id], Why("LaneTrack", n.Id.Value));
                }
            }
            // Items are kept in _items for later use. Each item's XLow, read the way the link
            // cases use AddConstraint, keeps node plus offset at or beyond the origin. An item
            // with no node is bounded by the origin itself.
            var items = Items(y);
            _items = items;
            foreach (var it in items)
                sys.AddConstraint(O, it.XLow.Node != null ? ix[it.XLow.Node] : O, -it.XLow.Offset, Why("ContentLow", it.Id));
            var plannedCross = new List<string>();
            // Each edge adds at most one lower bound between its ends. Its direction comes from
            // Sign, or from p.To for the arrival shapes.
            foreach (var p in AllSorted())
            {
                _b.Step();
                var (f, t) = (p.Spec.From, p.Spec.To);
                switch (p.Shape)
                {
                    // This case precedes the column-link case, so a column link between different
                    // lanes takes this LinkGap branch.
                    case Shape.Across when LaneOf(f) != LaneOf(t):
                    {
                        var gp = GapOf(pop.Single(x => ReferenceEquals(x.Edge, p)), pop);
                        plannedCross.Add($"{p.Spec.Id.Value} at least {gp.ToFractionString()} (Tx {pop.Single(x => ReferenceEquals(x.Edge, p)).Tx.ToFractionString()})");
                        if (p.Sign > 0)
                            sys.AddConstraint(ix[f], ix[t], Add(Add(HW(f), gp), HW(t)), Why("LinkGap", p.Spec.Id.Value));
                        else
                            sys.AddConstraint(ix[t], ix[f], Add(Add(HW(f), gp), HW(t)), Why("LinkGap", p.Spec.Id.Value));
                        break;
                    }
                    // Same-lane column links were kept out of offset propagation, so their spacing
                    // is enforced only by this inequality.
                    case Shape.Across when _columnLinks.Contains(p.Spec.Id):
                    {
                        // SE-R1: the link runs between two anchor columns; its stubs turn
                        // arriving tracks, so its gap is external rather than a comb band
                        var gp = GapOf(pop.Single(x => ReferenceEquals(x.Edge, p)), pop);
                        plannedCross.Add($"{p.Spec.Id.Value} at least {gp.ToFractionString()} (SE-R1 column link)");
                        if (p.Sign > 0) sys.AddConstraint(ix[f], ix[t], Add(Add(HW(f), gp), HW(t)), Why("ColumnLinkGap", p.Spec.Id.Value));
                        else sys.AddConstraint(ix[t], ix[f], Add(Add(HW(f), gp), HW(t)), Why("ColumnLinkGap", p.Spec.Id.Value));
                        break;
                    }
                    case Shape.SideDown:
                    {
                        // The departure stub is _d without a tree and LT with one. A labelled
                        // licensed bend widens it to _d + label width + LabelInk + HalfStroke when
                        // that is larger.
                        var dep = p.Tree == null ? _d : LT;
                        if (p.Spec.HasLabel && LicensedBend(p))
                            dep = Max(dep, Add(Add(_d, _label[p.Spec.Id].Item1), Add(LabelInk, HalfStroke)));
                        if (p.Sign > 0) sys.AddConstraint(ix[f], ix[t], Add(HW(f), dep), Why("DepartureStub", p.Spec.Id.Value));
                        else sys.AddConstraint(ix[t], ix[f], Add(HW(f), dep), Why("DepartureStub", p.Spec.Id.Value));
                        break;
                    }
                    case Shape.LicensedNearSide or Shape.LicensedFarSide:
                    {
                        var s = p.Spec.HasLabel ? Max(_d, Add(Add(_d, _label[p.Spec.Id].Item1), Add(LabelInk, HalfStroke))) : _d;
                        // The near side adds HW(t) and LT. The far side subtracts both, so its
                        // bound can be small or negative.
                        var gap = p.Shape == Shape.LicensedNearSide ? Add(Add(Add(HW(f), s), HW(t)), LT) : Sub(Sub(Add(HW(f), s), HW(t)), LT);
                        if (p.Sign > 0) sys.AddConstraint(ix[f], ix[t], gap, Why("LicensedArrival", p.Spec.Id.Value));
                        else sys.AddConstraint(ix[t], ix[f], gap, Why("LicensedArrival", p.Spec.Id.Value));
                        break;
                    }
                    case Shape.CombDrop:
                    {
                        if (p.Sign > 0) sys.AddConstraint(ix[f], ix[t], LT, Why("CombArm", p.Spec.Id.Value));
                        else sys.AddConstraint(ix[t], ix[f], LT, Why("CombArm", p.Spec.Id.Value));
                        break;
                    }
                    case Shape.BusDrop:
                    {
                        // the v4 bus' external run sits one clear step side-ward from its row
                        // (D-CCR.rev33 under WL-R11/SE-R15): the run clears the node header by LT
                        if (p.Sign > 0) sys.AddConstraint(ix[f], ix[t], LT, Why("BusRun", p.Spec.Id.Value));
                        else sys.AddConstraint(ix[t], ix[f], LT, Why("BusRun", p.Spec.Id.Value));
                        break;
                    }
                    case Shape.ForwardJog:
                    {
                        // A forward jog demands a fixed gap of 2 between its ends.
                        if (p.Sign > 0) sys.AddConstraint(ix[f], ix[t], Dyadic.FromInteger(2), Why("JogAcross", p.Spec.Id.Value));
                        else sys.AddConstraint(ix[t], ix[f], Dyadic.FromInteger(2), Why("JogAcross", p.Spec.Id.Value));
                        break;
                    }
                    case Shape.SameRowReturn:
                    {
                        // An unlabelled same-row return adds no cross-axis constraint.
                        if (!p.Spec.HasLabel)
                            break;
                        var dep = Add(Add(BendClear, _label[p.Spec.Id].Item1), ArrowClear);
                        if (p.Sign > 0) sys.AddConstraint(ix[f], ix[t], dep, Why("SameRowCorridorLabel", p.Spec.Id.Value));
                        else sys.AddConstraint(ix[t], ix[f], dep, Why("SameRowCorridorLabel", p.Spec.Id.Value));
                        break;
                    }
                    case Shape.DownSide:
                    {
                        // The direction follows the arrival side: a Left arrival puts t after f,
                        // any other side puts f after t.
                        var dep = p.Tree == null ? ProtectedArrival : LT;
                        if (p.To == Side.Left) sys.AddConstraint(ix[f], ix[t], Add(HW(t), dep), Why("ProtectedArrival", p.Spec.Id.Value));
                        else sys.AddConstraint(ix[t], ix[f], Add(HW(t), dep), Why("ProtectedArrival", p.Spec.Id.Value));
                        break;
                    }
                    case Shape.BackSide:
                    {
                        if (p.To == Side.Left) sys.AddConstraint(ix[f], ix[t], Add(HW(t), ProtectedArrival), Why("ProtectedArrival", p.Spec.Id.Value));
                        else sys.AddConstraint(ix[t], ix[f], Add(HW(t), ProtectedArrival), Why("ProtectedArrival", p.Spec.Id.Value));
                        break;
                    }
                    case Shape.SideBack:
                    {
                        // Same as BackSide, plus the edge's corridor offset.
                        var gap = Add(Add(HW(t), ProtectedArrival), p.CorridorOffset);
                        if (p.To == Side.Left) sys.AddConstraint(ix[f], ix[t], gap, Why("ProtectedArrival", p.Spec.Id.Value));
                        else sys.AddConstraint(ix[t], ix[f], gap, Why("ProtectedArrival", p.Spec.Id.Value));
                        break;
                    }
                    case Shape.OuterCorridor or Shape.OuterCorridorTop:
                    {
                        // The corridor offset is subtracted here, and a positive Sign puts f after
                        // t, the reverse of the Sign cases above.
                        var gap = Sub(Add(HW(t), p.Shape == Shape.OuterCorridor ? ProtectedArrival : Add(_d, HalfStroke)), p.CorridorOffset);
                        if (p.Sign > 0) sys.AddConstraint(ix[t], ix[f], gap, Why("CorridorBeyondHeader", p.Spec.Id.Value));
                        else sys.AddConstraint(ix[f], ix[t], gap, Why("CorridorBeyondHeader", p.Spec.Id.Value));
                        break;
                    }
                }
            }
            // SE-R8/D-SCA.4: every distinct-lane pair is separated through the silhouette
            for (int i = 0; i < items.Count; i++)
                for (int j = 0; j < items.Count; j++)
                    if (items[i].Lane < items[j].Lane)
                    {
                        // Only pairs with items[i] in the lower lane add a row, so same-lane pairs
                        // are skipped and each cross-lane pair is ordered once.
                        _b.Step();
                        // For example, insets 1 and 1 with Between 4 give gap2=6. With
                        // XHigh.Offset 6 and XLow.Offset -2, sep is 6+8=14, measured between the
                        // bound nodes (or the origin when a bound has no node).
                        var gap2 = Add(Add(items[i].Inset, items[j].Inset), Between(items[i].Lane, items[j].Lane));
                        var sep = Add(gap2, Sub(items[i].XHigh.Offset, items[j].XLow.Offset));
                        sys.AddConstraint(items[i].XHigh.Node != null ? ix[items[i].XHigh.Node!] : O,
                            items[j].XLow.Node != null ? ix[items[j].XLow.Node!] : O, sep,
                            Why("LaneOrder", items[i].Id, items[j].Id));
                    }
            // Column gaps apply only in column mode, after the lane-order rows.
            if (column) ColumnGaps(sys, ix, O, items, colOf, y);
            TreeCross(sys, ix);
            RegionReturnCorridors(sys, ix, O, colOf, y);
            // D-CCR.rev39: the ClearanceLedger's cross-axis rows
            foreach (var row in _ledger.On(Axis.X))
            {
                // A null ledger end means the origin. Names resolve through _byName, and the
                // reason comes from the row's first history entry.
                _b.Step(); sys.AddConstraint(row.From == null ? O : ix[_byName[row.From]],
                    row.To == null ? O : ix[_byName[row.To]], row.Weight,
                    Why("Clearance", row.History[0].Item3)); }
            // Records the planned gaps, plus Uniform(pop) when the population is non-empty.
            Note("cross gaps", string.Join(", ", plannedCross) + (pop.Count > 0 ? $"; U {Uniform(pop).ToFractionString()}" : ""));
            // In column mode, a Failure that RegionStretch accepts reruns SolveCross from the
            // start, recomputing the offsets with the same pop and y.
            try { return Solve(sys, ix, "cross"); }
            catch (Failure fx) when (column && RegionStretch(fx)) { return SolveCross(pop, y); }
        }
    }
}
