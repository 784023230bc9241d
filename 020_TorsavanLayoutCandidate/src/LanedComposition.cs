using System.Collections.Immutable;

namespace Torsavan.Layout.Candidate;

/// A laned composition: its index, its K, its cut rank, its cuts and the
/// forms it prints with.
public sealed record LanedComposition(int Index, int K, int CutRank, ImmutableArray<int> Cuts, ImmutableArray<string> Forms)
{
	/// <summary>
	/// The index and cuts are left out, so two compositions differing only in those print alike.
	/// </summary>
	public override string ToString()
		=> "(" + Inv.S(K) + ", " + Inv.S(CutRank) + ", " + string.Join("/", Forms) + ")";
}
