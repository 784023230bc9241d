namespace Torsavan.Layout.Host;

using System.Collections.Generic;
using Torsavan.Layout.Search;

/// <summary>
/// The host-facing drawing: what a renderer needs, with no host types. Geometry is carried as compact
/// JSON in document units.
/// </summary>
public sealed record HostDrawing(
    IReadOnlyList<HostDrawnNode> Nodes,
    IReadOnlyList<HostDrawnRoute> Routes,
    IReadOnlyList<HostDrawnLabel> Labels,
    IReadOnlyList<HostDrawnLane> Lanes,
    string UniformScale,
    string GeometryJson,
    /// <summary>Constraints we could not honour, with the weight each carried.</summary>
    IReadOnlyList<HostBrokenOrdering>? BrokenOrdering = null,
    /// <summary>Shared captions; may be null.</summary>
    IReadOnlyList<HostSharedCaption>? Captions = null,
    /// <summary>Per-notation route counts; may be null.</summary>
    HostRouteCounts? Counts = null);

/// <summary>
/// One constraint the layout could not honour — the weight it carried and the reason, so a host can
/// see why a relation lost its anchor.
/// </summary>
public sealed record HostBrokenOrdering(string Target, string Relation, string Anchor, int Weight, string Reason);
