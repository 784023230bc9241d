using Torsavan.Product.Core.Ai.Interfaces;
using Torsavan.Product.Core.Ai.Models;
using Torsavan.Product.Core.Ai.Models.ChangeOps;
using Torsavan.Product.Core.Ai.Models.Document;
using Torsavan.Product.Core.Ai.Registries;
using Torsavan.Product.Core.Ai.Services;

namespace Torsavan.Product.Core.Ai.Mcp;

/// <summary>
/// Composite turn lifecycle, start, preview, end. Ties <see cref="TransactionBuilder"/> to the
/// persisted document via <see cref="IDocumentStore"/>:
/// <list type="bullet">
///   <item><description><b>StartTurn</b> reads the document ONCE and snapshots it as the turn's merge base (T).</description></item>
///   <item><description><b>PreviewTransaction</b> dry-runs <see cref="ConflictResolver"/> against ONE store
///   read, discarding the result; the turn stays open.</description></item>
///   <item><description><b>EndTransaction</b> commits via <see cref="ConflictResolver"/> against the live tip
///   and saves with that tip as the expected version, then returns the outcome.</description></item>
/// </list>
/// No instance state carries between turns, concurrent turns stay isolated. <see cref="OutcomeStatus.PartiallyApplied"/>
/// still saves the applied subset; only full <see cref="OutcomeStatus.Rejected"/> skips the write.
/// </summary>
public sealed class TurnLifecycle
{
    private readonly IDocumentStore _store;
    private readonly IOverrideWriter _overrideWriter;
    private readonly IChangeEventSink _eventSink;
    private readonly TorsavanKindRegistry _kindRegistry;
    private readonly TorsavanStyleRegistries _styleRegistries;
    private readonly ILayoutValidator? _layoutValidator;
    private readonly string _productId;
    private readonly ClientProvenance _clientProvenance;
    private readonly TimeProvider _time;
    private readonly Func<string>? _idFactory;
    private readonly IUnrecordedEditAdopter? _unrecordedEdits;

    /// <summary>
    /// The client provenance is stamped as-is onto every emitted transaction/undo/redo event.
    /// The id factory is handed to the <see cref="TransactionBuilder"/> of every turn opened by
    /// <see cref="StartAsync"/>. The optional unrecorded-edit adopter captures a baseline at turn start
    /// and adopts store edits made outside the change events in <see cref="EndAsync"/>, before the
    /// turn's own write. A null time provider falls back to <see cref="TimeProvider.System"/>.
    /// </summary>
    public TurnLifecycle(
        IDocumentStore store,
        IOverrideWriter overrideWriter,
        IChangeEventSink eventSink,
        TorsavanKindRegistry kindRegistry,
        TorsavanStyleRegistries styleRegistries,
        string productId,
        ClientProvenance clientProvenance,
        ILayoutValidator? layoutValidator = null,
        TimeProvider? time = null,
        Func<string>? idFactory = null,
        IUnrecordedEditAdopter? unrecordedEdits = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _overrideWriter = overrideWriter ?? throw new ArgumentNullException(nameof(overrideWriter));
        _eventSink = eventSink ?? throw new ArgumentNullException(nameof(eventSink));
        _kindRegistry = kindRegistry ?? throw new ArgumentNullException(nameof(kindRegistry));
        _styleRegistries = styleRegistries ?? throw new ArgumentNullException(nameof(styleRegistries));
        _productId = productId ?? throw new ArgumentNullException(nameof(productId));
        _clientProvenance = clientProvenance ?? throw new ArgumentNullException(nameof(clientProvenance));
        _layoutValidator = layoutValidator;
        _time = time ?? TimeProvider.System;
        _idFactory = idFactory;
        _unrecordedEdits = unrecordedEdits;
    }

