/*
 * Immutable node record holding its id, lane, band, box and four side points.
 */
namespace Torsavan.Layout.Routing;

public sealed record RouterNode(
    string Id,
    int Kind,
    string Lane,
    int Band,
    Box Box,
    Point Left,
    Point Right,
    Point Top,
    Point Bottom);
