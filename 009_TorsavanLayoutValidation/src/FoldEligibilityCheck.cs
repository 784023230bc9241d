using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Validation;

/// <summary>
/// The fold-eligibility check: after the request's own eligibility check,
/// answers whether a context and a fold plan name a contract the bounded
/// first fold strategy can serve.
/// </summary>
public static class FoldEligibilityCheck
{
    /// <summary>Checks the context and plan against the first fold
    /// transformation's contract.</summary>
    public static FoldEligibilityOutcome Check(AdmittedContext? context, DomainProfile profile,
                                               FoldBands? plan, long budget,
                                               System.Threading.CancellationToken cancellation)
    {
        // A null input returns before the first-domain check runs, so it reports zero units.
        if (context is null || plan is null)
            return new("NullInput", null, null, default, "a null context or plan", 0);

        // The request's own check first: an ineligible context cannot be served
        // whatever the plan.
        var check = FirstDomainEligibilityCheck.Check(context, profile, budget, cancellation);
        if (check.Kind != EligibilityKind.Eligible)
            return new(KindName(check.Kind), null, null, check.Cause, check.Detail, check.Spent);

        // The plan check is charged one unit per node, edge and band, plus one; a negative band
        // count adds nothing.
        var spent = check.Spent + context.Request.Nodes.Count + context.Request.Edges.Count
                    + Math.Max(0, plan.BandCount) + 1;
        // Exhausting the budget here reports the whole budget as spent, not the partial sum.
        if (spent > budget)
            return new("BudgetExhausted", null, null, default, "the budget ran out during the plan check", budget);
        // Cancellation is polled only once, between the charge and the plan check, and the outcome
        // reports only the units spent by the first-domain check.
        if (cancellation.IsCancellationRequested)
            return new("Cancelled", null, null, default, "cancelled", check.Spent);

        var (refusal, detail) = FoldPlanCheck.Check(context, plan);
        if (refusal is not null)
            return new("Refused", null, refusal, default, detail, spent);

        return new("Eligible", new FoldEligibility(context, profile, plan), null, default, "", spent);
    }

    /// <summary>
    /// Any kind not listed falls through to UndefinedProfile.
    /// </summary>
    private static string KindName(EligibilityKind kind) => kind switch
    {
        EligibilityKind.Eligible => "Eligible",
        EligibilityKind.Refused => "Refused",
        EligibilityKind.BudgetExhausted => "BudgetExhausted",
        EligibilityKind.Cancelled => "Cancelled",
        EligibilityKind.NegativeBudget => "NegativeBudget",
        EligibilityKind.NullInput => "NullInput",
        _ => "UndefinedProfile",
    };
}
