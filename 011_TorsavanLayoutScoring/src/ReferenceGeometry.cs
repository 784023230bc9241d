using System.Collections.Immutable;
using System.Text.Json;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// A box in the reference's own coordinate system: slide points on the request's slide, as exact
/// decimals.
/// </summary>
public sealed record ReferenceBox(Dyadic X, Dyadic Y, Dyadic Width, Dyadic Height);

/// <summary>
/// A node's measurement inside the <c>references.currentGeometry</c> geometry. It holds the box the
/// host measured. Optionally, it also holds the point size the host computed the line wrap at and
/// the line count at that size.
/// </summary>
public sealed record ReferenceNode(NodeId Id, ReferenceBox Box, Dyadic? FontPt, long? LineCount);

/// <summary>
/// A lane's measurement inside the <c>references.currentGeometry</c> geometry. It holds the lane's
/// own bounds and its header band, and optionally the font size the header was measured at. Each
/// part is optional.
/// </summary>
public sealed record ReferenceLane(LaneId Id, ReferenceBox? Bounds, ReferenceBox? HeaderBand, Dyadic? HeaderFontPt);

/// <summary>
/// One end of a measured route &#8212; the node it attaches to and the side it leaves it on, the
/// side kept as the string the wire carries.
/// </summary>
public sealed record ReferenceEnd(NodeId Node, string Side);

/// <summary>
/// A measured route &#8212; the connection whose painted geometry the host measured, its two ends
/// and the points it runs through.
/// </summary>
public sealed record ReferenceRoute(EdgeId Id, ReferenceEnd From, ReferenceEnd To,
    ImmutableArray<(Dyadic X, Dyadic Y)> Points);
