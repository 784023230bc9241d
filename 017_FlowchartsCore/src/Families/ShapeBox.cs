namespace Flowcharts.Core.Families;

/// <summary>
/// One shape's measured box, in points.
/// </summary>
public readonly record struct ShapeBox(float X, float Y, float W, float H);
