using System.Globalization;
using System.Numerics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Optimizer;

/// <summary>
/// An owned snapshot of a certificate: the variables (the origin at index 0), the cost
/// coefficient of each moving variable, the constraints with their weights and flows, and the
/// placement under check.
/// </summary>
public sealed record CertificateEvidence
{
    private readonly int _variableCount;

    private readonly FixedList<long> _coefficients;

    private readonly FixedList<int> _from;

    private readonly FixedList<int> _to;

    private readonly FixedList<Dyadic> _weights;

    private readonly FixedList<long> _flow;

    private readonly FixedList<Dyadic> _point;

    /// <param name="variableCount">Total variables, origin included.</param>
    /// <param name="coefficients">The cost of every moving variable (the origin is charged
    /// nothing).</param>
    /// <param name="from">Constraint tails: variable indices.</param>
    /// <param name="to">Constraint heads: variable indices.</param>
    /// <param name="weights">Per-constraint weights, exact dyadics.</param>
    /// <param name="flow">Per-constraint flows: the multipliers.</param>
    /// <param name="point">The placement under check, indexed by variable; the origin's
    /// coordinate is <c>0</c>.</param>
    internal CertificateEvidence(int variableCount,
                                 FixedList<long> coefficients,
                                 FixedList<int> from,
                                 FixedList<int> to,
                                 FixedList<Dyadic> weights,
                                 FixedList<long> flow,
                                 FixedList<Dyadic> point)
    {
        _variableCount = variableCount;
        _coefficients = coefficients;
        _from = from;
        _to = to;
        _weights = weights;
        _flow = flow;
        _point = point;
    }

    /// <summary>Total variables, the origin included.</summary>
    public int VariableCount
    {
        get
        {
            return _variableCount;
        }
    }

    /// <summary>The cost of each moving variable, the origin charged nothing; one per moving
    /// variable.</summary>
    public FixedList<long> Coefficients
    {
        get
        {
            return _coefficients;
        }
    }

    /// <summary>Constraint tails: variable indices.</summary>
    public FixedList<int> From
    {
        get
        {
            return _from;
        }
    }

    /// <summary>Constraint heads: variable indices.</summary>
    public FixedList<int> To
    {
        get
        {
            return _to;
        }
    }

    /// <summary>The weight of each constraint, an exact dyadic.</summary>
    public FixedList<Dyadic> Weights
    {
        get
        {
            return _weights;
        }
    }

    /// <summary>The flow of each constraint: its multiplier.</summary>
    public FixedList<long> Flow
    {
        get
        {
            return _flow;
        }
    }

    /// <summary>The placement under check, indexed by variable; the origin's coordinate is 0.</summary>
    public FixedList<Dyadic> Point
    {
        get
        {
            return _point;
        }
    }
}

/// <summary>
/// The measured result of checking a certificate, with the numbers behind it: verdict, detail,
/// the input echoed back, the primal value <c>Σ coefficients·point</c> and the dual value
/// <c>Σ flow·weight</c>.
/// </summary>
/// <param name="Verdict">Why the certificate does or does not hold.</param>
/// <param name="Detail">A readable account of the result, naming the violated check and, where
/// one was broken, what was expected against what was found.</param>
/// <param name="Input">The verified placement with its certificate, echoed back, or <c>null</c>
/// when the input could not be copied.</param>
/// <param name="PrimalValue">Total extent of the certified placement, <c>Σ_l coefficients[l]·point[l]</c>,
/// exact; or <c>null</c>.</param>
/// <param name="DualValue">The certificate's bound, <c>Σ_e flow[e]·weights[e]</c>, exact; or
/// <c>null</c>. Equal to the primal value when <c>Verdict</c> is <c>Holds</c>.</param>
public sealed record CertificateReport(
    CertificateVerdict Verdict,
    string Detail,
    CertificateEvidence? Input,
    Dyadic? PrimalValue,
    Dyadic? DualValue)
{
    /// <summary>True when <c>Verdict</c> is <c>Holds</c>.</summary>
    public bool Holds
    {
        get
        {
            return Verdict == CertificateVerdict.Holds;
        }
    }
}

