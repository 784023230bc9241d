namespace Flowcharts.Core.Models;

/// <summary>
/// Describes an existing flowchart group found in the active document (the fields of
/// <see cref="GroupCreateRequest"/>, plus the shape name).
/// </summary>
public sealed record ExistingGroupInfo(
    string Name,
    float X,
    float Y,
    float Width,
    float Height,
    int? AccentSlot = null);
