/*
 * Gives the search its rule checks through one shared instance that holds no state and forwards
 * every call unchanged to the static checks in RouteSceneRules and LabelRules. Code that takes an
 * ISearchRuleHooks can be handed another implementation and uses this one when none is given, as
 * the route word enumerator does.
 */
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Rules;

namespace Torsavan.Layout.Routing.Search;

internal sealed class ProductionSearchRuleHooks : ISearchRuleHooks
{
    /// <summary>
    /// The private constructor makes this field the only instance.
    /// </summary>
    public static readonly ProductionSearchRuleHooks Instance = new();

    private ProductionSearchRuleHooks() { }

    public bool CheckSegment(
        RuleContext ctx,
        SceneEdge edge,
        Side fromSide,
        Side toSide,
        int segmentIndex,
        int segmentCount,
        ExactPoint start,
        ExactPoint end,
        ViolationSink sink) =>
        RouteSceneRules.CheckSegment(ctx, edge, fromSide, toSide, segmentIndex, segmentCount, start, end, sink);

    public bool CheckPairEnds(
        RuleContext ctx,
        SceneEdge edge,
        Side fromSide,
        Side toSide,
        ViolationSink sink) =>
        RouteSceneRules.CheckPairEnds(ctx, edge, fromSide, toSide, sink);

    public int FindCarrier(MeterGate gate, RouteShape route, ExactRect label) =>
        LabelRules.FindCarrier(gate, route, label);

    public bool TryGetEligibleInterval(
        RuleContext ctx,
        RouteShape route,
        int segmentIndex,
        out ExactInterval interval) =>
        LabelRules.TryGetEligibleInterval(ctx, route, segmentIndex, out interval);
}
