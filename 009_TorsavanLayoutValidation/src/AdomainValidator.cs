/*
 * Validates a serialised drawing against an admitted context. The shorter overloads fill in
 * convention V45R4, capability FirstDomain and no relaxations. The full overload first refuses
 * undefined arguments and negative budgets, then creates a meter. It runs these steps in order: a
 * uniform-scale check that may answer alone, the context's domain check, reading the drawing JSON,
 * the strict or loose rule pass, and the ordering rule. Any violation from these steps refuses the
 * drawing. Otherwise the accepted drawing carries a check list describing everything applied, plus
 * crossings, spending and authorised transitions. Meter stops and numeric-domain exceptions are
 * turned into refusals that report the meter's spending.
 */
using System.Collections.Immutable;
using System.Globalization;

using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Validation;

/// <summary>The layout validator: judges a serialised drawing against an admitted context and either accepts it
/// with the checks it ran or refuses it with the violations it found.</summary>
public static class AdomainValidator
{
    /// <summary>The check names this validator runs, in order.</summary>
    public static readonly ImmutableArray<string> Checks = ["domain", "identity", "sizes", "routes", "places",
        "own-endpoints", "route-clearance", "route-route", "labels", "nodes", "lanes", "inner-rectangle"];

    /// <summary>Validate a serialised drawing under <see cref="DrawingConvention.V45R4"/>.</summary>
    /// <param name="context">The admitted input.</param>
    /// <param name="drawingJson">The drawing.</param>
    /// <param name="departureLengthPt">The supplied final-run cap.</param>
    /// <param name="budget">The work-operation budget.</param>
    /// <param name="cancellation">Checked in the hot loop.</param>
    public static ValidationOutcome Validate(
        AdmittedContext context,
        string drawingJson,
        float? departureLengthPt,
        long budget,
        CancellationToken cancellation)
        => Validate(context, drawingJson, departureLengthPt, DrawingConvention.V45R4, budget, cancellation);

    /// <summary>Validate a serialised drawing under the named convention and the first-domain capability.</summary>
    public static ValidationOutcome Validate(
        AdmittedContext context,
        string drawingJson,
        float? departureLengthPt,
        DrawingConvention convention,
        long budget,
        CancellationToken cancellation)
        => Validate(context, drawingJson, departureLengthPt, convention, ValidationCapability.FirstDomain, budget,
            cancellation);

    /// <summary>Validate a serialised drawing under the named convention and capability, with no relaxations.</summary>
    public static ValidationOutcome Validate(
        AdmittedContext context,
        string drawingJson,
        float? departureLengthPt,
        DrawingConvention convention,
        ValidationCapability capability,
        long budget,
        CancellationToken cancellation)
        => Validate(context, drawingJson, departureLengthPt, convention, capability, RuleRelaxations.None, budget,
            cancellation);

