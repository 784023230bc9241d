namespace Torsavan.Layout.Evaluation;

/// <summary>The evidence a leaf contributes to a fold-layout search's result
/// (<see cref="LeafOutcome.Fold"/>); it is carried as given, and no evaluation writes one yet.</summary>
public sealed record FoldEvidence;
