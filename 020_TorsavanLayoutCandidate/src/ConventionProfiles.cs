using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>What each convention profile admits and names. R4 is the base drawing convention
/// (its figures are <see cref="Convention"/>'s); R7 on measures node clearances from the
/// departure length D; R8 and R9 admit terminators.</summary>
public static class ConventionProfiles
{
    /// <summary>Whether the profile admits a Terminator node (R8 and R9).</summary>
    public static bool AdmitsTerminator(ConventionProfile profile) =>
        profile is ConventionProfile.R8 or ConventionProfile.R9;

    /// <summary>Whether node-to-segment and node-to-label clearances are taken at D (R7 on).</summary>
    public static bool HasClearancesAtD(ConventionProfile profile) => profile != ConventionProfile.R4;

    /// <summary>The convention identifier a profile beyond the base writes, or null for R4.</summary>
    public static string? IdOf(ConventionProfile profile) => profile switch
    {
        ConventionProfile.R4 => null,
        _ => "drawing-convention-v4.5-" + profile.ToString().ToLowerInvariant(),
    };

    /// <summary>The least gap between consecutive ranks: the inter-layer gap under R4; under a
    /// profile with clearances at D, a departure of D from one node and an arrival of D at the
    /// next.</summary>
    public static Dyadic RankGap(ConventionProfile profile, Dyadic departure) =>
        !HasClearancesAtD(profile) ? Convention.InterLayerGap
        : departure.TryScaleByPowerOfTwo(1, out var both) ? both
        : throw new ArithmeticException("the rank gap left the Dyadic domain");

    /// <summary>The domain profile a convention profile runs on: R4 and R7 on the first
    /// (process-decision) domain, R8 and R9, which admit terminators, on R8's.</summary>
    public static DomainProfile DomainOf(ConventionProfile profile) =>
        AdmitsTerminator(profile) ? DomainProfile.R8 : DomainProfile.R7;
}
