/*
 * Computes where an edge's label box goes, by the shape of the edge's route, and returns the box's
 * four coordinates as offsets from a node together with an int and a separation distance. Split
 * and multiway members are handed to their own placement first; after that each shape case puts
 * the box beside a wall, in a gap or on a corridor. Combinations with no rule throw Failure.
 * Helpers decide bent labels, lift side-down label tops to the junction clearance, read track
 * offsets and resolve a Term against a coordinate map.
 */
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    sealed partial class Run
    {
        // ===== Labels =====
        (Term, Term, Term, Term, int, Dyadic)? Label(EdgePlan p, Dictionary<NodeId, Dyadic> y)
        {
            // Unlabelled edges get no placement, so none of the failures below can fire for them.
            if (!p.Spec.HasLabel)
            {
                return null;
            }

            // Every case uses the first size for the box's horizontal extent and the second for
            // its vertical extent. The four returned Terms are x-min, x-max, y-min and y-max, each
            // an offset from a node.
            var (above, below) = _label[p.Spec.Id];
            var source = p.Spec.From;
            var target = p.Spec.To;
            // The source is the reference node for every offset except the x extent of the bent
            // SideDown label.
            var lane = source;
            // Split and multiway membership are tested before the shape, so they override any
            // shape rule.
            if (SplitMember(p))
            {
                return SplitLabel(p);
            }

            if (MultiwayMember(p))
            {
                return MultiwayLabel(p, y);
            }

            switch (p.Shape)
            {
                case Shape.Down:
                    // With a positive first run, the label's top clears that run plus
                    // LabelToJunction; otherwise it sits one clearance below the source's bottom.
                    // The last value is the distance from that bottom edge to the label's centre.
                    if (SpineRuns(p) is var run && run is not null)
                    {
                        var departs = run.Value.Item1.Sign > 0
                            ? Add(Add(HH(lane), run.Value.Item1), LabelToJunction)
                            : Add(HH(lane), _d);
                        return new(new Term(lane, -Half(above)),
                            new Term(lane, Half(above)),
                            new Term(lane, departs),
                            new Term(lane, Add(departs, below)),
                            0, Add(Sub(departs, HH(lane)), Half(below)));
                    }

                    // A join member's label hangs one clearance below the source's bottom edge.
                    if (p.Tree is { Join: true })
                    {
                        var depJ = Add(HH(lane), _d);
                        return new(new Term(lane, -Half(above)),
                            new Term(lane, Half(above)),
                            new Term(lane, depJ),
                            new Term(lane, Add(depJ, below)),
                            0, Add(_d, Half(below)));
                    }

                    // Long-flow edges use the same one-clearance drop as joins.
                    if (_longFlow.Contains(p.Spec.Id))
                    {
                        var glob = Add(HH(lane), _d);
                        return new(new Term(lane, -Half(above)),
                            new Term(lane, Half(above)),
                            new Term(lane, glob),
                            new Term(lane, Add(glob, below)),
                            0, Add(_d, Half(below)));
                    }

                    // The label is centred in the vertical gap between the source's bottom and the
                    // target's top. For example, y 0 and 60 with both half-heights 10 give a gap
                    // of 40, so top is 20, depart is 30 and the label centres at y 30.
                    var top = Half(Sub(Sub(y[target], HH(target)), Add(y[lane], HH(lane))));
                    var depart = Add(HH(lane), top);
                    return new(new Term(lane, -Half(above)), new Term(lane, Half(above)),
                        new Term(lane, Sub(depart, Half(below))),
                        new Term(lane, Add(depart, Half(below))), 0, top);

                case Shape.Across:
                    // Column links, fan-in members and side arrivals carry the
                    // label beside the source's wall, vertically centred.
                    if (_columnLinks.Contains(p.Spec.Id) || FanInMember(p) || Sideways(p) || StraightArrival(p))
                    {
                        // Adding half the width to _d leaves the label's near edge one clearance
                        // off the wall. A positive Sign places it to the right; any other sign
                        // mirrors it to the left.
                        var toda = Add(_d, Half(above));
                        var dep = p.Sign > 0 ? Add(HW(lane), toda) : -Add(HW(lane), toda);
                        return new(new Term(lane, Sub(dep, Half(above))),
                            new Term(lane, Add(dep, Half(above))),
                            new Term(lane, -Half(below)), new Term(lane, Half(below)),
                            0, toda);
                    }

                    // With track offsets 0 and 100 and both half-widths 20, the gap runs from 20
                    // to 80, so mid is 30 and dep2 is 50, which centres the label in that gap.
                    if (LaneOf(lane) == LaneOf(target))
                    {
                        // A same-lane join: the label rides the midpoint of
                        // the gap between the two boxes.
                        var mid = Half(p.Sign > 0
                            ? Sub(Sub(_offX(target), HW(target)), Add(_offX(lane), HW(lane)))
                            : Sub(Sub(_offX(lane), HW(lane)), Add(_offX(target), HW(target))));
                        var dep2 = p.Sign > 0 ? Add(HW(lane), mid) : -Add(HW(lane), mid);
                        return new(new Term(lane, Sub(dep2, Half(above))),
                            new Term(lane, Add(dep2, Half(above))),
                            new Term(lane, -Half(below)), new Term(lane, Half(below)), 0, mid);
                    }

                    // Any labelled cross-lane edge that reaches this point must be a decision
                    // branch.
                    if (!p.DecisionBranch)
                    {
                        throw new Failure("UnsupportedCrossLaneLabel",
                            $"edge {p.Spec.Id.Value} is a labelled cross-lane edge that is not a decision branch");
                    }

                    // A decision branch's label sits beside the source's wall,
                    // centred on its stub.
                    var toDec = Add(_d, Half(above));
                    var departN = p.Sign > 0 ? Add(HW(lane), toDec) : -Add(HW(lane), toDec);
                    return new(new Term(lane, Sub(departN, Half(above))),
                        new Term(lane, Add(departN, Half(above))),
                        new Term(lane, -Half(below)), new Term(lane, Half(below)), 0, toDec);

                case Shape.AroundBack:
                    // A forward loop-around carries its label beside the
                    // source, on the side away from its direction.
                    if (ForwardAround(p))
                    {
                        var toL = Add(_d, Half(above));
                        // The sign is inverted here, so the label goes on the side opposite the
                        // route's direction.
                        var depL = p.Sign > 0 ? -Add(HW(lane), toL) : Add(HW(lane), toL);
                        return new(new Term(lane, Sub(depL, Half(above))),
                            new Term(lane, Add(depL, Half(above))),
                            new Term(lane, -Half(below)), new Term(lane, Half(below)),
                            0, toL);
                    }
                    break;

                case Shape.AroundSide:
                case Shape.OuterCorridor:
                case Shape.OuterCorridorTop:
                    // A label on a source run sits one clearance beside the source's wall,
                    // vertically centred on it.
                    if (SourceRunLabel(p))
                    {
                        // Source-run labels ride their own source boundary; a
                        // source that is not a decision must be served by the
                        // return-label authority.
                        if (!IsDecision(lane) && !ReturnLabelAuthority.ServesProcess(_ctx, p.Spec.Id))
                        {
                            throw new Failure("UnsupportedReturnLabel",
                                $"return {p.Spec.Id.Value} has a label but its source is not a decision");
                        }

                        var to9 = Add(_d, Half(above));
                        var dep9 = p.Sign > 0 ? Add(HW(lane), to9) : -Add(HW(lane), to9);
                        return new(new Term(lane, Sub(dep9, Half(above))),
                            new Term(lane, Add(dep9, Half(above))),
                            new Term(lane, -Half(below)), new Term(lane, Half(below)),
                            0, to9);
                    }

                    // The label is centred on the corridor's x, and its bottom edge sits one
                    // clearance above the source's top edge.
                    var depB = p.Sign > 0 ? p.CorridorOffset : -p.CorridorOffset; var dbv = HH(lane);
                    var obj = Sub(Dyadic.Zero, Add(dbv, _d));
                    return new(new Term(lane, Sub(depB, Half(above))),
                        new Term(lane, Add(depB, Half(above))),
                        new Term(lane, Sub(obj, below)), new Term(lane, obj),
                        1, Add(Add(dbv, _d), Half(below)));

                // C# takes the first matching case, so this guarded ForwardU must stay ahead of
                // the plain ForwardU case.
                case Shape.ForwardU when UnderBoxesLabel(p):
                    // A label under the boxes rides the corridor, a bend
                    // clearance off its source.
                    var depJ2 = p.Sign > 0 ? p.CorridorOffset : -p.CorridorOffset;
                    return new(new Term(lane, Sub(depJ2, Half(above))),
                        new Term(lane, Add(depJ2, Half(above))),
                        new Term(lane, BendClear), new Term(lane, Add(BendClear, below)),
                        1, Add(BendClear, Half(below)));

                case Shape.ForwardU:
                case Shape.JoinCorridor:
                    // The label rides the corridor just below its source.
                    var depJ3 = p.Sign > 0 ? p.CorridorOffset : -p.CorridorOffset;
                    // The label's top is one clearance below the source's bottom edge, and its x
                    // is centred on the corridor.
                    var objJ = Add(HH(lane), _d);
                    return new(new Term(lane, Sub(depJ3, Half(above))),
                        new Term(lane, Add(depJ3, Half(above))),
                        new Term(lane, objJ), new Term(lane, Add(objJ, below)),
                        1, Add(objJ, Half(below)));

                case Shape.ForkCorridor:
                case Shape.LoopCorridor:
                    // The label sits on the corridor, below the bundle runs
                    // under its source.
                    var depCh = p.Sign > 0 ? p.CorridorOffset : -p.CorridorOffset;
                    // These shapes need BundleRuns to return a value, because its first item is
                    // read without a null check.
                    var objCh = HH(lane); var busCh = BundleRuns(p);
                    // For example, a half-height of 10, bundle runs of 6 and a BendClear of 4 put
                    // the label's top at 20 below the source's centre.
                    var cbTop = Add(Add(objCh, busCh!.Value.Item1), BendClear);
                    return new(new Term(lane, Sub(depCh, Half(above))),
                        new Term(lane, Add(depCh, Half(above))),
                        new Term(lane, cbTop), new Term(lane, Add(cbTop, below)),
                        2, Add(BendClear, Half(below)));

                case Shape.SideDown:
                case Shape.LicensedNearSide:
                case Shape.LicensedFarSide:
                    // Licensed bends are tested first, so a licensed SideDown edge never reaches
                    // the bent-label branch.
                    if (LicensedBend(p))
                    {
                        var ssep = Add(_d, Half(above)); // the drawn marker beyond the wall, licensed
                        var ssx = p.Sign > 0 ? Add(HW(lane), ssep) : -Add(HW(lane), ssep);
                        return new(new Term(lane, Sub(ssx, Half(above))), new Term(lane, Add(ssx, Half(above))),
                            new Term(lane, -Half(below)), new Term(lane, Half(below)), 0, ssep);
                    }

                    if (p.Shape == Shape.SideDown && BentLabel(p))
                    {
                        // A join member's label would land on the shared terminal, so it is
                        // refused.
                        if (p.Tree is { Join: true })
                        {
                            throw new Failure("UnsupportedLabelPlacement",
                                $"join member {p.Spec.Id.Value} would carry its label on the shared terminal");
                        }

                        // A bent label hangs below its source, centred on the
                        // target's x.
                        var topY = SideDownLabelTop(p);
                        // The x extent is taken from the target and the y extent from the source.
                        return new(new Term(target, -Half(above)), new Term(target, Half(above)),
                            new Term(lane, topY), new Term(lane, Add(topY, below)), 1, Add(topY, Half(below)));
                    }

                    break;
                case Shape.SinkUp:
                {
                    // The label sits one clearance above its source.
                    var topd = -Add(HH(lane), _d);
                    return new(new Term(lane, -Half(above)),
                        new Term(lane, Half(above)),
                        new Term(lane, Sub(topd, below)),
                        new Term(lane, topd), 0, Add(_d, Half(below)));
                }

                case Shape.SinkSideUp:
                    {
                        // The label sits beside its node's wall, vertically
                        // centred.
                        var sepU = Add(_d, Half(above));
                        var dxU = p.Sign > 0 ? Add(HW(lane), sepU) : -Add(HW(lane), sepU);
                        return new(new Term(lane, Sub(dxU, Half(above))), new Term(lane, Add(dxU, Half(above))),
                            new Term(lane, -Half(below)), new Term(lane, Half(below)), 0, sepU);
                    }

                case Shape.BusDrop:
                    {
                        // The label's top sits one clearance below the source's bottom edge.
                        var dob = Add(HH(lane), _d);
                        return new(new Term(lane, -Half(above)), new Term(lane, Half(above)),
                            new Term(lane, dob), new Term(lane, Add(dob, below)), 0, Add(_d, Half(below)));
                    }

                case Shape.SameRowReturn:
                    {
                        // A same-row return's label sits on its corridor, a
                        // bend clearance off the source.
                        var depS = p.Sign > 0 ? BendClear : -Add(BendClear, above);
                        return new(new Term(lane, depS), new Term(lane, Add(depS, above)),
                            new Term(lane, Sub(p.CorridorOffset, Half(below))),
                            new Term(lane, Add(p.CorridorOffset, Half(below))),
                            1, Add(BendClear, Half(above)));
                    }

                case Shape.BackSide:
                    // Only applies when View is null, the edge is a return and the return-label
                    // authority serves this source.
                    if (!((View is not null)) && p.Return && ReturnLabelAuthority.ServesSource(_ctx, p.Spec.Id, IsDecision(lane)))
                    {
                        var objR = -Add(HH(lane), _d);
                        return new(new Term(lane, -Half(above)), new Term(lane, Half(above)),
                            new Term(lane, Sub(objR, below)), new Term(lane, objR), 0, Add(_d, Half(below)));
                    }

                    break;

                case Shape.DownSide:
                    if (BentLabel(p))
                    {
                        var objD = Add(HH(lane), _d);
                        return new(new Term(lane, -Half(above)), new Term(lane, Half(above)),
                            new Term(lane, objD), new Term(lane, Add(objD, below)), 0, Add(_d, Half(below)));
                    }

                    break;
            }

            // Reached by shapes with no case and by every case that breaks out without placing.
            throw new Failure("UnsupportedLabelPlacement",
                $"edge {p.Spec.Id.Value} is labelled on a {p.Shape} route");
        }

        bool BentLabel(EdgePlan p)
        {
            // False when _v2 is off, when the edge is unlabelled and when the edge is a return.
            if (!_v2 || !p.Spec.HasLabel || p.Return)
            {
                return false;
            }

            // A decision branch bends only on a licensed DownSide; other edges bend on SideDown or
            // DownSide.
            return p.DecisionBranch
                ? p.Shape == Shape.DownSide && LicensedBend(p)
                : p.Shape is Shape.SideDown or Shape.DownSide;
        }

        // Non-join tree members lift the label to the junction clearance.
        Dyadic SideDownLabelTop(EdgePlan p)
        {
            // The label's top defaults to one clearance below the source's bottom edge.
            var depart = Add(HH(p.Spec.From), _d);
            if (p.Tree is null || p.Tree.Join)
            {
                return depart;
            }

            // Non-join tree members take the larger of that drop and LabelToJunction.
            return Max([depart, LabelToJunction]);
        }

        /// <summary>
        /// Nodes without a track offset count as offset Zero.
        /// </summary>
        Dyadic _offX(NodeId n) => _trackOff.TryGetValue(n, out var off) ? off : Zero;

        /// <summary>
        /// Resolves a Term by adding its offset to its node's coordinate in v, or to Zero when it
        /// has no node. The dictionary indexer throws if the node is missing from v.
        /// </summary>
        static Dyadic Value(Term t, Dictionary<NodeId, Dyadic> v) =>
            Add(t.Node is not null ? v[t.Node] : Zero, t.Offset);
    }
}
