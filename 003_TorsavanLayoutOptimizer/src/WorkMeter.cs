/*
 * Counts work units against one fixed budget and cancellation token, shared by optimizer code and
 * solver E through one Spent total, and records how much each kernel phase used. Callers charge
 * before doing work and stop when Charge or Reserve returns false; Enter closes the running phase
 * segment and CloseLedger returns the per-phase totals.
 */
namespace Torsavan.Layout.Optimizer;

/// <summary>First stopping trigger reached by a cooperative meter check.</summary>
public enum KernelInterruptReason
{
    BudgetExhausted,
    Cancelled
}

/// <summary>Charges optimizer and solver-E work against one caller-owned budget and token.</summary>
internal sealed class WorkMeter
{
    private readonly long _budget;
    private readonly CancellationToken _cancellation;
    private long _segmentStart;
    private readonly System.Collections.Generic.List<WorkSegment> _ledger = [];

    public WorkMeter(long budget, CancellationToken cancellation, Action<long, KernelPhase>? afterCharge)
    {
        _budget = budget;
        _cancellation = cancellation;
        AfterCharge = afterCharge;
    }

    public long Spent { get; private set; }
    private Action<long, KernelPhase>? AfterCharge { get; }
    public bool Cancelled { get; private set; }
    public KernelPhase Phase { get; private set; }

    public long Remaining => _budget - Spent;
    public CancellationToken Cancellation => _cancellation;

    public void Enter(KernelPhase phase)
    {
        CloseSegment();
        Phase = phase;
    }

    public bool Charge(long k)
    {
        // Cancellation is checked before the budget, so a cancelled run reports Cancelled even
        // when the budget is also spent, and nothing is charged.
        if (_cancellation.IsCancellationRequested)
        {
            Cancelled = true;
            return false;
        }
        if (_budget - Spent < k)
        {
            // A charge that does not fit sets Spent to the full budget, so Remaining becomes zero
            // and later charges fail too. Example: budget 10, spent 8, charge 3 leaves Spent at
            // 10.
            Spent = _budget;
            return false;
        }
        Spent += k;
        // The callback sees the new total and current phase only after a successful charge.
        AfterCharge?.Invoke(Spent, Phase);
        return true;
    }
    public long Reserved { get; private set; }

    public bool Reserve(long elements)
    {
        // Empty reservations succeed without checking the token or budget.
        if (elements == 0)
        {
            return true;
        }
        if (!Charge(elements))
        {
            return false;
        }
        Reserved += elements;
        return true;
    }

    public void AddSolverWork(long units)
    {
        // Solver work skips the cancellation check and the callback; a count outside zero to
        // Remaining is a defect, not an interruption.
        if (units < 0 || units > _budget - Spent)
        {
            throw new KernelDefectException($"E reported {units} work units with {_budget - Spent} remaining");
        }
        Spent += units;
    }

    public FixedList<WorkSegment> CloseLedger()
    {
        CloseSegment();
        return new FixedList<WorkSegment>([.. _ledger]);
    }

    private void CloseSegment()
    {
        // Segments with no work are dropped, and a phase entered twice gets two segments.
        long used = Spent - _segmentStart;
        if (used > 0)
        {
            _ledger.Add(new WorkSegment(Phase, used));
        }
        _segmentStart = Spent;
    }
}
