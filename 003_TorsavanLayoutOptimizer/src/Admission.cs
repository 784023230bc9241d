namespace Torsavan.Layout.Optimizer;

using System.Numerics;
using Torsavan.Layout.Solver;

/// <summary>Admits a problem: validation, numeric admission, domain checks and boundedness.</summary>
internal static class Admission
{
    private const long SolverVariables = 1073741824L;
    private const long SolverConstraints = 1073741824L;

    /// <summary>Everything cheap enough to check before a single element is copied.</summary>
    /// <remarks>
    /// These checks read the size of a list, not its contents. Every check that reads an
    /// element is after the copy instead.
    /// </remarks>
    public static KernelOutcome Precheck(KernelProblem problem, long budget, KernelLimits limits)
    {
        if (problem is null)
            return new Refused(RefusalReason.NullProblem, "the problem is null", 0);

        if (problem.Variables is null ||
            problem.Coefficients is null ||
            problem.Constraints is null)
        {
            return new Refused(RefusalReason.NullList, "a list of the problem is null", 0);
        }

        if (budget < 0)
            return new Refused(RefusalReason.NegativeBudget, $"the budget {budget} is negative", 0);

        long n = problem.Variables.Count;
        long m = problem.Constraints.Count;

        if (n == 0)
            return new Refused(RefusalReason.NoOrigin, "the variable list is empty, so there is no origin", 0);

        if (n > limits.MaxVariables)
            return new KernelCapacityExceeded(KernelCapacityKind.Variables, limits.MaxVariables, n);

        if (m > limits.MaxConstraints)
            return new KernelCapacityExceeded(KernelCapacityKind.Constraints, limits.MaxConstraints, m);

        if (n > SolverVariables)
            return new KernelCapacityExceeded(KernelCapacityKind.SolverVariables, SolverVariables, n);

        // Mirrors the solver's own arithmetic, so a problem the solver would refuse for size
        // is refused here first with the same numbers.
        var solverConstraints = 2L * m + 2L * (n - 1L);
        if (solverConstraints > SolverConstraints)
        {
            return new KernelCapacityExceeded(KernelCapacityKind.SolverConstraints, SolverConstraints, solverConstraints);
        }

        // The origin takes no supplied coefficient, so exactly n - 1 are expected; n is at least 1
        // here, so the count is never negative.
        if (problem.Coefficients.Count != n - 1)
        {
            return new Refused(RefusalReason.CoefficientCountMismatch, $"{problem.Coefficients.Count} coefficients for {n - 1L} non-origin variables", 0);
        }

        // Null means the problem passed every size check and admission may go on to read its
        // elements.
        return null;
    }

