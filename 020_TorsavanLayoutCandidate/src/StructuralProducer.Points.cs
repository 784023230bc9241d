/*
 * Turns an edge plan into the ordered waypoint list for its route shape. Each coordinate is a
 * Term, a node id paired with a Dyadic offset, so points stay tied to nodes rather than fixed
 * positions. A switch on the plan's Shape picks the list. The plan's Sign, To, corridor, margin
 * and under fields decide which side of a node each point uses and how far out the detour runs.
 */
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The structural producer: builds coarse, intention-level routing candidates for each edge,
/// one waypoint list per route shape, with coordinates expressed relative to nodes.
/// </summary>
public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// The first point is anchored to the source node and the last to the target node. Most
        /// shapes alternate between sharing the X term and sharing the Y term, so each leg changes
        /// only one axis.
        /// </summary>
        private List<(Term X, Term Y)> Points(EdgePlan p)
        {
            // X and Yt build the same Term. They exist only so each tuple reads as an X term
            // followed by a Y term.
            static Term X(NodeId ip, Dyadic @is) => new Term(ip, @is);
            static Term Yt(NodeId it, Dyadic ks) => new Term(it, ks);

            var from = p.Spec.From;
            var a = from;
            NodeId b = p.Spec.To;
            // sx is used as the offset wherever a point sits on a node's term with no shift on
            // that axis.
            Dyadic sx = Zero;
            switch (p.Shape)
            {
                // Two points, leaving the source at offset HH(a) and arriving at the target at
                // -HH(b). SinkUp below uses the opposite signs.
                case Shape.Down: return new() { (X(a, sx), Yt(a, HH(a))), (X(b, sx), Yt(b, -HH(b))) };
                // Sign picks the exit side. With Sign > 0 the route leaves at +HW(a) and enters at
                // -HW(b). Otherwise both signs flip.
                case Shape.Across: return new() { (X(a, p.Sign > 0 ? HW(a) : -HW(a)), Yt(a, sx)), (X(b, p.Sign > 0 ? -HW(b) : HW(b)), Yt(b, sx)) };
                case Shape.SideDown: return new() { (X(a, p.Sign > 0 ? HW(a) : -HW(a)), Yt(a, sx)), (X(b, sx), Yt(a, sx)), (X(b, sx), Yt(b, -HH(b))) };
                // The cast of To to int selects the entry side. Zero enters at -HW(b), and any
                // other value enters at +HW(b).
                case Shape.DownSide: return new() { (X(a, sx), Yt(a, HH(a))), (X(a, sx), Yt(b, sx)), (X(b, (int)p.To == 0 ? -HW(b) : HW(b)), Yt(b, sx)) };
                case Shape.AroundSide:
                {
                    // Worked example: with CorridorOffset 3, Sign 1 gives cx = 3, and Sign -1
                    // gives cx = -3. The corridor is offset from the source's X term, and both
                    // legs of the detour share it.
                    var cx = p.Sign > 0 ? p.CorridorOffset : -p.CorridorOffset;
                    return new() { (X(a, p.Sign > 0 ? HW(a) : -HW(a)), Yt(a, sx)), (X(a, cx), Yt(a, sx)), (X(a, cx), Yt(b, sx)), (X(b, p.Sign > 0 ? HW(b) : -HW(b)), Yt(b, sx)) };
                }
                // This builds exactly the same list as AroundSide and ForwardU. Editing one case
                // leaves the other two unchanged.
                case Shape.OuterCorridor:
                {
                    var cx = p.Sign > 0 ? p.CorridorOffset : -p.CorridorOffset;
                    return new() { (X(a, p.Sign > 0 ? HW(a) : -HW(a)), Yt(a, sx)), (X(a, cx), Yt(a, sx)), (X(a, cx), Yt(b, sx)), (X(b, p.Sign > 0 ? HW(b) : -HW(b)), Yt(b, sx)) };
                }
                case Shape.OuterCorridorTop:
                {
                    var cx = p.Sign > 0 ? p.CorridorOffset : -p.CorridorOffset;
                    // cy lies LT beyond -HH(b) on the target's Y term, which places the top
                    // approach leg before the final drop into the target.
                    var cy = -Add(HH(b), LT);
                    return new()
                    {
                        (X(a, p.Sign > 0 ? HW(a) : -HW(a)), Yt(a, sx)), (X(a, cx), Yt(a, sx)), (X(a, cx), Yt(b, cy)),
                        (X(b, sx), Yt(b, cy)), (X(b, sx), Yt(b, -HH(b))),
                    };
                }
                case Shape.SideBack:
                {
                    var cx = p.Sign > 0 ? p.CorridorOffset : -p.CorridorOffset;
                    return new()
                    {
                        (X(a, p.Sign > 0 ? HW(a) : -HW(a)), Yt(a, sx)), (X(a, cx), Yt(a, sx)), (X(a, cx), Yt(b, sx)),
                        (X(b, (int)p.To == 0 ? -HW(b) : HW(b)), Yt(b, sx)),
                    };
                }
                case Shape.UnderBack:
                {
                    var cx = p.Sign > 0 ? p.MarginOffset : -p.MarginOffset;
                    // When the plan names an UnderNode, the horizontal leg follows that node's
                    // term at UnderOffset. Otherwise it sits _d past HH(from) on the source's
                    // term.
                    var uy = p.UnderNode is { } un ? new Term(un, p.UnderOffset) : Yt(from, Add(HH(from), _d));
                    return new()
                    {
                        (X(a, sx), Yt(a, HH(a))), (X(a, sx), uy), (X(b, cx), uy), (X(b, cx), Yt(b, sx)),
                        (X(b, p.Sign > 0 ? HW(b) : -HW(b)), Yt(b, sx)),
                    };
                }
                case Shape.AroundBack:
                {
                    var cx = p.Sign > 0 ? p.MarginOffset : -p.MarginOffset;
                    // cy is used as an X offset on the source. It comes from SourceMarginOffset
                    // and is negated when Sign > 0, so it mirrors the first point, which leaves
                    // from the side opposite Sign.
                    var cy = p.Sign > 0 ? -p.SourceMarginOffset : p.SourceMarginOffset;
                    var uy = p.UnderNode is { } un ? new Term(un, p.UnderOffset) : Yt(from, Add(HH(from), _d));
                    return new()
                    {
                        (X(a, p.Sign > 0 ? -HW(a) : HW(a)), Yt(a, sx)), (X(a, cy), Yt(a, sx)), (X(a, cy), uy),
                        (X(b, cx), uy), (X(b, cx), Yt(b, sx)), (X(b, p.Sign > 0 ? HW(b) : -HW(b)), Yt(b, sx)),
                    };
                }
                case Shape.ForwardU:
                {
                    var cx = p.Sign > 0 ? p.CorridorOffset : -p.CorridorOffset;
                    return new()
                    {
                        (X(a, p.Sign > 0 ? HW(a) : -HW(a)), Yt(a, sx)), (X(a, cx), Yt(a, sx)), (X(a, cx), Yt(b, sx)),
                        (X(b, p.Sign > 0 ? HW(b) : -HW(b)), Yt(b, sx)),
                    };
                }
                case Shape.CombDrop:
                // CombDrop and BusDrop share one list. The horizontal leg sits CorridorOffset
                // beyond -HH(b), measured on the target's term.
                case Shape.BusDrop:
                {
                    var dy = -Add(HH(b), p.CorridorOffset);
                    return new()
                    {
                        (X(a, sx), Yt(a, HH(a))), (X(a, sx), Yt(b, dy)), (X(b, sx), Yt(b, dy)), (X(b, sx), Yt(b, -HH(b))),
                    };
                }
                case Shape.ForwardJog:
                {
                    // This matches CombDrop, except the leg's distance comes from ProtectedArrival
                    // instead of the plan.
                    var dy = -Add(HH(b), ProtectedArrival);
                    return new()
                    {
                        (X(a, sx), Yt(a, HH(a))), (X(a, sx), Yt(b, dy)), (X(b, sx), Yt(b, dy)), (X(b, sx), Yt(b, -HH(b))),
                    };
                }
                case Shape.ForkDrop:
                {
                    // The leg is measured from the source's term instead, at CorridorOffset past
                    // HH(a).
                    var dy = Add(HH(a), p.CorridorOffset);
                    return new()
                    {
                        (X(a, sx), Yt(a, HH(a))), (X(a, sx), Yt(a, dy)), (X(b, sx), Yt(a, dy)), (X(b, sx), Yt(b, -HH(b))),
                    };
                }
                case Shape.SameRowReturn:
                    // Both ends use the positive HH side. The connecting leg runs at
                    // CorridorOffset on the source's Y term.
                    return new()
                    {
                        (X(a, sx), Yt(a, HH(a))), (X(a, sx), Yt(a, p.CorridorOffset)), (X(b, sx), Yt(a, p.CorridorOffset)),
                        (X(b, sx), Yt(b, HH(b))),
                    };
                case Shape.MultiwayThrough:
                case Shape.MultiwayArm:
                case Shape.MultiwayArmEnd:
                    // The multiway shapes delegate their points entirely to MultiwayPoints.
                    return MultiwayPoints(p);
                case Shape.SinkUp: return new() { (X(a, sx), Yt(a, -HH(a))), (X(b, sx), Yt(b, HH(b))) };
                case Shape.SinkSideUp: return new() { (X(a, p.Sign > 0 ? HW(a) : -HW(a)), Yt(a, sx)), (X(b, sx), Yt(a, sx)), (X(b, sx), Yt(b, HH(b))) };
                case Shape.LicensedNearSide:
                {
                    // dx places the vertical leg LT beyond HW(b) on the target. The near variant
                    // uses the side facing the source (-dx when Sign > 0), and the far variant
                    // uses the opposite side.
                    var dx = Add(HW(b), LT);
                    return new()
                    {
                        (X(a, p.Sign > 0 ? HW(a) : -HW(a)), Yt(a, sx)), (X(b, p.Sign > 0 ? -dx : dx), Yt(a, sx)),
                        (X(b, p.Sign > 0 ? -dx : dx), Yt(b, sx)), (X(b, p.Sign > 0 ? -HW(b) : HW(b)), Yt(b, sx)),
                    };
                }
                case Shape.LicensedFarSide:
                {
                    var dx = Add(HW(b), LT);
                    return new()
                    {
                        (X(a, p.Sign > 0 ? HW(a) : -HW(a)), Yt(a, sx)), (X(b, p.Sign > 0 ? dx : -dx), Yt(a, sx)),
                        (X(b, p.Sign > 0 ? dx : -dx), Yt(b, sx)), (X(b, p.Sign > 0 ? HW(b) : -HW(b)), Yt(b, sx)),
                    };
                }
                case Shape.JoinCorridor:
                {
                    var cx = p.Sign > 0 ? p.CorridorOffset : -p.CorridorOffset;
                    // The drop leg sits JoinRun(p) beyond -HH(b) on the target's term.
                    var dy = -Add(HH(b), JoinRun(p));
                    return new()
                    {
                        (X(a, p.Sign > 0 ? HW(a) : -HW(a)), Yt(a, sx)), (X(a, cx), Yt(a, sx)), (X(a, cx), Yt(b, dy)),
                        (X(b, sx), Yt(b, dy)), (X(b, sx), Yt(b, -HH(b))),
                    };
                }
                case Shape.ForkCorridor:
                {
                    var cx = p.Sign > 0 ? p.CorridorOffset : -p.CorridorOffset;
                    // The null-forgiving access means BundleRuns must return a value for this
                    // shape. If it returns null, .Value throws InvalidOperationException.
                    var dy = Add(HH(a), BundleRuns(p)!.Value.Item1);
                    return new()
                    {
                        (X(a, sx), Yt(a, HH(a))), (X(a, sx), Yt(a, dy)), (X(a, cx), Yt(a, dy)), (X(a, cx), Yt(b, sx)),
                        (X(b, p.Sign > 0 ? HW(b) : -HW(b)), Yt(b, sx)),
                    };
                }
                case Shape.LoopCorridor:
                {
                    var cx = p.Sign > 0 ? p.CorridorOffset : -p.CorridorOffset;
                    // Item1 sets the leg below the source, and Item2 sets the leg above the
                    // target. This shape has the same precondition as ForkCorridor.
                    var runs = BundleRuns(p)!.Value;
                    var sy = Add(HH(a), runs.Item1);
                    var ty = -Add(HH(b), runs.Item2);
                    return new()
                    {
                        (X(a, sx), Yt(a, HH(a))), (X(a, sx), Yt(a, sy)), (X(a, cx), Yt(a, sy)), (X(a, cx), Yt(b, ty)),
                        (X(b, sx), Yt(b, ty)), (X(b, sx), Yt(b, -HH(b))),
                    };
                }
                // Any shape not listed uses this fallback. It leaves at -HH(a), jogs on the
                // target's Y term, and enters on the side chosen by To, as in DownSide.
                default: return new() { (X(a, sx), Yt(a, -HH(a))), (X(a, sx), Yt(b, sx)), (X(b, (int)p.To == 0 ? -HW(b) : HW(b)), Yt(b, sx)) };
            }
        }
    }
}
