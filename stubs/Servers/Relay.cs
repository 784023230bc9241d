// Stand-in for the relay: the WebSocket /v1/relay/ws an instance dials (hello -> session, then call
// frames carrying JSON-RPC requests and result frames answering them), the MCP-facing side that
// forwards a JSON-RPC request to a connected session, and the LLM trace collector
// (POST /v1/llm-traces/traces and /spans). Not the real relay.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torsavan.StandInServers;

public static class Relay
{
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(30);

    public static WebApplication MapRelay(this WebApplication app)
    {
        var sessions = new ConcurrentDictionary<string, RelaySession>(StringComparer.Ordinal);
        var traces = new ConcurrentDictionary<string, JsonObject>(StringComparer.Ordinal);
        var spans = new ConcurrentDictionary<string, JsonObject>(StringComparer.Ordinal);

        app.Map("/v1/relay/ws", async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
            {
                http.Response.StatusCode = 400;
                return;
            }
            if (!StandInBearer.IsValid(http.Request))
            {
                http.Response.StatusCode = 401;
                return;
            }
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            var hello = await ReceiveAsync(socket);
            if (hello?["type"]?.GetValue<string>() != "hello" || hello["protocol"]?.GetValue<int>() != 1
                || hello["instance_id"]?.GetValue<string>() is not { Length: > 0 } instanceId)
            {
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "hello expected", CancellationToken.None);
                return;
            }

            // A newer connection of the same instance replaces the older one.
            foreach (var old in sessions.Values.Where(s => s.InstanceId == instanceId && s.Open))
                await old.CloseAsync(4409, "replaced");

            var session = new RelaySession(Guid.NewGuid().ToString("N"), instanceId,
                (hello["tool_names"] as JsonArray)?.Select(n => n!.GetValue<string>()).ToArray() ?? [], socket);
            sessions[session.Id] = session;
            await session.SendAsync(new JsonObject { ["type"] = "session", ["session_id"] = session.Id });
            await session.ReadResultsAsync();
        });

        app.MapGet("/v1/relay/sessions", () => Results.Json(new JsonArray(sessions.Values
            .OrderBy(s => s.Started)
            .Select(s => (JsonNode)new JsonObject
            {
                ["sessionId"] = s.Id,
                ["instanceId"] = s.InstanceId,
                ["toolNames"] = new JsonArray(s.ToolNames.Select(n => (JsonNode)n).ToArray()),
                ["open"] = s.Open,
            }).ToArray())));

        // The MCP side: a JSON-RPC request for the instance behind a session, answered by its result frame.
        app.MapPost("/v1/relay/sessions/{id}/mcp", async (string id, HttpContext http) =>
        {
            if (!sessions.TryGetValue(id, out var session) || !session.Open)
                return Results.NotFound();
            if (await JsonNode.ParseAsync(http.Request.Body) is not JsonObject request)
                return Results.BadRequest();
            var response = await session.CallAsync(request, CallTimeout);
            return response is null ? Results.StatusCode(504) : Results.Json(response);
        });

        app.MapPost("/v1/relay/sessions/{id}/close", async (string id, int code) =>
        {
            if (!sessions.TryGetValue(id, out var session) || !session.Open)
                return Results.NotFound();
            await session.CloseAsync(code, "closed by the relay");
            return Results.NoContent();
        });

        app.MapPost("/v1/llm-traces/traces", (HttpContext http, JsonObject body) =>
            Collect(http, body, "traces", traces, t => null));
        app.MapPost("/v1/llm-traces/spans", (HttpContext http, JsonObject body) =>
            Collect(http, body, "spans", spans,
                s => traces.ContainsKey((string?)s["trace_id"] ?? "") ? null : "trace_id names no trace received"));
        app.MapGet("/v1/llm-traces/traces", () => Results.Json(new JsonObject
        {
            ["traces"] = new JsonArray(traces.Values.Select(t => t.DeepClone()).ToArray()),
            ["spans"] = new JsonArray(spans.Values.Select(s => s.DeepClone()).ToArray()),
        }));
        return app;
    }

    /// <summary>
    /// Stores a batch after checking every item: a UUID id, a project, a parseable start time not
    /// after the end, plus <paramref name="extra"/>. One bad item rejects the whole batch with 422.
    /// </summary>
    private static IResult Collect(HttpContext http, JsonObject body, string key,
        ConcurrentDictionary<string, JsonObject> store, Func<JsonObject, string?> extra)
    {
        if (string.IsNullOrWhiteSpace(http.Request.Headers["X-LLM-Product"].ToString()))
            return Results.BadRequest(new { error = "X-LLM-Product header is required" });
        if (body[key] is not JsonArray items)
            return Results.UnprocessableEntity(new { error = $"{key} array is required" });
        foreach (var item in items)
        {
            var problem = item is not JsonObject o ? "not an object"
                : !Guid.TryParse((string?)o["id"], out _) ? "id must be a UUID"
                : string.IsNullOrWhiteSpace((string?)o["project_name"]) ? "project_name is required"
                : !DateTimeOffset.TryParse((string?)o["start_time"], out var start) ? "start_time is required"
                : DateTimeOffset.TryParse((string?)o["end_time"], out var end) && end < start ? "end_time is before start_time"
                : extra(o);
            if (problem is not null)
                return Results.UnprocessableEntity(new { error = problem });
        }
        foreach (JsonObject item in items.Cast<JsonObject>())
            store[(string)item["id"]!] = (JsonObject)item.DeepClone();
        return Results.NoContent();
    }

    private static async Task<JsonObject?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                break;
        }
        try { return JsonNode.Parse(message.ToArray()) as JsonObject; }
        catch (JsonException) { return new JsonObject(); }
    }

    /// <summary>One connected instance: its socket, and the calls sent to it still waiting for a result.</summary>
    private sealed class RelaySession(string id, string instanceId, string[] toolNames, WebSocket socket)
    {
        private readonly SemaphoreSlim _send = new(1, 1);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject?>> _pending = new();

        public string Id { get; } = id;
        public string InstanceId { get; } = instanceId;
        public string[] ToolNames { get; } = toolNames;
        public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;
        public bool Open => socket.State == WebSocketState.Open;

        public async Task SendAsync(JsonObject frame)
        {
            await _send.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally { _send.Release(); }
        }

        public async Task<JsonObject?> CallAsync(JsonObject request, TimeSpan timeout)
        {
            var callId = Guid.NewGuid().ToString("N");
            var answer = new TaskCompletionSource<JsonObject?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[callId] = answer;
            await SendAsync(new JsonObject { ["type"] = "call", ["call_id"] = callId, ["request"] = request });
            var done = await Task.WhenAny(answer.Task, Task.Delay(timeout));
            _pending.TryRemove(callId, out _);
            return done == answer.Task ? answer.Task.Result : null;
        }

        public async Task CloseAsync(int code, string reason)
        {
            await _send.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None);
            }
            catch (WebSocketException) { }
            finally { _send.Release(); }
        }

        /// <summary>Reads result frames until the socket closes; pending calls then get no answer.</summary>
        public async Task ReadResultsAsync()
        {
            try
            {
                while (await ReceiveAsync(socket) is { } frame)
                {
                    if ((string?)frame["type"] == "result" && (string?)frame["call_id"] is { } callId
                        && _pending.TryRemove(callId, out var answer))
                        answer.TrySetResult(frame["response"] as JsonObject);
                }
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (WebSocketException) { }
            foreach (var answer in _pending.Values)
                answer.TrySetResult(null);
        }
    }
}
