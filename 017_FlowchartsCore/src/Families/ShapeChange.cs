namespace Flowcharts.Core.Families;

/// <summary>
/// One shape that changed between two snapshots, paired by name, with its box before and after
/// and whether it moved or was resized.
/// </summary>
public sealed record ShapeChange(
    string Name,
    ShapeBox Before,
    ShapeBox After,
    bool Moved,
    bool Resized);