    /// <summary>
    /// StartTurn: snapshot the live document as the T base (one store read) and open a buffered turn.
    /// Throws when the slide has no seeded document (host bug, not a per-op reject).
    /// </summary>
    public async Task<TurnContext> StartAsync(string slideId, CancellationToken cancellationToken = default)
    {
        if (slideId is null)
        {
            throw new ArgumentNullException(nameof(slideId));
        }

        // unrecorded-edit baseline first, before the turn-start read
        var unrecordedBaseline = _unrecordedEdits?.Capture(slideId);

        TorsavanDocument mergeBase = await _store.GetAsync(slideId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"No TorsavanDocument exists for slide '{slideId}'. Host must seed the document " +
                $"(or wire a reconstructing IDocumentStore) before opening a turn.");

        string tLogicalHash = mergeBase.Header.LogicalHash;
        TransactionBuilder builder = new TransactionBuilder(_idFactory);

        return new TurnContext(
            slideId,
            mergeBase,
            tLogicalHash,
            Guid.CreateVersion7().ToString("N"),
            _time.GetUtcNow(),
            builder,
            cancellationToken)
        {
            UnrecordedBaseline = unrecordedBaseline,
        };
    }

    /// <summary>
    /// PreviewTransaction (dry-run): reads the store ONCE, resolves the buffered ops against the live head
    /// (falling back to the merge base), and DISCARDS the result (store untouched; the turn stays open).
    /// Returns the resulting doc for an Applied/PartiallyApplied resolution, null on a full reject or when nothing
    /// is buffered.
    /// </summary>
    public async Task<TorsavanDocument?> PreviewAsync(TurnContext turn, CancellationToken cancellationToken = default)
    {
        if (turn is null)
        {
            throw new ArgumentNullException(nameof(turn));
        }

        if (!turn.Builder.HasLogicalChanges && !turn.Builder.HasPresentationChanges)
        {
            // nothing buffered, nothing to resolve
            return null;
        }

        // A missing document falls back to the merge base, so a dry run still resolves.
        TorsavanDocument liveHead = await _store.GetAsync(turn.SlideId, cancellationToken).ConfigureAwait(false)
            ?? turn.MergeBase;
        TorsavanAiTransaction tx = turn.Builder.Build();

        // the live head is the resolver base; the turn's merge base is passed alongside it
        (TorsavanDocument doc, TransactionOutcome outcome) =
            ConflictResolver.Resolve(liveHead, tx, _kindRegistry, _styleRegistries, turn.MergeBase, _layoutValidator);

        // A PartiallyApplied result is still returned, since it carries the applied subset.
        return outcome.Status == OutcomeStatus.Rejected ? null : doc;
    }

    /// <summary>
    /// Runs one own-store step inside the open turn. The store is read before and after the step; when the
    /// step returns a result, the turn's base is rebased over the step's change and the unrecorded-edit
    /// baseline is chained for the next step. A null step result passes through untouched.
    /// </summary>
    public async Task<T?> RunOwnStepAsync<T>(
        TurnContext turn,
        Func<Task<T?>> step,
        CancellationToken cancellationToken = default)
        where T : class
    {
        if (turn is null)
        {
            throw new ArgumentNullException(nameof(turn));
        }

        if (step is null)
        {
            throw new ArgumentNullException(nameof(step));
        }

        (TorsavanDocument? before, object? unrecordedBefore) = await ReadBasesAsync(turn.SlideId, cancellationToken);

        T? result = await step();
        // A null result skips the post-step read, so the turn's base and baseline stay as they
        // were.
        if (result is null)
        {
            // step skipped or no-op, nothing to adopt
            return null;
        }

        (TorsavanDocument? after, object? unrecordedAfter) = await ReadBasesAsync(turn.SlideId, cancellationToken);
        if (after is null)
        {
            // defensive: no document after the step, nothing to rebase against
            return result;
        }

        // With no pre-step document the post-step document becomes the whole new base; otherwise
        // only the step's own delta from before to after is carried onto the merge base, so the
        // step's edits are not later treated as concurrent changes by the resolver.
        turn.Rebase(before is null
            ? after
            : OwnStepRebase.Rebase(turn.MergeBase, before, after));

        // chain the unrecorded-edit baseline over the step when every part is present,
        // otherwise take the post-step capture as the new baseline
        turn.UnrecordedBaseline = _unrecordedEdits != null && turn.UnrecordedBaseline != null &&
                                  unrecordedBefore != null && unrecordedAfter != null
            ? _unrecordedEdits.Rebase(turn.UnrecordedBaseline, unrecordedBefore, unrecordedAfter)
            : unrecordedAfter;

        return result;
    }

