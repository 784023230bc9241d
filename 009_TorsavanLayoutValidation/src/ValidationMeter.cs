/*
 * Counts work steps against a fixed budget and checks cancellation, throwing MeterStop to end
 * validation; Reserved and Reads break out storage and reads within Spent.
 */
namespace Torsavan.Layout.Validation;

internal sealed class ValidationMeter(long budget, CancellationToken cancellation)
{
    public long Spent { get; private set; }
    public long Reserved { get; private set; }
    public long Reads { get; private set; }
    public bool Cancelled { get; private set; }
    public bool Exhausted { get; private set; }

    public void Charge(long k = 1)
    {
        Poll();
        // An overshoot pins Spent at the budget and stops; with budget 10 and Spent 8, Charge(3)
        // fails while Charge(2) succeeds.
        if (budget - Spent < k) { Spent = budget; Exhausted = true; throw new MeterStop(); }
        Spent += k;
    }

    /// <summary>
    /// Cancelled and Exhausted record which cause raised MeterStop.
    /// </summary>
    public void Poll() { if (!cancellation.IsCancellationRequested) return; Cancelled = true; throw new MeterStop(); }

    public void Read()
    {
        Charge(1L);
        Reads++;
    }

    public void Reserve(long elements)
    {
        if (elements == 0) return;
        Charge(elements);
        Reserved += elements;
    }
}

internal sealed class MeterStop : Exception { public MeterStop() : base("validation stopped by its meter") { } }

internal sealed class SeamCapacityExceeded(string what) : Exception("an add would grow storage the seam sized: " + what);
