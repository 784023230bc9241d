/*
 * Builds two compact JSON strings from one trace batch. Traces yields a single trace with
 * batch-level metadata, optional summaries and, in relay mode, the first prompt and last response.
 * Spans yields one span per recorded call, each pointing at the batch's trace id. Both methods
 * decide relay mode the same way, so the two payloads agree on whether content appears. Shared
 * helpers cap long strings, render UTC timestamps and leave out keys whose values are null or
 * empty.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torsavan.Product.Core.Ai.Llm;

namespace Torsavan.Product.Core.Ai.Tracing;

/// <summary>
/// Pure functions that turn an <see cref="AiTraceBatch"/> into Opik's wire
/// format.
/// </summary>
/// <remarks>
/// <para>
/// Deliberately free of <see cref="System.Net.Http.HttpClient"/>: the request
/// assembly — what makes this worth unit testing — needs no transport.
/// </para>
/// <para>
/// A batch becomes a multi-span payload where every call is a flat
/// <c>llm_call</c> span (<c>type: "llm"</c>) sharing one trace id, plus one
/// trace carrying the feature, outcome, and cardinality metadata.
/// </para>
/// <para>
/// When content is included ("relay" mode), each span carries only the newest
/// message of its call, so nothing is repeated across calls.
/// </para>
/// </remarks>
internal static class OpikTracePayload
{
    internal const string SpanName = "llm_call";
    internal const string SpanType = "llm";
    internal const string UserMetadataKey = "user";
    /// <summary>
    /// This key serves twice: as the boolean relay flag in trace metadata, and as the content field
    /// of a tool_result block in span input.
    /// </summary>
    internal const string ContentMetadataKey = "content";

    /// <summary>Per-string cap on relayed content.</summary>
    internal const int MaxContentChars = 32_000;

    /// <summary>
    /// Returns a body of the form {"traces":[…]} holding exactly one trace object, whose id is the
    /// batch's trace id.
    /// </summary>
    public static string Traces(
        AiTraceBatch batch,
        OpikRelayTraceOptions options,
        bool includeContent = true)
    {
        // Relay needs both flags, so a batch recorded without content never relays, even when the
        // caller passes includeContent as true.
        var relay = includeContent && batch.ContentIncluded;
        var metadata = new JsonObject
        {
            ["feature"] = batch.Feature,
            ["outcome"] = batch.Outcome,
            ["model_calls"] = batch.Calls.Count,
            ["product"] = options.ProductSlug,
            [ContentMetadataKey] = relay
        };
        // The string overload drops null and empty values, so these keys are absent rather than
        // present as null or "".
        AddIfPresent(metadata, "failure_category", batch.FailureCategory);
        AddIfPresent(metadata, "correlation_id", batch.CorrelationId);
        AddIfPresent(
            metadata,
            UserMetadataKey,
            batch.User);
        AddIfPresent(metadata, "app_version", options.AppVersion);

        var trace = new JsonObject
        {
            ["id"] = batch.TraceId,
            ["name"] = batch.Feature,
            ["project_name"] = options.ProjectName,
            ["start_time"] = Timestamp(batch.StartedAt),
            ["end_time"] = Timestamp(batch.EndedAt),
            ["metadata"] = metadata,
            ["tags"] = new JsonArray($"feature:{batch.Feature}")
        };
        // Each starts as an empty object when the batch has no summary, and then may stay empty
        // and be left out below.
        var input = WithSummary(batch.InputSummary);
        var output = WithSummary(batch.OutputSummary);
        if (relay)
        {
            // The agent's prompt is the first call's newest message; its
            // answer is the last recorded call's text. Summary-only calls
            // contribute nothing.
            var newest = batch.Calls.FirstOrDefault(c => c.Content is not null)?.Content;
            if (newest is not null)
            {
                // The newest message is flattened to one plain string here, whereas each span
                // keeps the same message as structured blocks.
                input["prompt"] = Cap(PlainText(newest.NewestMessage));
            }

            var final = batch.Calls.LastOrDefault(c => c.Content is not null)?.Content;
            // An empty output text adds no response key, so a final call with only tool calls
            // leaves output without one.
            if (final is not null && final.OutputText is { Length: > 0 })
            {
                output["response"] = Cap(final.OutputText);
            }
        }

        // Empty input or output objects are omitted entirely rather than sent as {}.
        if (input.Count > 0) trace["input"] = input;
        if (output.Count > 0) trace["output"] = output;

        return new JsonObject { ["traces"] = new JsonArray(trace) }
            .ToJsonString(Compact);
    }

    /// <summary>
    /// Returns {"spans":[…]}, with spans in the same order as batch.Calls, and call_index recording
    /// each call's position.
    /// </summary>
    public static string Spans(
        AiTraceBatch batch,
        OpikRelayTraceOptions options,
        bool includeContent = true)
    {
        var relay = includeContent && batch.ContentIncluded;
        var spans = new JsonArray();
        for (var i = 0; i < batch.Calls.Count; i++)
        {
            var call = batch.Calls[i];
            var metadata = new JsonObject
            {
                ["status"] = StatusName(call.Status),
                ["requested_model"] = call.RequestedModel,
                ["call_index"] = i
            };
            AddIfPresent(metadata, "stop_reason", call.StopReason);
            AddIfPresent(metadata, "error_type", call.ErrorType);
            AddIfPresent(metadata, "request_id", call.RequestId);

            // Without a recorded SpanId, a version-7 GUID is seeded from the call's start time; it
            // is freshly generated each time, so repeated Spans calls give such a call different
            // ids. The model falls back to the requested one when no served model is known.
            var span = new JsonObject
            {
                ["id"] = call.SpanId ?? Guid.CreateVersion7(call.StartedAt).ToString(),
                ["trace_id"] = batch.TraceId,
                ["project_name"] = options.ProjectName,
                ["name"] = SpanName,
                ["type"] = SpanType,
                ["start_time"] = Timestamp(call.StartedAt),
                ["end_time"] = Timestamp(call.EndedAt),
                ["model"] = call.ServedModel ?? call.RequestedModel,
                ["provider"] = options.Provider,
                ["usage"] = Usage(call),
                ["metadata"] = metadata
            };

            // The always-on floor: spans still carry conversation shape and
            // tool decisions when a deployment ships summaries only.
            var input = new JsonObject();
            var output = new JsonObject();
            // A null Shape leaves no summary, so a span may carry neither input nor output when
            // relay is also off.
            var shape = call.Shape;
            if (shape is not null)
            {
                input["summary"] = new JsonObject
                {
                    ["messages"] = shape.Messages,
                    ["newest_role"] = shape.NewestRole,
                    ["newest_text_chars"] = shape.NewestTextChars,
                    ["newest_tool_results"] = shape.NewestToolResults,
                    ["newest_images"] = shape.NewestImages,
                    ["tools_offered"] = shape.ToolsOffered
                };
                output["summary"] = new JsonObject
                {
                    ["text_chars"] = shape.OutputTextChars,
                    ["tool_calls"] = new JsonArray(shape.ToolCalls.Select(
                        name => JsonValue.Create(name)).ToArray())
                };
            }

            // Content is added alongside the summary, not in place of it, so relayed spans carry
            // both.
            if (relay && call.Content is { } content)
            {
                input["message"] = Blocks(content.NewestMessage);
                if (content.OutputText.Length > 0)
                {
                    output["text"] = Cap(content.OutputText);
                }

                if (content.ToolCalls.Count > 0)
                {
                    // Each tool call keeps its arguments as raw JSON through Arguments, capped
                    // only when serialized too large.
                    output["tool_calls"] = new JsonArray(content.ToolCalls
                        .Select(t => (JsonNode)new JsonObject
                        {
                            ["name"] = t.Name,
                            ["input"] = Arguments(t.Arguments)
                        })
                        .ToArray());
                }
            }

            if (input.Count > 0) span["input"] = input;
            if (output.Count > 0) span["output"] = output;

            spans.Add(span);
        }

        return new JsonObject { ["spans"] = spans }.ToJsonString(Compact);
    }

    /// <summary>
    /// Keys are sorted ordinally so the summary's JSON order is stable. Ints, bools and strings
    /// keep their JSON types, and any other value becomes an invariant-culture string, so a double
    /// 1.5 is written as "1.5" in any culture.
    /// </summary>
    private static JsonObject WithSummary(
        IReadOnlyDictionary<string, object>? summary)
    {
        var payload = new JsonObject();
        if (summary is not { Count: > 0 })
        {
            return payload;
        }

        var summaryObject = new JsonObject();
        foreach (var (key, value) in summary.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            summaryObject[key] = value switch
            {
                int i => JsonValue.Create(i),
                bool b => JsonValue.Create(b),
                string s => JsonValue.Create(s),
                var other => JsonValue.Create(
                    Convert.ToString(other, CultureInfo.InvariantCulture))
            };
        }

        payload["summary"] = summaryObject;
        return payload;
    }

    /// <summary>
    /// Blocks are joined with a blank line; a text "hi" followed by a png image becomes
    /// "hi\n\n[image: image/png]". Tool results put their content on the line after their label,
    /// and unknown block types show only their type name.
    /// </summary>
    private static string PlainText(
        IReadOnlyList<LlmContentBlock> blocks) =>
        string.Join("\n\n", blocks.Select(block => block switch
        {
            LlmTextBlock t => t.Text,
            LlmImageBlock i => $"[image: {i.MediaType}]",
            LlmToolResultBlock r => $"[tool result{(r.IsError ? ", error" : "")}]\n{r.Content}",
            LlmToolUseBlock u => $"[tool call: {u.Name}]",
            var other => $"[{other.GetType().Name}]"
        }));

    /// <summary>
    /// Keeps each block's structure. Text and tool result content are capped one by one, and images
    /// carry only their media type, never their data.
    /// </summary>
    private static JsonArray Blocks(IReadOnlyList<LlmContentBlock> blocks) => new(
        blocks.Select(block => (JsonNode)(block switch
        {
            LlmTextBlock t => new JsonObject
            {
                ["type"] = "text",
                ["text"] = Cap(t.Text)
            },
            LlmToolResultBlock r => new JsonObject
            {
                ["type"] = "tool_result",
                ["tool_use_id"] = r.ToolUseId,
                ["is_error"] = r.IsError,
                [ContentMetadataKey] = Cap(r.Content)
            },
            LlmToolUseBlock u => new JsonObject
            {
                ["type"] = "tool_use",
                ["name"] = u.Name,
                ["input"] = Arguments(u.Input)
            },
            LlmImageBlock i => new JsonObject
            {
                ["type"] = "image",
                ["media_type"] = i.MediaType
            },
            var other => new JsonObject { ["type"] = other.GetType().Name }
        }))
            .ToArray());

    /// <summary>
    /// Tool arguments stay raw. Oversized payloads decay to a capped string
    /// rather than being dropped.
    /// </summary>
    private static JsonNode Arguments(
        IReadOnlyDictionary<string, JsonElement> arguments)
    {
        // Serializing and reparsing turns the argument dictionary into a standalone JsonNode; past
        // the cap it becomes a capped string instead of a JSON object.
        var json = JsonSerializer.Serialize(arguments);
        return json.Length <= MaxContentChars
            ? JsonNode.Parse(json)!
            : JsonValue.Create(Cap(json));
    }

    /// <summary>
    /// A 32,010-character string keeps its first 32,000 characters and gains "… [10 more characters
    /// cut]", so a capped result is longer than MaxContentChars by the suffix.
    /// </summary>
    private static string Cap(string text) => text.Length <= MaxContentChars
        ? text
        : string.Concat(text.AsSpan(0, MaxContentChars), $"… [{text.Length - MaxContentChars} more characters cut]");

    private static JsonObject Usage(LlmCallRecord call)
    {
        var usage = new JsonObject();
        AddIfPresent(usage, "input_tokens", call.InputTokens);
        AddIfPresent(usage, "output_tokens", call.OutputTokens);
        AddIfPresent(usage, "cache_read_input_tokens", call.CacheReadInputTokens);
        AddIfPresent(usage, "cache_creation_input_tokens", call.CacheCreationInputTokens);
        // The 5-minute share is derived as total cache creation minus the 1-hour count, floored at
        // zero: a total of 1000 with 300 for 1h gives 700, and 1h of 1200 gives 0. Without a
        // total, only the 1h key is written.
        if (call.CacheCreation1hInputTokens is { } hour)
        {
            usage["cache_creation.ephemeral_1h_input_tokens"] = hour;
            if (call.CacheCreationInputTokens is { } total)
            {
                usage["cache_creation.ephemeral_5m_input_tokens"] = Math.Max(0, total - hour);
            }
        }

        // The 1h count is not added here, being treated above as part of cache creation; if all
        // four counts are null, total_tokens is omitted.
        AddIfPresent(usage, "total_tokens", SumOfKnown(
            call.InputTokens,
            call.OutputTokens,
            call.CacheReadInputTokens,
            call.CacheCreationInputTokens));
        return usage;
    }

    /// <summary>
    /// Missing counts count as zero once any is known: (100, null, 20, null) gives 120, while all
    /// null gives null.
    /// </summary>
    private static int? SumOfKnown(params int?[] counts) => counts.Any(c => c.HasValue)
        ? counts.Sum(c => c.GetValueOrDefault())
        : null;

    /// <summary>
    /// Values not listed fall back to the enum name in lower case.
    /// </summary>
    private static string StatusName(LlmCallStatus status) => status switch
    {
        LlmCallStatus.Completed => "completed",
        LlmCallStatus.Error => "error",
        LlmCallStatus.Refused => "refused",
        LlmCallStatus.Failed => "failed",
        LlmCallStatus.Cancelled => "cancelled",
        _ => status.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Converted to UTC first, so 12:00 at +02:00 is written as 10:00 with a Z suffix and six
    /// fractional digits.
    /// </summary>
    private static string Timestamp(DateTimeOffset value) => value.UtcDateTime
        .ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);

    private static void AddIfPresent(JsonObject target, string key, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            target[key] = value;
        }
    }

    /// <summary>
    /// Unlike the string overload, zero is kept here; only null is skipped.
    /// </summary>
    private static void AddIfPresent(JsonObject target, string key, int? value)
    {
        if (value is { } present)
        {
            target[key] = present;
        }
    }

    private static readonly JsonSerializerOptions Compact = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
