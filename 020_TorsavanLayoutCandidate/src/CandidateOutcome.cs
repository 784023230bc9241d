using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>The outcome of one candidate attempt: a candidate or a refusal.</summary>
public sealed class CandidateOutcome
{
    /// <summary>
    /// The constructor is private, so only Ok and Refuse can build an outcome.
    /// </summary>
    private CandidateOutcome(Candidate? candidate, CandidateRefusal? refusal, string detail)
    {
        Candidate = candidate;
        Refusal = refusal;
        Detail = detail;
    }

    /// <summary>The accepted candidate, or null on refusal.</summary>
    public Candidate? Candidate { get; }

    /// <summary>The refusal, or null on success.</summary>
    public CandidateRefusal? Refusal { get; }

    /// <summary>Deterministic refusal detail.</summary>
    public string Detail { get; }

    /// <summary>
    /// Success pairs the candidate with a null refusal and an empty detail.
    /// </summary>
    internal static CandidateOutcome Ok(Candidate c) =>
        new(c, null, "");

    /// <summary>
    /// Refusal leaves the candidate null, so callers can test either property.
    /// </summary>
    internal static CandidateOutcome Refuse(CandidateRefusal r, string d) =>
        new(null, r, d);
}
