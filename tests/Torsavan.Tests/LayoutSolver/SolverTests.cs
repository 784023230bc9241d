/*
 * Tests an exact binary-fraction number type and the difference-constraint system built on it.
 * Each system takes an origin name, variables, lower and upper bounds, and pairwise constraints
 * all tagged with one shared provenance. Solving within a step allowance returns either a Solution
 * holding a value per variable or a Conflict describing a cycle. Capacity limits set at
 * construction are checked on both the refusing Try path and the throwing path.
 */
using System.Numerics;
using Torsavan.Layout.Solver;
using Xunit;

namespace Torsavan.Tests.LayoutSolver;

public class SolverTests
{
    /// <summary>
    /// Shared provenance attached to every bound and constraint in these tests.
    /// </summary>
    private static readonly ConstraintProvenance<string, string> Rule = new("gap", ["a", "b"], false);

    [Fact]
    public void Dyadic_arithmetic_is_exact_and_normalised()
    {
        // 0.1 converted exactly from its binary64 value, not rounded to a decimal tenth.
        var tenth = Dyadic.FromBinary64(0.1);
        Assert.True(Dyadic.TryAdd(tenth, Dyadic.FromBinary64(0.2), out var sum));
        // The exact sum of the binary64 values of 0.1 and 0.2 differs from the binary64 value of
        // 0.3, so the inequality shows no rounding took place.
        Assert.NotEqual(Dyadic.FromBinary64(0.3), sum);
        Assert.True(Dyadic.TrySubtract(sum, Dyadic.FromBinary64(0.2), out var back) && back == tenth);
        // 4 × 2^-3 and 1 × 2^-1 are both 0.5 and normalise to the same value.
        Assert.Equal(Dyadic.Create(4, -3), Dyadic.Create(1, -1));
        Assert.Equal("0.5", Dyadic.Create(1, -1).ToString());
        Assert.True(Dyadic.Create(-3, 0) < Dyadic.Zero);
        // A magnitude of 2^MaxMagnitudeBits is one bit too wide and is refused.
        Assert.False(Dyadic.TryCreate(BigInteger.One << Dyadic.MaxMagnitudeBits, 0, out _));
        // Scaling 1 by 2^MaxMagnitudeBits would reach that same refused magnitude.
        Assert.False(Dyadic.One.TryScaleByPowerOfTwo(Dyadic.MaxMagnitudeBits, out _));
    }

    [Fact]
    public void Feasible_system_is_solved_within_every_bound()
    {
        var system = new DifferenceSystem<string, string>("origin");
        var a = system.AddVariable("a");
        var b = system.AddVariable("b");
        system.AddLowerBound(a, Dyadic.FromInteger(3), Rule);
        system.AddConstraint(a, b, Dyadic.Create(5, -1), Rule);   // b >= a + 2.5
        system.AddUpperBound(b, Dyadic.FromInteger(10), Rule);

        // Solve with a step allowance of 100 000; the result must be a Solution, not a Conflict.
        var solution = Assert.IsType<Solution<string, string>>(system.Solve(100_000, CancellationToken.None));
        var va = solution.Value(a);
        var vb = solution.Value(b);
        Assert.True(va >= Dyadic.FromInteger(3));
        // The gap is checked by exact subtraction so no rounding can hide a shortfall.
        Assert.True(Dyadic.TrySubtract(vb, va, out var gap) && gap >= Dyadic.Create(5, -1));
        Assert.True(vb <= Dyadic.FromInteger(10));
    }

    [Fact]
    public void Negative_cycle_is_reported_as_a_conflict()
    {
        var system = new DifferenceSystem<string, string>("origin");
        var a = system.AddVariable("a");
        var b = system.AddVariable("b");
        system.AddConstraint(a, b, Dyadic.FromInteger(2), Rule);  // b >= a + 2
        // Together these require a >= a + 3, so the cycle has positive total weight and no
        // solution exists.
        system.AddConstraint(b, a, Dyadic.FromInteger(1), Rule);  // a >= b + 1

        var conflict = Assert.IsType<Conflict<string, string>>(system.Solve(100_000, CancellationToken.None));
        Assert.True(conflict.TotalWeight > Dyadic.Zero);
        Assert.NotEmpty(conflict.Walk);
    }

    [Fact]
    public void Exceeding_capacity_throws_or_is_refused()
    {
        // Limits of two variables and one constraint.
        var system = new DifferenceSystem<string, string>("origin", null, maximumVariables: 2, maximumConstraints: 1);
        var a = system.AddVariable("a");
        // After a alone the variable limit is already reached; the Try path reports this as an
        // outcome instead of throwing.
        Assert.Equal(AddOutcome.VariableLimitReached, system.TryAddVariable("b", out _));
        var ex = Assert.Throws<CapacityExceededException>(() => system.AddVariable("b"));
        Assert.Equal(CapacityKind.Variables, ex.Kind);
        Assert.Equal(2, ex.Maximum);

        // This uses the single allowed constraint, so the upper bound that follows exceeds the
        // limit.
        system.AddLowerBound(a, Dyadic.One, Rule);
        var full = Assert.Throws<CapacityExceededException>(() => system.AddUpperBound(a, Dyadic.One, Rule));
        // The exception reports limit 1, current count 1 and one more requested.
        Assert.Equal((CapacityKind.Constraints, 1, 1, 1), (full.Kind, full.Maximum, full.Count, full.Requested));
    }
}
