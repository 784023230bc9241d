/*
 * Checks a drawing's separately serialised bend licences. It builds a Run fixed to R7, R8 and
 * LinkCompactLanes4, then runs the domain check. It then reads the licences, prepares the request
 * maps and checks each licence against the departure length. It returns the collected violations;
 * an empty array means none were found.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Validation;

/// <summary>Checks a drawing's independently drawn bend licences against the admitted context.</summary>
public static class BendLicenceChecker
{
    /// <summary>Check a drawing's licences.</summary>
    /// <param name="context">The admitted input.</param>
    /// <param name="licencesJson">The serialised licences.</param>
    /// <param name="departureLengthPt">The final departure run in points.</param>
    /// <param name="budget">The work-operation budget.</param>
    public static ImmutableArray<Violation> Check(
        AdmittedContext context,
        string licencesJson,
        float departureLengthPt,
        long budget)
    {
        // Null arguments throw here instead of becoming violations.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(licencesJson);

        // The meter gets no cancellation token, so the catch below reports every MeterStop as
        // budget exhaustion.
        var meter = new ValidationMeter(budget, CancellationToken.None);
        try
        {
            var model = new Run(context, meter)
            {
                R7 = true,
                R8 = true,
                Capability = ValidationCapability.LinkCompactLanes4,
            };
            // An out-of-domain context returns its domain violations before the licence JSON is
            // read.
            var domainViolations = model.Domain();
            if (domainViolations.Count > 0)
            {
                return domainViolations.ToImmutable("BendLicenceChecker.domain");
            }

            ImmutableArray<DrawnLicence> drawnLicences;
            try
            {
                drawnLicences = DrawingReader.ReadLicences(licencesJson, meter);
            }
            catch (MalformedDrawing malformed)
            {
                // A reading failure returns that single violation, and no licence is checked.
                return [new(malformed.Rule, [], malformed.Message)];
            }

            // The maps are requested once, before any licence is checked.
            model.RequestMaps();
            foreach (var drawn in drawnLicences)
            {
                model.CheckLicence(drawn, X.F(departureLengthPt));
            }

            // Violations from all licences accumulate in one list and are returned together.
            return model.Violations.ToImmutable("BendLicenceChecker.violations");
        }
        catch (MeterStop)
        {
            return
            [
                new(ValidationRule.BudgetExhausted, [], "the budget of " + budget + " units ran out"),
            ];
        }
        catch (NumericDomainException failure)
        {
            return [new(ValidationRule.NumericDomain, [], failure.Message)];
        }
    }
}
