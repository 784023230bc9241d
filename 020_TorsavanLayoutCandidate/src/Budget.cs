using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;

namespace Torsavan.Layout.Candidate;

/// <summary>One spend, and what it answered for.</summary>
public sealed record Reservation(string Site, long Elements, long SpentBefore);

/// <summary>A stage's ledger of work units, with the reservations recorded
/// against it. Running out of units or being cancelled throws
/// <see cref="StopException"/>.</summary>
public sealed class StageBudget
{
    public ImmutableList<Reservation> Reservations { get; private set; } = ImmutableList<Reservation>.Empty;

    /// <summary>An upper limit on spending below <see cref="Units"/>.</summary>
    internal long Ceiling { get; set; } = long.MaxValue;

    public StageBudget(long units, CancellationToken cancellation = default)
    {
        // A negative allowance is clamped to zero, so every positive charge stops with exhaustion.
        Units = units < 0 ? 0 : units;
        Cancellation = cancellation;
    }

    /// <summary>
    /// Large enough not to run out in practice, and still far below long.MaxValue, so Units minus
    /// Spent cannot overflow.
    /// </summary>
    public static StageBudget Unlimited() => new(1L << 50);

    public long Units { get; }

    public CancellationToken Cancellation { get; }

    public long Spent { get; private set; }

    /// <summary>The phase named by stops raised from this ledger.</summary>
    internal StagePhase Phase { get; set; }

    /// <summary>Charges K. Throws <see cref="StopException"/>: a cancellation
    /// takes precedence and is never mislabelled as exhaustion.</summary>
    internal void Charge(long k)
    {
        if (Cancellation.IsCancellationRequested) throw new StopException(Phase, StageStop.Cancelled);
        // The allowance is whichever of Units and Ceiling is lower, so lowering Ceiling tightens a
        // stage without touching Units. A negative charge is refused rather than allowed to refund
        // units.
        if (k < 0 || k > Math.Min(Units, Ceiling) - Spent)
            throw new StopException(Phase, StageStop.BudgetExhausted);
        // Spent only moves after both checks pass, so a stopped charge leaves the ledger unchanged
        // and the recorder is never notified of it.
        Spent += k;
        Recorder?.Charged(k);
        AfterCharge?.Invoke(this);
    }

    /// <summary>Notified of every successful charge.</summary>
    public IChargeRecorder? Recorder { get; init; }

    /// <summary>Units charged through a <see cref="WorkBank"/>.</summary>
    public long Banked { get; internal set; }

    /// <summary>Fires after every successful charge.</summary>
    internal Action<StageBudget>? AfterCharge { get; set; }

    /// <summary>Charges one unit.</summary>
    internal void Step() => Charge(1);

    /// <summary>Throws a cancellation stop if cancellation has been requested.</summary>
    internal void Poll()
    {
        if (Cancellation.IsCancellationRequested) throw new StopException(Phase, StageStop.Cancelled);
    }

    internal void Enter(StagePhase phase) { Phase = phase; Poll(); }

    /// <summary>Records a spend against the site it was spent for.</summary>
    internal void Record(string site, long elements, long spentBefore)
        => Reservations = Reservations.Add(new Reservation(site, elements, spentBefore));

    /// <summary>What remains of this ledger's allowance.</summary>
    internal long Remaining => Math.Min(Units, Ceiling) - Spent;

    /// <summary>Folds a callee's reported cost into the spend. A report that is
    /// negative or larger than the remaining allowance is rejected.</summary>
    internal void Absorb(long work)
    {
        // Unlike Charge, this ignores cancellation and throws an ordinary exception, so an
        // over-report is not taken for a stage stop.
        if (work < 0 || work > Remaining)
            throw new InvalidOperationException(
                $"a callee reported {work} units against {Remaining} remaining");
        // Absorbed work bypasses Recorder and AfterCharge; only Charge notifies them.
        Spent += work;
    }

    /// <summary>Raised when a charge or poll stops the stage.</summary>
    internal sealed class StopException(StagePhase phase, StageStop stop) : Exception
    {
        public StagePhase Phase { get; } = phase;
        public StageStop Stop { get; } = stop;
    }
}

