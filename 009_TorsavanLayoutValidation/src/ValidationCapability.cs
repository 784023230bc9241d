using System.Collections.Immutable;
using Torsavan.Layout.Model;
using Torsavan.Layout.Numerics;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Validation;

/// <summary>
/// The capabilities the first-domain validator can independently verify. Corresponds
/// to layout-contracts/2 §18.1.
/// </summary>
public enum ValidationCapability
{
    /// <summary>The first domain only.</summary>
    FirstDomain,

    /// <summary>natural-returns/1: the first domain plus lawful B-route corridors outside the node face.</summary>
    NaturalReturns,

    /// <summary>The link-compact-lanes capability.</summary>
    LinkCompactLanes,

    /// <summary>link-compact-lanes/2.</summary>
    LinkCompactLanes2,

    /// <summary>link-compact-lanes/3: the fifth layout capability, declared independently.
    /// Corresponds to layout-contracts/2 §18.1.</summary>
    LinkCompactLanes3,

    /// <summary>
    /// link-compact-lanes/4: the sixth layout capability, declared independently.
    /// Corresponds to layout-contracts/2 §18.1.
    /// </summary>
    LinkCompactLanes4,

    /// <summary>
    /// link-compact-lanes/4 plus structural-zones/1: the structural capability, declared
    /// separately (layout-contracts/2 §18.1).
    /// </summary>
    LinkCompactLanes4Structural,
}

/// <summary>Whether the drawing matches the stated request. Corresponds to layout-contracts/2 §18.2.</summary>
/// <param name="Validated">The independent account, when eligible.</param>
/// <param name="Kind">Eligible, or the kind naming what was refused and why.</param>
/// <param name="Violations">The numeric-domain outcome, when refused for a domain reason.</param>
/// <param name="Spent">The solver budget consumed by the triggering layout request — zero for an
/// eligibility input refusal (<see cref="EligibilityKind.NegativeBudget"/> or
/// <see cref="EligibilityKind.NullInput"/>), which consumes no budget (§18.1).</param>
/// <param name="Reads">The drawing-read budget consumed by this outcome (§18.1).</param>
public sealed record EligibilityOutcome(
    ValidatedDrawing? Validated, EligibilityKind Kind, ImmutableArray<Violation> Violations,
    long Spent, long Reads);

/// <summary>Whether a drawing's numbers stay within the stated domain. Corresponds to layout-contracts/2 §18.3.</summary>
public enum EligibilityKind
{
    /// <summary>The drawing is eligible; the failure is null.</summary>
    Eligible,

    /// <summary>Some value is excluded; the failure record holds the cause.</summary>
    Refused,

    /// <summary>The work exceeded a budget; the triggering declared budget is recorded.</summary>
    BudgetExhausted,

    /// <summary>The caller withdrew the work; the recorded violation carries cancelled.</summary>
    Cancelled,

    /// <summary>A negative solver budget on a validation request; refused as budget-exhausted before any work is performed. Corresponds to layout-contracts/2 §18.3.</summary>
    NegativeBudget,

    /// <summary>The path was null; refused as malformed-drawing before any work is performed. Corresponds to layout-contracts/2 §18.3.</summary>
    NullInput,

    /// <summary>The drawing fits none of the pitch ranges the considered conventions measure against — structurally admissible, metrically undefined.</summary>
    UndefinedProfile,
}

/// <summary>Which failure category the record names. Corresponds to layout-contracts/2 §18.2.</summary>
public enum FailureKind
{
    /// <summary>The drawing lies outside the supported first domain.</summary>
    OutsideDomain,

    /// <summary>The input cannot be read soundly (budget exhaustion included).</summary>
    MalformedDrawing,

    /// <summary>A rule check failed or the identity does not match.</summary>
    Invalid,

    /// <summary>A negative solver budget; refused as budget-exhausted.</summary>
    NegativeBudget,

    /// <summary>The validator hit its pool charge cap; refused as budget-exhausted. Corresponds to layout-contracts/2 §18.2.</summary>
    BudgetExhausted,

    /// <summary>The validator observed caller cancellation. Corresponds to layout-contracts/2 §18.2.</summary>
    Cancelled,

    /// <summary>No considered convention's measuring range holds the drawing — structurally admissible, metrically undefined; distinct from <see cref="Invalid"/>.</summary>
    UndefinedConvention,
}

/// <summary>A drawing the validator read and accepted.</summary>
public sealed class ValidatedDrawing
{
    /// <summary>The validated drawing's identity.</summary>
    public DrawingIdentity Identity { get; }

    /// <summary>The measured length of every non-empty node-aware departure stub, in points — absent for a drawing with none.</summary>
    public double? DepartureLength { get; }

    /// <summary>The drawing the request is measured against, as the validator read it.</summary>
    public FinalDrawing Drawing { get; }

    /// <summary>The normative representation the validation was carried out on, as read.</summary>
    public string NormalizedDescription { get; }

    /// <summary>The capability declared.</summary>
    public ValidationCapability Capability { get; init; }

    /// <summary>Each rule that ran, in order.</summary>
    public ImmutableArray<string> ChecksRun { get; }

    /// <summary>One record per place-crossing, in route order then place order.</summary>
    public ImmutableArray<CrossingRecord> Crossings { get; }

    /// <summary>The subset of <see cref="TransitionKind"/> values the validator identified as authorized by <c>natural-returns/1</c>. Corresponds to layout-contracts/2 §18.2.</summary>
    public ImmutableArray<TransitionKind> AuthorizedTransitions { get; }

    /// <summary>The drawing convention the drawing was verified under. <see cref="DrawingConvention.V45R4"/> is the default.</summary>
    public DrawingConvention Convention { get; }

    /// <summary>The ordering-preservation verdicts the validator recounted from the declared request, for a drawing that declared the optional broken-ordering record; empty otherwise.</summary>
    public ImmutableArray<OrderingVerdict> Ordering { get; init; }

    /// <summary>The solver budget consumed by the triggering layout request — zero for an
    /// eligibility input refusal, which consumes no budget (§18.1). Corresponds to
    /// layout-contracts/2 §18.1.</summary>
    public long Spent { get; }

    /// <summary>The drawing-read budget consumed by this outcome. Corresponds to
    /// layout-contracts/2 §18.1.</summary>
    public long Reads { get; }

    /// <summary>The relaxations the request this drawing was validated over carried. Corresponds to layout-contracts/2 §18.2.</summary>
    public RuleRelaxations Relaxations { get; init; }

    /// <summary>Constructs a validated drawing.</summary>
    public ValidatedDrawing(
        DrawingIdentity identity, double? departureLength, FinalDrawing drawing,
        string normalizedDescription, ImmutableArray<string> checksRun,
        ImmutableArray<CrossingRecord> crossings, long spent, long reads,
        DrawingConvention convention = DrawingConvention.V45R4,
        ImmutableArray<TransitionKind> authorizedTransitions = default)
    {
        // Accepts a default authorized-transitions array and stores it as empty, so readers never
        // meet a default array.
        Identity = identity; DepartureLength = departureLength; Drawing = drawing;
        NormalizedDescription = normalizedDescription; ChecksRun = checksRun; Crossings = crossings;
        Convention = convention;
        AuthorizedTransitions = authorizedTransitions.IsDefault ? [] : authorizedTransitions;
        Spent = spent;
        Reads = reads;
    }
}
