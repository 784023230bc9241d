namespace Torsavan.Layout.Routing;

/// <summary>Why a routing session stopped without a further solution.</summary>
public enum RoutingStopKind
{
    Exhausted,
    BudgetOrCancelled,
    InvalidProblem,
}
