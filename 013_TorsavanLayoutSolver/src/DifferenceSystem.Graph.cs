
namespace Torsavan.Layout.Solver;

public sealed partial class DifferenceSystem<TKey, TRule>
{

    /// <summary>
    /// Structure of arrays rather than an array of records: the walks visit one or two
    /// fields of each transition at a time.
    /// </summary>
    private sealed class ActiveGraph
    {
        public GrowableArray<int> From { get; } = new(StoreKind.GraphFrom);
        public GrowableArray<int> To { get; } = new(StoreKind.GraphTo);
        public GrowableArray<Dyadic> W { get; } = new(StoreKind.GraphWeight);
        public GrowableArray<int> Ordinal { get; } = new(StoreKind.GraphOrdinal);

        public int Count => From.Count;

        public void SetObserver(StorageObserver? observer)
        {
            From.Observer = observer; To.Observer = observer; W.Observer = observer;
            Ordinal.Observer = observer;
        }

        public void EnsureCapacity(int count)
        {
            From.EnsureCapacity(count); To.EnsureCapacity(count);
            W.EnsureCapacity(count); Ordinal.EnsureCapacity(count);
        }

        public void Add(int from, int to, Dyadic weight, int ordinal)
        {
            // The four arrays grow together, so entry i in each describes the same constraint.
            From.Add(from); To.Add(to); W.Add(weight); Ordinal.Add(ordinal);
        }

        public void TruncateTo(int count)
        {
            // All four arrays are cut back to the same length to keep them aligned by index.
            From.TruncateTo(count); To.TruncateTo(count); W.TruncateTo(count);
            Ordinal.TruncateTo(count);
        }
    }

    /// <summary>
    /// Consumed before each use, never after, which is what makes the account exact:
    /// <c>spent &lt;= limit</c> holds at every moment, and a step that does not fit is
    /// refused. Cancellation is sampled on every charge.
    /// </summary>
    private sealed class Meter
    {
        private readonly long _limit;
        private readonly CancellationToken _cancellation;

        public long Spent { get; private set; }
        public bool Cancelled { get; private set; }

        public Meter(long limit, CancellationToken cancellation)
        {
            _limit = limit;
            _cancellation = cancellation;
        }

        public bool Charge(long k)
        {
            // Cancellation wins over the budget, so a stop with both true is reported as
            // cancelled.
            if (_cancellation.IsCancellationRequested) { Cancelled = true; return false; }
            // On a refused charge Spent is set to the limit, so an interrupted outcome reports the
            // whole budget as spent and spent never goes past the limit.
            if (_limit - Spent < k) { Spent = _limit; return false; }
            Spent += k;
            return true;
        }
    }

    private enum PassStatus { Converged, StillRelaxing, Interrupted }
}
