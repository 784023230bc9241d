using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The horizontal span, from <c>Lo</c> to <c>Hi</c>, that a fold gives one band's blocks within its lane.
/// </summary>
/// <param name="Lane">null outside lanes, where one band's cell lies within the request's inner rectangle.</param>
public sealed record FoldSubColumn(LaneId? Lane, int Band, Dyadic Lo, Dyadic Hi);
