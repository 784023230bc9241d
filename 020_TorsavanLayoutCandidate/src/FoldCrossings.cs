namespace Torsavan.Layout.Candidate;

/// <summary>The folded walk of one free layout: its lines and each node's run, row and centre.</summary>
internal sealed class FoldCrossingInput
{
    public required int K { get; init; }
    public required bool RowsPerLane { get; init; }
    public required int Runs { get; init; }
    public required int[] From { get; init; }
    public required int[] To { get; init; }
    public required bool[] Return { get; init; }
    public required string[] EdgeId { get; init; }
    public required int[] Run { get; init; }
    public required int[] Row { get; init; }
    public required long[] X { get; init; }
    public required long[] Y { get; init; }
}

/// <summary>How many pairs of forward lines cross when drawn straight between node centres.</summary>
public sealed record FoldCrossingReport(int K, int Runs, int Crossings);

/// <summary>Counts the crossings of a fold, for a per-thread listener.</summary>
public static class FoldCrossings
{
    [ThreadStatic] private static Action<FoldCrossingReport>? s_listener;

    /// <summary>A per-thread listener for reports; Count never invokes it.</summary>
    public static Action<FoldCrossingReport>? Listener { get => s_listener; set => s_listener = value; }

    /// <summary>
    /// Counts the pairs of forward lines, sharing no node, whose straight segments between their
    /// nodes' centres properly cross.
    /// </summary>
    internal static FoldCrossingReport Count(FoldCrossingInput read)
    {
        int crossings = 0;
        for (int a = 0; a < read.From.Length; a++)
        {
            if (read.Return[a]) continue;
            for (int b = a + 1; b < read.From.Length; b++)
            {
                if (read.Return[b]) continue;
                int p = read.From[a], q = read.To[a], r = read.From[b], s = read.To[b];
                if (p == r || p == s || q == r || q == s) continue;
                if (Cross((read.X[p], read.Y[p]), (read.X[q], read.Y[q]), (read.X[r], read.Y[r]), (read.X[s], read.Y[s]))) crossings++;
            }
        }
        return new FoldCrossingReport(read.K, read.Runs, crossings);
    }

    private static bool Cross((long X, long Y) p, (long X, long Y) q, (long X, long Y) r, (long X, long Y) s)
    {
        int d1 = Turn(p, q, r), d2 = Turn(p, q, s), d3 = Turn(r, s, p), d4 = Turn(r, s, q);
        return d1 * d2 < 0 && d3 * d4 < 0;
    }

    private static int Turn((long X, long Y) a, (long X, long Y) b, (long X, long Y) c)
        => Int128.Sign((Int128)(b.X - a.X) * (c.Y - a.Y) - (Int128)(b.Y - a.Y) * (c.X - a.X));
}
