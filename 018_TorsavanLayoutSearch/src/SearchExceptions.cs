using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>The search options hold an undefined value; the search spends nothing.</summary>
public sealed class SearchOptionsRefusedException(OptionsRefusal refusal, string message) : ArgumentException(message)
{
    public OptionsRefusal Refusal { get; } = refusal;
}

/// <summary>The options' convention names another domain than the one the context was admitted under.</summary>
public sealed class DomainProfileMismatchException(string message) : InvalidOperationException(message);

/// <summary>The comparison policy does not cover the context's domain: the eligibility check
/// refused it with its cause.</summary>
public sealed class UnsupportedPolicyDomainException(PolicyDomainCause cause, string detail)
    : InvalidOperationException("UnsupportedPolicyDomain (" + cause + "): " + detail)
{
    public PolicyDomainCause Cause { get; } = cause;

    public string Detail { get; } = detail;
}
