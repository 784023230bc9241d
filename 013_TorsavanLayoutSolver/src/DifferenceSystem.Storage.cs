using System.Runtime.CompilerServices;

namespace Torsavan.Layout.Solver;

/// <summary>
/// The bounded surface: reservation under the declared maximum, refusals, argument
/// checks, and the shared outcomes returned before any work is done.
/// </summary>
public sealed partial class DifferenceSystem<TKey, TRule>
{

    /// <summary>
    /// Whether <paramref name="k"/> more constraints fit under the declared maximum.
    /// </summary>
    private bool HasRoom(int k) => MaximumConstraints - _history.Count >= k;

    /// <summary>
    /// Every refusal is checked in one order, and that order is part of the contract:
    /// ownership first, then the provenance, then the capacity of the system.
    /// </summary>
    private AddOutcome Refusal(Variable from, Variable to, ConstraintProvenance<TKey, TRule> provenance, int cost)
    {
        if (!Owns(from) || !Owns(to)) return AddOutcome.ForeignVariable;
        if (provenance is null) return AddOutcome.NullProvenance;
        // The difference is compared and not the sum, so Count + k cannot overflow near
        // int.MaxValue.
        return HasRoom(cost) ? AddOutcome.Added : AddOutcome.ConstraintLimitReached;
    }

    /// <summary>
    /// Casting to uint turns a negative ordinal into a large one, so one comparison rejects both
    /// ends.
    /// </summary>
    private bool Owns(Variable v) => ReferenceEquals(v.Owner, _identity) && (uint)v.Ordinal < (uint)_keys.Count;

    private CapacityExceededException VariableLimit() =>
        new(CapacityKind.Variables, MaximumVariables, _keys.Count, requested: 1);

    private CapacityExceededException ConstraintLimit(int requested) =>
        new(CapacityKind.Constraints, MaximumConstraints, _history.Count, requested);

    /// <summary>
    /// Reserves room for <paramref name="k"/> constraints in the history, the active
    /// flags and the graph before any of them is written; the graph also keeps room for
    /// the two entries a later fix stages.
    /// </summary>
    private void Reserve(int k)
    {
        _history.Reserve(k);
        _active.Reserve(k);
        // Adding FixStagingCost keeps the room a later FixAt relies on, so staging never grows the
        // graph.
        _graph.EnsureCapacity(_graph.Count + k + FixStagingCost);
    }

    /// <summary>
    /// The record and its provenance are created here or not at all. Handle ordinals
    /// continue the system-local sequence of the history.
    /// </summary>
    private DifferenceConstraint<TKey, TRule> Make(int offset, Variable from, Variable to,
        Dyadic weight, ConstraintProvenance<TKey, TRule> provenance) =>
        new(new ConstraintHandle(_history.Count + offset, _identity), from, to, weight, provenance);

    private ConstraintHandle Commit(DifferenceConstraint<TKey, TRule> c)
    {
        _history.Append(c);
        _active.Append(true);
        _graph.Add(c.From.Ordinal, c.To.Ordinal, c.Weight, c.Handle.Ordinal);
        return c.Handle;
    }

    private static SolveOutcome<TKey, TRule> Unfinished(PassStatus status, Meter meter, SolvePhase phase)
    {
        // These phases run only after feasibility was established, so anything but an
        // interruption here is a defect of the solver.
        if (status != PassStatus.Interrupted)
            throw Defect($"the {phase} phase did not converge in n passes on a system with no positive cycle");
        return Stop(meter, phase);
    }

    /// <summary>Nothing is retained about the partial state the cause describes.</summary>
    private static Interrupted<TKey, TRule> Stop(Meter meter, SolvePhase phase) =>
        new(meter.Cancelled ? InterruptReason.Cancelled : InterruptReason.BudgetExhausted,
            phase, meter.Spent);

    private static InvalidOperationException Defect(string what) =>
        new("Solver defect: " + what + ". This contradicts the solver's proof and is never a property of the input.");

    private int CheckVariable(Variable v, [CallerArgumentExpression(nameof(v))] string? argument = null)
    {
        if (!Owns(v)) throw new ArgumentException(
            $"Variable {v} does not belong to this system ({_identity}); it is {Describe(v.Owner)}.",
            argument);
        return v.Ordinal;
    }

    private int CheckConstraint(ConstraintHandle h, [CallerArgumentExpression(nameof(h))] string? argument = null)
    {
        // Owner first, for the same reason the variable check uses it.
        if (!ReferenceEquals(h.Owner, _identity) || (uint)h.Ordinal >= (uint)_history.Count)
            throw new ArgumentException(
                $"Constraint {h} does not belong to this system ({_identity}); it is {Describe(h.Owner)}.",
                argument);
        return h.Ordinal;
    }

    private static string Describe(SystemIdentity? owner) => owner is null ? "a default handle" : $"from {owner}";

    private const int FixStagingCost = 2;

    /// <summary>The default ceiling on both variables and constraints: 2^30.</summary>
    public const int DefaultMaximumCount = 1 << 30;

    /// <summary>
    /// Outcomes returned before any work is done; they carry no solver state and are
    /// shared by every system of the same type.
    /// </summary>
    private static readonly Interrupted<TKey, TRule> s_cancelledAtStart =
        new(InterruptReason.Cancelled, SolvePhase.Feasibility, 0);

    private static readonly Interrupted<TKey, TRule> s_exhaustedAtStart =
        new(InterruptReason.BudgetExhausted, SolvePhase.Feasibility, 0);

    private static readonly Interrupted<TKey, TRule> s_fixCancelledAtStart =
        new(InterruptReason.Cancelled, SolvePhase.FixStaging, 0);

    private static readonly Interrupted<TKey, TRule> s_fixExhaustedAtStart =
        new(InterruptReason.BudgetExhausted, SolvePhase.FixStaging, 0);

    /// <summary>
    /// The refusal of a fix on a system at the default constraint ceiling, shared by every
    /// such system.
    /// </summary>
    private static readonly CapacityExceeded<TKey, TRule> s_fixCapacityAtDefault =
        new(CapacityKind.Constraints, DefaultMaximumCount, FixStagingCost);
}
