using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Evaluation;

/// <summary>
/// The one seam A10's evaluation returns to its caller: the validated
/// drawing of a proposal, with the exact inputs its validation ran under,
/// so an alternatives stage can forbidden-extend the drawing's own lengths
/// rather than re-derive them (:contract §M8AlternativeEnumeration). A
/// declared, durable parameter — never scratch state (INV-25, INV-42).
/// </summary>
/// <remarks>
/// Scope is one stage: the reference workspace seeds the validator's own
/// pure-D proposal (PinnedEvidence §A) and never re-enters A10, so this
/// seam exists for the alternatives stage alone until, by judgment, another
/// caller needs it.
/// </remarks>
public sealed class ProposalSeam
{
    internal ProposalSeam(
        AdmittedContext context,
        ProposalEnvelope envelope,
        AdaptedRequest adapted,
        CompiledCandidate compiled,
        MaterializedDrawing drawing,
        float departureLengthPt,
        DrawingConvention convention,
        ValidationCapability validation,
        RuleRelaxations relaxations)
    {
        Context = context;
        Envelope = envelope;
        Adapted = adapted;
        Compiled = compiled;
        Drawing = drawing;
        DepartureLengthPt = departureLengthPt;
        Convention = convention;
        Validation = validation;
        Relaxations = relaxations;
    }

    public AdmittedContext Context { get; }
    public ProposalEnvelope Envelope { get; }
    /// <summary>
    /// The candidate is read through the envelope, so it is always the envelope's candidate and
    /// never stored apart from it.
    /// </summary>
    public Candidate.Candidate Candidate => Envelope.Candidate;
    public AdaptedRequest Adapted { get; }
    public CompiledCandidate Compiled { get; }
    public MaterializedDrawing Drawing { get; }
    /// <summary>The evaluation's D — the validator's base-radius input.</summary>
    public float DepartureLengthPt { get; }
    public DrawingConvention Convention { get; }
    public ValidationCapability Validation { get; }
    /// <summary>The seam's rule disposition.</summary>
    public RuleRelaxations Relaxations { get; }
}
