using System;
using System.Collections.Generic;
using System.Threading;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Optimizer;

/// <summary>
/// The coordinate solve. Feasibility and the bounds come from
/// <see cref="DifferenceSystem{TId,TProvenance}"/> E; every constraint the kernel
/// adds carries a <see cref="KernelRule"/> as its provenance.
/// </summary>
public sealed class CoordinateKernel
{
    private readonly KernelLimits _limits;

    public CoordinateKernel(KernelLimits? limits = null)
    {
        _limits = limits ?? KernelLimits.Default;
    }

    /// <summary>Test seam handed to the work meter.</summary>
    internal Action<long, KernelPhase>? AfterCharge { get; set; }

    /// <summary>Test switch: skips adding the face equalities of the arcs that carry flow.</summary>
    internal bool OmitFaceEqualities { get; set; }

    /// <summary>Test switch: the dual starts from each variable's upper bound instead of the most negative feasible point.</summary>
    internal bool StartFromGreatestFeasible { get; set; }

    /// <summary>Test switch: the tie fixes each variable at its upper bound on the face instead of its lower bound.</summary>
    internal bool TieAtHighest { get; set; }

    public KernelOutcome Run(KernelProblem problem, long budget, CancellationToken cancellation)
    {
        // Precheck can settle the run before any meter exists, so an early outcome skips the whole
        // try block.
        KernelOutcome? early = Admission.Precheck(problem, budget, _limits);

        if (early is not null)
        {
            return early;
        }

        WorkMeter meter = new(budget, cancellation, AfterCharge);

        // Stop exceptions carry a finished outcome. Defect and solver exceptions are turned into
        // EngineDefect with the phase that was active when they were thrown.
        try
        {
            return RunAdmitted(problem, meter);
        }
        catch (KernelStopException stop)
        {
            return stop.Outcome;
        }
        catch (KernelDefectException defect)
        {
            return new EngineDefect(meter.Phase, defect.Message, meter.Spent);
        }
        catch (InvalidOperationException error)
        {
            // Solver E reports defects through InvalidOperationException.
            return new EngineDefect(meter.Phase, "solver E reported a defect: " + error.Message, meter.Spent);
        }
        catch (ArgumentException error)
        {
            // E refuses arguments the kernel built wrongly; that is a kernel defect.
            return new EngineDefect(meter.Phase, "the kernel passed solver E an argument it refused: " + error.Message, meter.Spent);
        }
    }