/// <summary>
/// The certificate checker: nonnegative flows, flow conservation against the coefficients,
/// feasibility of the point by the solver E, and equal costs <c>Σ c x = Σ w y</c>. It decides
/// only a certificate its caller hands it; nothing here searches.
/// </summary>
public static class CertificateChecker
{
    /// <summary>Budget-gated check of a certificate; a stop of the meter is reported as a sealed
    /// refusal whose detail says whether it was cancelled or the budget ran out. The units
    /// charged are returned in <c>workSpent</c>.</summary>
    /// <param name="input">The certificate; never null.</param>
    /// <param name="budget">Work units for the copying, the checks and the solver.</param>
    /// <param name="cancellation">Cooperative cancellation.</param>
    /// <param name="workSpent">Units charged by the meter.</param>
    /// <returns>The verdict, a detail naming the violated check, the primal and dual costs, and
    /// the verified input; null values where the check ended before them.</returns>
    public static CertificateReport Check(
        CertificateInput input,
        long budget,
        CancellationToken cancellation,
        out long workSpent)
    {
        ArgumentNullException.ThrowIfNull(input);

        var meter = new WorkMeter(budget, cancellation, null);
        var evidence = Own(input, meter, out var refused);
        // Own returns null only after filling refused, so the null-forgiving operator never hides
        // a missing report; a length or meter refusal is returned as is, without entering the
        // checks.
        var report = evidence is null ? refused! : Check(evidence, meter);
        workSpent = meter.Spent;

        return report;
    }

    /// <summary>Length checks and a charged snapshot of the caller's lists into an owned
    /// evidence. Mismatched lengths or a stopped meter return null with the report in
    /// <c>refused</c>.</summary>
    private static CertificateEvidence? Own(CertificateInput input, WorkMeter meter, out CertificateReport? refused)
    {
        int variables = input.VariableCount;
        int constraints = input.Flow.Count;
        refused = null;

        // Coefficients has one entry per moving variable, so its count is one less than the
        // variable count; with no variables at all there is no origin, and the check refuses
        // before any copy is charged.
        if (variables < 1 || input.Coefficients.Count != variables - 1 || input.From.Count != constraints ||
            input.To.Count != constraints || input.Weights.Count != constraints || input.Point.Count != variables)
        {
            refused = Report(
                CertificateVerdict.Malformed,
                "the lists do not have matching lengths",
                null);

            return null;
        }

        // Each list is snapshotted before any check reads it, so the checks and the solver see the
        // same values even if the caller's lists change afterwards. The copies short-circuit in
        // order; a stop leaves the later lists uncopied and returns a refusal with no input.
        if (!TryCopy(input.Coefficients, meter, out var coefficients) ||
            !TryCopy(input.From, meter, out var from) ||
            !TryCopy(input.To, meter, out var to) ||
            !TryCopy(input.Weights, meter, out var weights) ||
            !TryCopy(input.Flow, meter, out var flow) ||
            !TryCopy(input.Point, meter, out var point))
        {
            refused = Stopped(meter, null);

            return null;
        }

        return new CertificateEvidence(
            variables,
            new FixedList<long>(coefficients),
            new FixedList<int>(from),
            new FixedList<int>(to),
            new FixedList<Dyadic>(weights),
            new FixedList<long>(flow),
            new FixedList<Dyadic>(point));
    }

    /// <summary>Charged snapshot of one caller list; false when the meter stops.</summary>
    private static bool TryCopy<T>(IReadOnlyList<T> source, WorkMeter meter, out T[] copy)
    {
        copy = Array.Empty<T>();
        int count = source.Count;

        // The whole list length is reserved up front so the array is allocated only when the meter
        // can afford it; each element is then charged one unit as it is copied.
        if (!meter.Reserve(count))
        {
            return false;
        }

        copy = InputSized.Array<T>(meter, count, "CertificateChecker.copy");

        for (int i = 0; i < copy.Length; i++)
        {
            if (!meter.Charge(1L))
            {
                return false;
            }

            copy[i] = source[i];
        }

        return true;
    }

