namespace Torsavan.Layout.Candidate;

/// Lane-aware longest-path ranking; null when the ranks do not settle within n + 1 passes.
internal static class LaneRows
{
    public static int[]? Ranks(int n, int[] from, int[] to, bool[] isReturn, int[] laneOf, StageBudget? b)
    {
        var m = from.Length;
        // targets of a same-lane edge that is not a return edge
        var isTransition = new bool[n];
        for (var i = 0; i < m; i++)
        {
            b?.Step();
            if (!isReturn[i] && laneOf[from[i]] == laneOf[to[i]])
                isTransition[to[i]] = true;
        }

        var rank = new int[n];
        // Up to n + 1 passes; longest paths in an acyclic non-return graph settle within n, so a
        // pass that still changes means a cycle.
        for (var pass = 0; pass <= n; pass++)
        {
            var changed = false;
            for (var i = 0; i < m; i++)
            {
                b?.Step();
                var u = from[i];
                var v = to[i];
                if (isReturn[i]) continue;
                // A cross-lane edge never pushes a node that already has a same-lane predecessor,
                // so lane transitions keep their own rank.
                if (laneOf[u] != laneOf[v] && isTransition[v]) continue;
                if (rank[v] < rank[u] + 1)
                {
                    rank[v] = rank[u] + 1;
                    changed = true;
                }
            }
            if (!changed) return rank;
        }
        return null;
    }

    /// Separates nodes of one lane that share a rank by chaining them with extra edges
    /// and re-ranking, for at most n passes.
    public static int[] Stacked(int n, int[] from, int[] to, bool[] isReturn, int[] laneOf, int[] rank, StageBudget? b)
    {
        // nodes with a same-lane successor (onward) or a cross-lane one (across)
        var onward = new bool[n];
        var across = new bool[n];
        for (var i = 0; i < from.Length; i++)
        {
            if (!isReturn[i] && laneOf[from[i]] == laneOf[to[i]]) onward[from[i]] = true;
            if (!isReturn[i] && laneOf[from[i]] != laneOf[to[i]]) across[from[i]] = true;
        }
        // Among nodes on one rank, those with no successor come first, then those leaving the
        // lane, then those continuing it.
        int KicksOff(int v) => onward[v] ? 2 : (across[v] ? 1 : 0);

        var from2 = new List<int>(from);
        var to2 = new List<int>(to);
        var iso2 = new List<bool>(isReturn);

        var firstRank = (int[])rank.Clone();
        var order = Enumerable.Range(0, n).ToArray();
        // The order is fixed from the first ranking; later passes reuse it even after ranks shift.
        Array.Sort(order, (x, y) => firstRank[x] != firstRank[y]
            ? firstRank[x].CompareTo(firstRank[y])
            : (KicksOff(x) != KicksOff(y) ? KicksOff(x).CompareTo(KicksOff(y)) : x.CompareTo(y)));
        for (var pass = 0; pass < n; pass++)
        {
            var last = new Dictionary<(int lane, int rank), int>();
            var added = false;
            foreach (var v in order)
            {
                b?.Step();
                // Each node is chained after the previous node of the same lane and rank, so
                // duplicates become a path of extra edges.
                if (last.TryGetValue((laneOf[v], rank[v]), out var prev))
                {
                    from2.Add(prev);
                    to2.Add(v);
                    iso2.Add(false);
                    last[(laneOf[v], rank[v])] = v;
                    added = true;
                }
                else last[(laneOf[v], rank[v])] = v;
            }
            if (!added) return rank;
            // If re-ranking does not settle, the previous ranks are kept and the next pass retries
            // with the extra edges so far.
            rank = Ranks(n, from2.ToArray(), to2.ToArray(), iso2.ToArray(), laneOf, b) ?? rank;
        }
        return rank;
    }
}
