/*
 * Meters router work against two limits at once: a per-session grant and the StageBudget step that
 * is currently open. Callers open a step with BeginStep. Inside it they charge units directly with
 * TryCharge, or hand a callee an allowance from Callee and settle its work with Absorb. They close
 * it with EndStep. The first refusal cause and the first defect are latched, and either makes the
 * meter Stopped, after which TryCharge returns false and Cap is 0.
 */
using System;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Routing;

namespace Torsavan.Layout.Evaluation;

/// <summary>The immutable local grant for one routing/identity session.</summary>
public readonly struct RouterCallee(long allowance, bool grantBinds)
{
    public long Allowance { get; } = allowance;
    public bool GrantBinds { get; } = grantBinds;
}

/// <summary>Session grant counter for router work charged within a stage budget.</summary>
public sealed class RouterMeter : IRouterMeter
{
    /// <summary>
    /// At most one step is open at a time; charging, Callee and Absorb all require it.
    /// </summary>
    private StageBudget? _step;

    public RouterMeter(long grant)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(grant);
        Grant = grant;
    }

    public long Grant { get; }
    public long SessionSpent { get; private set; }
    public RouterMeterCause Cause { get; private set; }
    public RouterMeterDefect Defect { get; private set; }
    public long? RefusedCharge { get; private set; }
    public bool Stopped => Cause != RouterMeterCause.None || Defect != RouterMeterDefect.None;
    public bool InStep => _step is not null;
    internal StageBudget? Step => _step;
    /// <summary>
    /// Example: Grant 100, SessionSpent 30, step.Remaining 50 gives min(50, 70) = 50. With no open
    /// step, or once Stopped, it is 0.
    /// </summary>
    public long Cap => _step is { } step && !Stopped
        ? Math.Min(step.Remaining, Grant - SessionSpent)
        : 0;

    /// <summary>
    /// Opening a null step or a second step records ProgrammerError, which also stops the meter.
    /// </summary>
    public bool BeginStep(StageBudget step)
    {
        if (step is null || _step is not null)
        {
            Fault(RouterMeterDefect.ProgrammerError);
            return false;
        }
        _step = step;
        return true;
    }

    public void EndStep()
    {
        if (_step is null)
        {
            Fault(RouterMeterDefect.ProgrammerError);
            return;
        }
        _step = null;
    }

    /// <summary>
    /// Checks run in order: negative units, no step, already stopped, cancellation, step remaining,
    /// then session grant. A unit count over both limits is therefore reported as UnitSlice. Zero
    /// units succeed while not stopped.
    /// </summary>
    public bool TryCharge(long units)
    {
        if (units < 0)
        {
            Fault(RouterMeterDefect.ProgrammerError);
            return false;
        }
        if (_step is not { } step)
        {
            Fault(RouterMeterDefect.NoStep);
            return false;
        }
        if (Stopped)
        {
            // Already stopped: returns false without recording a new cause.
            return false;
        }
        if (step.Cancellation.IsCancellationRequested)
        {
            return Refuse(RouterMeterCause.Cancelled, units);
        }
        if (units > step.Remaining)
        {
            return Refuse(RouterMeterCause.UnitSlice, units);
        }
        if (units > Grant - SessionSpent)
        {
            return Refuse(RouterMeterCause.LocalGrant, units);
        }
        // step.Charge can still stop the step. Its StopException is mapped to Cancelled or
        // UnitSlice, and SessionSpent grows only after a successful charge.
        try
        {
            step.Charge(units);
        }
        catch (StageBudget.StopException stop)
        {
            return Refuse(
                stop.Stop == StageStop.Cancelled
                    ? RouterMeterCause.Cancelled
                    : RouterMeterCause.UnitSlice,
                units);
        }
        SessionSpent += units;
        return true;
    }

    /// <summary>
    /// With no step this records NoStep and returns default, an allowance of 0. Example: grant left
    /// 20, step.Remaining 50, gives an allowance of 20 with GrantBinds true.
    /// </summary>
    public RouterCallee Callee()
    {
        if (_step is not { } step)
        {
            Fault(RouterMeterDefect.NoStep);
            return default;
        }
        var remainingSession = Grant - SessionSpent;
        return new RouterCallee(Cap, remainingSession < step.Remaining);
    }

    /// <summary>
    /// Work that is negative or above the allowance, the step's remainder or the grant's remainder,
    /// or an undefined end, records ProgrammerError and absorbs nothing. Valid work is absorbed
    /// into the step and session before the end is judged.
    /// </summary>
    public bool Absorb(RouterCallee callee, long work, RouterCalleeEnd end)
    {
        if (_step is not { } step)
        {
            Fault(RouterMeterDefect.NoStep);
            return false;
        }
        if (work < 0 || work > callee.Allowance || work > step.Remaining
            || work > Grant - SessionSpent || !Enum.IsDefined(end))
        {
            Fault(RouterMeterDefect.ProgrammerError);
            return false;
        }
        step.Absorb(work);
        SessionSpent += work;
        switch (end)
        {
            // Completed returns true only if nothing had stopped the meter before.
            case RouterCalleeEnd.Completed:
                return !Stopped;
            case RouterCalleeEnd.Cancelled:
                Refuse(RouterMeterCause.Cancelled, null);
                return false;
            // Any other defined end means the callee ran out; the cause follows GrantBinds. These
            // causes from Absorb leave RefusedCharge null.
            default:
                Refuse(
                    callee.GrantBinds
                        ? RouterMeterCause.LocalGrant
                        : RouterMeterCause.UnitSlice,
                    null);
                return false;
        }
    }

    /// <summary>
    /// Only the first cause and its charge are kept, and it always returns false so callers can
    /// return it directly.
    /// </summary>
    private bool Refuse(RouterMeterCause cause, long? units)
    {
        if (Cause == RouterMeterCause.None)
        {
            Cause = cause;
            RefusedCharge = units;
        }
        return false;
    }

    /// <summary>
    /// Like Refuse, only the first defect is kept.
    /// </summary>
    private void Fault(RouterMeterDefect defect)
    {
        if (Defect == RouterMeterDefect.None)
        {
            Defect = defect;
        }
    }
}
