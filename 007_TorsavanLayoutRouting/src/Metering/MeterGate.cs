namespace Torsavan.Layout.Routing.Metering;

/// <summary>
/// Thin orchestration around <see cref="IRouterMeter"/>. Every charge passes through here so
/// that budget exhaustion has one representation: a thrown
/// <see cref="RoutingBudgetException"/> caught by the single public boundary, which records
/// <c>BudgetExceeded</c>.
/// </summary>
internal sealed class MeterGate
{
    private readonly IRouterMeter _meter;
    private long _spent;

    public MeterGate(IRouterMeter meter)
    {
        ArgumentNullException.ThrowIfNull(meter);
        _meter = meter;
    }

    public long Spent => _spent;

    /// <summary>Charge a finite positive number of units. Throws on rejection.</summary>
    public void Charge(long units)
    {
        // Zero is allowed and used by Poll to ask the meter without spending.
        if (units < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(units), "Negative charges are programmer errors.");
        }
        if (!_meter.TryCharge(units))
        {
            throw new RoutingBudgetException(units);
        }
        // Spent saturates at long.MaxValue instead of wrapping, so it is a lower bound once
        // capped.
        _spent = _spent > long.MaxValue - units ? long.MaxValue : _spent + units;
    }

    /// <summary>Charge <paramref name="count"/> units of a fixed cost without overflowing.</summary>
    public void Charge(long count, long unitsEach) => Charge(Multiply(count, unitsEach));

    /// <summary>
    /// Charge nothing and ask once whether the run may continue.
    /// </summary>
    public void Poll() => Charge(0L);

    /// <summary>Charge the documented upper bound for sorting <paramref name="count"/> items.</summary>
    public void ChargeSort(long count, long unitsPerComparison) =>
        Charge(WorkUnits.SortUpperBound(count, unitsPerComparison));

    public BulkAdmission AdmitBulk(long count, long unitsEach = 1)
    {
        Charge(count, unitsEach);
        return new BulkAdmission(this);
    }

    /// <summary>Checked multiplication: an overflow is reported as an exhausted budget.</summary>
    public static long Multiply(long a, long b)
    {
        if (a < 0 || b < 0)
        {
            throw new ArgumentOutOfRangeException(a < 0 ? nameof(a) : nameof(b), "Work counts are nonnegative.");
        }
        try
        {
            return checked(a * b);
        }
        catch (OverflowException)
        {
            // An overflowing product is treated as a charge no budget can meet, so callers see one
            // failure kind.
            throw new RoutingBudgetException(long.MaxValue);
        }
    }

    public static long Add(long a, long b)
    {
        if (a < 0 || b < 0)
        {
            throw new ArgumentOutOfRangeException(a < 0 ? nameof(a) : nameof(b), "Work counts are nonnegative.");
        }
        try
        {
            return checked(a + b);
        }
        catch (OverflowException)
        {
            throw new RoutingBudgetException(long.MaxValue);
        }
    }
}

/// <summary>
/// One bounded-loop budget: charge once up front for the whole loop, then poll the meter
/// every <see cref="WorkUnits.BulkPollInterval"/> ticks.
/// </summary>
internal sealed class BulkAdmission
{
    private readonly MeterGate _gate;
    private int _sincePoll;

    public BulkAdmission(MeterGate gate)
    {
        _gate = gate;
    }

    public void Tick()
    {
        _sincePoll++;
        // With an interval of 1024, a 3000-tick loop polls twice, after ticks 1024 and 2048.
        if (_sincePoll >= WorkUnits.BulkPollInterval)
        {
            _sincePoll = 0;
            _gate.Poll();
        }
    }
}

/// <summary>Raised when the caller's meter rejects a charge. Caught only at the public boundary.</summary>
internal sealed class RoutingBudgetException : Exception
{
    public RoutingBudgetException(long requestedUnits)
        : base("The caller's meter rejected a charge.")
    {
        RequestedUnits = requestedUnits;
    }

    public long RequestedUnits { get; }
}
