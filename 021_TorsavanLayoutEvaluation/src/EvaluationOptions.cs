using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Evaluation;

/// <summary>The evaluator's composition-time inputs: the comparison policy
/// every badness evaluation receives and the per-cause first-domain
/// eligibility it may credit.  Config authority: these are declared
/// composition-time values, never carrier input.</summary>
/// <remarks>A value type, not a bundle: the policy is consumed by the Input
/// forcings (badness evaluations) and the eligibility by the Validated
/// forcings (first-domain crediting), so they have disjoint demand.  A run
/// commits to one policy for all of its evaluations, so the policy is
/// recorded once per run as provenance, not once per leaf.</remarks>
public sealed record EvaluationOptions
{
    private readonly ComparisonPolicy _policy;
    /// <summary>
    /// Eligibility has no init check: any FirstDomainEligibility value is accepted as given.
    /// </summary>
    private readonly FirstDomainEligibility _eligibility;

    /// <summary>The run's comparison policy.</summary>
    /// <exception cref="EvaluationOptionsRefusedException">
    /// <see cref="EvaluationOptionsRefusal.UndefinedPolicy"/>: the value is
    /// undefined for the policy type.</exception>
    public ComparisonPolicy Policy
    {
        // Policy is checked only in its init accessor, so a value held here was defined when it
        // was set; default(ComparisonPolicy) is not validated unless assigned through Policy.
        get => _policy;  // invariant: refused at init when undefined
        init
        {
            // Refusing here keeps an undefined policy from reaching any badness evaluation, since
            // every evaluation in a run reads this one value.
            if (!ComparisonPolicies.IsDefined(value))
                throw new EvaluationOptionsRefusedException(
                    EvaluationOptionsRefusal.UndefinedPolicy,
                    $"{ComparisonPolicies.NameOf(value)} is not a defined comparison policy");
            _policy = value;
        }
    }

    /// <summary>The first-domain eligibility: curve c is credited as a
    /// binding domain only when the first cause in c's curve order is
    /// eligible here.</summary>
    public FirstDomainEligibility Eligibility { get => _eligibility; init => _eligibility = value; }

    /// <summary>The default options: the default policy and the default
    /// eligibility.</summary>
    public static EvaluationOptions Default { get; } = new();
}
