using Torsavan.Layout.Model;

namespace Torsavan.Layout.Host;

/// <summary>
/// A host node, the ingestion input.
/// </summary>
/// <remarks>
/// A polymorphic wire object: <see cref="Kind"/> selects the variant and its valid fields — <c>"plain"</c> a
/// primitive-shape library node, <c>"activity"</c> a refined library primitive, <c>"aside"</c> an aside cell,
/// <c>"image"</c> a sticker. <see cref="SizeOrigin"/> is meaningful only for the shaped variants, whose footprint
/// floor the engine does not measure; <c>Loose</c> carries <see cref="LooseTopLeft"/> — the position of an ASIDE
/// (Invariant 5.6) or of a STICKER (Invariant 5.6b), the two nodes no half-plane reaches. Text inside shapes is <see langword="null"/>
/// — <see cref="Text"/> is meaningful only for the text-bearing kinds.
/// </remarks>
/// <param name="Id">The engine id (<c>LdNodeId</c>), unique per node.</param>
/// <param name="Kind">
/// The shape token. One of <c>KIND_PLAIN</c>, <c>KIND_ACTIVITY</c>, <c>KIND_ASIDE</c>,
/// <c>KIND_MIRA</c>, <c>KIND_RESOURCE</c>, <c>KIND_IMAGE</c>.
/// </param>
/// <param name="LaneId">
/// The OWNING lane's id (<c>LdLaneId</c>) — how a node declares membership in a belt-zone lane.
/// </param>
/// <param name="Text"> The inline label (<c>LdText</c>); <see langword="null"/> when the node carries no text.</param>
/// <param name="SizeOrigin">
/// The authored intent for the footprint floor. <c>DECLARED</c> means the author declared it and
/// <see cref="FloorWidth"/> × <see cref="FloorHeight"/> is a wire input the engine uses for fit; <c>DRAFT</c> means
/// it is the 48×48 floor placeholder below the shaped variants, no footprint is declared and the consumer does the
/// measuring initial state.
/// </param>
/// <param name="FloorWidth"> The declared floor width in points, consumed only when <see cref="SizeOrigin"/> is <c>DECLARED</c>.</param>
/// <param name="FloorHeight"> The declared floor height in points, consumed only when <see cref="SizeOrigin"/> is <c>DECLARED</c>.</param>
/// <param name="LooseTopLeft"> The ASIDE/STICKER top-left anchor (<c>LdLooseTopLeft</c>); <see langword="null"/> for the structural kinds.</param>
/// <param name="Icon"> The host's icon carrier; <see langword="null"/> when the node carries no icon.</param>
/// <param name="Box">
/// The outer box of a host subarea-child signal (<c>LdBox</c>) — required for <c>KIND_IMAGE</c> — otherwise
/// <see langword="null"/>.
/// </param>
public sealed record HostNode(
    string Id,
    string Kind,
    string LaneId,
    HostText? Text,
    HostSizeOrigin SizeOrigin,
    float FloorWidth,
    float FloorHeight,
    HostPoint? LooseTopLeft = null,
    HostIcon? Icon = null,
    HostRect? Box = null);

/// <summary>
/// An authored icon size.
/// </summary>
/// <remarks>
/// Exactly one axis is active, selected by mode — <c>DERIVED</c> uses <see cref="FontRatio"/> × <see cref="Scale"/>, <c>FIXED</c> uses <see cref="FixedPt"/>. A field is <see langword="null"/>
/// when it is the other mode's axis.
/// </remarks>
/// <param name="FontRatio">The font-ratio axis for <c>DERIVED</c> sizing; otherwise <see langword="null"/>.</param>
/// <param name="Scale">The scale axis for <c>DERIVED</c> sizing; otherwise <see langword="null"/>.</param>
/// <param name="FixedPt">The point size for <c>FIXED</c> sizing; otherwise <see langword="null"/>.</param>
public sealed record HostIconSize(
    float? FontRatio,
    float? Scale,
    float? FixedPt)
{
    /// <summary>Builds a <c>DERIVED</c> size — the font-ratio × scale axes set, the fixed axis left <see langword="null"/>.</summary>
    /// <param name="fontRatio"> The font ratio multiplier.</param>
    /// <param name="scale">The scale multiplier.</param>
    /// <returns> A <c>DERIVED</c>-mode <see cref="HostIconSize"/>.</returns>
    public static HostIconSize Derived(float fontRatio, float scale) => new(fontRatio, scale, null);

    /// <summary>Builds a <c>FIXED</c> size — the fixed axis set, the derived axes left <see langword="null"/>.</summary>
    /// <param name="pt">The fixed size, in points.</param>
    /// <returns> A <c>FIXED</c>-mode <see cref="HostIconSize"/>.</returns>
    public static HostIconSize Fixed(float pt) => new(null, null, pt);
}

/// <summary>
/// The icon carrier a node authors.
/// </summary>
/// <param name="Mode"> The icon mode, <c>GLYPH</c>/<c>IMAGE</c>/<c>SVG</c>.</param>
/// <param name="Position"> The icon position; <see langword="null"/> when not authored.</param>
/// <param name="Size"> The icon size.</param>
/// <param name="GapPt"> The icon gap, in points.</param>
/// <param name="FontPt"> The icon font size, in points.</param>
public sealed record HostIcon(
    HostIconMode Mode,
    HostIconPosition? Position,
    HostIconSize Size,
    float GapPt,
    float FontPt);

/// <summary>
/// A host edge, the arrow primitive of the design spec.
/// </summary>
/// <param name="Id">The engine id (<c>LdEdgeId</c>), unique.</param>
/// <param name="From">The exit-point node's id.</param>
/// <param name="To">The entry-point node's id.</param>
/// <param name="Label">The optional edge label; <see langword="null"/> when the edge carries none.</param>
public sealed record HostEdge(
    string Id,
    string From,
    string To,
    HostText? Label = null);

/// <summary>
/// A host lane.
/// </summary>
/// <remarks>
/// A belt-zone the lanes primitive. <see cref="HeaderBandPt"/> consumed only for vertical lanes.
/// Member-less lanes are valid (a bare label plate).
/// </remarks>
/// <param name="Id">The engine id (<c>LdLaneId</c>), unique per lane.</param>
/// <param name="Label">The lane operator-facing name.</param>
/// <param name="Order">
/// The drawing order — unique across lanes. The authored order for a horizontal lane; the assigned
/// order for a vertical one.
/// </param>
/// <param name="Orientation">The lane orientation.</param>
/// <param name="HeaderSide">The host's header-side answer; consumed only for vertical lanes.</param>
/// <param name="HeaderBandPt">
/// The fixed belt width in points for vertical lanes. Ignored for horizontal ones.
/// </param>
/// <param name="Header">The override for the header band label; <see langword="null"/> if none.</param>
public sealed record HostLane(
    string Id,
    string Label,
    long Order,
    HostLaneOrientation Orientation,
    HostSide HeaderSide,
    float HeaderBandPt,
    HostText? Header);
