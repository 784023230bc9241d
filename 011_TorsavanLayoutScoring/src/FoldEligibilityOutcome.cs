using System.Collections.Immutable;

using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Scoring;

/// <summary>A fold-eligibility outcome: the proof or the reason the instance is not fold-eligible.</summary>
public sealed record FoldEligibilityOutcome(
    string Kind,
    FoldEligibility? Proof,
    FoldPlanRefusal? PlanRefusal,
    PolicyDomainCause Cause,
    string Detail,
    long Spent)
{
    /// <summary>True when a proof is present.</summary>
    public bool IsEligible => Proof is not null;

    /// <summary>
    /// Spent is written with the invariant culture so the text is the same on every machine.
    /// </summary>
    public override string ToString()
    {
        // Gives, for example, the kind, the plan refusal, ": " and the detail, then " (12 units)";
        // the detail part is left out when it is empty.
        return Kind + (PlanRefusal is { } r ? " " + r : "")
            + (Detail.Length > 0 ? ": " + Detail : "")
            + " (" + Spent.ToString(System.Globalization.CultureInfo.InvariantCulture) + " units)";
    }
}
