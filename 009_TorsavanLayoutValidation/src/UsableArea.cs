/*
 * Recomputes the usable rectangles from the request alone and checks the caller's declared
 * rectangle against them before validating the drawing inside it. Validate first requires a
 * context read under slide-obstacles/1 with no rectangle bound. It then runs Recompute under a
 * fresh meter, requires the declared rectangle to equal the recomputed one at its index, and
 * passes the drawing to AdomainValidator with that rectangle bound and whatever budget remains.
 * The result tuple carries the outcome, the recomputation's own spending and the rectangle used,
 * which is null on every refusal.
 */
using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Validation;

/// <summary>The rectangles of a recomputation, or the reason the request refuses, and the cost.</summary>
public sealed class UsableAreaRecount
{
    public UsableAreaRecount(ImmutableArray<UsableRectangle> rectangles, string? refusal, long spent)
    {
        Rectangles = rectangles;
        Refusal = refusal;
        Spent = spent;
    }

    public ImmutableArray<UsableRectangle> Rectangles { get; }

    /// <summary>The reason the recomputation refused; <see langword="null"/> where it succeeded.</summary>
    public string? Refusal { get; }

    /// <summary>
    /// Meter units the recomputation used; this is filled in even when it stopped on the budget or
    /// on cancellation.
    /// </summary>
    public long Spent { get; }
}

/// <summary>
/// The usable area of the original request, recomputed from the request alone: the rectangle the caller declared must be
/// the recomputed one at its index, and the drawing is then validated inside it.
/// </summary>
public static class UsableAreaValidator
{
    public static (ValidationOutcome, long, UsableRectangle?) Validate(
        AdmittedContext original, UsableRectangle declared, string drawingJson, float? departureLengthPt,
        DrawingConvention convention, ValidationCapability capability, long budget, CancellationToken cancellation)
    {
        // This overload is the relaxed overload with no rule relaxations.
        return Validate(original, declared, drawingJson, departureLengthPt, convention, capability, RuleRelaxations.None, budget, cancellation);
    }

    public static (ValidationOutcome, long, UsableRectangle?) Validate(
        AdmittedContext original, UsableRectangle declared, string drawingJson, float? departureLengthPt,
        DrawingConvention convention, ValidationCapability capability, RuleRelaxations relaxations, long budget,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(declared);

        // A Pool means a rectangle is already bound, and a null SlideObstacles means the context
        // was not read under slide-obstacles/1.
        if (original.Pool is not null || original.SlideObstacles is null)
        {
            return (Refused("the original context must be read under slide-obstacles/1 and bound to no rectangle", 0L), 0L, null);
        }

        var recount = Recompute(original, budget, cancellation);
        if (recount.Refusal is not null)
        {
            // The two stop texts set by Recompute are turned back into their own failure kinds.
            // Every other refusal text becomes an OutsideDomain refusal.
            var refusal = recount.Refusal is "Cancelled" or "BudgetExhausted"
                ? ValidationOutcome.Refuse(new ValidationFailure(
                    recount.Refusal == "Cancelled" ? FailureKind.Cancelled : FailureKind.BudgetExhausted,
                    ImmutableArray.Create(new Violation(
                        recount.Refusal == "Cancelled" ? ValidationRule.Cancelled : ValidationRule.BudgetExhausted,
                        ImmutableArray<string>.Empty, "the recomputation of the usable rectangles stopped: " + recount.Refusal)), 0L, 0L))
                : Refused("the recomputation refuses the request: " + recount.Refusal, 0L);
            return (refusal, recount.Spent, null);
        }

        // The index is range-checked before it is used. A declared index of 3 against two
        // recomputed rectangles is refused, and the message reports the count of 2.
        if (declared.Index < 0 || declared.Index >= recount.Rectangles.Length || recount.Rectangles[declared.Index] != declared)
        {
            return (Refused("the declared " + declared.Text + " is not the recomputed rectangle at its index; the recomputation holds "
                + recount.Rectangles.Length.ToString(CultureInfo.InvariantCulture) + " rectangle(s)", 0L), recount.Spent, null);
        }

        var rectangle = recount.Rectangles[declared.Index];
        // The validator gets only what the recomputation left. With a budget of 1000 and 300
        // spent, it gets 700. If 1200 was spent, Max clamps this to 0 rather than passing a
        // negative budget.
        var outcome = AdomainValidator.Validate(
            original.WithUsableRectangle(rectangle), drawingJson, departureLengthPt, convention, capability, relaxations,
            System.Math.Max(0L, budget - recount.Spent), cancellation);
        // The middle item counts the recomputation only, not the validator's spending.
        return (outcome, recount.Spent, rectangle);
    }

    private static ValidationOutcome Refused(string detail, long spent)
    {
        // The violation points at the "rectangle" input, and the failure records 0 for its second
        // count.
        return ValidationOutcome.Refuse(new ValidationFailure(FailureKind.OutsideDomain,
            ImmutableArray.Create(new Violation(ValidationRule.UsableRectangleNotRecomputed,
                ImmutableArray.Create("rectangle"), detail)), spent, 0L));
    }

    /// <summary>The recomputation of the usable rectangles from the request, metered against <paramref name="budget"/>.</summary>
    public static UsableAreaRecount Recompute(AdmittedContext context, long budget, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(context);

        var meter = new ValidationMeter(budget, cancellation);
        try
        {
            string? refusal;
            var rectangles = Run.Rectangles(context.Request, meter, out refusal);
            return new UsableAreaRecount(rectangles, refusal, meter.Spent);
        }
        catch (MeterStop)
        {
            // A MeterStop discards any partial rectangles. The meter's Cancelled flag tells
            // cancellation apart from budget exhaustion.
            return new UsableAreaRecount(ImmutableArray<UsableRectangle>.Empty,
                meter.Cancelled ? "Cancelled" : "BudgetExhausted", meter.Spent);
        }
        catch (NumericDomainException exception)
        {
            // Numeric-domain failures keep the exception's message after the prefix, so Validate
            // reports them as ordinary OutsideDomain refusals.
            return new UsableAreaRecount(ImmutableArray<UsableRectangle>.Empty, "NumericDomain: " + exception.Message, meter.Spent);
        }
    }
}