/// <summary>Charges work against a stage's ledger and keeps count of the units
/// it has charged.</summary>
public sealed class WorkBank
{
    public long Banked { get; private set; }

    public void Bank(StageBudget budget, long units)
    {
        ArgumentNullException.ThrowIfNull(budget);
        // The charge comes first, so a stop leaves both Banked counters untouched for this unit.
        budget.Charge(units);
        budget.Banked += units;
        Banked += units;
    }

    public void Bank(StageBudget budget, ReadOnlySpan<long> charges)
    {
        ArgumentNullException.ThrowIfNull(budget);
        foreach (var c in charges) Bank(budget, c);
    }

    public void Bank(StageBudget budget, long count, long unit)
    {
        ArgumentNullException.ThrowIfNull(budget);
        // One charge per element means a long run can stop partway, with the units charged so far
        // kept. For example, count 5 and unit 3 against 10 remaining charges 9 and then stops.
        for (long i = 0; i < count; i++) Bank(budget, unit);
    }

    /// <summary>Batched run-charged scratch. Each (count, unit) run charges its
    /// unit once per count, never one charge for the whole mass.</summary>
    public void Bank(StageBudget budget, ReadOnlySpan<(long Count, long Unit)> runs)
    {
        ArgumentNullException.ThrowIfNull(budget);
        foreach (var (count, unit) in runs) Bank(budget, count, unit);
    }

    /// <summary>The stopping variant: returns false when the ledger stops, with
    /// <paramref name="cancelled"/> telling whether the stop was a cancellation.</summary>
    public bool TryBank(StageBudget budget, ReadOnlySpan<(long Count, long Unit)> runs, out bool cancelled)
    {
        try
        {
            Bank(budget, runs);
            cancelled = false;
            return true;
        }
        catch (StageBudget.StopException stop)
        {
            // Units banked before the stop stay spent; a false result does not roll them back.
            cancelled = stop.Stop == StageStop.Cancelled;
            return false;
        }
    }
}

/// <summary>Sized collection acquisition: the capacity charge precedes the
/// acquisition AND is recorded against the reservation, so the spent ledger and
/// its record agree on every stop path.</summary>
internal static partial class InputSized
{
    public static List<T> List<T>(StageBudget b, long elements, string site)
    {
        // Captured before the charge so the reservation records where this spend began.
        long before = b.Spent;
        b.Charge(elements);
        b.Record(site, elements, before);
        // The charge uses the full element count, but the capacity is capped at int.MaxValue
        // because the collection constructors take an int.
        return new List<T>((int)Math.Min(elements, int.MaxValue));
    }

    public static HashSet<T> Set<T>(StageBudget b, long elements, string site, IEqualityComparer<T>? comparer = null)
    {
        long before = b.Spent;
        b.Charge(elements);
        b.Record(site, elements, before);
        return new HashSet<T>((int)Math.Min(elements, int.MaxValue), comparer);
    }

    /// <summary>Immutable buildable arrays, charged like the other collections.</summary>
    public static ImmutableArray<T>.Builder Builder<T>(StageBudget b, long elements, string site)
    {
        long before = b.Spent;
        b.Charge(elements);
        b.Record(site, elements, before);
        return ImmutableArray.CreateBuilder<T>((int)Math.Min(elements, int.MaxValue));
    }

    public static ImmutableDictionary<TKey, TValue>.Builder ImmutableMap<TKey, TValue>(StageBudget b, long elements, string site) where TKey : notnull
    {
        long before = b.Spent;
        b.Charge(elements);
        b.Record(site, elements, before);
        // This builder takes no capacity, so only the charge and the record reflect the element
        // count.
        return ImmutableDictionary.CreateBuilder<TKey, TValue>();
    }

    public static Dictionary<TKey, TValue> Map<TKey, TValue>(StageBudget b, long elements, string site, IEqualityComparer<TKey>? comparer = null) where TKey : notnull
    {
        long before = b.Spent;
        b.Charge(elements);
        b.Record(site, elements, before);
        return new Dictionary<TKey, TValue>((int)Math.Min(elements, int.MaxValue), comparer);
    }
}
