/*
 * Exercises a kernel that minimises a weighted sum of variables under difference constraints,
 * where a constraint from x to y with weight w reads y - x >= w. Each test builds a KernelProblem,
 * runs CoordinateKernel with a work budget and a cancellation token, and checks the outcome type:
 * Optimal, Rejected, UnboundedVariable, Refused or KernelInterrupted. One theory instead calls
 * CertificateChecker directly on hand-written flows and points. Gap builds a fresh problem on each
 * call, so no two runs share problem objects.
 */
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;
using Xunit;

namespace Torsavan.Tests.LayoutOptimizer;

public class OptimizerTests
{
    /// <summary>
    /// Wraps the weight in KernelConstant.Integer, so every constraint built this way has a
    /// whole-number constant.
    /// </summary>
    private static KernelConstraint C(string id, string from, string to, long weight) =>
        new(id, from, to, KernelConstant.Integer(weight));

    // minimise -a + 2b subject to a >= 0, b >= a + 5/2, b <= 10: optimum a = 0, b = 5/2, cost 5.
    private static KernelProblem Gap() => new(["origin", "a", "b"], [-1, 2],
    [
        C("lo", "origin", "a", 0),
        new("gap", "a", "b", KernelConstant.Fraction(5, 2)),
        C("hi", "b", "origin", -10),
    ]);

    [Fact]
    public void Coordinate_problem_is_solved_with_holding_certificates()
    {
        // The budget is far above what Gap needs, so the run is expected to finish rather than be
        // interrupted.
        var optimal = Assert.IsType<Optimal>(new CoordinateKernel().Run(Gap(), 1_000_000, CancellationToken.None));

        Assert.Equal(["origin", "a", "b"], optimal.Variables);
        // Dyadic.Create(5, -1) is 5 × 2^-1, the 5/2 that b must reach, while origin and a stay at
        // zero.
        Assert.Equal([Dyadic.Zero, Dyadic.Zero, Dyadic.Create(5, -1)], optimal.Values);
        // The objective traces as -1 × 0 + 2 × 5/2 = 5.
        Assert.Equal(Dyadic.FromInteger(5), optimal.Objective);
        Assert.True(optimal.Certificate.Holds && optimal.FlowCertificate.Holds);
        // The primal and dual values must match exactly, not merely both be reported.
        Assert.Equal(optimal.Certificate.PrimalValue, optimal.Certificate.DualValue);
        Assert.Equal(2, optimal.Augmentations.Count);
        Assert.True(optimal.Binary32Exact);
        // Every unit charged during the run must appear in some ledger step, so the step units add
        // up to WorkSpent.
        Assert.Equal(optimal.WorkSpent, optimal.Ledger.Sum(s => s.Units));
    }

    [Theory]
    [InlineData(new long[] { 1, 2, 0 }, new long[] { 0, 0, 5 }, 1_000_000, CertificateVerdict.Holds)]
    [InlineData(new long[] { 1, 2, -1 }, new long[] { 0, 0, 5 }, 1_000_000, CertificateVerdict.NegativeFlow)]
    [InlineData(new long[] { 1, 3, 0 }, new long[] { 0, 0, 5 }, 1_000_000, CertificateVerdict.ConservationBroken)]
    [InlineData(new long[] { 1, 2, 0 }, new long[] { 0, 0, 4 }, 1_000_000, CertificateVerdict.PointInfeasible)]
    [InlineData(new long[] { 1, 2, 0 }, new long[] { 0, 2, 7 }, 1_000_000, CertificateVerdict.CostsUnequal)]
    [InlineData(new long[] { 1, 2, 0 }, new long[] { 2, 2, 7 }, 1_000_000, CertificateVerdict.Malformed)]
    [InlineData(new long[] { 1, 2, 0 }, new long[] { 0, 0, 5 }, 10, CertificateVerdict.Interrupted)]
    public void Certificate_check_names_the_broken_condition(long[] flow, long[] pointInHalves, long budget, CertificateVerdict expected)
    {
        // The arrays mirror Gap: three variables, coefficients -1 and 2, constraints from indices
        // 0, 1, 2 to 1, 2, 0 with weights 0, 5/2 and -10. With flow 1, 2, 0 the dual value is 1×0
        // + 2×5/2 + 0×(-10) = 5, equal to the cost of the point 0, 0, 5/2. Each other row changes
        // one thing: a flow of -1, flow 3 on the middle arc, b at 2 below a + 5/2, the feasible
        // point 0, 1, 7/2 costing -1 + 7 = 6, a nonzero origin entry, or a budget of 10.
        var input = new CertificateInput(3, [-1, 2], [0, 1, 2], [1, 2, 0],
            [Dyadic.Zero, Dyadic.Create(5, -1), Dyadic.FromInteger(-10)],
            flow, pointInHalves.Select(h => Dyadic.Create(h, -1)).ToArray());

        var report = CertificateChecker.Check(input, budget, CancellationToken.None, out var spent);

        Assert.Equal(expected, report.Verdict);
        // Even when the checker stops early it must report at least one unit spent and never more
        // than its budget.
        Assert.InRange(spent, 1, budget);
    }

