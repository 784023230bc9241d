namespace Torsavan.Layout.Routing;

using System.Collections.Immutable;

/// <summary>
/// The fixed aggregate: the immutable carried state the edge-route optimizer
/// holds invariant — the fixed routes, their labels, their arrowheads, and the
/// occupied ports they publish.<br/>
/// Positions: immutable carried state / fixed aggregate. Parent: torsavan-carry-forward.
/// </summary>
/// <param name="Identity">The render-data identity the fixed aggregate was built from.</param>
/// <param name="Routes">The fixed routes.</param>
/// <param name="Labels">The fixed labels.</param>
/// <param name="Arrowheads">The fixed arrowheads.</param>
/// <param name="OccupiedPorts">The occupied ports the fixed routes publish.</param>
public sealed record FixedAggregate(
    string Identity,
    ImmutableArray<FixedRoute> Routes,
    ImmutableArray<PlacedLabel> Labels,
    ImmutableArray<FixedArrow> Arrowheads,
    ImmutableArray<OccupiedPort> OccupiedPorts);
