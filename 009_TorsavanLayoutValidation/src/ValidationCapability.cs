using System.Collections.Immutable;
using Torsavan.Layout.Model;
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
