
namespace Torsavan.Layout.Solver;

/// <summary>
/// The stopping reasons of a solve, as value types rather than raised exceptions.
/// </summary>
public abstract class SolveOutcome<TKey, TRule>
    where TKey : IEquatable<TKey>
{
    /// <summary>
    /// private protected keeps every subclass inside this assembly, so the set of outcomes is
    /// closed.
    /// </summary>
    private protected SolveOutcome(long workSpent) { WorkSpent = workSpent; }

    /// <summary>
    /// Work units spent by the call that produced this outcome; zero for refusals that
    /// spent no work.
    /// </summary>
    public long WorkSpent { get; }
}

/// <summary>
/// A solved system: the owning system, its variables and every variable's exact value and
/// bounds. Meaningful only with that system.
/// </summary>
public sealed class Solution<TKey, TRule> : SolveOutcome<TKey, TRule>
    where TKey : IEquatable<TKey>
{
    private readonly SystemIdentity _owner;
    private readonly Dyadic[] _values;
    private readonly Bound[] _lower;
    private readonly Bound[] _upper;

    /// <summary>
    /// Variables is snapshotted, but the three arrays are kept as given and indexed by ordinal.
    /// They must all have the same length and must not be changed afterwards.
    /// </summary>
    internal Solution(
        SystemIdentity owner, IReadOnlyList<Variable> variables,
        Dyadic[] values, Bound[] lower, Bound[] upper, long workSpent)
        : base(workSpent)
    {
        _owner = owner;
        Variables = Snapshot.Of(variables);
        _values = values;
        _lower = lower;
        _upper = upper;
    }

    public IReadOnlyList<Variable> Variables { get; }

    /// <summary>The variable's exact value.</summary>
    /// <exception cref="ArgumentException">If the variable is not part of this solution.</exception>
    public Dyadic Value(Variable v) => _values[Check(v)];

    /// <summary>The lower side of the variable's feasible interval.</summary>
    /// <exception cref="ArgumentException">If the variable is not part of this solution.</exception>
    public Bound LowerBound(Variable v) => _lower[Check(v)];

    /// <summary>The upper side of the variable's feasible interval.</summary>
    /// <exception cref="ArgumentException">If the variable is not part of this solution.</exception>
    public Bound UpperBound(Variable v) => _upper[Check(v)];

    private int Check(Variable v)
    {
        // Owner is matched by reference. A variable added after the solve has an ordinal at or
        // past the array length, so the caller gets ArgumentException instead of an index error.
        if (!ReferenceEquals(v.Owner, _owner) || v.Ordinal < 0 || v.Ordinal >= _values.Length)
        {
            throw new ArgumentException(
                "Variable " + v + " was not part of the system when this solution was produced (" +
                "it belongs to another system, is a default handle, or was added later).", nameof(v));
        }

        return v.Ordinal;
    }
}

/// <summary>
/// An infeasible system, reported as the constraints forming the conflict and their total
/// weight. Infeasibility is not an exceptional path — it is this outcome value.
/// </summary>
public sealed class Conflict<TKey, TRule> : SolveOutcome<TKey, TRule>
    where TKey : IEquatable<TKey>
{
    internal Conflict(
        IReadOnlyList<DifferenceConstraint<TKey, TRule>> walk, Dyadic totalWeight, long workSpent)
        : base(workSpent)
    {
        // Snapshotted, so the caller's list can be reused after this outcome is built.
        Walk = Snapshot.Of(walk);
        TotalWeight = totalWeight;
    }

    /// <summary>The constraints forming the conflict, in walk order.</summary>
    public IReadOnlyList<DifferenceConstraint<TKey, TRule>> Walk { get; }

    /// <summary>Sum of the constraints' weights.</summary>
    public Dyadic TotalWeight { get; }
}

/// <summary>
/// The system left the exact dyadic range: a value's exponent crossed the floor or its
/// magnitude reached 2^1100. Not a conflict, and not a
/// <see cref="CapacityExceeded{TKey,TRule}"/>.
/// </summary>
public sealed class DomainExceeded<TKey, TRule> : SolveOutcome<TKey, TRule>
    where TKey : IEquatable<TKey>
{
    internal DomainExceeded(SolvePhase phase, long workSpent) : base(workSpent) { Phase = phase; }

    /// <summary>The phase whose arithmetic crossed the range.</summary>
    public SolvePhase Phase { get; }

    /// <summary>Human-readable statement of the range enforced.</summary>
    public string Limit => "exact values must keep exponent >= -1074 and magnitude below 2^1100";
}

/// <summary>
/// A cooperative stop, with its reason and the phase it stopped in.
/// </summary>
public sealed class Interrupted<TKey, TRule> : SolveOutcome<TKey, TRule>
    where TKey : IEquatable<TKey>
{
    internal Interrupted(InterruptReason reason, SolvePhase phase, long workSpent)
        : base(workSpent)
    {
        Reason = reason;
        Phase = phase;
    }

    public InterruptReason Reason { get; }

    public SolvePhase Phase { get; }
}

/// <summary>
/// A call would have exceeded a count limit and was refused.
/// </summary>
public sealed class CapacityExceeded<TKey, TRule> : SolveOutcome<TKey, TRule>
    where TKey : IEquatable<TKey>
{
    internal CapacityExceeded(CapacityKind kind, int maximum, int requested)
        : base(0) // Refused before any work was spent.
    {
        Kind = kind;
        Maximum = maximum;
        // Requested exceeds Maximum; nothing was changed by the refused call.
        Requested = requested;
    }

    /// <summary>Which count would have been exceeded.</summary>
    public CapacityKind Kind { get; }

    /// <summary>The configured maximum for that count.</summary>
    public int Maximum { get; }

    /// <summary>The count the call would have required.</summary>
    public int Requested { get; }
}
