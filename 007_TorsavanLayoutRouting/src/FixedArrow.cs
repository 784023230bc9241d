namespace Torsavan.Layout.Routing;

using System.Collections.Immutable;

/// <summary>
/// A fixed arrowhead: an immutable carried arrowhead triangle the optimizer holds
/// invariant, binding every edge whose head it sits on.<br/>
/// Positions: immutable carried route. Parent: torsavan-carry-forward.
/// </summary>
/// <param name="EdgeIds">The edge ids the fixed arrowhead binds (an arrowhead may be shared).</param>
/// <param name="Triangle">The carried arrowhead triangle — three points.</param>
public sealed record FixedArrow(ImmutableArray<string> EdgeIds, ImmutableArray<Point> Triangle);
