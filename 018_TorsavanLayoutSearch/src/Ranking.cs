namespace Torsavan.Layout.Search;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Torsavan.Layout.Optimizer;

/// <summary>A named rank per node, indexed by the node's position in the graph.</summary>
internal sealed record Ranking(string Name, ImmutableArray<int> Rank)
{
    /// <summary>
    /// Invariant formatting keeps the key the same under any culture, so duplicate detection
    /// compares rank values only.
    /// </summary>
    public string Key => string.Join(",", Rank.Select(r => r.ToString(CultureInfo.InvariantCulture)));

    public int MaxRank => Rank.Length != 0 ? Rank.Max() : 0;
}

/// <summary>
/// Candidate rankings of the request's nodes: every edge goes to a strictly higher rank. Every
/// ranking is normalized so its lowest rank is <c>0</c>, so two rankings placing the same nodes
/// identically are one candidate.
/// </summary>
internal static class Rankings
{
    public static List<Ranking> Generate(Graph g, SearchMeter m, out long duplicates)
    {
        var raw = new List<Ranking>
        {
            FromSources(g, m),
            ToSinks(g, m),
            MinimalSpan(g, m),
        };
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var unique = new List<Ranking>();
        duplicates = 0;
        foreach (var r in raw)
        {
            // Comparing keys costs one unit per node for each candidate, including candidates that
            // turn out to be duplicates.
            m.Charge(r.Rank.Length);
            // The first ranking with a given key is kept, so the fixed order of the list above
            // decides which name survives.
            if (seen.Add(r.Key))
                unique.Add(r);
            else
                duplicates++;
        }
        return unique;
    }

    static List<int> Topological(Graph g, SearchMeter m)
    {
        var n = g.Nodes.Length;
        var indegree = new int[n];
        foreach (var e in g.Edges)
            indegree[g.Index[e.To]]++;
        var placed = new bool[n];
        var order = new List<int>(n);
        // Each pass takes the lowest-positioned unplaced node with no remaining incoming edges, so
        // the order depends only on positions. The scan is quadratic in node count, and every
        // probe is metered.
        for (var i = 0; i < n; i++)
        {
            var chosen = -1;
            for (var v = 0; v < n; v++)
            {
                m.Step();
                if (!placed[v] && indegree[v] == 0)
                {
                    chosen = v;
                    break;
                }
            }
            // If no node is free while some remain unplaced, the rest form a cycle.
            if (chosen < 0)
                throw new InvalidOperationException("the admitted request has a cycle");
            placed[chosen] = true;
            order.Add(chosen);
            foreach (var e in g.Out[chosen])
            {
                m.Step();
                indegree[g.To(e)]--;
            }
        }
        return order;
    }

    /// <summary>Longest chain from a source to each node; sources get <c>rank 0</c>.</summary>
    public static Ranking FromSources(Graph g, SearchMeter m)
    {
        var rank = new int[g.Nodes.Length];
        foreach (var v in Topological(g, m))
            foreach (var e in g.In[v])
            {
                m.Step();
                // Predecessors come earlier in the topological order, so their ranks are already
                // final when read here.
                rank[v] = Math.Max(rank[v], rank[g.From(e)] + 1);
            }
        return new Ranking("longest-path-from-sources", Normalize(rank));
    }

    /// <summary>The mirror: longest chain from each node to a sink, subtracted from the deepest.</summary>
    public static Ranking ToSinks(Graph g, SearchMeter m)
    {
        var height = new int[g.Nodes.Length];
        var order = Topological(g, m);
        for (var i = order.Count - 1; i >= 0; i--)
        {
            var v = order[i];
            foreach (var e in g.Out[v])
            {
                m.Step();
                height[v] = Math.Max(height[v], height[g.To(e)] + 1);
            }
        }
        var deepest = height.Length == 0 ? 0 : height.Max();
        // For a chain a→b→c the heights are 2, 1, 0 and the deepest is 2, so the ranks become 0,
        // 1, 2.
        return new Ranking("longest-path-to-sinks", Normalize([.. height.Select(x => deepest - x)]));
    }

    /// <summary>
    /// A constraint program b1c solves exactly: one constraint per edge—ranks strictly increase
    /// along it—and an objective of the total edge span. Every rank also sits between an origin
    /// and <c>n - 1</c> above it, so no node is left unbounded.
    /// </summary>
    public static Ranking MinimalSpan(Graph g, SearchMeter m)
    {
        var n = g.Nodes.Length;
        var names = new List<string> { "origin" };
        for (var i = 0; i < n; i++) names.Add("r" + i.ToString("D6", CultureInfo.InvariantCulture));
        var weights = new long[n];
        var constraints = new List<KernelConstraint>();
        for (var e = 0; e < g.Edges.Length; e++)
        {
            m.Step();
            var f = g.From(e);
            var t = g.To(e);
            // The weight is the node's in-degree minus its out-degree, so the weighted sum of
            // ranks equals the sum of rank differences across edges, which is the total span.
            weights[t]++;
            weights[f]--;
            // The constraint relates source to target with constant 1, giving one unit per step of
            // strict increase along the edge.
            constraints.Add(new("span" + e.ToString("D6", CultureInfo.InvariantCulture), names[f + 1], names[t + 1], KernelConstant.Integer(1)));
        }
        // One bound below and one above an origin every constraint relates to: no node goes
        // without, so the minimum is taken rather than left sliding.
        for (var i = 0; i < n; i++)
        {
            m.Step();
            constraints.Add(new("lo" + i.ToString("D6", CultureInfo.InvariantCulture), "origin", names[i + 1], KernelConstant.Integer(0)));
            // Ranks lie between 0 and n − 1 relative to the origin; a longest chain needs at most
            // n − 1 steps, so this bound never excludes a valid ranking.
            constraints.Add(new("hi" + i.ToString("D6", CultureInfo.InvariantCulture), names[i + 1], "origin", KernelConstant.Integer(-(n - 1))));
        }
        var outcome = new CoordinateKernel().Run(new KernelProblem(names, weights, constraints), m.Available, m.Token);
        m.Absorb(outcome.WorkSpent);
        // An interrupted solve becomes a search stop of the meter's kind rather than a failure.
        if (outcome is KernelInterrupted)
            throw new SearchStopException(m.StopKind);
        if (outcome is not Optimal o)
            throw new InvalidOperationException("b1c did not solve the minimal-span ranking: " + outcome.GetType().Name);
        var rank = new int[n];
        for (var i = 0; i < n; i++)
        {
            var v = o.Values[i + 1];
            // A rank with fractional bits cannot be an integer layer and is rejected instead of
            // being rounded.
            if (v.FractionBits != 0)
                throw new NonIntegralRankException("rank of " + g.Nodes[i].Value + " is " + v.ToFractionString());
            // Integral values are rebuilt as mantissa shifted left by exponent; for example,
            // mantissa 3 with exponent 1 gives rank 6.
            rank[i] = (int)(v.Mantissa << v.Exponent);
        }
        return new Ranking("minimal-total-span", Normalize(rank));
    }

    static ImmutableArray<int> Normalize(int[] rank)
    {
        // An empty ranking stays empty because Min would throw on no elements.
        if (rank.Length == 0)
            return [];
        var min = rank.Min();
        return [.. rank.Select(r => r - min)];
    }

    internal sealed class NonIntegralRankException(string detail) : Exception(detail);
}

/// <summary>One placement: which node, at which rank, in which lane, advanced by which edge.</summary>
internal sealed record Item(int Node, int Edge, int Rank, int Lane)
{
    public ItemKey Key => new(Node, Edge, Rank);
}
