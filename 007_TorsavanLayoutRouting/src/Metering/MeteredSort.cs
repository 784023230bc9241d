namespace Torsavan.Layout.Routing.Metering;

/// <summary>Deterministic, metered orderings. Never allocates beyond one scratch copy.</summary>
internal static class MeteredSort
{
    /// <summary>
    /// Bottom-up stable merge sort over <paramref name="items"/>. It is deterministic and
    /// stable, and is charged up front for at most n ceil(lg n) comparisons.
    /// </summary>
    public static void Sort<T>(
        MeterGate gate,
        T[] items,
        IComparer<T> comparer,
        long unitsPerComparison)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(comparer);
        var n = items.Length;
        // Charged before the size check, so even an empty array costs its scratch allowance.
        gate.Charge(n, 1L); // the scratch array is Θ(n)
        // Each comparison is charged one unit more than asked, paying for the tick; the whole
        // bound is paid before any merge runs.
        var ticker = gate.AdmitBulk(1L, WorkUnits.SortUpperBound(n, MeterGate.Add(unitsPerComparison, 1L)));
        if (n < 2)
        {
            return;
        }

        var source = items;
        var target = new T[n];
        for (var width = 1; width < n; width *= 2)
        {
            for (long low = 0; low < n; low += 2L * width)
            {
                // Run bounds are computed in long and clamped to n, so low + 2*width cannot
                // overflow int.
                var mid = (int)Math.Min(low + width, n);
                var high = (int)Math.Min(low + 2L * width, n);
                Merge(source, target, (int)low, mid, high, comparer, ticker);
            }
            (source, target) = (target, source);
            // Doubling past n is pointless and would overflow for huge n.
            if (width > n / 2)
            {
                break;
            }
        }
        // After an odd number of passes the sorted data sits in the scratch array and must be
        // copied back.
        if (!ReferenceEquals(source, items))
        {
            Array.Copy(source, items, n);
        }
    }

    private static void Merge<T>(
        T[] source,
        T[] target,
        int low,
        int mid,
        int high,
        IComparer<T> comparer,
        BulkAdmission ticker)
    {
        int i = low, j = mid, k = low;
        while (i < mid && j < high)
        {
            // Ticks only poll the meter; the comparisons were already paid for up front.
            ticker.Tick();
            // Strict less-than keeps it stable: ties take the left run.
            target[k++] = comparer.Compare(source[j], source[i]) < 0 ? source[j++] : source[i++];
        }
        while (i < mid)
        {
            target[k++] = source[i++];
        }
        while (j < high)
        {
            target[k++] = source[j++];
        }
    }
}
