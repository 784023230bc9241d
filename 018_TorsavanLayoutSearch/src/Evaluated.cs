using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Search;

/// <summary>One evaluated leaf as the search caches it: its canonical key, the evaluator's outcome
/// (none for a leaf refused before evaluation), its search kind and detail.</summary>
public sealed record Evaluated(string Key, LeafOutcome? Outcome, SearchLeafKind Kind, string Detail)
{
    public bool IsScored => Kind == SearchLeafKind.Scored;

    public ScoreVector? Vector => Outcome?.Vector;
}
