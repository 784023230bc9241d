using System.Collections.Immutable;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>A fold composition at one discrete index: the number of spines k, its cut-budget rank, the K-1 ranked cut positions, and the per-boundary facet-label sequence.</summary>
/// <param name="Index">The 1-based index of this composition within the set.</param>
/// <param name="K">The number of spines.</param>
/// <param name="CutRank">The cut-budget rank.</param>
/// <param name="Cuts">The cut positions.</param>
/// <param name="Forms">The per-boundary face-family identifiers.</param>
public sealed record FoldComposition(int Index, int K, int CutRank, ImmutableArray<int> Cuts, ImmutableArray<string> Forms)
{
    /// <summary>Formats the composition as <c>(K, CutRank, form/form/...)</c>.</summary>
    public override string ToString() => "(" + Inv.S(K) + ", " + Inv.S(CutRank) + ", " + string.Join("/", Forms) + ")";
}

/// <summary>A fold-composition candidate: a structural proposal together with the optional band score and the band count.</summary>
/// <param name="Proposal">The structural proposal.</param>
/// <param name="TurnScore">The band score, if the band argument supplies one.</param>
/// <param name="Bands">The number of bands.</param>
public sealed record FoldComposed(StructuralProposal Proposal, Dyadic? TurnScore, int Bands);