    private KernelOutcome RunAdmitted(KernelProblem problem, WorkMeter meter)
    {
        meter.Enter(KernelPhase.Admission);
        AdmittedProblem admitted = Admission.AdmitCharged(problem, _limits, meter);

        meter.Enter(KernelPhase.Feasibility);
        DifferenceSystem<string, KernelRule> system = new(admitted.Ids[0], StringComparer.Ordinal);
        Variable[] variables = Allocate<Variable>(meter, admitted.N, "CoordinateKernel.vars");
        variables[0] = system.Origin;

        for (int v = 1; v < admitted.N; v++)
        {
            Pay(meter);

            if (system.TryAddVariable(admitted.Ids[v], out variables[v]) != AddOutcome.Added)
            {
                throw new KernelDefectException($"E refused variable '{admitted.Ids[v]}'");
            }
        }

        // One handle is shared by every TryAddConstraint call, and its value is never read.
        ConstraintHandle handle = default;

        for (int rule = 0; rule < admitted.M; rule++)
        {
            Pay(meter);

            ConstraintProvenance<string, KernelRule> provenance = new(new KernelRule(KernelRuleKind.Input, rule), [], false);

            if (system.TryAddConstraint(variables[admitted.From[rule]], variables[admitted.To[rule]], admitted.W[rule], provenance, out handle) != AddOutcome.Added)
            {
                throw new KernelDefectException($"E refused constraint '{admitted.ConstraintIds[rule]}'");
            }
        }

        // Each Solve is limited to the budget still remaining, and Expect charges the solver's
        // reported work back to the meter.
        SolveOutcome<string, KernelRule> feasibility = Expect(system.Solve(meter.Remaining, meter.Cancellation), meter);

        // A conflict at this stage means the input rules contradict each other. It is returned as
        // a rejection, not thrown.
        if (feasibility is Conflict<string, KernelRule> conflict)
        {
            // The witness names each step of the conflict's walk by the author's
            // constraint id, found through the rule index of its provenance.
            IReadOnlyList<DifferenceConstraint<string, KernelRule>> walk = conflict.Walk;
            string[] witness = Allocate<string>(meter, walk.Count, "CoordinateKernel.witnessIds");

            for (int step = 0; step < witness.Length; step++)
            {
                Pay(meter);
                // Walk steps here carry only Input provenance, because the face and tie
                // constraints are added after feasibility succeeds. That makes Rule.Index a valid
                // index into ConstraintIds.
                witness[step] = admitted.ConstraintIds[walk[step].Provenance.Rule.Index];
            }

            return new Rejected(conflict, new FixedList<string>(witness), meter.Spent);
        }

        Solution<string, KernelRule> mostNegative = (Solution<string, KernelRule>)feasibility;

        Dyadic[] xFeasible = Allocate<Dyadic>(meter, admitted.N, "CoordinateKernel.xFeasible");

        for (int v = 0; v < admitted.N; v++)
        {
            Pay(meter);
            // Normally the dual starts from the most negative feasible point. The alternate start
            // takes each upper bound and needs every upper bound to be finite.
            xFeasible[v] = StartFromGreatestFeasible
                ? (mostNegative.UpperBound(variables[v]).TryGetValue(out Dyadic bound)
                    ? bound
                    : throw new KernelDefectException($"'{admitted.Ids[v]}' has no finite upper bound after admission"))
                : mostNegative.Value(variables[v]);
        }

        meter.Enter(KernelPhase.Dual);

        SuccessiveShortestPaths.Result dual = SuccessiveShortestPaths.Run(admitted, xFeasible, meter);

        meter.Enter(KernelPhase.Certificate);

        FixedList<long> flow = new(dual.Flow);
        CertificateReport first = Certify(admitted, flow, new FixedList<Dyadic>(dual.Point), meter, "the flow optimum");

        meter.Enter(KernelPhase.Tie);

        // Every arc that carries flow is tight at the optimum; its reverse
        // constraint pins it to equality, keeping the solve on the optimal face.
        if (!OmitFaceEqualities)
        {
            for (int arc = 0; arc < admitted.M; arc++)
            {
                Pay(meter);

                if (dual.Flow[arc] != 0)
                {
                    // Face equalities carry the arc's index, but tie constraints carry -v. For v
                    // >= 1, a negative index marks a tie step and a non-negative index marks a
                    // face equality.
                    ConstraintProvenance<string, KernelRule> faceProvenance = new(new KernelRule(KernelRuleKind.FaceEquality, arc), [], false);

                    // The reverse constraint has weight -W. Together with the input constraint
                    // from From to To with weight W, it pins x[To] - x[From] to exactly W.
                    if (system.TryAddConstraint(variables[admitted.To[arc]], variables[admitted.From[arc]], -admitted.W[arc], faceProvenance, out handle) != AddOutcome.Added)
                    {
                        throw new KernelDefectException($"E refused the face equality of '{admitted.ConstraintIds[arc]}'");
                    }
                }
            }
        }

        Solution<string, KernelRule> onFace = Expect(system.Solve(meter.Remaining, meter.Cancellation), meter) as Solution<string, KernelRule>
            ?? throw new KernelDefectException("the optimal face of a certified flow is infeasible");

        // Each variable after the origin, in order, is fixed at its bound on the
        // face; a step that gives no solution is a defect.
        TieStep[] trace = Allocate<TieStep>(meter, admitted.N - 1, "CoordinateKernel.trace");

        for (int v = 1; v < admitted.N; v++)
        {
            Pay(meter);

            Bound candidate = TieAtHighest ? onFace.UpperBound(variables[v]) : onFace.LowerBound(variables[v]);

            // After admission every variable should have finite bounds on the face. A missing
            // bound therefore counts as a defect, not as an input error.
            if (!candidate.TryGetValue(out Dyadic floor))
            {
                throw new KernelDefectException($"'{admitted.Ids[v]}' has no finite lower bound on the face after admission");
            }

            // Each tie step's provenance is tagged with the negated variable index. Variable 3
            // gets -3, for example.
            ConstraintProvenance<string, KernelRule> tieProvenance = new(
                new KernelRule(KernelRuleKind.FaceEquality, -v),
                [],
                false);

            SolveOutcome<string, KernelRule> step = system.FixAt(variables[v], floor, tieProvenance, meter.Remaining, meter.Cancellation);
            // FixAt is called directly instead of through Expect, so its work is charged here and
            // its interrupt is handled right below.
            meter.AddSolverWork(step.WorkSpent);

            if (step is Interrupted<string, KernelRule> stepStopped)
            {
                throw Stopped(meter, stepStopped.Reason);
            }

            if (step is not Solution<string, KernelRule> solved)
            {
                throw new KernelDefectException($"FixAt of '{admitted.Ids[v]}' at its lowest feasible value {floor.ToFractionString()} did not give a solution");
            }

            onFace = solved;
            trace[v - 1] = new TieStep(admitted.Ids[v], floor, step.WorkSpent);
        }

        Dyadic[] x = Allocate<Dyadic>(meter, admitted.N, "CoordinateKernel.values");
        Binary32Reading[] space = Allocate<Binary32Reading>(meter, admitted.N, "CoordinateKernel.readings");

        for (int v = 0; v < admitted.N; v++)
        {
            Pay(meter);
            x[v] = onFace.Value(variables[v]);

            // Each variable must still equal the value the tie gave it. The check starts after the
            // origin because the origin has no tie step.
            if (v > 0 && x[v] != trace[v - 1].Value)
            {
                throw new KernelDefectException($"'{admitted.Ids[v]}' ended at {x[v]} but the tie fixed it at {trace[v - 1].Value}");
            }

            space[v] = Binary32.Read(admitted.Ids[v], x[v]);
        }

        meter.Enter(KernelPhase.Certificate);
        // The second certificate reuses the flow from the dual. It checks that the tie point is
        // still optimal for that same flow, so the tie must not have left the optimal face.
        CertificateReport second = Certify(admitted, flow, new FixedList<Dyadic>(x), meter, "the returned tie point");

        FixedList<WorkSegment> segments = meter.CloseLedger();
        FixedList<string> ids = new(admitted.Ids);
        FixedList<Dyadic> values = new(x);

        return new Optimal(
            ids,
            values,
            second.PrimalValue ?? throw new KernelDefectException("the certified objective has no exact value"),
            second,
            first,
            new FixedList<Dyadic>(dual.Point),
            new FixedList<TieStep>(trace),
            new FixedList<Augmentation>(dual.Augmentations),
            new FixedList<Binary32Reading>(space),
            segments,
            meter.Spent);
    }