    /// <summary>Validate a serialised drawing under the named convention, capability and relaxations.</summary>
    /// <remarks>An undefined convention or capability, or no relaxations, refuses everything; a negative budget is
    /// refused before any work is done.</remarks>
    public static ValidationOutcome Validate(
        AdmittedContext context,
        string drawingJson,
        float? departureLengthPt,
        DrawingConvention convention,
        ValidationCapability capability,
        RuleRelaxations relaxations,
        long budget,
        CancellationToken cancellation)
    {
        // Enum.IsDefined also rejects cast values outside the enum, such as a convention cast from
        // 999. No meter exists yet, so this refusal reports 0 units spent and 0 reads.
        if (!Enum.IsDefined(convention) || !Enum.IsDefined(capability) || relaxations is null)
        {
            return RefuseUndefinedConvention();
        }

        // A budget of zero passes this guard; whether any work then fits is decided by the meter's
        // charges.
        if (budget < 0)
        {
            return ValidationOutcome.Refuse(new ValidationFailure(FailureKind.NegativeBudget,
                [new Violation(ValidationRule.NegativeBudget, [], "the budget " + budget + " is negative")], 0, 0));
        }

        // Every Fail below reports meter.Spent and meter.Reads, so refusals from this point on
        // show the work done before they were reached.
        var meter = new ValidationMeter(budget, cancellation);

        try
        {
            // This sits inside the try because Charge can stop the meter. If it does, the catch
            // reports budget exhaustion or cancellation instead of a malformed drawing.
            if (context == null || drawingJson == null)
            {
                meter.Charge(1);
                return Fail(FailureKind.MalformedDrawing, meter, new Violation(
                    ValidationRule.MalformedDrawing, [],
                    context == null ? "the admitted context is null" : "the drawing JSON is null"));
            }

            // A non-null result is a complete outcome and is returned as it stands. Null means the
            // ordinary path continues.
            var uniform = UniformScaleCheck.Validate(context, drawingJson, departureLengthPt, convention,
                capability, relaxations, meter, budget, cancellation);
            if (uniform != null)
            {
                return uniform;
            }

            // The flags are cumulative: R7 holds for V45R7, V45R8 and V45R9, and R8 for V45R8 and
            // V45R9. V45R4 leaves both false.
            var run = new Run(context, meter)
            {
                R7 = convention == DrawingConvention.V45R7 || convention == DrawingConvention.V45R8
                    || convention == DrawingConvention.V45R9,
                R8 = convention == DrawingConvention.V45R8 || convention == DrawingConvention.V45R9,
                Capability = capability,
                Relaxations = relaxations,
            };

            // The domain check looks only at the context, so an out-of-domain context is refused
            // before the drawing JSON is parsed at all.
            var domainViolations = run.Domain();
            if (domainViolations.Count > 0)
            {
                return Fail(FailureKind.OutsideDomain, meter, domainViolations.ToImmutable("Validate.domain"));
            }

            FinalDrawing drawing;
            try
            {
                // The last argument tells the reader whether the context carries an ordering
                // reading.
                drawing = DrawingReader.Read(drawingJson, meter, capability, context.OrderingReading != null);
            }
            catch (MalformedDrawing malformed)
            {
                // An unsupported merge is outside this validator's scope; every other reading failure makes the
                // drawing invalid.
                return Fail(
                    malformed.Rule == ValidationRule.UnsupportedMerge ? FailureKind.OutsideDomain : FailureKind.Invalid,
                    meter,
                    new Violation(malformed.Rule, [], malformed.Message));
            }

            // LooseActive picks one of the two rule passes. Both add to run.Violations, which is
            // checked after the ordering rule.
            if (run.LooseActive)
            {
                run.CheckLoose(drawing, departureLengthPt);
            }
            else
            {
                run.Check(drawing, departureLengthPt);
            }

            // The ordering rule appends to the same violation list, so its findings and the rule
            // pass's are refused together. Its result also feeds the check text and the accepted
            // outcome.
            var ordering = OrderingCheck.Rule(context, drawing, meter, run.Violations);
            if (run.Violations.Count > 0)
            {
                return Fail(FailureKind.Invalid, meter, run.Violations.ToImmutable("Validate.violations"));
            }

            var needed = departureLengthPt!.Value;
            // Add returns a new array, so the static Checks list is unchanged. The extra entry
            // joins the departure length with convention, capability, relaxation and reading
            // notes. For example, V45R7 with D=12 starts "departure-stub D=12; r7 node-clearance
            // and label-node-clearance at D". "R" with the invariant culture prints the float the
            // same way in every locale. Conventions other than R7 to R9 add nothing from the
            // switch.
            var checks = AdomainValidator.Checks.Add("departure-stub D=" + needed.ToString("R", CultureInfo.InvariantCulture)
                + convention switch
                {
                    DrawingConvention.V45R9 => "; r7 node-clearance and label-node-clearance at D"
                        + "; r8 terminator-envelope"
                        + "; r9 no fixed inter-layer gap, node pairs 16 apart",
                    DrawingConvention.V45R8 => "; r7 node-clearance and label-node-clearance at D"
                        + "; r8 terminator-envelope",
                    DrawingConvention.V45R7 => "; r7 node-clearance and label-node-clearance at D",
                    _ => "",
                }
                + Run.CapabilityText(capability)
                + relaxations.Text
                + run.UsableAreaText()
                + run.OutlineKindsText()
                + run.LooseText()
                + LaneReadingRebuild.TextFor(context, capability)
                + ReturnLabelCheck.TextFor(context, capability)
                + LooseTwoCheck.TextFor(context, capability)
                + OrderingCheck.Text(ordering));
            // Crossings recorded during the rule pass travel with the accepted drawing.
            var crossings = run.Crossings.ToImmutable("Validate.crossings");
            // Transitions may be null, in which case the outcome carries an empty array.
            var transitions = run.AuthorizedTransitions;
            return ValidationOutcome.Accept(new ValidatedDrawing(
                context.Identity, needed, drawing, drawingJson, checks,
                crossings, meter.Spent, meter.Reads, convention,
                transitions != null
                    ? transitions.ToImmutable("Validate.transitions")
                    : ImmutableArray<AuthorizedTransition>.Empty)
            {
                Ordering = ordering,
                Capability = capability,
                Relaxations = relaxations,
            });
        }
        catch (MeterStop)
        {
            // One exception type covers both stops; the meter's Cancelled flag decides which
            // failure kind and message is reported.
            return meter.Cancelled
                ? Fail(FailureKind.Cancelled, meter,
                    new Violation(ValidationRule.Cancelled, [],
                        "the token was cancelled after " + meter.Spent + " units"))
                : Fail(FailureKind.BudgetExhausted, meter,
                    new Violation(ValidationRule.BudgetExhausted, [],
                        "the budget of " + budget + " units ran out"));
        }
        catch (NumericDomainException failure)
        {
            // A numeric-domain failure refuses the drawing as invalid, not as outside the domain.
            return Fail(FailureKind.Invalid, meter, new Violation(ValidationRule.NumericDomain, [], failure.Message));
        }
    }

    /// <summary>Refuse with one violation and the meter's spending.</summary>
    private static ValidationOutcome Fail(FailureKind kind, ValidationMeter meter, Violation violation)
        => ValidationOutcome.Refuse(new ValidationFailure(kind, [violation], meter.Spent, meter.Reads));

    /// <summary>Refuse with the given violations and the meter's spending.</summary>
    private static ValidationOutcome Fail(FailureKind kind, ValidationMeter meter, ImmutableArray<Violation> violations)
        => ValidationOutcome.Refuse(new ValidationFailure(kind, violations, meter.Spent, meter.Reads));

    /// <summary>Refuse a convention, capability or relaxation set that is not defined.</summary>
    private static ValidationOutcome RefuseUndefinedConvention()
        => ValidationOutcome.Refuse(new ValidationFailure(FailureKind.UndefinedConvention,
            [new Violation(ValidationRule.UndefinedConvention, [],
                "the drawing convention is not a defined DrawingConvention value")], 0, 0));
}
