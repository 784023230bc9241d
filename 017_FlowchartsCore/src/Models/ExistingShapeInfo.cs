namespace Flowcharts.Core.Models;

/// <summary>
/// Describes an existing flowchart shape found in the active document: its id and bounds in
/// slide points.
/// </summary>
public sealed record ExistingShapeInfo(
    string Id,
    float X,
    float Y,
    float Width,
    float Height);