    /// <summary>
    /// Checks a flow and a point with the certificate checker; a failing verdict
    /// is a defect, an interrupted one a budget outcome.
    /// </summary>
    private static CertificateReport Certify(AdmittedProblem p, FixedList<long> flow, FixedList<Dyadic> point, WorkMeter meter, string what)
    {
        CertificateReport report = CertificateChecker.Check(
            new CertificateEvidence(
                p.N,
                p.NonOriginCoefficients,
                p.FromList,
                p.ToList,
                p.WeightList,
                flow,
                point),
            meter);

        switch (report.Verdict)
        {
            case CertificateVerdict.Holds:
                return report;
            case CertificateVerdict.Interrupted:
                // The checker does not report why it stopped, so the reason is taken from the
                // meter. Cancellation wins whenever either the meter or the token shows it.
                throw Stopped(meter, meter.Cancelled || meter.Cancellation.IsCancellationRequested
                    ? InterruptReason.Cancelled
                    : InterruptReason.BudgetExhausted);
            default:
                throw new KernelDefectException($"the certificate of {what} failed: {report.Verdict}, {report.Detail}");
        }
    }

    /// <summary>
    /// Records the solver's work; an interruption or a domain overflow stops the
    /// kernel with the matching outcome.
    /// </summary>
    private static SolveOutcome<string, KernelRule> Expect(SolveOutcome<string, KernelRule> outcome, WorkMeter meter)
    {
        // The solver's work is charged before the outcome is inspected, so interrupted and
        // overflowing solves are still counted in Spent.
        meter.AddSolverWork(outcome.WorkSpent);

        return outcome switch
        {
            Interrupted<string, KernelRule> stopped => throw Stopped(meter, stopped.Reason),
            DomainExceeded<string, KernelRule> => throw new KernelStopException(
                new KernelDomainExceeded(DomainLimit.SolverReported, "E refused a value it would report as outside its domain", meter.Spent)),
            _ => outcome,
        };
    }

    /// <summary>Maps the solver's interrupt reason onto the kernel's.</summary>
    private static KernelStopException Stopped(WorkMeter meter, InterruptReason reason) =>
        new(new KernelInterrupted(
            meter.Phase,
            reason == InterruptReason.Cancelled ? KernelInterruptReason.Cancelled : KernelInterruptReason.BudgetExhausted,
            meter.Spent));

    private static void Pay(WorkMeter meter)
    {
        // Every loop step costs one unit. An exhausted or cancelled meter stops the kernel
        // mid-loop.
        if (!meter.Charge(1))
        {
            throw Interrupt(meter);
        }
    }

    private static T[] Allocate<T>(WorkMeter meter, int elements, string site)
    {
        // Reserving must succeed before the array is created, so memory is accounted for in the
        // ledger ahead of the allocation.
        if (!meter.Reserve(elements))
        {
            throw Interrupt(meter);
        }

        return InputSized.Array<T>(meter, elements, site);
    }

    private static KernelStopException Interrupt(WorkMeter meter) =>
        new(new KernelInterrupted(
            meter.Phase,
            meter.Cancelled ? KernelInterruptReason.Cancelled : KernelInterruptReason.BudgetExhausted,
            meter.Spent));
}