    public static AdmittedProblem AdmitCharged(KernelProblem problem, KernelLimits limits, WorkMeter meter)
    {
        var n = problem.Variables.Count;
        var m = problem.Constraints.Count;

        // Every element is read once, into buffers sized by the counts read here.
        var ids = Allocate<string>(meter, n, "Admission.ids");
        // The index dictionary is paid for before it is built, as the buffers are.
        Reserve(meter, n);
        var index = InputSized.Dictionary<string, int>(meter, n, OrdinalIds.Instance, "Admission.index");

        for (var i = 0; i < n; i++)
        {
            Pay(meter);
            var id = problem.Variables[i];
            if (string.IsNullOrEmpty(id))
                Stop(new Refused(RefusalReason.EmptyVariableId, $"variable {i} has a null or empty id", meter.Spent));

            // Ids compare ordinally, so ids that differ only in case are distinct and not
            // duplicates.
            if (!index.TryAdd(id, i))
                Stop(new Refused(RefusalReason.DuplicateVariableId, $"variable id '{id}' appears twice", meter.Spent));

            ids[i] = id;
        }

        var c = Allocate<long>(meter, n, "Admission.c");
        var cNonOrigin = Allocate<long>(meter, n - 1, "Admission.cNonOrigin");
        var positive = BigInteger.Zero;
        var magnitude = BigInteger.Zero;
        // BigInteger sums cannot overflow however many long coefficients are added.
        BigInteger sum = 0;
        for (var i = 1; i < n; i++)
        {
            Pay(meter);
            var coefficient = problem.Coefficients[i - 1];
            c[i] = coefficient;
            cNonOrigin[i - 1] = coefficient;
            sum += coefficient;
            magnitude += BigInteger.Abs(coefficient);
            if (coefficient > 0) positive += coefficient;
        }

        // The demand is the sum of the positive coefficients plus whatever net negative
        // balance the origin has to carry.
        var negativeMagnitude = -sum;
        // For coefficients 5, -2 and -7 the sum is -4, so the demand bound is 5 + 4 = 9; a
        // positive sum adds nothing beyond the positives.
        var demandBound = positive + (negativeMagnitude > 0 ? negativeMagnitude : 0);
        if (demandBound > limits.MaxDemand)
        {
            // The reported value is clamped to long.MaxValue because a BigInteger bound may exceed
            // what the outcome can hold.
            Stop(new KernelCapacityExceeded(KernelCapacityKind.Demand, limits.MaxDemand, demandBound > long.MaxValue ? long.MaxValue : (long)demandBound, meter.Spent));
        }

        // The origin balances the others so that c sums to zero; the demand check above caps the
        // positives and the net negative, so the cast cannot overflow.
        c[0] = (long)-sum;

        var constraintIds = Allocate<string>(meter, m, "Admission.constraintIds");
        var from = Allocate<int>(meter, m, "Admission.from");
        var to = Allocate<int>(meter, m, "Admission.to");
        var w = Allocate<Dyadic>(meter, m, "Admission.w");
        Reserve(meter, m);
        var seen = InputSized.HashSet<string>(meter, m, OrdinalIds.Instance, "Admission.seen");
        // The largest weight magnitude over all the constraints, which the value and
        // objective bounds below are built from.
        var maxWeightMagnitude = Dyadic.Zero;

        for (var j = 0; j < m; j++)
        {
            Pay(meter);
            var constraint = problem.Constraints[j];
            if (constraint is null)
                Stop(new Refused(RefusalReason.NullConstraint, $"constraint {j} is null", meter.Spent));

            // The null case above always throws, so the null-forgiving operator is sound here.
            if (string.IsNullOrEmpty(constraint!.Id))
                Stop(new Refused(RefusalReason.EmptyConstraintId, $"constraint {j} has a null or empty id", meter.Spent));

            if (!seen.Add(constraint.Id))
                Stop(new Refused(RefusalReason.DuplicateConstraintId, $"constraint id '{constraint.Id}' appears twice", meter.Spent));

            // Endpoints are checked by lookup before the indexer reads them, so an unknown name is
            // refused instead of throwing a KeyNotFoundException.
            if (constraint.From is null || !index.TryGetValue(constraint.From, out _))
            {
                Stop(new Refused(RefusalReason.UnknownVariable, $"constraint '{constraint.Id}' starts at unknown variable '{constraint.From}'", meter.Spent));
            }

            if (constraint.To is null || !index.TryGetValue(constraint.To, out _))
            {
                Stop(new Refused(RefusalReason.UnknownVariable, $"constraint '{constraint.Id}' ends at unknown variable '{constraint.To}'", meter.Spent));
            }

            constraintIds[j] = constraint.Id;
            from[j] = index[constraint.From];
            to[j] = index[constraint.To];
            w[j] = ToDyadic(constraint.Id, constraint.Weight, meter);

            // Negation is exact in the dyadic domain, so the magnitude keeps the weight's
            // exponent.
            var weightMagnitude = w[j].Sign < 0 ? -w[j] : w[j];
            if (weightMagnitude > maxWeightMagnitude) maxWeightMagnitude = weightMagnitude;
        }

        // U, the count of non-origin variables times the largest weight magnitude, must stay
        // inside the exact domain.
        Pay(meter);
        // Multiplying only the mantissa keeps the exponent, so for n = 4 and a largest weight of
        // 3/2 the bound U is 3 * 3/2 = 9/2.
        var demandValue = new BigInteger(n - 1) * maxWeightMagnitude.Mantissa;
        if (!Dyadic.TryCreate(demandValue, maxWeightMagnitude.Exponent, out var demand))
        {
            Stop(new KernelDomainExceeded(DomainLimit.ValueBound, $"U = {n - 1} * {maxWeightMagnitude.ToFractionString()} leaves the exact domain", meter.Spent));
        }

        // U times the total coefficient magnitude bounds the objective, so it must fit as well.
        Pay(meter);
        // Demand is assigned by the check above, because a failed TryCreate always throws through
        // Stop.
        if (!Dyadic.TryCreate(demand.Mantissa * magnitude, demand.Exponent, out _))
        {
            Stop(new KernelDomainExceeded(DomainLimit.ObjectiveBound, $"the objective bound {magnitude} * U leaves the exact domain", meter.Spent));
        }

        CheckBounded(ids, from, to, meter);
        // The narrowing is sound because the bound has already been held at or below MaxDemand.
        return new AdmittedProblem(ids, c, cNonOrigin, constraintIds, from, to, w, (long)demandBound);
    }