    [Fact]
    public void Infeasible_problem_is_rejected_with_its_witness()
    {
        // Constraints ab and ba demand b >= a + 2 and a >= b + 1, which add to 0 >= 3, so no point
        // satisfies both.
        var problem = new KernelProblem(["origin", "a", "b"], [1, 1],
            [C("lo", "origin", "a", 0), C("ab", "a", "b", 2), C("ba", "b", "a", 1), C("hi", "b", "origin", -10)]);

        var rejected = Assert.IsType<Rejected>(new CoordinateKernel().Run(problem, 1_000_000, CancellationToken.None));

        // Order() makes the check independent of the order in which the witness lists its
        // constraints.
        Assert.Equal(["ab", "ba"], rejected.WitnessConstraintIds.Order());
        // The two weights in the cycle, 2 and 1, add to 3.
        Assert.True(rejected.Witness.TotalWeight > Dyadic.Zero);
    }

    [Theory]
    [InlineData("origin", "a", UnboundedDirection.Above)]
    [InlineData("a", "origin", UnboundedDirection.Below)]
    [InlineData(null, null, UnboundedDirection.Both)]
    public void Unbounded_variable_is_reported_with_its_direction(string? from, string? to, UnboundedDirection expected)
    {
        // With no from name the problem has no constraints. Otherwise one weight-0 constraint
        // either runs from origin to a, bounding a from below, or from a to origin, bounding it
        // from above.
        KernelConstraint[] constraints = from is null ? [] : [C("only", from, to!, 0)];

        var outcome = new CoordinateKernel().Run(new KernelProblem(["origin", "a"], [1], constraints), 1_000_000, CancellationToken.None);

        var unbounded = Assert.IsType<UnboundedVariable>(outcome);
        Assert.Equal(("a", expected), (unbounded.Variable, unbounded.Direction));
    }

    [Theory]
    [InlineData(RefusalReason.NoOrigin)]
    [InlineData(RefusalReason.CoefficientCountMismatch)]
    [InlineData(RefusalReason.DuplicateVariableId)]
    [InlineData(RefusalReason.UnknownVariable)]
    [InlineData(RefusalReason.DuplicateConstraintId)]
    [InlineData(RefusalReason.ZeroDenominator)]
    [InlineData(RefusalReason.NonDyadicConstant)]
    public void Bad_problem_is_refused_with_its_reason(RefusalReason expected)
    {
        KernelConstraint[] ok = [C("lo", "origin", "a", 0), C("hi", "a", "origin", -1)];
        // Each case takes a valid two-variable problem and adds one fault: no variables at all,
        // two coefficients for the one non-origin variable, a repeated variable id, a constraint
        // naming z, a reused id lo, a zero denominator, or a denominator of 3, which is not a
        // power of two.
        var problem = expected switch
        {
            RefusalReason.NoOrigin => new KernelProblem([], [], []),
            RefusalReason.CoefficientCountMismatch => new KernelProblem(["origin", "a"], [1, 1], ok),
            RefusalReason.DuplicateVariableId => new KernelProblem(["origin", "a", "a"], [1, 1], ok),
            RefusalReason.UnknownVariable => new KernelProblem(["origin", "a"], [1], [.. ok, C("x", "a", "z", 0)]),
            RefusalReason.DuplicateConstraintId => new KernelProblem(["origin", "a"], [1], [.. ok, C("lo", "a", "origin", 0)]),
            RefusalReason.ZeroDenominator => new KernelProblem(["origin", "a"], [1], [.. ok, new("x", "a", "origin", KernelConstant.Fraction(1, 0))]),
            _ => new KernelProblem(["origin", "a"], [1], [.. ok, new("x", "a", "origin", KernelConstant.Fraction(1, 3))]),
        };

        var refused = Assert.IsType<Refused>(new CoordinateKernel().Run(problem, 1_000_000, CancellationToken.None));

        Assert.Equal(expected, refused.Reason);
    }

    [Fact]
    public void Work_metering_stops_a_run_at_its_ceiling_in_every_phase()
    {
        // Measures the exact work an uninterrupted run needs; the loop below relies on Gap taking
        // the same path on every run.
        long full = new CoordinateKernel().Run(Gap(), 1_000_000, CancellationToken.None).WorkSpent;
        var phases = new HashSet<KernelPhase>();

        // Every budget below that total must stop the run, so each charge point in the run is hit
        // by some budget.
        for (long budget = 0; budget < full; budget++)
        {
            var stopped = Assert.IsType<KernelInterrupted>(new CoordinateKernel().Run(Gap(), budget, CancellationToken.None));
            Assert.Equal(KernelInterruptReason.BudgetExhausted, stopped.Reason);
            Assert.True(stopped.WorkSpent <= budget);
            phases.Add(stopped.Phase);
        }

        // The phases seen across all budgets must cover every KernelPhase value, so each phase
        // charges its own work against the meter.
        Assert.Equal(Enum.GetValues<KernelPhase>(), phases.Order());
        // A budget equal to the measured total is enough, so the ceiling is inclusive.
        Assert.IsType<Optimal>(new CoordinateKernel().Run(Gap(), full, CancellationToken.None));
    }

    [Fact]
    public void Cancellation_is_reported_before_an_exhausted_budget()
    {
        // Both a zero budget and a cancelled token apply here; the run must report the
        // cancellation, seen in Admission.
        var stopped = Assert.IsType<KernelInterrupted>(new CoordinateKernel().Run(Gap(), 0, new CancellationToken(true)));

        Assert.Equal((KernelPhase.Admission, KernelInterruptReason.Cancelled), (stopped.Phase, stopped.Reason));
    }
}