    /// <summary>
    /// Own-step pre/post store reads: the unrecorded-edit capture (null when no adopter is wired)
    /// plus the slide's document (null when unseeded).
    /// </summary>
    private async Task<(TorsavanDocument? Document, object? UnrecordedBaseline)> ReadBasesAsync(
        string slideId,
        CancellationToken cancellationToken)
    {
        object? unrecordedBaseline = _unrecordedEdits?.Capture(slideId);
        TorsavanDocument? document =
            await _store.GetAsync(slideId, cancellationToken).ConfigureAwait(false);
        return (document, unrecordedBaseline);
    }

    /// <summary>
    /// EndTransaction: commit + persist against the live tip.
    /// Reads the live head, resolves the buffered ops against it and saves with <c>expected = tip</c>.
    /// A turn with nothing buffered and a full <see cref="OutcomeStatus.Rejected"/> do NOT save;
    /// the outcome is returned for the orchestrator to report.
    /// </summary>
    public async Task<TurnOutcome> EndAsync(TurnContext turn, CancellationToken cancellationToken = default)
    {
        if (turn is null)
        {
            throw new ArgumentNullException(nameof(turn));
        }

        TorsavanAiTransaction tx = turn.Builder.Build();

        // adopt store edits made outside the change events before the turn's own transaction lands;
        // turns with nothing buffered and an unwired adopter skip
        if (_unrecordedEdits is not null && (turn.Builder.HasLogicalChanges || turn.Builder.HasPresentationChanges))
        {
            await _unrecordedEdits.AdoptAsync(
                turn.SlideId, turn.UnrecordedBaseline, cancellationToken);
        }

        // A missing document falls back to the merge base, so the save's expected version is then
        // the turn-start snapshot rather than null.
        TorsavanDocument liveTip = await _store.GetAsync(turn.SlideId, cancellationToken) ?? turn.MergeBase;

        if (!turn.Builder.HasLogicalChanges && !turn.Builder.HasPresentationChanges)
        {
            // an empty changeset is reported as a reject carrying the tip's hash and revision
            return new TurnOutcome(OutcomeStatus.Rejected, null, liveTip.Header.LogicalHash, liveTip.Header.Revision, turn.CorrelationId, false);
        }

        (TorsavanDocument doc, TransactionOutcome outcome) = ConflictResolver.Resolve(liveTip, tx, _kindRegistry, _styleRegistries, turn.MergeBase, _layoutValidator);

        if (outcome.Status == OutcomeStatus.Rejected)
        {
            // full reject skips the write; flag whether any op was rejected for a stale hash
            bool staleHash = outcome.RejectedOps is { } rejected
                && rejected.Any(r => r.Reason == "stale-hash");
            return new TurnOutcome(outcome.Status, outcome.RejectedOps, null, null, turn.CorrelationId, staleHash);
        }

        // record the transaction's intent on the logical context
        TorsavanDocument withIntent = doc;
        // Intent is recorded only for logical changes; a style or layout turn leaves the logical
        // context as it was.
        if (turn.Builder.HasLogicalChanges && !string.IsNullOrEmpty(tx.Intent))
        {
            LogicalContext context = doc.Logical.Context is { } existing
                ? existing with { LastIntent = tx.Intent }
                : new LogicalContext("prompt", tx.Intent, null);
            withIntent = doc with { Logical = doc.Logical with { Context = context } };
        }

        // A presentation-only turn keeps the tip's logical hash unchanged; only logical changes
        // recompute it, and the hash is taken after the intent is written, so it covers the new
        // LastIntent.
        string logicalHash = turn.Builder.HasLogicalChanges
            ? TorsavanDocumentHasher.ComputeLogicalHash(withIntent)
            : liveTip.Header.LogicalHash;
        // The revision always advances from the tip read in this call, not from the merge base; a
        // tip at revision 4 saves as 5 even if the turn started at 2.
        int revision = liveTip.Header.Revision + 1;

        // An empty intent is recorded as "ai-edit" in override provenance; the logical context
        // above keeps the empty value out.
        string intent = string.IsNullOrEmpty(tx.Intent) ? "ai-edit" : tx.Intent;
        TorsavanDocument built = withIntent with { Header = withIntent.Header with { Revision = revision, LogicalHash = logicalHash, UpdatedAt = _time.GetUtcNow() } };
        // The override writer runs after the header is stamped, so it sees the final revision and
        // hash; provenance stamping then compares against the tip's overrides, so only fields that
        // differ from the tip are marked as AI-changed.
        built = _overrideWriter.Resolve(built, liveTip);
        built = built with
        {
            Overrides = OverrideProvenance.StampChangedFields(liveTip.Overrides, built.Overrides, "ai", intent),
        };

        // The tip is passed as the expected version, so a write by someone else between the read
        // above and this save is not silently overwritten.
        await _store.SaveAsync(turn.SlideId, built, liveTip, cancellationToken).ConfigureAwait(false);

        // EMIT one ChangeEvent per domain actually carried by this transaction. Tier 1 with the
        // logical payload, tier 3 with the presentation payload.
        EventOutcome eventOutcome = new EventOutcome(outcome.Status, outcome.RejectedOps);

        // Each event is sent only when its domain has changes and a payload, so a turn emits zero,
        // one or two events.
        if (turn.Builder.HasLogicalChanges && tx.LogicalChanges is { } lc)
        {
            await EmitEventAsync(turn, built, tier: 1, BuildLogicalPayload(lc), surface: "tool", eventOutcome, cancellationToken).ConfigureAwait(false);
        }

        if (turn.Builder.HasPresentationChanges && tx.PresentationChanges is { } pc)
        {
            await EmitEventAsync(turn, built, tier: 3, BuildPresentationPayload(pc), surface: "tool", eventOutcome, cancellationToken).ConfigureAwait(false);
        }

        return new TurnOutcome(outcome.Status, outcome.RejectedOps, logicalHash, revision, turn.CorrelationId, false);
    }

