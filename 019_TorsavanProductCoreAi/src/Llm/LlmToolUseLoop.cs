using Microsoft.Extensions.Logging;

namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>
/// Drives multi-turn tool use over <see cref="ILlmStreamClient"/>, provider-agnostic. Streams one round
/// at a time; when a round stops on <c>"tool_use"</c> it asks the caller's <see cref="LlmToolResolver"/>
/// for each result, appends them as a user message of <see cref="LlmToolResultBlock"/>s, and re-streams —
/// until a model turn stops any other way (done), the provider errors or refuses, or <c>maxRounds</c>
/// rounds elapse.
/// </summary>
public sealed class LlmToolUseLoop
{
    /// <summary>The stop reason emitted when a model turn handed control to the host to run tools.</summary>
    public const string ToolUseStopReason = "tool_use";

    private readonly ILlmStreamClient _client;
    private readonly LlmToolResolver _resolver;
    private readonly ILogger? _log;
    private readonly int _maxRounds;
    private readonly LlmStopReview? _reviewStop;

    /// <param name="client">The provider to stream from.</param>
    /// <param name="resolver">Executes each requested tool call and returns its result.</param>
    /// <param name="maxRounds">Bounds the loop so a model that keeps calling tools can't hang it.</param>
    /// <param name="reviewStop">Optional stop-review hook — consulted on a tool-free stop; a non-empty
    /// result is injected as a follow-up user turn and the loop re-streams (bounded by
    /// <paramref name="maxRounds"/>). A null/empty result lets the turn stop as usual.</param>
    public LlmToolUseLoop(
        ILlmStreamClient client,
        LlmToolResolver resolver,
        ILogger? log = null,
        int maxRounds = 25,
        LlmStopReview? reviewStop = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        if (maxRounds < 1) throw new ArgumentOutOfRangeException(nameof(maxRounds));
        _log = log;
        _maxRounds = maxRounds;
        _reviewStop = reviewStop;
    }

