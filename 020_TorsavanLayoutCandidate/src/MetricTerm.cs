using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>One side of a metric restriction: the origin, a node's centre, a lane boundary
/// (<paramref name="Index"/>), the pool's start or end, or segment <paramref name="Index"/> of an
/// edge's track.</summary>
public sealed record MetricTerm(MetricTermKind Kind, NodeId? Node, EdgeId? Edge, int Index = 0)
{
    /// <summary>The frame's origin, the reference a translated coordinate is measured from.</summary>
    public static MetricTerm Origin { get; } = new(MetricTermKind.Origin, null, null, 0);
}