    /// <summary>
    /// Emit an undo/redo ChangeEvent under the given correlationId, carrying the operation and the
    /// affected transaction id. Nothing is emitted when the slide has no persisted document.
    /// </summary>
    public async Task EmitUndoRedoEventAsync(
        string slideId,
        string correlationId,
        string operation,
        string affectedTransactionId,
        CancellationToken cancellationToken = default)
    {
        TorsavanDocument? doc = await _store.GetAsync(slideId, cancellationToken).ConfigureAwait(false);
        if (doc is null)
        {
            return;
        }

        Dictionary<string, System.Text.Json.JsonElement> payload = new Dictionary<string, System.Text.Json.JsonElement>(2)
        {
            ["operation"] = System.Text.Json.JsonSerializer.SerializeToElement(operation, TorsavanAiJson.Options),
            ["affectedTransactionId"] = System.Text.Json.JsonSerializer.SerializeToElement(affectedTransactionId, TorsavanAiJson.Options),
        };

        // The undo/redo event takes the current stored revision without advancing it, is always
        // marked Applied and always uses tier 1.
        TorsavanChangeEvent evt = new TorsavanChangeEvent(
            SchemaVersion: 1,
            DocumentId: doc.Header.DocumentId,
            Revision: doc.Header.Revision,
            OccurredAt: _time.GetUtcNow(),
            ProductId: _productId,
            Client: _clientProvenance,
            Actor: new EventActor(Type: "ai", Id: null, Name: null, TransactionId: null, Confidence: null, Surface: "ai-tool", Operation: operation),
            Changes: new EventChanges(Tier: 1, Payload: payload),
            Outcome: new EventOutcome(Status: OutcomeStatus.Applied, Rejected: null),
            ApprovalId: null,
            AppliedAt: null,
            ClientId: null,
            CorrelationId: correlationId,
            ConversationId: null,
            Intent: null);

        await _eventSink.EmitAsync(evt, cancellationToken).ConfigureAwait(false);
    }

