using Torsavan.Product.Core.Ai.Models.Document;

namespace Torsavan.Product.Core.Ai.Mcp;

/// <summary>
/// Per-turn transaction context: the in-flight <see cref="TransactionBuilder"/>
/// plus the turn's slide identity, the state snapshot it was authored against
/// (this slide's committed <see cref="TorsavanDocument"/>), the expected prior hash, a correlation id,
/// cancellation, and the merge base.
/// </summary>
public sealed class TurnContext
{
    /// <summary>The slide this turn edits.</summary>
    public string SlideId { get; }

    /// <summary>The committed document state this turn's transaction is authored against.</summary>
    public TorsavanDocument Snapshot { get; }

    /// <summary>
    /// The current merge base. Equals <see cref="Snapshot"/> until the first <see cref="Rebase"/>.
    /// </summary>
    public TorsavanDocument MergeBase { get; private set; }

    /// <summary>
    /// Stored as given and never checked here against Snapshot or MergeBase.
    /// </summary>
    public string ExpectedPriorHash { get; }

    public string CorrelationId { get; }

    /// <summary>Time the turn started.</summary>
    public DateTimeOffset StartedAt { get; }

    /// <summary>
    /// The builder is shared rather than copied, so ops appended through it during the turn are
    /// visible to anyone holding this context.
    /// </summary>
    public TransactionBuilder Builder { get; }

    public CancellationToken CancellationToken { get; }

    public TurnContext(
        string slideId,
        TorsavanDocument snapshot,
        string expectedPriorHash,
        string correlationId,
        DateTimeOffset startedAt,
        TransactionBuilder builder,
        CancellationToken cancellationToken)
    {
        // None of the arguments are checked for null.
        SlideId = slideId;
        Snapshot = snapshot;
        // The merge base starts as the snapshot; Rebase moves only the merge base, and Snapshot
        // stays the document the turn was authored against.
        MergeBase = snapshot;
        ExpectedPriorHash = expectedPriorHash;
        CorrelationId = correlationId;
        StartedAt = startedAt;
        Builder = builder;
        CancellationToken = cancellationToken;
    }

    /// <summary>
    /// Set from inside the assembly and not read by anything in this type; it starts null.
    /// </summary>
    internal object? UnrecordedBaseline { get; set; }

    /// <summary>Advance this turn's merge base to the given document.</summary>
    internal void Rebase(TorsavanDocument document) => MergeBase = document;
}
