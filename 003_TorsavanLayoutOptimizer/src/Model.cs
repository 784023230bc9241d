using System.Linq;
using System.Numerics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Optimizer;

/// <summary>One arc of an augmenting path: a row constraint traversed forward or reverse.</summary>
public readonly record struct PathArc(int Constraint, bool Forward);

/// <summary>One successful shortest-augmenting-path step.</summary>
public sealed record Augmentation(int Source, int Sink, BigInteger Distance, FixedList<PathArc> Path)
{
    /// <summary>Whether the path contains at least one reverse (cancellation) arc.</summary>
    public bool UsesReverseArc => Path.Any(a => !a.Forward);
}

/// <summary>One deterministic oracle decision: a variable pinned to a value.</summary>
public sealed record TieStep(string Variable, Dyadic Value, long SolverWork);

/// <summary>
/// A diagnostic single-precision reading of one finalised dyadic value and whether it round-trips exactly.
/// The reading never changes a dyadic result.
/// </summary>
public sealed record Binary32Reading(string Variable, Dyadic Value, float Converted, bool Finite, bool RoundTrips)
{
    /// <summary>True when the converted value is finite and round-trips exactly.</summary>
    public bool Exact => Finite && RoundTrips;
}

/// <summary>Proof-checked layout values, certificates, oracle tie trace and telemetry from one exact solve.</summary>
public sealed class Optimal : KernelOutcome
{
    /// <summary>
    /// Every list is stored as given, with no check on lengths or alignment; callers must pass
    /// values and flowPoint in the same order and length as variables.
    /// </summary>
    internal Optimal(FixedList<string> variables, FixedList<Dyadic> values, Dyadic objective,
        CertificateReport certificate, CertificateReport flowCertificate, FixedList<Dyadic> flowPoint,
        FixedList<TieStep> tieTrace, FixedList<Augmentation> augmentations, FixedList<Binary32Reading> binary32,
        FixedList<WorkSegment> ledger, long workSpent)
        : base(workSpent)
    {
        // Values, FlowPoint and Binary32 readings are looked up by the ids in this list, so its
        // order fixes the meaning of the other lists.
        Variables = variables;
        Values = values;
        Objective = objective;
        Certificate = certificate;
        FlowCertificate = flowCertificate;
        FlowPoint = flowPoint;
        // TieTrace keeps pin order, and each step carries the solver work spent on it, so
        // reordering the trace would misattribute that work.
        TieTrace = tieTrace;
        // Augmentations are kept in the order they were applied, since later paths may cancel flow
        // from earlier ones through reverse arcs.
        Augmentations = augmentations;
        // The readings are diagnostic only; Values stays the authoritative dyadic result even when
        // a reading is inexact or not finite.
        Binary32 = binary32;
        Ledger = ledger;
    }

    /// <summary>Variable ids.</summary>
    public FixedList<string> Variables { get; }

    /// <summary>The primal solution aligned to <see cref="Variables"/>.</summary>
    public FixedList<Dyadic> Values { get; }

    /// <summary>The optimal objective value.</summary>
    public Dyadic Objective { get; }

    /// <summary>The primal certificate.</summary>
    public CertificateReport Certificate { get; }

    /// <summary>The flow-potential certificate.</summary>
    public CertificateReport FlowCertificate { get; }

    /// <summary>The primal network flow at the optimum, aligned to <see cref="Variables"/>.</summary>
    public FixedList<Dyadic> FlowPoint { get; }

    /// <summary>The deterministic oracle tie-breaking trace, in pin order.</summary>
    public FixedList<TieStep> TieTrace { get; }

    /// <summary>The shortest-augmenting-path steps of the flow layer, in order.</summary>
    public FixedList<Augmentation> Augmentations { get; }

    /// <summary>Diagnostic binary32 readings.</summary>
    public FixedList<Binary32Reading> Binary32 { get; }

    /// <summary>True when every diagnostic binary32 conversion is exact.</summary>
    public bool Binary32Exact => Binary32.All(r => r.Exact);

    /// <summary>The work ledger, in order.</summary>
    public FixedList<WorkSegment> Ledger { get; }
}
/// <summary>The constraint system is jointly infeasible; the witness is the solver's conflict.</summary>
public sealed class Rejected : KernelOutcome
{
    /// <summary>
    /// The witness and its id list are taken as given; nothing here checks that the ids match the
    /// constraints named in the witness.
    /// </summary>
    internal Rejected(Conflict<string, KernelRule> witness, FixedList<string> witnessConstraintIds, long workSpent)
        : base(workSpent)
    {
        Witness = witness;
        WitnessConstraintIds = witnessConstraintIds;
    }