    /// <summary>Check an owned evidence under the meter: lengths and origin, endpoints and flow
    /// signs, conservation, feasibility by E's <c>Solve</c> with the meter's remaining budget
    /// and token, then the exact costs.</summary>
    internal static CertificateReport Check(CertificateEvidence input, WorkMeter meter)
    {
        int variables = input.VariableCount;
        int constraints = input.Flow.Count;

        // Length mismatches and origin: Malformed.
        if (variables < 1 || input.Coefficients.Count != variables - 1 ||
            input.From.Count != constraints || input.To.Count != constraints ||
            input.Weights.Count != constraints || input.Point.Count != variables)
        {
            return Report(
                CertificateVerdict.Malformed,
                "the lists do not have matching lengths",
                input);
        }

        // The origin's coordinate is taken to be zero by the cost sum, which skips index 0, and by
        // the solver, which uses the system origin for it; a nonzero value there is refused rather
        // than silently ignored.
        if (!input.Point[0].IsZero)
        {
            return Report(
                CertificateVerdict.Malformed,
                "the origin is not at zero",
                input);
        }

        // Out-of-range endpoints: Malformed. Negative flow: NegativeFlow.
        for (int e = 0; e < constraints; e++)
        {
            if (!meter.Charge(1L))
            {
                return Stopped(meter, input);
            }

            // Endpoints are range-checked before the conservation pass indexes net with them, so
            // that pass cannot go out of bounds.
            if (input.From[e] < 0 || input.From[e] >= variables ||
                input.To[e] < 0 || input.To[e] >= variables)
            {
                return Report(
                    CertificateVerdict.Malformed,
                    $"constraint {e} names a vertex outside 0..{variables - 1}",
                    input);
            }

            if (input.Flow[e] < 0L)
            {
                return Report(
                    CertificateVerdict.NegativeFlow,
                    $"y[{e}] = {input.Flow[e]} is negative",
                    input);
            }
        }

        // Flow conservation: at each vertex the netted in-flow must equal its coefficient, the
        // origin's being the negated sum of all coefficients; the first mismatch in variable
        // order names the report.
        if (!meter.Reserve(variables))
        {
            return Stopped(meter, input);
        }

        var net = InputSized.Array<BigInteger>(meter, variables, "CertificateChecker.net");

        for (int e = 0; e < constraints; e++)
        {
            if (!meter.Charge(1L))
            {
                return Stopped(meter, input);
            }

            // Net is held in BigInteger so that many long flows into one vertex cannot overflow.
            // For example, flows of 3 on 0→2 and 5 on 2→1 give net[2] = 3 - 5 = -2, which must
            // match coefficient 2 (index 1 in Coefficients).
            net[input.To[e]] += input.Flow[e];
            net[input.From[e]] -= input.Flow[e];
        }

        var coefficientSum = BigInteger.Zero;
        for (int l = 1; l < variables; l++)
        {
            if (!meter.Charge(1L))
            {
                return Stopped(meter, input);
            }

            // The origin's expected net is the negated total of all coefficients, since every flow
            // leaving one vertex enters another and the net values over all vertices sum to zero.
            // With coefficients 2 and 3, the origin must show -5.
            coefficientSum += input.Coefficients[l - 1];
        }
        for (int v = 0; v < variables; v++)
        {
            if (!meter.Charge(1L))
            {
                return Stopped(meter, input);
            }

            BigInteger expected = v == 0 ? -coefficientSum : input.Coefficients[v - 1];

            // The first vertex in index order whose net differs names the report; later vertices
            // are not examined.
            if (net[v] != expected)
            {
                return Report(
                    CertificateVerdict.ConservationBroken,
                    $"vertex {v}: inflow - outflow = {net[v]}, coefficient {expected}",
                    input);
            }
        }

        // Feasibility is decided by the solver only after signs and conservation pass, so a
        // certificate that fails a cheap check never pays for a solve.
        CertificateReport? refused = CheckPointWithSolver(input, meter);

        if (refused is not null)
        {
            return refused;
        }

        // Costs, exact, each in its own running sum.
        var primal = new ExactSum();

        // Index 0 is skipped because the origin carries no coefficient; the coefficient of
        // variable l sits at l - 1.
        for (int l = 1; l < variables; l++)
        {
            if (!meter.Charge(1L))
            {
                return Stopped(meter, input);
            }

            primal.Add(input.Coefficients[l - 1], input.Point[l]);
        }

        var dual = new ExactSum();

        for (int e = 0; e < constraints; e++)
        {
            if (!meter.Charge(1L))
            {
                return Stopped(meter, input);
            }

            dual.Add(input.Flow[e], input.Weights[e]);
        }

        // A value that Dyadic cannot represent is reported as null while the equality test below
        // still compares the exact sums, so the verdict never depends on whether the totals fit a
        // Dyadic.
        var primalValue = primal.TryGet(out var p) ? p : (Dyadic?)null;
        var dualValue = dual.TryGet(out var d) ? d : (Dyadic?)null;

        // Equal primal and dual sums together with nonnegative flows, conservation and a feasible
        // point are the conditions for the Holds verdict.
        return primal.SameAs(dual)
            ? new CertificateReport(
                CertificateVerdict.Holds,
                "y >= 0, conservation, feasibility by E and equal costs hold",
                input,
                primalValue,
                dualValue)
            : new CertificateReport(
                CertificateVerdict.CostsUnequal,
                $"sum c x = {primal} but sum w y = {dual}",
                input,
                primalValue,
                dualValue);
    }

