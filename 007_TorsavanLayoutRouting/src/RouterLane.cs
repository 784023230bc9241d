/*
 * Immutable lane record that pairs an id with its bounds and a header minimum.
 */
namespace Torsavan.Layout.Routing;

public sealed record RouterLane(string Id, Box Bounds, float HeaderMinimum);