    /// <summary>Turns a weight into a dyadic, refusing anything whose denominator is not a power of two.</summary>
    /// <remarks>
    /// The fraction is first reduced by the greatest common divisor of its numerator and
    /// denominator, and the denominator is then compared with
    /// <see cref="BigInteger.IsPowerOfTwo"/> rather than by walking its trailing zero bits.
    /// </remarks>
    private static Dyadic ToDyadic(string id, KernelConstant constant, WorkMeter meter)
    {
        var numerator = constant.Numerator;
        var denominator = constant.Denominator;
        if (denominator.IsZero)
            Stop(new Refused(RefusalReason.ZeroDenominator, $"constraint '{id}' has weight {constant} with a zero denominator", meter.Spent));

        if (denominator.Sign < 0)
        {
            // The sign moves to the numerator so the denominator is positive before the
            // power-of-two test.
            numerator = -numerator;
            denominator = -denominator;
        }

        var divisor = BigInteger.GreatestCommonDivisor(numerator, denominator);
        numerator /= divisor;
        denominator /= divisor;

        if (!denominator.IsPowerOfTwo)
            Stop(new Refused(RefusalReason.NonDyadicConstant, $"constraint '{id}' has weight {constant}, which is not dyadic", meter.Spent));

        // A reduced denominator of 2^k has bit length k + 1, so 8 gives an exponent of 3 and the
        // value numerator * 2^-3.
        var exponent = denominator.GetBitLength() - 1L;
        var dyadic = Dyadic.Zero;

        // An exponent past 1074 is refused before it is narrowed to an int.
        if (exponent > 1074 || !Dyadic.TryCreate(numerator, (int)-exponent, out dyadic))
        {
            Stop(new KernelDomainExceeded(DomainLimit.Constant, $"constraint '{id}' has weight {constant}, outside the exact domain", meter.Spent));
        }

        return dyadic;
    }