    /// <summary>E's feasibility pass: builds E's system from the evidence, one variable per
    /// moving variable, one constraint per certificate constraint and one fixing per
    /// coordinate of the point, each with a <c>PointCheck</c> provenance; a refusal while
    /// building is reported as <c>Malformed</c>. <c>Solve</c> then runs with the meter's
    /// remaining work and token and its work is charged back. Null when the point is
    /// feasible.</summary>
    private static CertificateReport? CheckPointWithSolver(CertificateEvidence input, WorkMeter meter)
    {
        ConstraintHandle handle = default;
        ConstraintHandle rulerHandle = default;

        int variables = input.VariableCount;
        var system = new DifferenceSystem<string, KernelRule>("0", StringComparer.Ordinal);

        if (!meter.Reserve(variables))
        {
            return Stopped(meter, input);
        }

        Variable[] vars = InputSized.Array<Variable>(meter, variables, "CertificateChecker.vars");
        vars[0] = system.Origin;

        for (int v = 1; v < variables; v++)
        {
            if (!meter.Charge(1L))
            {
                return Stopped(meter, input);
            }

            // Variables are named by their index in invariant culture so the names do not depend
            // on the current culture; index 0 is the system's own origin and gets no name.
            if (system.TryAddVariable(v.ToString(CultureInfo.InvariantCulture), out vars[v])
                != AddOutcome.Added)
            {
                return Report(
                    CertificateVerdict.Malformed,
                    $"E refused variable {v}",
                    input);
            }
        }

        int constraints = input.Flow.Count;

        for (int e = 0; e < constraints; e++)
        {
            if (!meter.Charge(1L))
            {
                return Stopped(meter, input);
            }

            var provenance = new ConstraintProvenance<string, KernelRule>(
                new KernelRule(KernelRuleKind.PointCheck, e),
                Array.Empty<string>(),
                false);

            // The out handle is overwritten by each added constraint and is not read afterwards.
            if (system.TryAddConstraint(
                    vars[input.From[e]],
                    vars[input.To[e]],
                    input.Weights[e],
                    provenance,
                    out handle) != AddOutcome.Added)
            {
                return Report(
                    CertificateVerdict.Malformed,
                    $"E refused constraint {e}",
                    input);
            }
        }

        // Fix each moving variable at its coordinate under check.
        for (int v = 1; v < variables; v++)
        {
            if (!meter.Charge(1L))
            {
                return Stopped(meter, input);
            }

            var provenance = new ConstraintProvenance<string, KernelRule>(
                new KernelRule(KernelRuleKind.PointCheck, -v),
                Array.Empty<string>(),
                true);

            if (system.TryFix(vars[v], input.Point[v], provenance, out handle,
                    out rulerHandle) != AddOutcome.Added)
            {
                return Report(
                    CertificateVerdict.Malformed,
                    $"E refused the fixing of variable {v}",
                    input);
            }
        }

        // The solver receives only the budget left on the meter and the same token, and its work
        // is charged back afterwards, so workSpent also counts the solve.
        var answer = system.Solve(meter.Remaining, meter.Cancellation);
        meter.AddSolverWork(answer.WorkSpent);

        switch (answer)
        {
            case Solution<string, KernelRule>:
                return null;

            case Conflict<string, KernelRule> conflict:
                return Report(
                    CertificateVerdict.PointInfeasible,
                    $"E found the point infeasible: a positive walk of {conflict.Walk.Count} " +
                    $"constraints with total {conflict.TotalWeight.ToFractionString()}",
                    input);

            case Interrupted<string, KernelRule> interrupted:
                // The solver's own reason decides the detail here, rather than the meter's state,
                // because the stop happened inside Solve.
                return Stopped(meter, input, interrupted.Reason == InterruptReason.Cancelled);

            // Any other answer kind is reported as a domain refusal and never as Holds.
            default:
                return Report(
                    CertificateVerdict.SolverDomainExceeded,
                    "E refused a reported value as outside its domain",
                    input);
        }
    }

