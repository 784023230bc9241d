/*
 * Places every node on the horizontal axis by building a difference-constraint system and solving
 * it. Each lane that holds nodes gets a track variable, and every node is tied to its lane's track
 * by a fixed offset. Edge shapes, ordering of items across lanes, tree crossings and ledger
 * clearances then add minimum separations. Lane widths come from the items' extents around their
 * tracks, and the pool's spare width is shared between lanes at quarter points. Each track is then
 * pinned so its node group sits centred in its lane, or clamped inside it when only tighter widths
 * fit. QuarterShare computes the border shares; ColumnMode is a separate check on the column
 * assignment.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// Returns each node's solved x. pop supplies the members used for cross-lane link gaps, y
        /// the input the items are built from, and off each node's offset from its lane track.
        /// Throws Failure when the lane widths cannot fit the inner pool.
        /// </summary>
        private Dictionary<NodeId, Dyadic> SolveCrossLanes(List<Member> pop, Dictionary<NodeId, Dyadic> y, Dictionary<NodeId, Dyadic> off)
        {
            var system = new DifferenceSystem<string, string>("O", StringComparer.Ordinal);
            Variable origin = system.Origin;
            var tracks = new Dictionary<int, Variable>();
            var xs = new Dictionary<NodeId, Variable>();

            // A term with no node is read against the origin, so its offset acts as an absolute
            // position.
            Variable At(Term term) => term.Node is null ? origin : xs[term.Node];

            foreach (int lane in Enumerable.Range(0, _lanes))
            {
                // Only lanes holding at least one node get a track. Empty lanes still take a
                // border share but have nothing to centre.
                if (_req.Nodes.Any(n => LaneOf(n.Id) == lane))
                    tracks[lane] = system.AddVariable("t:" + Inv.S(lane));
            }

            // Ordinal order keeps variable creation order the same from run to run. The equality
            // ties each node to its lane track by off, so placing a track later moves its whole
            // lane at once.
            foreach (NodeSpec node in _req.Nodes.OrderBy(n => n.Id, NodeId.Ordinal))
            {
                xs[node.Id] = system.AddVariable("x:" + node.Id.Value);
                system.AddEquality(tracks[LaneOf(node.Id)], xs[node.Id], off[node.Id], Why("LaneTrack", new[] { node.Id.Value }));
            }

            List<Item> items = Items(y);
            // The same list is kept on the run so other members work from these items.
            _items = items;
            foreach (Item item in items)
                system.AddConstraint(origin, At(item.XLow), -item.XLow.Offset, Why("ContentLow", new[] { item.Id }));

            var gaps = new List<string>();
            foreach (EdgePlan p in AllSorted())
            {
                _b.Step();
                NodeId from = p.Spec.From;
                NodeId to = p.Spec.To;
                string id = p.Spec.Id.Value;
                bool crossLane = LaneOf(from) != LaneOf(to);

                // With forward set, the separation runs from the source to the target, otherwise
                // the reverse. Most shapes pass Sign > 0, OuterCorridor passes its negation, and
                // the arrival shapes choose by whether p.To is default.
                void Order(bool forward, Dyadic weight, string reason)
                {
                    if (forward)
                        system.AddConstraint(xs[from], xs[to], weight, Why(reason, new[] { id }));
                    else
                        system.AddConstraint(xs[to], xs[from], weight, Why(reason, new[] { id }));
                }

                // Sums _d, the label's first size, LabelInk and HalfStroke.
                Dyadic Labelled() => Add(Add(_d, _label[p.Spec.Id].Item1), Add(LabelInk, HalfStroke));

                switch (p.Shape)
                {
                    case Shape.Across:
                    {
                        // Across edges within one lane add no horizontal separation here.
                        if (!crossLane)
                            break;
                        // Single throws unless exactly one member refers to this very plan object.
                        Member member = pop.Single(x => ReferenceEquals(x.Edge, p));
                        Dyadic gap = GapOf(member, pop);
                        gaps.Add(id + " at least " + gap.ToFractionString() + " (Tx " + member.Tx.ToFractionString() + ")");
                        Order(p.Sign > 0, Add(Add(HW(from), gap), HW(to)), "LinkGap");
                        break;
                    }
                    case Shape.SideDown:
                    {
                        Dyadic stub = p.Tree == null ? _d : LT;
                        if (p.Spec.HasLabel && LicensedBend(p))
                            stub = Max(new[] { stub, Labelled() });
                        Order(p.Sign > 0, Add(HW(from), stub), "DepartureStub");
                        break;
                    }
                    case Shape.LicensedNearSide:
                    case Shape.LicensedFarSide:
                    {
                        Dyadic run = p.Spec.HasLabel ? Max(new[] { _d, Labelled() }) : _d;
                        // The near side adds the target's half width and LT, while the far side
                        // subtracts both. For example, HW(from)=1, run=2, HW(to)=1 and LT=1/2 give
                        // 9/2 near and 3/2 far.
                        Dyadic weight = p.Shape == Shape.LicensedNearSide
                            ? Add(Add(Add(HW(from), run), HW(to)), LT)
                            : Sub(Sub(Add(HW(from), run), HW(to)), LT);
                        Order(p.Sign > 0, weight, "LicensedArrival");
                        break;
                    }
                    case Shape.CombDrop:
                        Order(p.Sign > 0, LT, "CombArm");
                        break;
                    case Shape.BusDrop:
                        Order(p.Sign > 0, LT, "BusRun");
                        break;
                    case Shape.ForwardJog:
                        Order(p.Sign > 0, Dyadic.FromInteger(2L), "JogAcross");
                        break;
                    case Shape.SinkUp:
                        // SinkUp puts both nodes in one column with a zero difference instead of
                        // ordering them.
                        system.AddEquality(xs[from], xs[to], Zero, Why("SinkUpColumn", new[] { id }));
                        break;
                    case Shape.SinkSideUp:
                    {
                        // A SinkSideUp edge that belongs to a tree adds nothing here.
                        if (p.Tree != null)
                            break;
                        Dyadic run = p.Spec.HasLabel ? Max(new[] { _d, Labelled() }) : _d;
                        Order(p.Sign > 0, Add(HW(from), run), "SinkSideRun");
                        break;
                    }
                    case Shape.SameRowReturn:
                        // Unlabelled same-row returns need no corridor width.
                        if (!p.Spec.HasLabel)
                            break;
                        Order(p.Sign > 0, Add(Add(BendClear, _label[p.Spec.Id].Item1), ArrowClear), "SameRowCorridorLabel");
                        break;
                    case Shape.DownSide:
                    {
                        Dyadic arrival = p.Tree == null ? ProtectedArrival : LT;
                        Order(p.To == default, Add(HW(to), arrival), "ProtectedArrival");
                        break;
                    }
                    case Shape.BackSide:
                        Order(p.To == default, Add(HW(to), ProtectedArrival), "ProtectedArrival");
                        break;
                    case Shape.SideBack:
                        Order(p.To == default, Add(Add(HW(to), ProtectedArrival), p.CorridorOffset), "ProtectedArrival");
                        break;
                    case Shape.OuterCorridor:
                    case Shape.OuterCorridorTop:
                    {
                        Dyadic beyond = p.Shape == Shape.OuterCorridor ? ProtectedArrival : Add(_d, HalfStroke);
                        // The corridor offset is subtracted, so a larger offset needs less
                        // separation from the target.
                        Order(!(p.Sign > 0), Sub(Add(HW(to), beyond), p.CorridorOffset), "CorridorBeyondHeader");
                        break;
                    }
                }
            }

            for (int li = 0; li < items.Count; li++)
            {
                for (int ri = 0; ri < items.Count; ri++)
                {
                    Item left = items[li];
                    Item right = items[ri];
                    // Only pairs whose left lane is strictly lower are used, so same-lane pairs
                    // are skipped and each cross-lane pair yields one constraint.
                    if (left.Lane >= right.Lane)
                        continue;
                    _b.Step();
                    Dyadic between = Add(Add(left.Inset, right.Inset), Between(left.Lane, right.Lane));
                    // Folding in the two term offsets makes the required gap hold between the real
                    // edges: both insets plus Between for the lane pair.
                    Dyadic weight = Add(between, Sub(left.XHigh.Offset, right.XLow.Offset));
                    system.AddConstraint(At(left.XHigh), At(right.XLow), weight, Why("LaneOrder", new[] { left.Id, right.Id }));
                }
            }

            TreeCross(system, xs);

            foreach (ClearanceRow row in _ledger.On(Axis.X))
            {
                _b.Step();
                // A missing endpoint name means the origin; other names resolve through _byName to
                // node variables.
                Variable rowFrom = row.From == null ? origin : xs[_byName[row.From]];
                Variable rowTo = row.To == null ? origin : xs[_byName[row.To]];
                // The reason cites the third element of the row's first history entry.
                system.AddConstraint(rowFrom, rowTo, row.Weight, Why("Clearance", new[] { row.History[0].Item3 }));
            }

            var low = new Dyadic?[_lanes];
            var high = new Dyadic?[_lanes];
            var reachLow = new Dyadic?[_lanes];
            var reachHigh = new Dyadic?[_lanes];
            foreach (Item item in items)
            {
                _b.Step();
                Dyadic xLow = TrackX(item.XLow, item.Lane, item.Id, off);
                Dyadic xHigh = TrackX(item.XHigh, item.Lane, item.Id, off);
                // Only KindOrder 0 items define the group that gets centred (low/high). Every item
                // widens the lane's reach by its inset.
                if (item.KindOrder == 0)
                {
                    low[item.Lane] = low[item.Lane] is Dyadic lowSoFar && lowSoFar <= xLow ? lowSoFar : xLow;
                    high[item.Lane] = high[item.Lane] is Dyadic highSoFar && highSoFar >= xHigh ? highSoFar : xHigh;
                }
                Dyadic insetLow = Sub(xLow, item.Inset);
                Dyadic insetHigh = Add(xHigh, item.Inset);
                reachLow[item.Lane] = reachLow[item.Lane] is Dyadic reachLowSoFar && reachLowSoFar <= insetLow ? reachLowSoFar : insetLow;
                reachHigh[item.Lane] = reachHigh[item.Lane] is Dyadic reachHighSoFar && reachHighSoFar >= insetHigh ? reachHighSoFar : insetHigh;
            }

            var needs = new Dyadic[_lanes];
            Dyadic total = Zero;
            for (int lane = 0; lane < _lanes; lane++)
            {
                needs[lane] = _headerMin[lane];
                if (low[lane] is Dyadic laneLow && high[lane] is Dyadic laneHigh)
                {
                    Dyadic span = Add(laneLow, laneHigh);
                    // Centring the group midpoint (low+high)/2 needs half the width to cover it on
                    // both sides. With low=1, high=3, reachLow=0 and reachHigh=5, span is 4, so
                    // the width is max(4-0, 10-4) = 6.
                    Dyadic centred = Max(new[] { Sub(span, Twice(reachLow[lane].Value)), Sub(Twice(reachHigh[lane].Value), span) });
                    // A lane never gets narrower than its header minimum. A lane with no KindOrder
                    // 0 items keeps just that minimum.
                    needs[lane] = Max(new[] { needs[lane], SizePolicy.RoundUpToQuarter(centred) });
                }
                total = Add(total, needs[lane]);
            }

            Dyadic pool = Sub(_inner.MaxX, _inner.MinX);
            Dyadic spare = Sub(pool, total);
            bool offCentre = false;
            Dyadic centredTotal = total;
            // When centred widths overflow and off-centre lanes are allowed, each lane is sized to
            // just its reach (reachHigh minus reachLow).
            if (spare.Sign < 0 && !_a.CentredLanesOnly)
            {
                var tight = new Dyadic[_lanes];
                Dyadic tightTotal = Zero;
                for (int lane = 0; lane < _lanes; lane++)
                {
                    tight[lane] = _headerMin[lane];
                    if (low[lane].HasValue)
                        tight[lane] = Max(new[] { tight[lane], SizePolicy.RoundUpToQuarter(Sub(reachHigh[lane].Value, reachLow[lane].Value)) });
                    tightTotal = Add(tightTotal, tight[lane]);
                }
                // The tight widths are adopted only if they fit. Otherwise the centred needs stay
                // and the overflow error below is raised.
                if (Sub(pool, tightTotal).Sign >= 0)
                {
                    offCentre = true;
                    spare = Sub(pool, tightTotal);
                    total = tightTotal;
                    needs = tight;
                }
            }

            // While placing, a sideways edge turns the overflow into a more specific failure.
            if (spare.Sign < 0 && Placing)
            {
                EdgePlan sideways = FirstSideways();
                if (sideways != null)
                    throw SidewaysBranchTooShort(sideways, total, pool, spare);
            }
            if (spare.Sign < 0)
                throw new Failure("LaneNeedsExceedPool", "the lanes need " + string.Join(" + ", needs.Select(n => n.ToFractionString())) + " = " + total.ToFractionString() + " across, and the pool is " + pool.ToFractionString());

            var borders = new Dyadic[_lanes + 1];
            borders[0] = _inner.MinX;
            Dyadic used = Zero;
            for (int lane = 1; lane < _lanes; lane++)
            {
                used = Add(used, needs[lane - 1]);
                // Each inner border adds the earlier lanes' needs to a floored cumulative share of
                // spare. The last border is MaxX, so the final lane absorbs the rounding
                // remainder.
                borders[lane] = Add(Add(_inner.MinX, used), QuarterShare(spare, lane, _lanes));
            }
            borders[_lanes] = _inner.MaxX;

            for (int lane = 0; lane < _lanes; lane++)
            {
                if (!tracks.TryGetValue(lane, out Variable track))
                    continue;
                // The track is set so that track plus the group midpoint lands on the lane
                // midpoint. Borders 0 and 10 with low=1 and high=3 give (10-4)/2 = 3.
                Dyadic at = Half(Sub(Add(borders[lane], borders[lane + 1]), Add(low[lane].Value, high[lane].Value)));
                if (offCentre)
                    at = Min(Max(new[] { at, Sub(borders[lane], reachLow[lane].Value) }), Sub(borders[lane + 1], reachHigh[lane].Value));
                system.AddEquality(origin, track, at, Why("LaneCentre", new[] { "lane" + Inv.S(lane) }));
            }

            _4.Borders = borders;
            Note("lane-node-centering/2",
                (offCentre ? "off-centre, the centred needs " + centredTotal.ToFractionString() + " exceeding the pool; " : "")
                + "needs " + string.Join(", ", needs.Select(n => n.ToFractionString()))
                + "; spare (" + pool.ToFractionString() + " - " + total.ToFractionString() + ") / " + Inv.S(_lanes)
                + " = " + spare.ToFractionString() + "/" + Inv.S(_lanes)
                + ", cumulative share floored to the quarter point; borders "
                + string.Join(", ", borders.Select(b => b.ToFractionString())));
            Note("cross gaps", string.Join(", ", gaps) + (pop.Count <= 0 ? "" : "; U " + Uniform(pop).ToFractionString()));
            return Solve(system, xs, "cross (equal-spare lanes, centred node groups)");
        }

        private static Dyadic QuarterShare(Dyadic spare, int i, int n)
        {
            // Reading spare as Mantissa·2^Exponent, the scaled value is spare·i·4. The shift moves
            // the power of two into the numerator or the denominator, so the division happens on
            // integers.
            BigInteger scaled = spare.Mantissa * (BigInteger)i;
            int shift = spare.Exponent + 2;
            BigInteger numerator = shift >= 0 ? scaled << shift : scaled;
            BigInteger denominator = shift >= 0 ? (BigInteger)n : new BigInteger(n) << -shift;
            // By this point spare is not negative, so truncating division floors. For spare=5, i=1
            // and n=3: 20/3 gives 6, which is 3/2.
            return Dyadic.Create(BigInteger.Divide(numerator, denominator), -2);
        }

        private bool ColumnMode(out Dictionary<NodeId, int> columns)
        {
            // The default is assigned first so that columns is set on the early return.
            columns = NoColumns;
            if (!_v2 || _laned)
                return false;
            columns = Columns().Item1;
            // Column mode holds only when nodes fall in more than one distinct column.
            return columns.Values.Distinct().Count() > 1;
        }
    }
}
