// Stand-in for the AI gateway (the model proxy behind POST /v1/messages): it checks the bearer JWT,
// keeps a per-product token allowance, and streams a Messages-API SSE reply that it computes from
// the request's own text and tools. Not the real gateway and no real model.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torsavan.StandInServers;

public static class AiGateway
{
    /// <summary>Tokens (input + output) each product may spend; a request asking past it gets 402.</summary>
    public const int Allowance = 200_000;

    private const string DefaultModel = "stand-in-model";

    public static WebApplication MapAiGateway(this WebApplication app)
    {
        var spent = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
        app.MapPost("/v1/messages", async (HttpContext http) =>
        {
            if (!StandInBearer.IsValid(http.Request))
                return Error(401, "authentication_error", "The bearer token is missing or expired.");
            var product = http.Request.Headers["X-LLM-Product"].ToString();
            if (string.IsNullOrWhiteSpace(product))
                return Error(400, "invalid_request_error", "X-LLM-Product header is required.");

            JsonObject? body;
            try { body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject; }
            catch (JsonException) { body = null; }
            if (body?["messages"] is not JsonArray { Count: > 0 } messages)
                return Error(400, "invalid_request_error", "messages: at least one message is required.");
            if (body["max_tokens"] is not JsonValue mt || !mt.TryGetValue<int>(out var maxTokens) || maxTokens < 1)
                return Error(400, "invalid_request_error", "max_tokens: a positive integer is required.");

            // Input tokens are estimated from the whole request's JSON text, keys and punctuation
            // included, where the Messages API counts the prompt with the model's tokenizer; a
            // 4,000-character body, for example, counts as 1,000 here.
            var inputTokens = Tokens(body.ToJsonString());
            var used = spent.GetOrAdd(product, 0);
            if (used + inputTokens + maxTokens > Allowance)
            {
                return Results.Json(new JsonObject
                {
                    ["type"] = "error",
                    ["error"] = new JsonObject
                    {
                        ["type"] = "ai_allowance_reached",
                        ["message"] = $"This request would go past the AI allowance of {Allowance} tokens ({used} spent).",
                        ["upgradable"] = true,
                    },
                }, statusCode: 402);
            }

            var offered = (body["tools"] as JsonArray)?.Select(t => t?["name"]?.GetValue<string>()).OfType<string>()
                .ToHashSet(StringComparer.Ordinal) ?? [];
            var reply = StandInModel.Answer(messages, offered);
            var stopReason = reply.OfType<ToolCall>().Any() ? "tool_use" : "end_turn";
            var outputTokens = reply.Sum(b => Tokens(b is TextReply t ? t.Text : ((ToolCall)b).Input.ToJsonString()));
            if (outputTokens > maxTokens)
            {
                // Past the output budget the reply is cut to its first text, as a model stops at max_tokens.
                var text = string.Concat(reply.OfType<TextReply>().Select(t => t.Text));
                reply = [new TextReply(text[..Math.Min(text.Length, maxTokens * 4)])];
                stopReason = "max_tokens";
                outputTokens = maxTokens;
            }
            spent.AddOrUpdate(product, inputTokens + outputTokens, (_, s) => s + inputTokens + outputTokens);

            var model = body["model"]?.GetValue<string>() ?? DefaultModel;
            var requestId = "req_" + Guid.NewGuid().ToString("N");
            http.Response.Headers["request-id"] = requestId;
            http.Response.ContentType = "text/event-stream";
            await Sse(http, "message_start", new JsonObject
            {
                ["message"] = new JsonObject
                {
                    ["id"] = "msg_" + Guid.NewGuid().ToString("N"),
                    ["type"] = "message",
                    ["role"] = "assistant",
                    ["model"] = model,
                    ["content"] = new JsonArray(),
                    ["usage"] = new JsonObject { ["input_tokens"] = inputTokens, ["output_tokens"] = 1 },
                },
            });
            for (var i = 0; i < reply.Count; i++)
            {
                if (reply[i] is TextReply text)
                {
                    await Sse(http, "content_block_start", new JsonObject
                    {
                        ["index"] = i,
                        ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" },
                    });
                    // Text goes out in fixed 16-character deltas (a 40-character answer gives 16,
                    // 16 and 8 characters), where the Messages API streams deltas of varying size.
                    foreach (var chunk in Chunks(text.Text))
                        await Sse(http, "content_block_delta", new JsonObject
                        {
                            ["index"] = i,
                            ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = chunk },
                        });
                }
                else
                {
                    var call = (ToolCall)reply[i];
                    await Sse(http, "content_block_start", new JsonObject
                    {
                        ["index"] = i,
                        ["content_block"] = new JsonObject
                        {
                            ["type"] = "tool_use", ["id"] = call.Id, ["name"] = call.Name, ["input"] = new JsonObject(),
                        },
                    });
                    foreach (var chunk in Chunks(call.Input.ToJsonString()))
                        await Sse(http, "content_block_delta", new JsonObject
                        {
                            ["index"] = i,
                            ["delta"] = new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = chunk },
                        });
                }
                await Sse(http, "content_block_stop", new JsonObject { ["index"] = i });
            }
            await Sse(http, "message_delta", new JsonObject
            {
                ["delta"] = new JsonObject { ["stop_reason"] = stopReason, ["stop_sequence"] = null },
                ["usage"] = new JsonObject { ["output_tokens"] = outputTokens },
            });
            await Sse(http, "message_stop", new JsonObject());
            return Results.Empty;
        });
        return app;
    }

    /// <summary>A rough token count: four characters a token, at least one.</summary>
    private static int Tokens(string text) => Math.Max(1, text.Length / 4);

    private static IEnumerable<string> Chunks(string text)
    {
        for (var i = 0; i < text.Length; i += 16)
            yield return text.Substring(i, Math.Min(16, text.Length - i));
    }

    private static async Task Sse(HttpContext http, string type, JsonObject data)
    {
        data["type"] = type;
        await http.Response.WriteAsync($"event: {type}\ndata: {data.ToJsonString()}\n\n");
        await http.Response.Body.FlushAsync();
    }

    private static IResult Error(int status, string type, string message) => Results.Json(new JsonObject
    {
        ["type"] = "error",
        ["error"] = new JsonObject { ["type"] = type, ["message"] = message },
    }, statusCode: status);
}