    private static CertificateReport Report(
        CertificateVerdict verdict,
        string detail,
        CertificateEvidence? input)
    {
        return new CertificateReport(
            verdict,
            detail,
            input,
            null,
            null);
    }

    /// <summary>The meter's stop as the report: a sealed refusal whose detail is
    /// <c>cancelled</c> when the token was the cause, else <c>budget exhausted</c>.</summary>
    private static CertificateReport Stopped(
        WorkMeter meter,
        CertificateEvidence? input,
        bool? cancelled = null)
    {
        // A stop is reported as Interrupted, the verdict the kernel reads as a budget outcome; an
        // explicit cancelled flag takes precedence over the meter's state.
        return Report(
            CertificateVerdict.Interrupted,
            (cancelled ?? meter.Cancelled) ? "cancelled" : "budget exhausted",
            input);
    }

    /// <summary>
    /// Exact sum of <c>factor · value</c> terms and its comparison across two sums: the running
    /// total is one integer numerator over a binary exponent, aligned by left shift to the
    /// smaller exponent.
    /// </summary>
    private sealed class ExactSum
    {
        private BigInteger _numerator;

        private int _exponent;

        public void Add(long factor, Dyadic value)
        {
            // A zero term is skipped so that a zero numerator can mark an empty sum; its exponent
            // would otherwise set the alignment for no reason.
            if (factor == 0L || value.IsZero)
            {
                return;
            }

            var term = value.Mantissa * factor;
            int termExponent = value.Exponent;

            if (_numerator.IsZero)
            {
                _numerator = term;
                _exponent = termExponent;

                return;
            }

            // Alignment always shifts toward the smaller exponent, so no low bits are lost. With a
            // total of 3·2^-1 and a term of 1·2^-3, the total becomes 12·2^-3 and the sum is
            // 13·2^-3.
            if (termExponent < _exponent)
            {
                _numerator <<= _exponent - termExponent;
                _exponent = termExponent;
            }
            else
            {
                term <<= termExponent - _exponent;
            }

            _numerator += term;
        }

        public bool SameAs(ExactSum other)
        {
            // A zero numerator may carry a stale exponent from cancelled terms, so zero is
            // compared on its own before any exponent is used.
            if (_numerator.IsZero || other._numerator.IsZero)
            {
                return _numerator.IsZero && other._numerator.IsZero;
            }

            int exponent = Math.Min(_exponent, other._exponent);
            // Both numerators are shifted to the common smaller exponent and compared as integers.
            // For example, 3·2^-1 against 6·2^-2 becomes 6 against 6, so the two are equal.
            BigInteger left = _numerator << (_exponent - exponent);
            BigInteger right = other._numerator << (other._exponent - exponent);

            return left == right;
        }

        public bool TryGet(out Dyadic value)
        {
            return Dyadic.TryCreate(_numerator, _exponent, out value);
        }

        public override string ToString()
        {
            return TryGet(out var value) ? value.ToFractionString() : $"{_numerator} * 2^{_exponent}";
        }
    }
}
