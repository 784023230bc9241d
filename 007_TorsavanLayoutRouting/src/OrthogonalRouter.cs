/*
 * Checks both arguments for null, then wraps them in a new RoutingSession and returns it.
 */
namespace Torsavan.Layout.Routing;

public sealed class OrthogonalRouter
{
    public RoutingSession Start(RoutingProblem problem, IRouterMeter meter)
    {
        ArgumentNullException.ThrowIfNull(problem);
        ArgumentNullException.ThrowIfNull(meter);
        return new RoutingSession(problem, meter);
    }
}
