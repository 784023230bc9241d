using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Candidate;

internal sealed partial class FreeBuild
{
    /// <summary>The inputs one grid of a fold's visit was read under: the banned (row, column,
    /// side) places, whether straight claims were off, the join order, and whether returns were
    /// routed last. A memoised fold replays its grids from these.</summary>
    internal sealed record MemoAttempt(HashSet<(int, int, Side)> Banned, bool ClaimsOff, List<int>[] JoinOrder, bool ReturnsLast);
}