public abstract class KernelOutcome
{
    private protected KernelOutcome(long workSpent)
    {
        WorkSpent = workSpent;
    }

    public long WorkSpent { get; }
}

/// <summary>
/// One input allocation as the kernel requested it: the site, the element count
/// asked for, and the ledger state at the moment of the request.
/// </summary>
internal readonly record struct AllocationReport(string Site, long Elements, long Reserved, long Spent);

/// <summary>
/// Every sized allocation goes through here; an observer, held in an AsyncLocal
/// and null unless a test sets it, sees each request against the ledger.
/// </summary>
internal static class InputSized
{
    /// <summary>
    /// Because the observer is AsyncLocal, a test's observer is seen only by its own async flow and
    /// not by concurrent runs.
    /// </summary>
    private static readonly AsyncLocal<Action<AllocationReport>?> s_observer = new();

    internal static Action<AllocationReport>? Observer
    {
        get => s_observer.Value;
        set => s_observer.Value = value;
    }

    public static T[] Array<T>(WorkMeter meter, int elements, string site)
    {
        s_observer.Value?.Invoke(new AllocationReport(site, elements, meter.Reserved, meter.Spent));

        return new T[elements];
    }

    public static Dictionary<TKey, TValue> Dictionary<TKey, TValue>(WorkMeter meter, int capacity, IEqualityComparer<TKey> comparer, string site)
        where TKey : notnull
    {
        s_observer.Value?.Invoke(new AllocationReport(site, capacity, meter.Reserved, meter.Spent));

        return new Dictionary<TKey, TValue>(capacity, comparer);
    }

    public static HashSet<T> HashSet<T>(WorkMeter meter, int capacity, IEqualityComparer<T> comparer, string site)
    {
        s_observer.Value?.Invoke(new AllocationReport(site, capacity, meter.Reserved, meter.Spent));

        return new HashSet<T>(capacity, comparer);
    }
}

internal sealed class OrdinalIds : IEqualityComparer<string>
{
    public static OrdinalIds Instance { get; } = new();

    public bool Equals(string? x, string? y) => string.Equals(x, y, StringComparison.Ordinal);

    public int GetHashCode(string obj) => obj.GetHashCode(StringComparison.Ordinal);
}

/// <summary>
/// A list whose every regrowth is reserved and paid through the given callbacks
/// before the new array is built.
/// </summary>
internal sealed class GrowthList<T>
{
    private T[] _items;
    private int _count;
    private readonly WorkMeter _meter;
    private readonly string _site;

    private readonly Action<long> _reserve;
    private readonly Action<long> _pay;

    public GrowthList(WorkMeter meter, string site, Action<long> reserve, Action<long> pay)
    {
        _meter = meter;
        _site = site;
        _reserve = reserve;
        _pay = pay;
        _items = [];
    }

    public int Count => _count;

    public T this[int index] { get => _items[index]; set => _items[index] = value; }

    public void Add(T item)
    {
        if (_count == _items.Length)
        {
            Grow();
        }

        _items[_count++] = item;
    }

    /// <summary>
    /// The slot is cleared after the count drops so that no stale reference is left behind. Calling
    /// this on an empty list is not guarded.
    /// </summary>
    public void RemoveLast() => _items[--_count] = default!;

    public void Clear()
    {
        // Only slots in use are cleared. The capacity is kept, so refilling the list costs no new
        // reservation until it is full again.
        Array.Clear(_items, 0, _count);
        _count = 0;
    }

    /// <summary>The result copy is an ordinary attributed input allocation, reserved and paid for its exact count.</summary>
    public T[] ToExactArray(string resultSite)
    {
        // The exact copy is reserved and paid for at _count. An empty list therefore reserves
        // nothing and returns a zero-length array.
        _reserve(_count);
        T[] exact = InputSized.Array<T>(_meter, _count, resultSite);
        _pay(_count);
        Array.Copy(_items, exact, _count);

        return exact;
    }

    private void Grow()
    {
        // Growth starts at 4 and then doubles: 4, 8, 16. The whole new capacity is reserved, but
        // only the elements actually copied are paid for.
        int target = _items.Length == 0 ? 4 : 2 * _items.Length;

        _reserve(target);
        T[] grown = InputSized.Array<T>(_meter, target, _site);
        _pay(_count);
        Array.Copy(_items, grown, _count);

        _items = grown;
    }
}

/// <summary>
/// The kernel's tag for each constraint it adds: the rule kind and an index,
/// which for input rules is the author's constraint index.
/// </summary>
public readonly record struct KernelRule(KernelRuleKind Kind, int Index);

/// <summary>
/// Work attribution: which phase paid, and how much.
/// </summary>
public readonly record struct WorkSegment(KernelPhase Phase, long Units);