    private async Task EmitEventAsync(
        TurnContext turn,
        TorsavanDocument finalDoc,
        int tier,
        IReadOnlyDictionary<string, System.Text.Json.JsonElement> payload,
        string surface,
        EventOutcome outcome,
        CancellationToken cancellationToken)
    {
        TorsavanChangeEvent evt = new TorsavanChangeEvent(
            SchemaVersion: 1,
            DocumentId: finalDoc.Header.DocumentId,
            Revision: finalDoc.Header.Revision,
            OccurredAt: _time.GetUtcNow(),
            ProductId: _productId,
            Client: _clientProvenance,
            Actor: new EventActor(Type: "ai", Id: null, Name: null, TransactionId: null, Confidence: null, Surface: surface, Operation: null),
            Changes: new EventChanges(Tier: tier, Payload: payload),
            Outcome: outcome,
            ApprovalId: null,
            AppliedAt: _time.GetUtcNow(),
            ClientId: null,
            CorrelationId: turn.CorrelationId,
            ConversationId: null,
            Intent: null);

        await _eventSink.EmitAsync(evt, cancellationToken).ConfigureAwait(false);
    }

    private static IReadOnlyDictionary<string, System.Text.Json.JsonElement> BuildLogicalPayload(LogicalChanges lc)
    {
        // Keys with null change lists are left out of the payload by SerializeNonNullKeys, so an
        // event holds only the kinds of change actually present.
        Dictionary<string, object?> source = new Dictionary<string, object?>(9)
        {
            ["addNodes"] = lc.AddNodes,
            ["updateNodes"] = lc.UpdateNodes,
            ["removeNodes"] = lc.RemoveNodes,
            ["addEdges"] = lc.AddEdges,
            ["updateEdges"] = lc.UpdateEdges,
            ["removeEdges"] = lc.RemoveEdges,
            ["addGroups"] = lc.AddGroups,
            ["updateGroups"] = lc.UpdateGroups,
            ["removeGroups"] = lc.RemoveGroups,
        };
        return SerializeNonNullKeys(source);
    }

    private static IReadOnlyDictionary<string, System.Text.Json.JsonElement> BuildPresentationPayload(PresentationChanges pc)
    {
        Dictionary<string, object?> source = new Dictionary<string, object?>(2)
        {
            ["setStyle"] = pc.SetStyle,
            ["setLayout"] = pc.SetLayout,
        };
        return SerializeNonNullKeys(source);
    }

    private static IReadOnlyDictionary<string, System.Text.Json.JsonElement> SerializeNonNullKeys(IDictionary<string, object?> source)
    {
        Dictionary<string, System.Text.Json.JsonElement> result = new Dictionary<string, System.Text.Json.JsonElement>(source.Count);
        // A null value is skipped and never written as a JSON null.
        foreach ((string key, object? value) in source)
        {
            if (value is null)
            {
                continue;
            }

            result[key] = System.Text.Json.JsonSerializer.SerializeToElement(value, TorsavanAiJson.Options);
        }

        return result;
    }
}