internal abstract record ReplyBlock;
internal sealed record TextReply(string Text) : ReplyBlock;
internal sealed record ToolCall(string Id, string Name, JsonObject Input) : ReplyBlock;

/// <summary>
/// The stand-in model: reads the conversation and answers from its words. "A -> B -> C" becomes an
/// addNodes call for the steps (a step ending in "?" is a decision), then, once the tool has answered
/// with the new ids, an addEdges call chaining them; "undo" / "redo" call those tools; after tool
/// results it reports what landed; anything else gets a text answer saying what it read.
/// </summary>
internal static class StandInModel
{
    public static List<ReplyBlock> Answer(JsonArray messages, IReadOnlySet<string> tools)
    {
        var last = messages[^1] as JsonObject;
        var blocks = Blocks(last);
        var results = blocks.Where(b => (string?)b["type"] == "tool_result").ToList();
        if (results.Count > 0)
            return AfterResults(messages, results, tools);

        var text = string.Join(" ", blocks.Where(b => (string?)b["type"] == "text").Select(b => (string?)b["text"])).Trim();
        var steps = text.Split("->", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (steps.Length > 1 && tools.Contains("addNodes"))
        {
            // The words before the first step's last colon are the request, not a step.
            steps[0] = steps[0][(steps[0].LastIndexOf(':') + 1)..].Trim();
            var nodes = new JsonArray(steps.Select(s => (JsonNode)new JsonObject
            {
                ["kind"] = s.EndsWith('?') ? "decision" : "process",
                ["label"] = s,
            }).ToArray());
            return [new TextReply($"Adding {steps.Length} steps."), Call("addNodes", new JsonObject { ["nodes"] = nodes })];
        }
        var verb = text.Split(' ', 2)[0].ToLowerInvariant();
        if (verb is "undo" or "redo" && tools.Contains(verb))
            return [Call(verb, new JsonObject())];
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        return [new TextReply($"I read {words} words and found no steps to draw; write them as A -> B.")];
    }

    private static List<ReplyBlock> AfterResults(JsonArray messages, List<JsonObject> results, IReadOnlySet<string> tools)
    {
        var calls = messages.Count > 1 ? Blocks(messages[^2] as JsonObject).Where(b => (string?)b["type"] == "tool_use").ToList() : [];
        var failed = results.Where(r => r["is_error"]?.GetValue<bool>() == true).ToList();
        var addNodes = calls.FirstOrDefault(c => (string?)c["name"] == "addNodes");
        if (failed.Count == 0 && addNodes is not null && tools.Contains("addEdges"))
        {
            var answer = results.First(r => (string?)r["tool_use_id"] == (string?)addNodes["id"]);
            var added = JsonNode.Parse(ContentText(answer))?["added"] as JsonArray ?? [];
            var ids = added.Select(a => (string?)a?["id"]).OfType<string>().ToList();
            if (ids.Count > 1)
            {
                var edges = new JsonArray(ids.Zip(ids.Skip(1), (from, to) => (JsonNode)new JsonObject
                {
                    ["from"] = from,
                    ["to"] = to,
                }).ToArray());
                return [Call("addEdges", new JsonObject { ["edges"] = edges })];
            }
        }
        if (failed.Count > 0)
            return [new TextReply($"{failed.Count} of {results.Count} tool calls failed: {ContentText(failed[0])}")];
        return [new TextReply($"Done: {string.Join(", ", calls.Select(c => (string?)c["name"]))} applied.")];
    }

    private static ToolCall Call(string name, JsonObject input) => new("toolu_" + Guid.NewGuid().ToString("N")[..20], name, input);

    private static List<JsonObject> Blocks(JsonObject? message) => message?["content"] switch
    {
        JsonArray array => array.OfType<JsonObject>().ToList(),
        JsonValue v when v.TryGetValue<string>(out var s) => [new JsonObject { ["type"] = "text", ["text"] = s }],
        _ => [],
    };

    private static string ContentText(JsonObject result) => result["content"] switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray a => string.Concat(a.Select(b => (string?)b?["text"])),
        _ => string.Empty,
    };
}

/// <summary>
/// The bearer check both stand-ins make: a JWT whose payload carries an <c>exp</c> (Unix seconds)
/// still in the future. The signature is not checked: no key is shared with the stand-in.
/// </summary>
internal static class StandInBearer
{
    public static bool IsValid(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
            return false;
        var parts = header["Bearer ".Length..].Split('.');
        if (parts.Length != 3)
            return false;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var claims = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return claims?["exp"] is JsonValue exp && exp.TryGetValue<long>(out var seconds)
                && DateTimeOffset.FromUnixTimeSeconds(seconds) > DateTimeOffset.UtcNow;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }
    }
}
