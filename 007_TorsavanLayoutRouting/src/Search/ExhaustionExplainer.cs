/*
 * Turns one edge's search counters, or a count of solutions already returned, into a coded
 * explanation with a readable detail sentence. ExplainEdge tests the counters in a fixed priority
 * order and returns at the first match; for the two route-level codes it appends a sentence built
 * by Closure. ExplainCoupled covers failures that belong to no single edge. Every embedded number
 * goes through Format.
 */
using System.Globalization;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Search;

/// <summary>
/// EdgeId is null for coupled explanations, which concern no single edge.
/// </summary>
internal sealed record ExhaustionExplanation(string Code, string? EdgeId, string Detail);

/// <summary>
/// Builds measured explanations of a definite search failure from the
/// counters of the last reported configuration.  Each code is justified by
/// what was actually measured, and the counter values are embedded in
/// invariant-culture form.
/// </summary>
internal static class ExhaustionExplainer
{
    public static ExhaustionExplanation ExplainEdge(
        Scene scene, SceneEdge edge, EdgeSearchStats stats)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(edge);
        ArgumentNullException.ThrowIfNull(stats);

        // Port availability is tested first, because without a free pair no route word could be
        // built; a zero PortPairsConsidered separates an edge that offered no pair from one whose
        // every pair was occupied.
        if (stats.PortPairsWithFreePorts == 0)
        {
            return new ExhaustionExplanation(
                "NoPortAvailable", edge.Id,
                stats.PortPairsConsidered == 0
                    ? "The edge supplies no port pair, so it has no available choice."
                    : Format($"Every one of the {stats.PortPairsConsidered} distinct port pairs uses a port occupied by fixed geometry."));
        }

        // Only single-segment survivors count here, so a forward decision edge fails with this
        // code even when multi-segment routes survived.
        if (edge.IsDecisionForward && stats.SingleSegmentRoutesValid == 0)
        {
            return new ExhaustionExplanation(
                "DecisionBranchNotStraight", edge.Id,
                Format($"No straight route of the forward decision branch passed the static rules ({stats.SingleSegmentWords} single-segment words built, {stats.RoutesStaticallyValid} routes statically valid)."));
        }

        // Once any route is statically valid, the remaining codes concern labels; the
        // not-centrable code applies only when no placement was tried at all and some carrier
        // could not centre.
        if (stats.RoutesStaticallyValid > 0)
        {
            if (stats.LabelPlacementsTried == 0 && stats.LabelCarriersNotCentrable > 0)
            {
                return new ExhaustionExplanation(
                    "LabelNotCentrableInDeclaredSpace", edge.Id,
                    Format($"{stats.RoutesStaticallyValid} routes are statically valid, but on all {stats.LabelCarriersNotCentrable} carriers the label's cross origin is not a binary32 value, so no exactly centred label exists."));
            }

            return new ExhaustionExplanation(
                "LabelNoRoomInDeclaredSpace", edge.Id,
                Format($"{stats.RoutesStaticallyValid} routes are statically valid, but none of {stats.LabelPlacementsTried} label placements passed the static label rules ({stats.LabelsBlockedOnlyByFixed} failed only on fixed geometry)."));
        }

        // Reached only when no route was statically valid; for example, 3 of 40 words whose first
        // violation was fixed geometry gives this code.
        if (stats.RoutesBlockedOnlyByFixed > 0)
        {
            return new ExhaustionExplanation(
                "BlockedByFixedGeometry", edge.Id,
                Format($"{stats.RoutesBlockedOnlyByFixed} of {stats.RouteWords} complete route words passed every check except fixed geometry; none passed all.")
                    + Closure(stats));
        }

        // The fallback when no earlier counter singles out a cause.
        return new ExhaustionExplanation(
            "NoCorridorInDeclaredSpace", edge.Id,
            Format($"None of {stats.RouteWords} complete route words passed the static rules (first rejection: {stats.FirstRejectionCode ?? "none"}).")
                + Closure(stats));
    }

    public static ExhaustionExplanation ExplainCoupled(long solutionsFound)
    {
        if (solutionsFound < 0L)
            throw new ArgumentOutOfRangeException(
                nameof(solutionsFound), "A solution count is nonnegative.");

        // A positive count means enumeration ran out after returning solutions, as opposed to
        // finding none.
        if (solutionsFound > 0)
        {
            return new ExhaustionExplanation(
                "NoFurtherSolutionInDeclaredSpace", EdgeId: null,
                Format($"The declared space has no solution beyond the {solutionsFound} already returned."));
        }

        return new ExhaustionExplanation(
            "NoCoupledSolutionInDeclaredSpace", EdgeId: null,
            "Every edge has static candidates, but no combination in the declared space satisfies the coupled rules.");
    }

    private static string Closure(EdgeSearchStats stats)
    {
        // Zero means the domain stayed open, so nothing is added; the leading space joins the
        // sentence to the preceding text.
        if (stats.DomainClosedAtSegmentCount > 0)
        {
            return Format($" The route domain closed at segment count {stats.DomainClosedAtSegmentCount} ({stats.DeadPortPairs} port pairs without a live prefix).");
        }

        return string.Empty;
    }

    /// <summary>
    /// Invariant culture keeps the formatted counters identical whatever the current culture is.
    /// </summary>
    private static string Format(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
