namespace Torsavan.Layout.Solver;

/// <summary>
/// A count would exceed its configured maximum.
/// </summary>
public sealed class CapacityExceededException : InvalidOperationException
{
    /// <summary>Which count would have been exceeded.</summary>
    public CapacityKind Kind { get; }

    /// <summary>The configured maximum for that count.</summary>
    public int Maximum { get; }

    /// <summary>The current count.</summary>
    public int Count { get; }

    /// <summary>The count the call would have required.</summary>
    public int Requested { get; }

    public CapacityExceededException(CapacityKind kind, int maximum, int count, int requested)
        : base($"{kind} would reach {(long)count + requested}, past its maximum of {maximum}.")
    {
        Kind = kind;
        Maximum = maximum;
        Count = count;
        Requested = requested;
    }
}
