using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Scoring;
using System.Threading;

namespace Torsavan.Layout.Validation;

/// <summary>
/// The result of checking an admitted context for first-domain eligibility.
/// An eligible context carries a small token which the scoring stage accepts
/// in place of re-running the check; a refused one carries a detail string
/// and a refusal value; a budget or cancellation outcome says nothing about
/// the input.
/// <para>The constructor is internal: only the check creates one.</para>
/// </summary>
public sealed class EligibilityOutcome
{
    /// <summary>The stage's side for each outcome.</summary>
    public EligibilityKind Kind { get; }
    /// <summary>The token, present exactly when Kind is Eligible.</summary>
    public FirstDomainEligibility? Proof { get; }
    /// <summary>Which kind of unsupported shape refused the context; the
    /// default value unless Kind is Refused.</summary>
    public PolicyDomainCause Cause { get; }
    /// <summary>Every violated domain rule, in the order found; empty unless
    /// Kind is Refused.</summary>
    public ImmutableArray<ValidationRule> Rules { get; }
    /// <summary>The diagnostic text. A refusal names the first unsupported
    /// shape and the number of further ones.</summary>
    public string Detail { get; }
    /// <summary>Units metered.</summary>
    public long Spent { get; }

    /// <summary>The <c>UnsupportedPolicyDomain</c> value a scoring caller
    /// returns for this outcome when <see cref="Kind"/> is <see
    /// cref="EligibilityKind.Refused"/>; the default value otherwise.</summary>
    public ScoreRejection Rejection =>
        Kind == EligibilityKind.Refused ? ScoreRejection.UnsupportedPolicyDomain : default;

    internal EligibilityOutcome(EligibilityKind kind, FirstDomainEligibility? proof,
                                PolicyDomainCause cause, ImmutableArray<ValidationRule> rules,
                                string detail, long spent)
    {
        Kind = kind; Proof = proof; Cause = cause; Rules = rules; Detail = detail; Spent = spent;
    }

    public override string ToString()
    {
        return Kind switch
        {
            EligibilityKind.Eligible => "Eligible (" + Spent + " units)",
            EligibilityKind.Refused => "UnsupportedPolicyDomain (" + Cause + "): " + Detail
                                       + " (" + Spent + " units)",
            _ => Kind + ": " + Detail + " (" + Spent + " units)",
        };
    }
}

/// <summary>
/// The first-domain eligibility check over an admitted context.
/// <para>Stateless and deterministic: a pure function of the context, the
/// profile and the budget.</para>
/// </summary>
public static class FirstDomainEligibilityCheck
{
    private static readonly AsyncLocal<Action<string, int>?> s_tailStep = new();

    /// <summary>A per-flow observer called at each step of building a refusal.</summary>
    internal static Action<string, int>? TailStep
    {
        get => s_tailStep.Value;
        set => s_tailStep.Value = value;
    }

    /// <summary>Checks one admitted context against the default domain profile.</summary>
    public static EligibilityOutcome Check(AdmittedContext context, long budget,
                                           CancellationToken cancellation)
        => Check(context, default, budget, cancellation);