    /// <summary>
    /// Run the loop from <paramref name="seed"/> (system / tools / first user turn preserved across every
    /// round). Terminates when a round stops for a reason other than tool use, on a provider error or
    /// refusal, or after <c>maxRounds</c>.
    /// </summary>
    public async IAsyncEnumerable<LlmLoopEvent> RunAsync(
        LlmRequest seed,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(seed);

        var messages = new List<LlmMessage>(seed.Messages);
        var round = 0;

        // Usage accumulates across rounds — a multi-round tool loop burns tokens on EVERY
        // round; reporting only the final round's under-reports the turn.
        int? inputTokens = null;
        int? outputTokens = null;
        int? cacheCreationInputTokens = null;
        int? cacheReadInputTokens = null;
        int? cacheCreation1hInputTokens = null;

        while (true)
        {
            // A fresh snapshot each round, so later appends to messages never alter a request
            // already handed to the client.
            var request = seed with { Messages = [.. messages] };

            var roundBlocks = new List<LlmContentBlock>();
            var toolUses = new List<LlmToolUseEvent>();
            LlmStopEvent? roundStop = null;
            // Set only if the provider errors mid-stream — surfaced after the await-loop, never around a
            // yield (a try/catch can't wrap a yield).
            LlmErrorEvent? roundError = null;
            LlmRefusalEvent? roundRefused = null;

            // Drain this round's events; the stop is captured and surfaced once after the round.
            await foreach (var ev in _client.StreamAsync(request, cancellationToken).ConfigureAwait(false))
            {
                switch (ev)
                {
                    case LlmTextEvent t:
                        roundBlocks.Add(new LlmTextBlock(t.Text));
                        yield return new LlmLoopText(t.Text); // live deltas (the printable-text path)
                        break;
                    case LlmHeartbeatEvent:
                        // Provider-silence probe — never a turn delta. A visible LlmLoopHeartbeat lets a
                        // relay distinguish "connected, waiting" from a dead-silent socket.
                        yield return new LlmLoopHeartbeat();
                        break;
                    case LlmToolUseEvent u:
                        roundBlocks.Add(new LlmToolUseBlock(u.Id, u.Name, u.Arguments));
                        toolUses.Add(u);
                        break;
                    case LlmStopEvent s:
                        roundStop = s; // usage + stop reason, surfaced once below
                        break;
                    case LlmErrorEvent e:
                        roundError = e; // a provider error mid-stream ends the turn
                        break;
                    case LlmRefusalEvent r:
                        roundRefused = r; // a refusal ends the turn
                        break;
                }
            }

            // A round that sent no stop event leaves the running totals as they were, not zeroed.
            inputTokens = AddTokens(inputTokens, roundStop?.InputTokens);
            outputTokens = AddTokens(outputTokens, roundStop?.OutputTokens);
            cacheCreationInputTokens = AddTokens(cacheCreationInputTokens, roundStop?.CacheCreationInputTokens);
            cacheReadInputTokens = AddTokens(cacheReadInputTokens, roundStop?.CacheReadInputTokens);
            cacheCreation1hInputTokens = AddTokens(cacheCreation1hInputTokens, roundStop?.CacheCreation1hInputTokens);

            // Error is checked before refusal, so a round carrying both reports only the error;
            // either way the usage so far is reported.
            if (roundError is not null)
            {
                _log?.LogWarning("[LlmToolUseLoop] provider error mid-stream: {Type} {Message}", roundError.ErrorType, roundError.Message);
                yield return new LlmLoopError(roundError.Message, roundError.ErrorType, inputTokens, outputTokens, cacheCreationInputTokens, cacheReadInputTokens);
                yield break;
            }

            if (roundRefused is not null)
            {
                _log?.LogWarning("[LlmToolUseLoop] provider refused: {Code} {Message}", roundRefused.Code, roundRefused.Message);
                yield return new LlmLoopRefused(roundRefused.Code, roundRefused.Message, inputTokens, outputTokens, cacheCreationInputTokens, cacheReadInputTokens, roundRefused.Upgradable);
                yield break;
            }

            // No tool calls or a non-"tool_use" stop → genuinely finished: surface the turn, done.
            if (roundStop is not { StopReason: ToolUseStopReason } || toolUses.Count == 0)
            {
                // Stop-review hook — consulted on any tool-free stop, bounded by the normal round
                // budget (no separate counter); a provider error/refusal never reaches here (both
                // yield-break above). Skipped without one wired.
                string? review = null;
                // The round + 1 check keeps a review from starting a round the budget can't pay
                // for; with maxRounds 1 the review is never consulted.
                if (_reviewStop is not null && round + 1 < _maxRounds)
                    review = await _reviewStop.Invoke(roundStop ?? new LlmStopEvent("end_turn"),
                        cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(review))
                {
                    // An empty round adds no assistant message, so the review text follows the
                    // previous turn directly rather than an empty assistant turn.
                    if (roundBlocks.Count > 0)
                        messages.Add(new LlmMessage("assistant", roundBlocks));
                    messages.Add(LlmMessage.Text("user", review));
                    yield return new LlmLoopStopReviewed(review);
                    // A review pass spends one round of the same budget as a tool round.
                    round++;
                    continue;
                }
                // Surface the finished turn with the usage accumulated across every round.
                yield return new LlmLoopStopped((roundStop ?? new LlmStopEvent("end_turn")) with
                {
                    InputTokens = inputTokens, OutputTokens = outputTokens,
                    CacheCreationInputTokens = cacheCreationInputTokens,
                    CacheReadInputTokens = cacheReadInputTokens,
                    CacheCreation1hInputTokens = cacheCreation1hInputTokens,
                }, TextOf(roundBlocks));
                yield break;
            }

            // Append the assistant turn (incl. its tool_use blocks), resolve each, append the results.
            messages.Add(new LlmMessage("assistant", roundBlocks));

            var resultBlocks = new List<LlmContentBlock>(toolUses.Count);
            foreach (var toolUse in toolUses)
            {
                yield return new LlmLoopToolResolving(toolUse);

                // Tools run one at a time in the order the model asked for them; each resolving
                // event comes before its await and each resolved event after it.
                var result = await _resolver(toolUse, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException(
                        $"LlmToolResolver returned null for tool '{toolUse.Name}' (id {toolUse.Id}); " +
                        $"return a non-null LlmToolResult, with IsError=true for a recoverable failure.");

                // Each result keeps its call's id, so the model can match results to calls in one
                // user message.
                resultBlocks.Add(new LlmToolResultBlock(toolUse.Id, result.Content, result.IsError));
                yield return new LlmLoopToolResolved(toolUse, result.Content, result.IsError);
            }

            messages.Add(new LlmMessage("user", resultBlocks));

            round++;
            // The limit is checked only after the results are appended, so the final tool round's
            // results are never sent back to the model.
            if (round >= _maxRounds)
            {
                _log?.LogWarning("[LlmToolUseLoop] hit max rounds ({Max}) — aborting", _maxRounds);
                yield return new LlmLoopError(
                    $"Tool-use loop exceeded {_maxRounds} rounds without completing.",
                    "max-rounds", inputTokens, outputTokens, cacheCreationInputTokens, cacheReadInputTokens);
                yield break;
            }
        }
    }

    /// <summary>
    /// Null means no round reported this count; a single reported value, even 0, turns it into a
    /// number. Example: null + null stays null, null + 7 is 7, 7 + null stays 7.
    /// </summary>
    private static int? AddTokens(int? running, int? round) =>
        running is null && round is null ? null : (running ?? 0) + (round ?? 0);

    /// <summary>End-of-turn message text = the round's concatenated text blocks (null when tool-only).</summary>
    private static string? TextOf(List<LlmContentBlock> roundBlocks)
    {
        // Only text from the final round; text streamed in earlier tool or review rounds is not
        // included.
        var text = string.Concat(roundBlocks.OfType<LlmTextBlock>().Select(b => b.Text));
        return text.Length > 0 ? text : null;
    }
}
