namespace Torsavan.Layout.Routing;

/// <summary>The shape class of a fixed route's turn across a fold.</summary>
internal enum FoldTurnKind
{
    Invalid,
    StraightJoin,
    Gutter,
    EndAround,
}
