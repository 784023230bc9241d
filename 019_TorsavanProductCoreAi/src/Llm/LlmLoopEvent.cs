namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>
/// Result of a round's tool handler. Content is fed to the model as the matching
/// <c>tool_result.content</c>; <see cref="IsError"/> sets the wire-level <c>is_error</c> flag
/// so the model sees a failed call explicitly. Empty <see cref="Content"/> is normalised to a
/// short success marker by <see cref="LlmToolRoundLoop"/>.
/// </summary>
public sealed record LlmToolResult(string Content, bool IsError = false);

/// <summary>
/// Lifecycle event yielded by <see cref="LlmToolRoundLoop"/>. Each concrete event is its own
/// record so consumers pattern-match without needing access to internal state.
/// Modeled after the <see cref="LlmStreamEvent"/> discriminator pattern.
/// </summary>
public abstract record LlmLoopEvent;

/// <summary>Raw assistant text delta. Forwarded verbatim from the underlying streaming client.</summary>
public sealed record LlmLoopText(string Text) : LlmLoopEvent;

/// <summary>
/// Emitted at the start of every model round so consumers can refresh their per-turn idle
/// timer without there having been any text or tool activity since the last round. Long
/// tool-heavy turns (multiple Read/Grep/WebFetch per round across many rounds) can otherwise
/// look idle on the wire even though the loop is making progress, and downstream protocol
/// layers (ACP, SSE) tend to time stalls out at 90–120s of silence.
/// </summary>
public sealed record LlmLoopHeartbeat : LlmLoopEvent;

/// <summary>
/// Loop is about to invoke the caller-supplied handler for a tool use. Combined with
/// <see cref="LlmLoopToolResolved"/> this lets UIs show "running..." then "done" transitions
/// around potentially-slow handler calls.
/// </summary>
public sealed record LlmLoopToolResolving(LlmToolUseEvent ToolUse) : LlmLoopEvent;

/// <summary>
/// Handler returned a result for the matching tool use. Content/IsError mirror
/// <see cref="LlmToolResult"/> after the loop has applied its empty-content default.
/// </summary>
public sealed record LlmLoopToolResolved(LlmToolUseEvent ToolUse, string Content, bool IsError) : LlmLoopEvent;

/// <summary>
/// Terminal stop event. <see cref="Stop"/> is the most recent <see cref="LlmStopEvent"/> the
/// underlying client emitted (a turn can produce many; the loop reports the final one),
/// <see cref="Text"/> is the full concatenated assistant text across all rounds.
/// </summary>
public sealed record LlmLoopStopped(LlmStopEvent Stop, string Text) : LlmLoopEvent;

/// <summary>
/// The loop's internal stop reviewer corrected a stop and asked the session to continue.
/// By the time an observer sees this, the session has already been told to continue - the
/// observer's job is to surface the episode to its log.
/// <para>
/// Carries neither stop reason nor text, only a descriptive <see cref="Message"/>.
/// </para>
/// </summary>
public sealed record LlmLoopStopReviewed(string Message) : LlmLoopEvent;

/// <summary>
/// Something in the stream failed and the loop is giving up on this turn. Mirrors
/// <see cref="LlmStreamErrorEvent"/> and adds the partial usage already accumulated, so the
/// caller can close the per-turn log entry with whatever cost has been incurred before the
/// failure - without it, every failed turn leaves its usage section at 0, where it reads as
/// free rather than as unknown.
/// </summary>
public sealed record LlmLoopError(
        string Message,
        string? ErrorType = null,
        int? InputTokens = null,
        int? OutputTokens = null,
        int? CacheCreationInputTokens = null,
        int? CacheReadInputTokens = null) : LlmLoopEvent;
