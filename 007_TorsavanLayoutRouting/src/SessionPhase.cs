namespace Torsavan.Layout.Routing;

/// <summary>The lifecycle phase of a routing session; the values index its per-phase unit table.</summary>
internal enum SessionPhase
{
    Created,
    Validation,
    Preparation,
    SearchSpace,
    Search,
    Output,
    Stopped,
    Faulted,
}
