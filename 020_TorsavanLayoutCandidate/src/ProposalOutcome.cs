namespace Torsavan.Layout.Candidate;

/// <summary>The answer of <see cref="ProposalEnvelope.Bind"/>: the bound envelope, or the refusal
/// and its detail. Exactly one of the envelope and the refusal is set.</summary>
public sealed class ProposalOutcome
{
    private ProposalOutcome(ProposalEnvelope? envelope, ProposalRefusal? refusal, string detail)
    {
        Envelope = envelope;
        Refusal = refusal;
        Detail = detail;
    }

    public ProposalEnvelope? Envelope { get; }

    public ProposalRefusal? Refusal { get; }

    public string Detail { get; }

    internal static ProposalOutcome Ok(ProposalEnvelope envelope) => new(envelope, null, "");

    internal static ProposalOutcome Refuse(ProposalRefusal refusal, string detail) => new(null, refusal, detail);
}
