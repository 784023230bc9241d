namespace Flowcharts.Core.Models;

/// <summary>
/// Describes an existing swimlane found in the active document.
/// </summary>
public sealed record ExistingSwimlaneInfo(
    string Name,
    string Id,
    string Label,
    string HeaderColor,
    string BodyColor,
    SwimlaneOrient Orient,
    SwimlaneHeaderPos HeaderPos,
    float X,
    float Y,
    float Width,
    float Height,
    float? HeaderBandOverride = null,
    string? BorderColor = null,
    string? TextColor = null,
    string? UnknownTokens = null);

/// <summary>
/// Represents a single connectable shape entry.
/// </summary>
/// <remarks>
/// - <see cref="Name"/>: Display name of the shape.
/// - <see cref="ShapeId"/>: ID of the shape itself.
/// - <see cref="ShapeType"/>: Semantic flowchart kind of the shape.
/// - <see cref="TopLevelShapeId"/>: ID of the containing group (the shape
///   itself, if not grouped).
/// </remarks>
public sealed record FlowchartNodeScopeEntry(
    string Name,
    int ShapeId,
    FlowchartShapeType ShapeType,
    int TopLevelShapeId)
{
    /// <summary>
    /// Gets a value indicating whether this entry is nested inside a group,
    /// i.e. <see cref="TopLevelShapeId"/> differs from <see cref="ShapeId"/>.
    /// </summary>
    public bool IsGrouped => TopLevelShapeId != ShapeId;
}
