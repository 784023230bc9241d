/*
 * Validates a fold plan against the admitted request and returns the first refusal found with a
 * readable detail, or a null refusal and empty detail when the plan passes. The checks run in
 * order: band count, band order as a permutation, an in-range band for every request node, no
 * extra nodes, no empty band, and finally each edge against the band order.
 */
using System.Linq;

using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Scoring;

internal static class FoldPlanCheck
{
    public static (FoldPlanRefusal? Refusal, string Detail) Check(AdmittedContext context, FoldBands plan)
    {
        var k = plan.BandCount;
        if (k < 1) return (FoldPlanRefusal.FoldPlanMalformed, "the plan has " + k.ToString(System.Globalization.CultureInfo.InvariantCulture) + " bands");
        if (plan.BandOrder.Length != k || plan.BandOrder.Distinct().Count() != k || plan.BandOrder.Any(b => b < 0 || b >= k))
            return (FoldPlanRefusal.FoldPlanMalformed, "the band order is not a permutation of the bands");
        var occupied = new bool[k];
        foreach (var node in context.Request.Nodes.Keys)
        {
            if (!plan.Bands.TryGetValue(node, out var band)) return (FoldPlanRefusal.FoldPlanMalformed, "node " + node.Value + " has no band");
            if (band < 0 || band >= k) return (FoldPlanRefusal.FoldPlanMalformed, "node " + node.Value + " is in band " + band.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", outside the plan");
            occupied[band] = true;
        }
        // Every request node was found in the plan above, so a count mismatch can only mean the
        // plan lists nodes the request lacks.
        if (plan.Bands.Count != context.Request.Nodes.Count)
            return (FoldPlanRefusal.FoldPlanMalformed, "the plan names a node outside the request");
        for (var i = 0; i < k; i++) if (!occupied[i]) return (FoldPlanRefusal.FoldPlanMalformed, "band " + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + " is empty");
        // Edges are visited in ordinal id order, so when several edges break the order the same
        // one is reported each time.
        foreach (var edge in context.Request.Edges.Values.OrderBy(x => x.Id, EdgeId.Ordinal))
        {
            // An edge may stay in its band or go forward; only a move to a band earlier in the band order is refused.
            if (plan.PositionOf(plan.Bands[edge.To]) < plan.PositionOf(plan.Bands[edge.From]))
                return (FoldPlanRefusal.BandOrderViolated, "edge " + edge.Id.Value + " goes from band " + plan.Bands[edge.From].ToString(System.Globalization.CultureInfo.InvariantCulture) + " back to band " + plan.Bands[edge.To].ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return (null, "");
    }
}
