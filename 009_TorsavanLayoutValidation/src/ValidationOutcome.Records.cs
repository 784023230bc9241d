using System.Collections.Immutable;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Validation;

/// <summary>A rule failure the triggering budget accompanies; null for an accepted drawing. Corresponds to layout-contracts/2 §18.2.</summary>
/// <param name="Budget">The triggering declared budget — the absolute declared pool cap, charge
/// at most the cap — on a budget-exhausted kind, else null.</param>
/// <param name="Reason">How a chunked input ended in a budget-exhausted failure, else null.</param>
/// <param name="Partial">The decisions at the abort — populated only under the reason;
/// atomic acceptance still holds.</param>
public sealed record ValidationFailure(
    FailureKind Kind, ImmutableArray<Violation> Violations, long Spent, long Reads,
    long? Budget = null, AbortReason? Reason = null,
    ChunkMeasure? ChunkBytes = null, PartialDecision? Partial = null);

/// <summary>The result of an admitted request. Corresponds to layout-contracts/2 §18.2.</summary>
public sealed record ValidationOutcome(ValidatedDrawing? Validated, ValidationFailure? Failure)
{
    /// <summary>Whether the drawing was accepted.</summary>
    public bool Accepted => Validated is not null;

    /// <summary>Accepts a drawing.</summary>
    public static ValidationOutcome Accept(ValidatedDrawing validated) => new(validated, null);

    /// <summary>Refuses a drawing with a failure record.</summary>
    public static ValidationOutcome Refuse(ValidationFailure failure) => new(null, failure);
}
