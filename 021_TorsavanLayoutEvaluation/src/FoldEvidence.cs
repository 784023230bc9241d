using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Evaluation;

/// <summary>The evidence a folded leaf contributes to a fold-layout search's result
/// (<see cref="LeafOutcome.Fold"/>): the band binding its drawing was scored under and the fold
/// reading of its score (<see cref="FoldEvaluator"/>).</summary>
public sealed record FoldEvidence(FoldBinding Binding, FoldReading Reading);