    /// <summary>Requires every variable to be reachable from the origin and to reach it.</summary>
    /// <remarks>
    /// The CSR adjacency is built once and each reach is a single BFS over it, so the
    /// whole check is linear in the size of the problem.
    /// </remarks>
    private static void CheckBounded(string[] ids, int[] from, int[] to, WorkMeter meter)
    {
        var n = ids.Length;
        var m = from.Length;
        var outStart = Allocate<int>(meter, n + 1, "Admission.outStart");
        var inStart = Allocate<int>(meter, n + 1, "Admission.inStart");

        for (var j = 0; j < m; j++)
        {
            Pay(meter);
            // Counts go one slot ahead so the prefix sum below turns them into start offsets; the
            // arcs of v then lie in [start[v], start[v+1]).
            outStart[from[j] + 1]++;
            inStart[to[j] + 1]++;
        }

        for (var v = 0; v < n; v++)
        {
            Pay(meter);
            outStart[v + 1] += outStart[v];
            inStart[v + 1] += inStart[v];
        }

        var outArcs = Allocate<int>(meter, m, "Admission.outArcs");
        var inArcs = Allocate<int>(meter, m, "Admission.inArcs");
        // Fill cursors are copies of the offsets, so the starts are left intact for Reach.
        var outFill = Allocate<int>(meter, n + 1, "Admission.outFill");
        var inFill = Allocate<int>(meter, n + 1, "Admission.inFill");

        for (var v = 0; v <= n; v++)
        {
            Pay(meter);
            outFill[v] = outStart[v];
            inFill[v] = inStart[v];
        }

        for (var j = 0; j < m; j++)
        {
            Pay(meter);
            outArcs[outFill[from[j]]++] = j;
            inArcs[inFill[to[j]]++] = j;
        }

        var fromSource = Reach(n, outStart, outArcs, to, meter);
        // Walking the reverse arcs from the origin finds every variable that can reach it.
        var toSink = Reach(n, inStart, inArcs, from, meter);

        // The origin itself is skipped, since it is reached by both walks by construction.
        for (var v = 1; v < n; v++)
        {
            Pay(meter);
            if (!fromSource[v] || !toSink[v])
            {
                var direction = !fromSource[v] && !toSink[v]
                    ? UnboundedDirection.Both
                    : !fromSource[v] ? UnboundedDirection.Below : UnboundedDirection.Above;

                Stop(new UnboundedVariable(ids[v], direction, meter.Spent));
            }
        }
    }

    private static bool[] Reach(int n, int[] start, int[] arcs, int[] head, WorkMeter meter)
    {
        var reached = Allocate<bool>(meter, n, "Admission.reached");
        var queue = Allocate<int>(meter, n, "Admission.queue");
        var read = 0;
        var write = 0;

        reached[0] = true;
        queue[write++] = 0;

        while (read < write)
        {
            Pay(meter);
            var v = queue[read++];
            // Each vertex is enqueued once, so the queue of n slots cannot overflow and the walk
            // charges once per vertex and once per arc.
            for (var a = start[v]; a < start[v + 1]; a++)
            {
                Pay(meter);
                var w = head[arcs[a]];
                if (!reached[w])
                {
                    reached[w] = true;
                    queue[write++] = w;
                }
            }
        }

        return reached;
    }

    private static void Pay(WorkMeter meter)
    {
        // Every failed charge becomes an exception, so callers stop at the first step that is over
        // budget or cancelled.
        if (!meter.Charge(1)) Interrupt(meter);
    }

    private static void Reserve(WorkMeter meter, long elements)
    {
        if (!meter.Reserve(elements)) Interrupt(meter);
    }

    /// <summary>Charges for an input-sized buffer before it is allocated, then allocates it.</summary>
    private static T[] Allocate<T>(WorkMeter meter, int elements, string site)
    {
        Reserve(meter, elements);
        return InputSized.Array<T>(meter, elements, site);
    }

    private static void Interrupt(WorkMeter meter)
    {
        Stop(new KernelInterrupted(KernelPhase.Admission, meter.Cancelled ? KernelInterruptReason.Cancelled : KernelInterruptReason.BudgetExhausted, meter.Spent));
    }

    /// <summary>
    /// Outcomes leave admission only as exceptions, so control never passes a Stop call.
    /// </summary>
    private static void Stop(KernelOutcome outcome) => throw new KernelStopException(outcome);
}
