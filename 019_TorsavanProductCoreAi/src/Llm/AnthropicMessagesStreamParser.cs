using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>
/// Incremental parser for the Anthropic Messages <c>/v1/messages</c> server-sent-event stream.
///
/// <para>
/// The model id and the initial usage come from <c>message_start.message</c>; answer text streams
/// through <c>content_block_delta</c> events; the terminal outcome is read from the
/// <c>message_delta</c> event's <c>delta.stop_reason</c>.
/// </para>
///
/// <para>
/// Incremental: <see cref="ParseAsync"/> consumes a stream of <c>data:</c> frames as they arrive
/// and yields typed <see cref="LlmStreamEvent"/>s as the model produces them, so the caller can
/// forward each text delta to the user the moment the model writes it. <c>ping</c> heartbeats are
/// yielded as <see cref="LlmHeartbeatEvent"/> so a caller can keep an idle connection warm and reset
/// its per-chunk inactivity watchdog.
/// </para>
/// </summary>
internal static class AnthropicMessagesStreamParser
{
    /// <summary>The terminal-error message emitted when the stream ends without a terminal signal.</summary>
    internal const string IncompleteStreamMessage = "The response stream ended before the model finished.";

    /// <summary>
    /// Parses a stream of <c>data:</c> frames into typed events. When the frame source ends after a
    /// terminal signal (<c>message_delta</c> with a stop reason, or <c>message_stop</c>) a stop event
    /// carrying the stop reason, model id and usage is yielded; when it ends without one, a
    /// synthesized <c>incomplete_stream</c> error is yielded. An <c>error</c> frame is yielded and
    /// ends the stream. Malformed JSON frames are skipped with a warning to <paramref name="log" />.
    ///
    /// Cancellation: <paramref name="cancellationToken"/> is forwarded to the enumeration of
    /// <paramref name="dataFrames"/>.
    /// </summary>
    public static async IAsyncEnumerable<LlmStreamEvent> ParseAsync(IAsyncEnumerable<string> dataFrames,
        ILogger log, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var tools = new Dictionary<int, ToolUseAccumulator>();
        int? inputTokens = null;
        int? outputTokens = null;
        int? cacheCreationInputTokens = null;
        int? cacheReadInputTokens = null;
        int? cacheCreation1hInputTokens = null;
        string modelId = null;
        // This default is reported when the stream finishes through `message_stop` alone, without
        // any `message_delta` that carried a non-empty stop_reason.
        var stopReason = "end_turn";
        var finished = false;
        // The cancellation token is attached to the source enumeration, so cancelling stops the
        // wait for the next frame. ConfigureAwait(false) keeps continuations off the caller's
        // context.
        await using var enumerator = dataFrames.WithCancellation(cancellationToken).ConfigureAwait(false).GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
        {
            var dataFrame = enumerator.Current;

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(dataFrame);
            }
            catch (JsonException ex)
            {
                // An unparseable frame is skipped; reading continues with the next frame.
                log?.LogWarning(ex, "[AnthropicParser] Unparseable SSE frame ({FrameChars} chars)", dataFrame.Length);
                continue;
            }

            // The document is disposed once each frame is handled. JsonElements read from it must
            // not be kept past this block, which is why tool arguments are stored as raw strings
            // until the block stops.
            using (document)
            {
                var root = document.RootElement;
                if (!root.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
                {
                    // Frames without a string `type` are skipped without a warning, unlike
                    // unparseable frames.
                    continue;
                }

                var frameType = typeElement.GetString();
                switch (frameType)
                {
                    case "message_start":
                        // message_start replaces every usage field it reads, including setting a
                        // field to null when that field is absent from its usage object.
                        ReadMessageStart(root, ref modelId, ref inputTokens, ref cacheCreationInputTokens,
                            ref cacheReadInputTokens, ref cacheCreation1hInputTokens);
                        break;
                    case "content_block_start":
                        ReadContentBlockStart(root, tools, log);
                        // The heartbeat is yielded for every block start, text or tool, after any
                        // tool accumulator has been opened.
                        yield return new LlmHeartbeatEvent(); // Block began; reset idle timer.
                        break;
                    case "content_block_delta":
                    {
                        var textDelta = ReadContentBlockDelta(root, tools, log);
                        if (textDelta is not null)
                        {
                            yield return new LlmTextEvent(textDelta);
                            // This `continue` targets the frame loop, not the switch. It moves
                            // straight to the next frame, and leaving the `using` block still
                            // disposes the document.
                            continue;
                        }

                        // A tool-argument fragment gets no output of its own, so a heartbeat
                        // stands in for it. Long tool-argument streams then still reset the
                        // caller's inactivity timer.
                        if (IsToolJsonDelta(root))
                        {
                            yield return new LlmHeartbeatEvent();
                        }

                        break;
                    }
                    case "content_block_stop":
                    {
                        var toolUse = TryPopToolUse(root, tools);
                        if (toolUse is not null)
                        {
                            yield return toolUse;
                        }

                        break;
                    }
                    case "message_delta":
                        // `message_delta` carries the stop_reason and the cumulative usage object.
                        if (ReadMessageDelta(root, ref stopReason, ref inputTokens, ref outputTokens, ref cacheCreationInputTokens,
                                ref cacheReadInputTokens, ref cacheCreation1hInputTokens))
                        {
                            finished = true;
                        }

                        break;
                    case "message_stop":
                        finished = true;
                        break;
                    case "error":
                        yield return ReadError(root);
                        // An error frame is the terminal event for the run. Returning here means
                        // neither the stop event nor the incomplete-stream error is produced after
                        // it.
                        yield break;
                    default:
                        // `ping` is a heartbeat — surface it as LlmHeartbeatEvent so the
                        // caller's per-chunk inactivity timer resets. Any other event types
                        // are unmodelled and dropped here.
                        if (frameType == "ping")
                        {
                            yield return new LlmHeartbeatEvent();
                        }
                        break;
                }
            }
        }

        // `finished` can be set by a `message_delta` that comes before `message_stop`. Frames
        // after it are still read, so later usage updates and tool calls are still applied before
        // the single stop event.
        if (finished)
        {
            // Token counts may still be null here when no frame reported them.
            yield return new LlmStopEvent(stopReason, modelId, inputTokens, outputTokens, cacheCreationInputTokens,
                cacheReadInputTokens, cacheCreation1hInputTokens);
            yield break;
        }

        // The frame source ended without a terminal signal. Yielding an error keeps the caller's
        // contract: every run produces exactly one terminal event, so it never hangs and always
        // persists an honest outcome.
        log?.LogWarning("[AnthropicParser] Stream ended without a terminal signal (no message_delta / message_stop) — treating as truncated");
        // The error type `incomplete_stream` lets callers tell a truncated stream apart from a
        // provider-reported error.
        yield return new LlmErrorEvent(IncompleteStreamMessage, "incomplete_stream");
    }

