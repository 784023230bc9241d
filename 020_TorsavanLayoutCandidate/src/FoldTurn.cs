using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>One turn edge of a fold: the edge, the band it leaves (it enters the next one) and
/// the turn shape it takes.</summary>
public sealed record FoldTurn(EdgeId Edge, int From, string Shape);
