using System.Numerics;

namespace Torsavan.Layout.Validation;

internal static class Sorting
{
    private sealed class Polling<T>(ValidationMeter meter, IComparer<T> inner) : IComparer<T>
    {
        public int Compare(T x, T y) { meter.Poll(); return inner.Compare(x, y); }
    }

    /// Charges n log n before sorting; a stop raised inside a comparison surfaces as the
    /// meter's own exception rather than Array.Sort's wrapper.
    public static void Sort<T>(ValidationMeter meter, T[] items, IComparer<T> comparer)
    {
        int n = items.Length;
        if (n < 2) return;
        // Steps is ceil(log2 n); n = 5 gives 3, so 15 is charged.
        int steps = 64 - BitOperations.LeadingZeroCount((ulong)(n - 1));
        meter.Charge((long)n * steps);
        // Array.Sort wraps comparer exceptions in InvalidOperationException. Unwrapping lets
        // callers catch MeterStop directly.
        try { Array.Sort(items, new Polling<T>(meter, comparer)); }
        catch (InvalidOperationException e) when (e.InnerException is MeterStop interrupt) { throw interrupt; }
    }
}
