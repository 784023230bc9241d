using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torsavan.Product.Core.Ai.Llm;
using Microsoft.Extensions.Logging;

namespace Torsavan.Product.Core.Ai.Relay;

/// <summary>
/// Answers the relay's JSON-RPC requests for one product: <c>tools/list</c> from the
/// <see cref="RemoteToolCatalog"/> and <c>tools/call</c> through the <see cref="IRemoteToolCallRunner"/>,
/// under the catalog's own dispatcher names. Every answer is a JSON-RPC response; a tool call also
/// yields the <see cref="RemoteToolCallReport"/> the connector hands to its observer.
/// </summary>
public sealed class RemoteToolHost
{
    /// <summary>The outcome a runner gives for a call it cannot take yet; the host retries it.</summary>
    internal const string BusyOutcome = "busy";
    internal const string RefusedOutcome = "refused";
    private const int InvalidParamsCode = -32602;

    private readonly RemoteToolCatalog _catalog;
    private readonly IRemoteToolCallRunner _runner;
    private readonly RelayConnectorOptions _options;
    private readonly TimeProvider _time;

    /// <summary>
    /// Builds the remote catalog from the refine behaviour's tools (plus <paramref name="extraTools"/>),
    /// restricted to <see cref="RelayConnectorOptions.AllowedToolNames"/> and described by the
    /// options' operator text.
    /// </summary>
    public RemoteToolHost(
        IAiBehaviorCatalog behaviors,
        IRemoteToolCallRunner runner,
        RelayConnectorOptions options,
        ILogger log,
        IRemoteToolSource? extraTools = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(behaviors);
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentNullException.ThrowIfNull(log);
        _time = timeProvider ?? TimeProvider.System;
        _catalog = RemoteToolCatalog.Build(behaviors, options.ToolPrefix, extraTools)
            .Restrict(options.AllowedToolNames, log)
            .Describe(options.ToolDescriptions, options.ArgumentDescriptions, log);
    }

    /// <summary>The remote names of the offered tools, in catalog order (sent in the hello).</summary>
    public IReadOnlyList<string> ToolNames => _catalog.Tools.Select(t => t.RemoteName).ToArray();

    /// <summary>An MCP <c>CallToolResult</c> holding one text block.</summary>
    internal static JsonObject ToolResult(string text, bool isError) => new()
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
        ["isError"] = isError,
    };

    /// <summary>Answers a call without running it: an error result carrying <paramref name="text"/>.</summary>
    internal RemoteToolAnswer Refuse(string callId, JsonObject? request, string text, string reason)
    {
        var response = RelayWire.ResultResponse(callId, ToolResult(text, true));
        var report = Method(request) == "tools/call"
            ? new RemoteToolCallReport(ToolNameOf(request), RefusedOutcome, reason, 0, 0, IsError: true)
            : null;
        return new RemoteToolAnswer(response, report);
    }

    /// <summary>Answers one JSON-RPC request; only <c>tools/call</c> runs anything and is reported.</summary>
    internal async Task<RemoteToolAnswer> AnswerAsync(string callId, JsonObject? request, CancellationToken cancellationToken)
    {
        switch (Method(request))
        {
            case "tools/list":
                var tools = new JsonArray(_catalog.Tools.Select(t => (JsonNode)t.ToDescriptor()).ToArray());
                return new RemoteToolAnswer(RelayWire.ResultResponse(callId, new JsonObject { ["tools"] = tools }), null);
            case "tools/call":
                return await CallAsync(callId, request!, cancellationToken).ConfigureAwait(false);
            default:
                return new RemoteToolAnswer(RelayWire.ErrorResponse(callId, RelayWire.MethodNotFoundCode,
                    $"Method not found: {Method(request)}"), null);
        }
    }

    private async Task<RemoteToolAnswer> CallAsync(string callId, JsonObject request, CancellationToken cancellationToken)
    {
        var name = ToolNameOf(request);
        if (!_catalog.TryGet(name, out var tool))
        {
            return new RemoteToolAnswer(RelayWire.ErrorResponse(callId, InvalidParamsCode, $"Unknown tool: {name}"),
                new RemoteToolCallReport(name, RefusedOutcome, "unknown_tool", 0, 0, IsError: true));
        }

        // The placeholders the sanitised schema made the model write are taken out again before the
        // runner sees the arguments.
        var arguments = (request["params"] as JsonObject)?["arguments"] is JsonObject given
            ? (JsonObject)given.DeepClone()
            : new JsonObject();
        RemoteToolSchema.StripPlaceholders(arguments, tool.Placeholders);
        var split = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var (key, value) in arguments)
            split[key] = JsonSerializer.SerializeToElement(value);

        // A busy runner is asked again every BusyRetryInterval until BusyWait has passed.
        var started = _time.GetTimestamp();
        var busyWait = TimeSpan.Zero;
        RemoteToolCallResult result;
        while (true)
        {
            result = await _runner.RunAsync(tool.RunnerName, split, cancellationToken).ConfigureAwait(false);
            if (result.Outcome != BusyOutcome || busyWait >= _options.BusyWait)
                break;
            await Task.Delay(_options.BusyRetryInterval, _time, cancellationToken).ConfigureAwait(false);
            busyWait = _time.GetElapsedTime(started);
        }

        var report = new RemoteToolCallReport(tool.RemoteName, result.Outcome, result.RefusalReason,
            (long)busyWait.TotalMilliseconds, (long)_time.GetElapsedTime(started).TotalMilliseconds, result.IsError);
        return new RemoteToolAnswer(RelayWire.ResultResponse(callId, ToolResult(result.Content, result.IsError)), report);
    }

    private static string? Method(JsonObject? request) =>
        request?["method"] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    private static string ToolNameOf(JsonObject? request) =>
        (request?["params"] as JsonObject)?["name"] is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>()
            : string.Empty;
}

/// <summary>The JSON-RPC response to send, and the report of the call when it was a tool call.</summary>
internal sealed record RemoteToolAnswer(JsonObject Response, RemoteToolCallReport? Report);
