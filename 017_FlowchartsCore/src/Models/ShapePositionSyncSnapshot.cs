using Flowcharts.Core.Families;

namespace Flowcharts.Core.Models;

/// <summary>
/// Absolute geometry for every slide-0 shape, normalized to field order
/// <c>X, Y, Width, Height, Rotation</c>.
/// </summary>
public sealed record ShapePositionSyncSnapshot(
    IReadOnlyDictionary<string, (float X, float Y, float Width, float Height, float Rotation)> Positions,
    IReadOnlyList<string> DuplicateNames,
    IReadOnlyDictionary<string, ShapeBox>? FamilyPositions = null,
    string? FamilySlide = null,
    bool FamilyReadComplete = true);
