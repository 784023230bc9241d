/*
 * Rejects a loose-bands/2 placement whose attachment strokes would overlap the ink of any drawn
 * route; a null scene is left alone. Each attachment plan is split into segments, and every
 * segment's ink envelope is compared with the envelope of every segment of every route, with a
 * flag marking each path's final segment. The first negative gap throws a Failure, naming both
 * edges and both segment indices.
 */
using System.Collections.Generic;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

internal static partial class LooseTwoProducer
{
    /// <summary>
    /// The ink gate: no attachment segment's stroke may overlap the stroke of an ordinary route
    /// the structural producer drew. Without a scene there is nothing to gate.
    /// </summary>
    internal static void InkGate(LooseTwoScene? scene, IReadOnlyDictionary<EdgeId, List<(Dyadic, Dyadic)>> routes,
        IReadOnlyDictionary<NodeId, (Dyadic X, Dyadic Y)> half, IReadOnlyDictionary<NodeId, Dyadic> x,
        IReadOnlyDictionary<NodeId, Dyadic> y, Dyadic d, StageBudget b)
    {
        if (scene is null) return;
        foreach (var plan in scene.Plans)
        {
            var segments = Segments(plan);
            for (var i = 0; i < segments; i++)
            {
                var ink = Envelope(Point(plan, half[plan.Neighbour], i), Point(plan, half[plan.Neighbour], i + 1), i + 1 == segments, x, y);
                foreach (var (edge, route) in routes)
                    for (var k = 0; k + 1 < route.Count; k++)
                    {
                        b.Step();
                        // A negative gap means the two envelopes overlap; a gap of exactly zero,
                        // touching, still passes.
                        if (Gap(ink, Envelope(route[k], route[k + 1], k + 2 == route.Count)) < Dyadic.Zero)
                            throw new StructuralProducer.Failure("LooseAttachmentInk", "attachment " + plan.Edge.Value
                                + " segment " + Inv.S(i) + " overlaps the ink of " + edge.Value + " segment " + Inv.S(k)
                                + "; a construction limit of loose-bands/2, not a claim that the request is infeasible");
                    }
            }
        }
    }
}
