/*
 * Carries a validation result as a value: Accept wraps a validated drawing and Refuse wraps a
 * failure, each leaving the other side null.
 */
namespace Torsavan.Layout.Validation;

/// <summary>The result of <see cref="Validator.Validate"/>: valid and named
/// failures are one type, never an exception (T1 L12; diagnostic only in
/// slice 1, see OQ-16).</summary>
public sealed class ValidationOutcome
{
    /// <summary>
    /// Private, so callers get outcomes only through Accept and Refuse.
    /// </summary>
    private ValidationOutcome(
        ValidatedDrawing? validated, ValidationFailure? failure)
    {
        Validated = validated;
        Failure = failure;
    }

    public ValidatedDrawing? Validated { get; }
    public ValidationFailure? Failure { get; }
    /// <summary>
    /// Success depends on Validated alone; Failure is not consulted.
    /// </summary>
    public bool IsValidated => Validated is not null;

    internal static ValidationOutcome Accept(ValidatedDrawing d) =>
        new(d, null);

    internal static ValidationOutcome Refuse(ValidationFailure f) =>
        new(null, f);

    /// <summary>
    /// Any convention kind other than R7, R8 or R9 falls through to the r4 text; the refusal branch
    /// assumes Failure is non-null.
    /// </summary>
    public override string ToString() =>
        Validated is not null
            ? Validated.ConventionKind switch
            {
                DrawingConvention.V45R9 =>
                    "validated (a-domain-v1, drawing-convention-v4.5-r9)",
                DrawingConvention.V45R8 =>
                    "validated (a-domain-v1, drawing-convention-v4.5-r8)",
                DrawingConvention.V45R7 =>
                    "validated (a-domain-v1, drawing-convention-v4.5-r7)",
                _ =>
                    "validated (a-domain-v1, drawing-convention-v4.5-r4)",
            }
            : Failure!.ToString()!;
}
