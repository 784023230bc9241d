namespace Torsavan.Layout.Optimizer;

/// <summary>
/// Solver-neutral input to the exact kernel.
/// <para>
/// Coefficients are aligned with <see cref="Variables"/>. Variable and constraint identifiers must be
/// nonempty and unique within their own list.
/// </para>
/// </summary>
public sealed record KernelProblem(
    IReadOnlyList<string> Variables,
    IReadOnlyList<long> Coefficients,
    IReadOnlyList<KernelConstraint> Constraints);

/// <summary>
/// Resource bounds for the exact kernel.
/// <para>
/// <see cref="Default"/> is the production boundary. Smaller custom values refuse oversized inputs;
/// zero is permitted for the constraint and demand limits.
/// </para>
/// </summary>
public sealed record KernelLimits
{
    /// <summary>Largest demand limit that may be configured.</summary>
    public const long DemandCeiling = 1L << 40;

    /// <summary>Production dimensions and demand bound.</summary>
    public static KernelLimits Default { get; } =
        new(1 << 20, 1 << 20, 1L << 20);

    /// <exception cref="ArgumentOutOfRangeException">A limit is negative or exceeds a proven range.</exception>
    public KernelLimits(int maxVariables, int maxConstraints, long maxDemand)
    {
        // The variable limit has no zero case; at least one variable is always admitted, and both
        // dimension limits stay below 2^30.
        if (maxVariables < 1 || maxVariables > 1 << 30)
        {
            throw new ArgumentOutOfRangeException(nameof(maxVariables),
                "The variable limit must be between 1 and solver E's maximum.");
        }
        if (maxConstraints < 0 || maxConstraints > 1 << 30)
        {
            throw new ArgumentOutOfRangeException(nameof(maxConstraints),
                "The constraint limit must be between 0 and solver E's maximum.");
        }
        // Demand is capped at 2^40 so that totals built from demand stay well inside long
        // arithmetic.
        if (maxDemand < 0 || maxDemand > DemandCeiling)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDemand), "The demand limit must be between 0 and 2^40.");
        }
        // The limits are fixed once constructed, so one instance can be shared across runs.
        MaxVariables = maxVariables;
        MaxConstraints = maxConstraints;
        MaxDemand = maxDemand;
    }

    public int MaxVariables { get; }

    public int MaxConstraints { get; }

    public long MaxDemand { get; }
}