    /// <summary>The solver's conflict witness.</summary>
    public Conflict<string, KernelRule> Witness { get; }

    /// <summary>The witness' constraint ids.</summary>
    public FixedList<string> WitnessConstraintIds { get; }
}

/// <summary>A phase of certified work was interrupted before a terminal outcome existed.</summary>
public sealed class KernelInterrupted : KernelOutcome
{
    /// <summary>
    /// This outcome means no terminal result was reached, so Phase names where the work stopped,
    /// not a phase that finished.
    /// </summary>
    internal KernelInterrupted(KernelPhase phase, KernelInterruptReason reason, long workSpent)
        : base(workSpent)
    {
        Phase = phase;
        Reason = reason;
    }

    /// <summary>The phase that was active.</summary>
    public KernelPhase Phase { get; }

    /// <summary>Why it stopped.</summary>
    public KernelInterruptReason Reason { get; }
}

/// <summary>The instance was refused by the kernel.</summary>
public sealed class Refused : KernelOutcome
{
    /// <summary>
    /// Detail is free diagnostic text; code that branches on the refusal should use Reason.
    /// </summary>
    internal Refused(RefusalReason reason, string detail, long workSpent) : base(workSpent)
    {
        Reason = reason;
        Detail = detail;
    }

    /// <summary>The structured refusal category.</summary>
    public RefusalReason Reason { get; }

    /// <summary>A diagnostic string.</summary>
    public string Detail { get; }
}

/// <summary>A value would leave the kernel's working domain.</summary>
public sealed class KernelDomainExceeded : KernelOutcome
{
    /// <summary>
    /// The limit names which working-domain bound a value would have crossed, and Detail carries
    /// the text explaining it.
    /// </summary>
    internal KernelDomainExceeded(DomainLimit limit, string detail, long workSpent) : base(workSpent)
    {
        Limit = limit;
        Detail = detail;
    }

    /// <summary>The exhausted limit.</summary>
    public DomainLimit Limit { get; }

    /// <summary>A diagnostic string.</summary>
    public string Detail { get; }
}

/// <summary>A resource bound was exceeded.</summary>
public sealed class KernelCapacityExceeded : KernelOutcome
{
    /// <summary>
    /// This overload records zero work spent, so use it only when the bound is hit before any
    /// certified work is charged; otherwise use the overload that takes workSpent.
    /// </summary>
    internal KernelCapacityExceeded(KernelCapacityKind kind, long maximum, long requested) : base(0)
    {
        Kind = kind;
        Maximum = maximum;
        Requested = requested;
    }

    /// <summary>
    /// Use this overload once work has been charged, so the outcome reports the work actually spent
    /// before the limit stopped the run.
    /// </summary>
    internal KernelCapacityExceeded(KernelCapacityKind kind, long maximum, long requested, long workSpent)
        : base(workSpent)
    {
        Kind = kind;
        Maximum = maximum;
        Requested = requested;
    }

    /// <summary>Whether a count or an operation exceeded a limit.</summary>
    public KernelCapacityKind Kind { get; }

    /// <summary>The limit.</summary>
    public long Maximum { get; }

    /// <summary>The requested count or operations.</summary>
    public long Requested { get; }
}

/// <summary>A variable whose value or the objective is unconstrained in one direction.</summary>
public sealed class UnboundedVariable : KernelOutcome
{
    /// <summary>
    /// Direction says which way the variable or objective runs without bound; the id names the
    /// variable involved.
    /// </summary>
    internal UnboundedVariable(string variable, UnboundedDirection direction, long workSpent) : base(workSpent)
    {
        Variable = variable;
        Direction = direction;
    }

    /// <summary>The variable id.</summary>
    public string Variable { get; }

    /// <summary>Which direction is unbounded.</summary>
    public UnboundedDirection Direction { get; }
}

/// <summary>An internal defect, reported with a diagnostic.</summary>
public sealed class EngineDefect : KernelOutcome
{
    /// <summary>
    /// A defect is reported as an outcome carrying the failing phase, rather than thrown as an
    /// exception.
    /// </summary>
    internal EngineDefect(KernelPhase phase, string detail, long workSpent) : base(workSpent)
    {
        Phase = phase;
        Detail = detail;
    }

    /// <summary>The phase that failed.</summary>
    public KernelPhase Phase { get; }

    /// <summary>A diagnostic string.</summary>
    public string Detail { get; }
}
