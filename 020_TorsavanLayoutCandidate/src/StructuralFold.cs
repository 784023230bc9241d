using System.Collections.Immutable;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>The fold/2 record of a structural fold: per band its sign (+1 keeps the flow, -1
/// mirrors it), the form of the fold into it ("none" for band 0) and its plan origin; the turn
/// edges between bands; and, for the two-turn exception family, the body extent it was
/// certified against.</summary>
public sealed class StructuralFold(ImmutableArray<int> signs, ImmutableArray<string> forms,
    ImmutableArray<(Dyadic, Dyadic)> origins, ImmutableArray<FoldTurn> turns)
{
    public ImmutableArray<int> Signs { get; } = signs;

    public ImmutableArray<string> Forms { get; } = forms;

    public ImmutableArray<(Dyadic, Dyadic)> Origins { get; } = origins;

    public ImmutableArray<FoldTurn> Turns { get; } = turns;

    public Dyadic? TwoTurnBody { get; set; }
}
