using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The fresh-decision-process-v1 eligibility context (INV-17-3): the provenance that authorises judging a result by first-domain-process-decision.v1.
/// </summary>
/// <remarks>
/// Bound to one admitted request instance by reference identity: a context issued for one
/// request authorises only that object. Carries the named profile its issuer evaluates under;
/// without one, the profile is R7.
/// </remarks>
public sealed class FirstDomainEligibility
{
    internal FirstDomainEligibility(AdmittedContext context, DomainProfile profile = DomainProfile.R7)
    {
        // The context is kept by reference; Binds uses reference identity, so an equal but
        // separate request context is not bound.
        Context = context;
        // A caller that gives no profile gets R7 through the default parameter.
        Profile = profile;
    }

    /// <summary>The admitted request reference that the issuing controlled process decision bound the context to.</summary>
    public AdmittedContext Context { get; }

    /// <summary>The named domain profile the context licenses (L12-9).</summary>
    public DomainProfile Profile { get; }

    /// <summary>The request-level identity the issuer authorised, for run reporting and outcome diagnostics.</summary>
    public string ContextIdentity => Context.Identity;

    /// <summary>
    /// Whether the context binds to <paramref name="context"/>: reference identity, the request-binding part of fresh-decision-process-v1 eligibility (INV-17-3).
    /// </summary>
    public bool Binds(AdmittedContext context) => ReferenceEquals(Context, context);
}
