/*
 * Declares the callbacks the route and label enumerators use while walking. Segment and end-pair
 * checks report into a violation sink, a carrier lookup is metered through a gate for a label
 * rectangle, and a per-segment interval query reports through its return value.
 */
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Rules;

namespace Torsavan.Layout.Routing.Search;

/// <summary>The scene and label rules the route and label enumerators consult while they walk.</summary>
internal interface ISearchRuleHooks
{
    bool CheckSegment(RuleContext ctx, SceneEdge edge, Side fromSide, Side toSide, int segmentIndex, int segmentCount,
        ExactPoint start, ExactPoint end, ViolationSink sink);

    bool CheckPairEnds(RuleContext ctx, SceneEdge edge, Side fromSide, Side toSide, ViolationSink sink);

    int FindCarrier(MeterGate gate, RouteShape route, ExactRect label);

    bool TryGetEligibleInterval(RuleContext ctx, RouteShape route, int segmentIndex, out ExactInterval interval);
}