    private static void ReadMessageStart(JsonElement root, ref string modelId, ref int? inputTokens,
        ref int? cacheCreationInputTokens, ref int? cacheReadInputTokens, ref int? cacheCreation1hInputTokens)
    {
        if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (message.TryGetProperty("model", out var modelElement) && modelElement.ValueKind == JsonValueKind.String)
        {
            modelId = modelElement.GetString();
        }

        if (message.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
        {
            inputTokens = GetInt(usage, "input_tokens");
            cacheCreationInputTokens = GetInt(usage, "cache_creation_input_tokens");
            cacheReadInputTokens = GetInt(usage, "cache_read_input_tokens");
            // The one-hour figure is nested under `cache_creation` and is read apart from the flat
            // cache-write count.
            cacheCreation1hInputTokens = GetOneHourCacheWrites(usage);
        }
    }

    private static void ReadContentBlockStart(JsonElement root, Dictionary<int, ToolUseAccumulator> tools, ILogger log)
    {
        if (!root.TryGetProperty("content_block", out var block) || block.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (!block.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
        {
            return;
        }

        if (typeElement.GetString() == "tool_use")
        {
            var index = GetInt(root, "index");
            if (index is null)
            {
                // Fall back to 0 if the index is missing — multi-tool emission requires it,
                // but a single-tool block has unambiguous block positioning. The
                // matching content_block_delta.index will also be missing, both default to 0
                // and pair correctly. Log the gap so silent miswiring under multi-tool future
                // refactors is observable rather than corrupting.
                log?.LogWarning("[AnthropicParser] tool_use content_block_start with no index — defaulting to 0");
            }
            var id = block.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String ? idElement.GetString() ?? string.Empty : string.Empty;
            var name = block.TryGetProperty("name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String ? nameElement.GetString() ?? string.Empty : string.Empty;
            // A second tool_use start at the same index replaces the open accumulator. Any
            // fragments already collected for the earlier block are discarded.
            tools[index ?? 0] = new ToolUseAccumulator(id, name);
        }
    }

    /// <summary>
    /// True when the frame's <c>delta.type</c> is <c>input_json_delta</c>.
    /// </summary>
    private static bool IsToolJsonDelta(JsonElement root)
    {
        return root.TryGetProperty("delta", out var delta) && delta.ValueKind == JsonValueKind.Object
            && delta.TryGetProperty("type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String
            && typeElement.GetString() == "input_json_delta";
    }

    /// <summary>
    /// Returns the text fragment for a <c>text_delta</c>, or <c>null</c> when the frame isn't a
    /// text delta. As a side effect, accumulates <c>input_json_delta</c> fragments into the
    /// matching tool accumulator at this frame's block index — a side-effect-bearing return
    /// convention, called out so a reader doesn't assume purity.
    /// </summary>
    private static string ReadContentBlockDelta(JsonElement root, Dictionary<int, ToolUseAccumulator> tools, ILogger log)
    {
        if (!root.TryGetProperty("delta", out var delta) || delta.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!delta.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        switch (typeElement.GetString())
        {
            case "text_delta":
                if (delta.TryGetProperty("text", out var textElement) && textElement.ValueKind == JsonValueKind.String)
                {
                    var text = textElement.GetString();
                    if (!string.IsNullOrEmpty(text))
                    {
                        return text;
                    }
                }

                return null;
            case "input_json_delta":
            {
                // A missing index defaults to 0, the same fallback the block start uses, so an
                // index-less delta pairs with an index-less start.
                var index = GetInt(root, "index") ?? 0;
                if (delta.TryGetProperty("partial_json", out var partialElement) && partialElement.ValueKind == JsonValueKind.String)
                {
                    if (tools.TryGetValue(index, out var accumulator))
                    {
                        // Fragments are stored in arrival order, and the assembled arguments
                        // depend on that order.
                        accumulator.Append(partialElement.GetString() ?? string.Empty);
                    }
                    else
                    {
                        // A partial_json delta with no open accumulator means the tool-call args were
                        // silently dropped — surface it rather than corrupting tool dispatch quietly.
                        log?.LogWarning("[AnthropicParser] input_json_delta for index {Index} with no open tool_use accumulator — tool-call args dropped", index);
                    }
                }

                return null;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Completes and removes the accumulator at <c>index</c>, returning the typed tool-call event —
    /// or <c>null</c> when no tool_use block is open there (a skipped or malformed block yields
    /// nothing rather than a half-formed call).
    /// </summary>
    private static LlmToolUseEvent TryPopToolUse(JsonElement root, Dictionary<int, ToolUseAccumulator> tools)
    {
        // The same 0 fallback is used here, so the stop closes the accumulator its start opened.
        var index = GetInt(root, "index") ?? 0;
        // Removing the entry means each tool block yields at most one call. A stop for a text
        // block finds no entry and yields nothing.
        if (!tools.Remove(index, out var accumulator))
        {
            return null;
        }

        return new LlmToolUseEvent(accumulator.Id, accumulator.Name, accumulator.Arguments());
    }

    private static bool ReadMessageDelta(JsonElement root, ref string stopReason, ref int? inputTokens,
        ref int? outputTokens, ref int? cacheCreationInputTokens, ref int? cacheReadInputTokens,
        ref int? cacheCreation1hInputTokens)
    {
        var sawSignal = false;
        if (root.TryGetProperty("delta", out var delta) && delta.ValueKind == JsonValueKind.Object
            && delta.TryGetProperty("stop_reason", out var reasonElement)
            && reasonElement.ValueKind == JsonValueKind.String)
        {
            var reason = reasonElement.GetString();
            // An empty stop_reason leaves the current value alone and does not count as a terminal
            // signal.
            if (!string.IsNullOrEmpty(reason))
            {
                stopReason = reason;
                sawSignal = true;
            }
        }

        if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
        {
            // Each usage field is overwritten only when this frame carries it. Values taken from
            // message_start survive a delta that omits them, and a delta that carries one replaces
            // it with the cumulative figure.
            var delivered = GetInt(usage, "input_tokens");
            if (delivered is not null)
            {
                inputTokens = delivered;
            }
            var outputDelivered = GetInt(usage, "output_tokens");
            if (outputDelivered is not null)
            {
                outputTokens = outputDelivered;
            }
            // Cache-write/read can also surface here, not only on message_start.
            var writes5m = GetInt(usage, "cache_creation_input_tokens");
            if (writes5m is not null)
            {
                cacheCreationInputTokens = writes5m;
            }
            var reads = GetInt(usage, "cache_read_input_tokens");
            if (reads is not null)
            {
                cacheReadInputTokens = reads;
            }
            var writes1h = GetOneHourCacheWrites(usage);
            if (writes1h is not null)
            {
                cacheCreation1hInputTokens = writes1h;
            }
        }

        return sawSignal;
    }

    private static LlmErrorEvent ReadError(JsonElement root)
    {
        if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            // When the error object lacks a string message, a fixed fallback text is used. The
            // type stays null when absent.
            var message = error.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String ? messageElement.GetString() ?? "Unknown provider error" : "Unknown provider error";
            var type = error.TryGetProperty("type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String ? typeElement.GetString() : null;
            return new LlmErrorEvent(message, type);
        }

        // An error frame without an error object still ends the run, with a generic message and no
        // type.
        return new LlmErrorEvent("Unknown provider error");
    }

    /// <summary>
    /// Reads the 1h-TTL cache-write token count from an Anthropic usage object's nested
    /// <c>cache_creation.ephemeral_1h_input_tokens</c>. Null when the object or field is
    /// absent. The flat <c>cache_creation_input_tokens</c> is read separately.
    /// </summary>
    private static int? GetOneHourCacheWrites(JsonElement usage)
    {
        if (!usage.TryGetProperty("cache_creation", out var creation) || creation.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return GetInt(creation, "ephemeral_1h_input_tokens");
    }

    private static int? GetInt(JsonElement obj, string property)
    {
        // Only JSON numbers are accepted. A string such as "12" reads as absent.
        if (obj.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.Number)
        {
            return element.GetInt32();
        }

        return null;
    }

    /// <summary>
    /// Accumulates the streamed pieces of one <c>tool_use</c> content block — the block's id and
    /// name from <c>content_block_start</c>, then the <c>partial_json</c> fragments from the
    /// block's <c>input_json_delta</c> events — and assembles them into the decoded JSON argument
    /// object once <c>content_block_stop</c> closes the block.
    /// </summary>
    private sealed class ToolUseAccumulator
    {
        private readonly List<string> _jsonParts;

        public ToolUseAccumulator(string id, string name)
        {
            Id = id;
            Name = name;
            _jsonParts = new List<string>();
        }

        public string Id { get; }

        public string Name { get; }

        public void Append(string partialJson)
        {
            _jsonParts.Add(partialJson);
        }

        /// <summary>
        /// The block's accumulated JSON args decoded into a dictionary keyed by argument name.
        ///
        /// A block that streamed no partials assembles to an empty dictionary. Assembled args that
        /// fail to decode fall back to a single <c>_raw</c> text entry, so a half-received call never
        /// crashes the parser.
        /// </summary>
        public IReadOnlyDictionary<string, JsonElement> Arguments()
        {
            // The fragments only form valid JSON once they are joined. Whitespace-only input trims
            // to empty and yields no arguments.
            var joined = string.Concat(_jsonParts).Trim();
            if (joined.Length == 0)
            {
                return new Dictionary<string, JsonElement>();
            }

            try
            {
                // A literal `null` payload deserializes to null, and this fallback turns it into
                // an empty dictionary.
                return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(joined) ?? new Dictionary<string, JsonElement>();
            }
            catch (JsonException)
            {
                // The joined text is kept verbatim as a JSON string. For example, a cut-off
                // `{"path":"a` becomes `_raw` = "{\"path\":\"a".
                return new Dictionary<string, JsonElement> { ["_raw"] = JsonSerializer.SerializeToElement(joined) };
            }
        }
    }
}

/// <summary>
/// Wall-clock heartbeat throttle: lets a caller emit at most once per the configured interval.
/// </summary>
public sealed class HeartbeatThrottle
{
    private readonly TimeSpan _minInterval;
    private TimeSpan? _lastEmitted;

    public HeartbeatThrottle(TimeSpan minInterval)
    {
        // Zero or negative intervals are rejected here, so every later comparison uses a positive
        // minimum.
        if (minInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(minInterval));
        }
        _minInterval = minInterval;
    }

    /// <summary>
    /// Returns true if at least <see cref="_minInterval"/> has elapsed since the last emit, and
    /// records <paramref name="now"/> as the last emit. On first call (no prior emits) the throttle
    /// returns true so the caller's first event always lands.
    /// </summary>
    public bool ShouldEmit(TimeSpan now)
    {
        // The first call always passes because nothing has been recorded yet. With a 2s interval
        // and a last emit at 10s, a call at 11s returns false and leaves the record alone. A call
        // at 12s returns true and moves the record to 12s. A `now` earlier than the last emit
        // gives a negative gap, so it returns false.
        if (_lastEmitted is not null && now - _lastEmitted.Value < _minInterval)
        {
            return false;
        }

        _lastEmitted = now;
        return true;
    }
}
