using Torsavan.Product.Core.Ai.Models.Document;

namespace Torsavan.Product.Core.Ai.Mcp;

/// <summary>
/// Owns the MCP turn lifecycle: at most one turn open at a time, and every
/// turn-lifecycle operation is marshalled onto the engine/UI thread.
///
/// Split out of the tool/resource handler so the concurrency contract —
/// the single open turn and the engine-thread marshalling — is testable
/// without spinning up stdio transport plumbing. Handlers consume this surface;
/// they own JSON deserialization and transport wiring only.
/// </summary>
public sealed class TorsavanMcpServer
{
    private readonly TurnLifecycle _lifecycle;
    private readonly ThreadMarshaller _marshaller;

    // volatile: handlers read this without holding _turnLock (RequireTurn), so
    // the reference write must be safely published across threads; the lock
    // only serializes the write itself.
    private volatile TurnContext? _currentTurn;
    private readonly SemaphoreSlim _turnGate = new(1, 1);
    private readonly object _turnLock = new();

    public TorsavanMcpServer(TurnLifecycle lifecycle, ThreadMarshaller marshaller)
    {
        _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
        _marshaller = marshaller ?? throw new ArgumentNullException(nameof(marshaller));
    }

    /// <summary>The open turn, or null when no AI generation is in flight.</summary>
    public TurnContext? CurrentTurn => _currentTurn;

    public bool IsTurnOpen => _currentTurn is not null;

    /// <summary>
    /// Returns the open turn, or throws when none is open. Resource reads and
    /// ops tools both go through this — neither operates on a document
    /// without a snapshot pinned by StartTurnAsync.
    /// </summary>
    public TurnContext RequireTurn()
        => _currentTurn ?? throw new InvalidOperationException(
            "No MCP turn is open. The host must call StartTurnAsync before tool calls or resource reads.");

    /// <summary>
    /// Opens an AI turn: the gate admits one turn at a time, and a second
    /// starter is rejected with TurnBusyException instead of waiting.
    /// CurrentTurn is only assigned once the engine has started the turn; if
    /// starting fails or is cancelled, the gate is released again so the next
    /// StartTurnAsync can proceed.
    /// </summary>
    public async Task<TurnContext> StartTurnAsync(string slideId, CancellationToken cancellationToken = default)
    {
        // Wait(0) tries the gate without blocking, so a second starter fails at once instead of
        // queueing behind the open turn.
        if (!_turnGate.Wait(0))
        {
            throw new TurnBusyException();
        }

        try
        {
            TurnContext turn = await _marshaller.RunAsync(
                () => _lifecycle.StartAsync(slideId, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            // Assigned only after the engine has started the turn, so RequireTurn never sees a
            // turn that failed to start.
            _currentTurn = turn;
            return turn;
        }
        catch
        {
            // The gate was taken but no turn was published, so it is released here; ReleaseTurn
            // would not release it because _currentTurn never changed.
            _turnGate.Release();
            throw;
        }
    }

    /// <summary>
    /// Ends the open turn into a proposal payload. The turn slot is released in
    /// every outcome — including cancellation (host/client gone) and failures —
    /// because without it the next StartTurnAsync would be rejected as
    /// already-running instead of starting a fresh exchange.
    /// </summary>
    public async Task<TurnOutcome> EndTurnAsync(CancellationToken cancellationToken = default)
    {
        // Captured before marshalling so the engine ends this exact turn even if the slot changes
        // meanwhile.
        TurnContext turn = RequireTurn();
        try
        {
            return await _marshaller.RunAsync(
                () => _lifecycle.EndAsync(turn, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Passing the captured turn means a later abort of the same turn finds _currentTurn
            // already cleared and does nothing, keeping the gate count at one.
            ReleaseTurn(turn);
        }
    }

    /// <summary>
    /// Previews the open turn's document on the engine thread. The turn is
    /// captured when called; the turn slot is left untouched.
    /// </summary>
    public Task<TorsavanDocument> PreviewTurnAsync(CancellationToken cancellationToken = default)
    {
        // The turn is read on the calling thread, so a turn released before the engine runs the
        // preview is still the one previewed.
        TurnContext turn = RequireTurn();
        return _marshaller.RunAsync(
            () => _lifecycle.PreviewAsync(turn, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Releases the open turn without reconciling — for callers that built
    /// the turn but are not executing ops. Idempotent w.r.t. a different
    /// turn object: only the exact open turn is released.
    /// </summary>
    public void AbortTurn(TurnContext turn) => ReleaseTurn(turn);

    // Only assigns-null if the caller's turn is still the open one, then
    // releases the gate exactly once for it. End/abort may both call this;
    // the second is a no-op, so the gate is never over-released.
    private void ReleaseTurn(TurnContext turn)
    {
        lock (_turnLock)
        {
            // A stale or already-released turn must not clear a newer open turn or release the
            // gate a second time.
            if (!ReferenceEquals(_currentTurn, turn))
            {
                return;
            }

            _currentTurn = null;
        }

        // Released outside the lock once the slot is cleared; only the caller that cleared
        // _currentTurn reaches here.
        _turnGate.Release();
    }

    // Internal so the stdio server (same assembly) can emit undo/redo events
    // without owning a turn.
    internal Task EmitUndoRedoEventAsync(
        string slideId,
        string correlationId,
        string operation,
        string? affectedTransactionId,
        CancellationToken cancellationToken)
        => _marshaller.RunAsync(
            () => _lifecycle.EmitUndoRedoEventAsync(
                slideId, correlationId, operation, affectedTransactionId, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Runs the step through the lifecycle on the engine thread; the turn is passed in rather than
    /// read from _currentTurn.
    /// </summary>
    internal Task<string> RunOwnHistoryStepAsync(
        TurnContext turn,
        Func<Task<string>> step,
        CancellationToken cancellationToken)
        => _marshaller.RunAsync(
            () => _lifecycle.RunOwnStepAsync(turn, step, cancellationToken),
            cancellationToken);
}

/// <summary>
/// Thrown when an MCP turn is already open. The MCP protocol does allow
/// concurrent in-flight tool calls from a misbehaving client; surfacing it as a
/// distinct type lets the handler return a clean "busy" error instead of a
/// generic invalid-operation crash.
/// </summary>
public sealed class TurnBusyException : InvalidOperationException
{
    public TurnBusyException()
        : base("Another AI generation is already in progress. Try again in a moment.")
    {
    }
}