    /// <summary>Checks one admitted context against the named domain
    /// profile. An undefined profile, a negative budget or a null context
    /// is reported without running anything.</summary>
    public static EligibilityOutcome Check(AdmittedContext context,
                                           DomainProfile profile, long budget,
                                           CancellationToken cancellation)
    {
        // The three guards run before any meter exists, so each of these outcomes reports zero
        // units spent.
        if (!DomainProfiles.IsDefined(profile))
            return new(EligibilityKind.UndefinedProfile, null, default, [],
                $"domain profile {(int)profile} is not a defined DomainProfile value; nothing was run", 0);
        if (budget < 0)
            return new(EligibilityKind.NegativeBudget, null, default, [],
                $"the budget {budget} is negative; nothing was run", 0);
        if (context is null)
            return new(EligibilityKind.NullInput, null, default, [],
                "the admitted context is null", 0);

        // Everything from here on is metered; a MeterStop from any charge or poll becomes a
        // Cancelled or BudgetExhausted outcome with the units spent so far.
        var meter = new ValidationMeter(budget, cancellation);
        try
        {
            meter.Poll();
            // Only the R8 profile sets R8 on the run; every other
            // defined profile leaves it false.
            var boundedWithinDefault = profile == DomainProfile.R8;
            var run = new Run(context, meter) { R8 = boundedWithinDefault };
            var violations = run.Domain();
            if (violations.Count == 0)
            {
                // An eligible result still costs two units, so a budget big enough for the domain
                // walk can still run out here.
                meter.Charge(2);
                return new(EligibilityKind.Eligible,
                           new FirstDomainEligibility(context, profile), default, [], "", meter.Spent);
            }

            // The builder is sized to the violation count up front, and each appended rule is
            // charged, so a long violation list is paid for before it is copied.
            var rules = InputSized.Builder<ValidationRule>(meter, violations.Count, "Eligibility.rules");
            meter.Charge(violations.Count);
            for (var i = 0; i < violations.Count; i++)
            {
                // The observer is read on every step rather than once, because AsyncLocal gives
                // each flow its own value.
                s_tailStep.Value?.Invoke("rules", i);
                meter.Poll();
                InputSized.Append(rules, violations[i].Rule);
            }
            var first = violations[0];
            var firstRule = first.Rule.ToString();
            // With three violations the tail reads "; and 2 more domain rule(s)"; with one
            // violation it is empty.
            var more = violations.Count > 1
                ? "; and " + (violations.Count - 1).ToString(CultureInfo.InvariantCulture) + " more domain rule(s)"
                : "";
            // The capacity is the exact length of the four joined parts, so the text is never
            // regrown while it is built character by character.
            var builder = InputSized.Text(meter, firstRule.Length + 2 + first.Detail.Length + more.Length,
                                          "Eligibility.detail");
            var tailStep = 0;
            foreach (var part in new string[] { firstRule, ": ", first.Detail, more })
                foreach (var c in part)
                {
                    // The step counter runs on across all four parts, so the observer sees one
                    // increasing index over the whole detail text.
                    s_tailStep.Value?.Invoke("detail", tailStep++);
                    meter.Poll();
                    InputSized.Append(builder, c);
                }
            var detail = InputSized.Seal(meter, builder, "Eligibility.detail.text");
            meter.Charge(1);
            // The cause comes from the first violation only, while Rules keeps every violation in
            // the order found.
            return new(EligibilityKind.Refused, null, CauseOf(first.Rule),
                       InputSized.Freeze(rules), detail, meter.Spent);
        }
        catch (MeterStop)
        {
            // Cancellation is checked first, so a cancelled token is reported as Cancelled even if
            // the budget also ran out.
            return meter.Cancelled
                ? new(EligibilityKind.Cancelled, null, default, [],
                      "the token was cancelled after " + meter.Spent + " units", meter.Spent)
                : new(EligibilityKind.BudgetExhausted, null, default, [],
                      "the budget of " + budget + " units ran out", meter.Spent);
        }
    }

    /// <summary>Which kind of unsupported shape a violated domain rule is.</summary>
    public static PolicyDomainCause CauseOf(ValidationRule rule) => rule switch
    {
        ValidationRule.UnsupportedCycle => PolicyDomainCause.UnsupportedCycle,
        ValidationRule.UnsupportedNodeKind => PolicyDomainCause.UnsupportedNodeKind,
        ValidationRule.UnsupportedPin => PolicyDomainCause.UnsupportedPin,
        ValidationRule.UnsupportedObstacle => PolicyDomainCause.UnsupportedObstacle,
        ValidationRule.UsableRectangleNotRecomputed => PolicyDomainCause.UnsupportedObstacle,
        ValidationRule.MissingInnerRectangle => PolicyDomainCause.MissingInnerRectangle,
        ValidationRule.UnsupportedLaneOrientation => PolicyDomainCause.UnsupportedLaneOrientation,
        ValidationRule.UnsupportedHeaderSide => PolicyDomainCause.UnsupportedHeaderSide,
        _ => throw new ArgumentOutOfRangeException(nameof(rule), rule, "not a request domain rule"),
    };
}
