/*
 * Builds candidate vertex orderings for a ranked layered graph through repeated barycentre sweeps,
 * and keeps only orderings whose real-node projection has not been seen before. Generate puts each
 * node in its rank and splits every edge that spans several ranks into a chain of dummy items. It
 * records up and down neighbour lists for each item. Each pass then re-sorts the ranks by lane and
 * by mean neighbour position, and the byRank lists carry over from one pass to the next. The
 * SearchMeter is stepped or charged as the work proceeds.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Torsavan.Layout.Optimizer;

namespace Torsavan.Layout.Search;

internal readonly record struct ItemKey(int Node, int Edge, int Rank)
{
    public static ItemKey Real(int node, int rank)
    {
        return new ItemKey(node, -1, rank);
    }

    public static ItemKey Dummy(int edge, int rank)
    {
        return new ItemKey(-1, edge, rank);
    }

    public static int Compare(ItemKey a, ItemKey b)
    {
        // Real keys sort before dummy keys because false compares below true, so Real(3,1)
        // precedes Dummy(0,1). Ties then fall to node, edge and rank.
        int c = (a.Node < 0).CompareTo(b.Node < 0);
        if (c == 0)
        {
            c = a.Node.CompareTo(b.Node);
        }

        if (c == 0)
        {
            c = a.Edge.CompareTo(b.Edge);
        }

        if (c == 0)
        {
            c = a.Rank.CompareTo(b.Rank);
        }

        return c;
    }
}

internal sealed record OrderEntry(
    string Name,
    ImmutableArray<ImmutableArray<Item>> Ranks,
    string RealKey)
{
    /// <summary>
    /// Each key maps to its index within its own rank. Rank is part of the key, so equal indices in
    /// different ranks never collide.
    /// </summary>
    public Dictionary<ItemKey, int> Positions()
    {
        Dictionary<ItemKey, int> p = [];
        foreach (ImmutableArray<Item> r in Ranks)
        {
            for (int j = 0; j < r.Length; j++)
            {
                p[r[j].Key] = j;
            }
        }

        return p;
    }

    public static string ProjectionKey(
        IEnumerable<IEnumerable<Item>> ranks,
        Func<int, string> id)
    {
        // Dummies are dropped and each rank's node ids are serialised in order, so orderings that
        // differ only in dummy placement share a key.
        return Keys.Seq(ranks
            .Select(rank => Keys.Seq(rank
                .Where(x => x.Node >= 0)
                .Select(x => id(x.Node)))));
    }
}

internal static class Orders
{
    public static List<OrderEntry> Generate(
        Graph g,
        Ranking r,
        int passes,
        SearchMeter m,
        out long duplicates)
    {
        int maxRank = r.MaxRank;
        List<List<Item>> byRank = [];
        for (int k = 0; k <= maxRank; k++)
        {
            byRank.Add([]);
        }

        for (int i = 0; i < g.Nodes.Length; i++)
        {
            m.Step();
            // Each node's rank must lie in 0..MaxRank, or the byRank index fails.
            byRank[r.Rank[i]].Add(new Item(i, -1, r.Rank[i], g.LaneOf[i]));
        }

        Dictionary<ItemKey, List<ItemKey>> up = [];
        Dictionary<ItemKey, List<ItemKey>> down = [];

        // Records a directed link both ways: b goes into a's down list and a into b's up list.
        // Parallel edges add repeated entries, which weights the barycentre.
        void Link(ItemKey a, ItemKey b)
        {
            m.Step();
            if (!down.TryGetValue(a, out List<ItemKey>? d))
            {
                down[a] = d = [];
            }

            if (!up.TryGetValue(b, out List<ItemKey>? u))
            {
                up[b] = u = [];
            }

            d.Add(b);
            u.Add(a);
        }

        for (int e = 0; e < g.Edges.Length; e++)
        {
            int s = g.From(e);
            int t = g.To(e);
            ItemKey currentKey = ItemKey.Real(s, r.Rank[s]);
            // An edge from rank 1 to rank 4 gets dummies at ranks 2 and 3, chained s, d2, d3, t,
            // and each dummy takes the source's lane. Adjacent or non-increasing ranks create no
            // dummy and link directly.
            for (int k = r.Rank[s] + 1; k < r.Rank[t]; k++)
            {
                Item dm = new(-1, e, k, g.LaneOf[s]);
                byRank[k].Add(dm);
                Link(currentKey, dm.Key);
                currentKey = dm.Key;
            }

            Link(currentKey, ItemKey.Real(t, r.Rank[t]));
        }

        // Starting order is lane first, then ItemKey order, so real nodes precede dummies within a
        // lane.
        Comparer<Item> itemOrder = Comparer<Item>.Create(static (a, b) =>
        {
            int c = a.Lane.CompareTo(b.Lane);
            return c != 0 ? c : ItemKey.Compare(a.Key, b.Key);
        });

        foreach (List<Item> rk in byRank)
        {
            rk.Sort(itemOrder);
        }

        List<OrderEntry> entries = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        duplicates = 0;
        for (int pass = 1; pass <= passes; pass++)
        {
            m.Poll();
            // Positions are rebuilt from the lists at the start of each pass and updated rank by
            // rank, so the next rank in the sweep sees the fresh order.
            Dictionary<ItemKey, int> pos = [];
            foreach (List<Item> rk in byRank)
            {
                for (int j = 0; j < rk.Count; j++)
                {
                    pos[rk[j].Key] = j;
                }
            }

            // Odd passes sweep ranks 1..maxRank against upper neighbours. Even passes sweep
            // maxRank-1 down to 0 against lower neighbours.
            bool downward = (pass % 2) == 1;
            IEnumerable<int> rankOrder = downward
                ? Enumerable.Range(1, maxRank)
                : Enumerable.Range(0, maxRank).Reverse();

            foreach (int rk in rankOrder)
            {
                List<Item> items = byRank[rk];
                Dictionary<ItemKey, List<ItemKey>> nb = downward ? up : down;
                Dictionary<ItemKey, double> bary = [];
                foreach (Item it in items)
                {
                    m.Step();
                    // Up neighbours at positions 0 and 3 give 1.5. An item with no neighbours
                    // keeps its current position as its value.
                    bary[it.Key] = nb.TryGetValue(it.Key, out List<ItemKey>? lst) && lst.Count > 0
                        ? lst.Average(x => pos[x])
                        : pos[it.Key];
                }

                // Previous positions are captured before sorting and break barycentre ties, since
                // List.Sort is not stable.
                Dictionary<ItemKey, int> current = items.ToDictionary(x => x.Key, x => pos[x.Key]);
                items.Sort((a, b) =>
                {
                    int c = a.Lane.CompareTo(b.Lane);
                    if (c == 0)
                    {
                        c = bary[a.Key].CompareTo(bary[b.Key]);
                    }

                    if (c == 0)
                    {
                        c = current[a.Key].CompareTo(current[b.Key]);
                    }

                    return c;
                });
                for (int j = 0; j < items.Count; j++)
                {
                    pos[items[j].Key] = j;
                }
            }

            // Copies the lists, so later passes do not change orderings already stored.
            ImmutableArray<ImmutableArray<Item>> ranks =
                byRank.Select(l => l.ToImmutableArray()).ToImmutableArray();
            string key = OrderEntry.ProjectionKey(
                ranks.Select(l => l.AsEnumerable()),
                i => g.Nodes[i].Value);
            // Charges one unit per 16 key characters plus one.
            m.Charge((key.Length / 16) + 1);
            if (seen.Add(key))
            {
                entries.Add(new OrderEntry(
                    "barycentre-pass-" + pass.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ranks,
                    key));
            }
            else
            {
                // This pass produced the same real-node projection as an earlier kept pass.
                duplicates++;
            }
        }

        return entries;
    }
}
