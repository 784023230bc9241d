/*
 * Immutable value records used for routing geometry: points, boxes, rectangles, intervals, side
 * pairs and label sizes.
 */
namespace Torsavan.Layout.Routing;

public readonly record struct Point(
    float X,
    float Y);

public readonly record struct Box(
    float X,
    float Y,
    float Width,
    float Height);

/// <summary>
/// Holds opposite corners, whereas Box holds an origin plus width and height.
/// </summary>
public readonly record struct Rect(
    float MinX,
    float MinY,
    float MaxX,
    float MaxY);

public readonly record struct Interval(
    float Low,
    float High);

public readonly record struct PortPair(
    Side From,
    Side To);

public readonly record struct LabelSize(
    float Width,
    float Height);
