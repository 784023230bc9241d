namespace Torsavan.Layout.Optimizer;

/// <summary>First fields of the input that admission could not read.</summary>
public enum RefusalReason
{
    NullProblem,
    NullList,
    NegativeBudget,
    NoOrigin,
    CoefficientCountMismatch,
    EmptyVariableId,
    DuplicateVariableId,
    NullConstraint,
    EmptyConstraintId,
    DuplicateConstraintId,
    UnknownVariable,
    ZeroDenominator,
    NonDyadicConstant
}

/// <summary>Soundness check found after a constructive return.</summary>
public enum CertificateVerdict
{
    Holds,
    NegativeFlow,
    ConservationBroken,
    PointInfeasible,
    CostsUnequal,
    Malformed,
    Interrupted,
    SolverDomainExceeded
}

/// <summary>First independent limit that made a proved output leave the exact domain.</summary>
public enum DomainLimit
{
    /// <summary>A demand, cost, flow, or admission count already exceeded the kernel ceiling.</summary>
    Constant,

    /// <summary>The chosen tied face leaves the value bound.</summary>
    ValueBound,

    /// <summary>Prices enter the object balance and exceed the objective bound.</summary>
    ObjectiveBound,

    /// <summary>A chosen solver-E row or column exceeded the internal limit.</summary>
    SolverReported
}

/// <summary>Allocation site that exceeded this kernel's dimensional proof.</summary>
public enum KernelCapacityKind
{
    /// <summary>The admitted optimizer column count exceeded <c>MaxVariables</c>.</summary>
    Variables,

    /// <summary>The admitted SSP row count exceeded <c>MaxConstraints</c>.</summary>
    Constraints,

    /// <summary>The exact total-demand proof exceeded <c>MaxDemand</c>.</summary>
    Demand,

    /// <summary>Solver E reported more columns than the optimizer admitted.</summary>
    SolverVariables,

    /// <summary>Solver E reported more rows than the optimizer admitted.</summary>
    SolverConstraints
}

/// <summary>Stage of a kernel run to which work is charged.</summary>
public enum KernelPhase
{
    Admission,
    Feasibility,
    Dual,
    Certificate,
    Tie
}

/// <summary>Origin of a kernel rule.</summary>
public enum KernelRuleKind
{
    /// <summary>The native admission or certificate defined this rule.</summary>
    Input,

    /// <summary>Equality edge implied by an active non-negative inverted bound.</summary>
    FaceEquality,

    /// <summary>Constraint or variable-bound check at the verified point.</summary>
    PointCheck
}

/// <summary>Direction in which a value is unbounded.</summary>
public enum UnboundedDirection
{
    Below,
    Above,
    Both
}

/// <summary>
/// Carries an expected outcome, such as an interruption, out of deep solver code up to the caller.
/// </summary>
internal sealed class KernelStopException : Exception
{
    public KernelStopException(KernelOutcome outcome) : base("kernel stop") => Outcome = outcome;
    public KernelOutcome Outcome { get; }
}

/// <summary>
/// Signals a broken internal invariant, as distinct from a refusal or an interruption.
/// </summary>
internal sealed class KernelDefectException(string message) : Exception(message);
