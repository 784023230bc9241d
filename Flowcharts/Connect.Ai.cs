/*
 * Wires the AI side of the add-in and runs its turns. StartAi builds the document-backed MCP
 * server, a bearer-token HTTP client factory shared by the model client, the trace sink and the
 * relay connector, and a tool-use loop that sends each model tool call back into that MCP server.
 * RunAiTurnAsync and the relay's RelayToolRunner follow the same order on the active slide: seed a
 * document, start an MCP turn, run tools, then either abort the turn or end it and redraw the
 * slide with DrawDocumentAsync. StopAi tears the parts down, each step bounded by a timeout where
 * it can block.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Flowcharts.Core.Bridge;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Torsavan.Product.Core.Ai.Interfaces;
using Torsavan.Product.Core.Ai.Llm;
using Torsavan.Product.Core.Ai.Mcp;
using Torsavan.Product.Core.Ai.Models;
using Torsavan.Product.Core.Ai.Relay;
using Torsavan.Product.Core.Ai.Services;
using Torsavan.Product.Core.Ai.Tracing;

namespace Flowcharts;

/// <summary>
/// The AI core (019) as the add-in runs it: the MCP server over the slides' documents, the
/// model's tool-use loop through the AI gateway, LLM call traces sent through the relay, and the
/// relay connector offering the refine tools.
/// </summary>
public sealed partial class Connect
{
    /// <summary>
    /// One DocumentHistory serves both as the store and as the undo/redo host registered with the
    /// MCP server, and the turn code seeds documents through it too, so every path sees the same
    /// documents, keyed by slide id.
    /// </summary>
    private readonly DocumentHistory _documents = new(new InMemoryDocumentStore());
    private readonly AiBehaviors _behaviors = new();
    /// <summary>
    /// These stay null when no gateway URL is configured, which is why StopAi null-checks each one
    /// and RunAiTurnAsync refuses to run.
    /// </summary>
    private ServiceProvider? _ai;
    private TorsavanMcpServer? _mcp;
    private LlmToolUseLoop? _loop;
    private AiTraceRecorder? _traces;
    private OpikRelayTraceSink? _traceSink;
    private RelayConnector? _relay;

    private void StartAi()
    {
        // Without a gateway URL nothing on the AI side starts.
        if (string.IsNullOrWhiteSpace(_settings.GatewayBaseUrl)) return;
        // A missing assembly version becomes "0"; the same string labels client provenance, traces
        // and the relay.
        var version = typeof(Connect).Assembly.GetName().Version?.ToString() ?? "0";
        var services = new ServiceCollection()
            .AddSingleton<IDocumentStore>(_documents)
            .AddSingleton<IUndoRedoHost>(_documents)
            .AddSingleton<IChangeEventSink>(new NoOpChangeEventSink());
        services.AddTorsavanAiMcpServer(o =>
        {
            o.ProductId = "flowcharts";
            o.ClientProvenance = new ClientProvenance(version, "powerpoint", Environment.MachineName);
            o.KindRegistry = AiBehaviors.Kinds;
            o.StyleRegistries = AiBehaviors.Styles;
        });
        _ai = services.BuildServiceProvider();
        _mcp = _ai.GetRequiredService<TorsavanMcpServer>();

        var gateway = new Uri(_settings.GatewayBaseUrl);
        // The relay falls back to the gateway's URL when none is configured, so Permits then
        // admits a single authority.
        var relay = new Uri(string.IsNullOrWhiteSpace(_settings.RelayBaseUrl) ? _settings.GatewayBaseUrl : _settings.RelayBaseUrl);
        // The bearer goes only to the configured gateway and relay (over HTTP or their WebSocket).
        bool Permits(Uri? uri) => uri is not null && (uri.Authority == gateway.Authority || uri.Authority == relay.Authority);
        // One caching token provider is shared by every client and by the relay connector, so all
        // of them reuse the token SignInAsync obtains.
        var tokens = new CachingBearerTokenProvider(ct => SignInAsync(gateway, ct));
        // Each call builds a fresh HttpClient with its own handler chain, and hands Permits to the
        // bearer handler so it can decide per destination.
        HttpClient Client(Uri address) =>
            new(new BearerTokenHandler(tokens, Permits) { InnerHandler = new HttpClientHandler() }) { BaseAddress = address };

        _traceSink = new OpikRelayTraceSink(Client(relay), new OpikRelayTraceOptions("flowcharts", "flowcharts", version));
        // The lambda reads _user on each call, so a user set later through the observabilityUser
        // message shows up on later traces.
        _traces = new AiTraceRecorder(_traceSink, currentUser: () => (string?)_user["id"]);
        var model = new TracingLlmStreamClient(
            new AnthropicLlmStreamClient(Client(gateway), NullLogger<AnthropicLlmStreamClient>.Instance, "flowcharts"), _traces);
        // Each tool call the model makes is dispatched by name into the same service provider's
        // MCP tools, and the error flag goes back to the model with the result.
        _loop = new LlmToolUseLoop(model, async (use, ct) =>
        {
            var (json, isError) = await McpToolDispatcher.DispatchAsync(_ai, use.Name, use.Arguments, ct);
            return new LlmToolResult(json, isError);
        });

        var options = new RelayConnectorOptions
        {
            RelayBaseUri = relay, PermitsDestination = Permits, ToolPrefix = "fc",
            AppVersionLabel = version, ProductDisplayName = "Flowcharts",
        };
        // The relay's remote tools are offered from the same behaviour catalog and run through
        // RelayToolRunner on the active slide.
        var relayConnector = new RelayConnector(options, tokens,
            new RemoteToolHost(_behaviors, new RelayToolRunner(this), options, NullLogger.Instance),
            new RelayObserver(), NullLogger<RelayConnector>.Instance);
        _relay = relayConnector;
        relayConnector.Start();
        // The connector is started first and told of sign-in only once a token has been fetched; a
        // failed sign-in of the listed kinds is logged and the connector keeps waiting.
        _ = Task.Run(async () =>
        {
            try
            {
                await tokens.GetTokenAsync(forceRefresh: false, CancellationToken.None);
                relayConnector.OnSignedIn();
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException)
            {
                Log.Warning(ex, "[Connect] sign-in failed; the relay waits for it");
            }
        });
    }

    private void StopAi()
    {
        // The relay gets at most five seconds to shut down; open trace turns are closed before the
        // sink is flushed so the flush can include them, and the service provider goes last.
        _relay?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
        _traces?.CloseOpenTurns();
        _traceSink?.Flush(TimeSpan.FromSeconds(2));
        _ai?.Dispose();
    }

    /// <summary>The signed-in user's gateway bearer, from the sign-in service beside the gateway.</summary>
    private static async Task<BearerTokenResult> SignInAsync(Uri gateway, CancellationToken cancellation)
    {
        // This client has no bearer handler: the POST carries no body, and a non-success status
        // throws HttpRequestException, which StartAi's background sign-in catches and logs.
        using var http = new HttpClient { BaseAddress = gateway };
        using var response = await http.PostAsync("v1/auth/token", null, cancellation);
        response.EnsureSuccessStatusCode();
        var body = (await response.Content.ReadFromJsonAsync<JsonObject>(cancellation))!;
        return new BearerTokenResult((string?)body["token"], (DateTimeOffset?)body["expiresAt"]);
    }

    /// <summary>
    /// One AI turn on the active slide: the model edits the slide's document through the MCP tools;
    /// its text and tool calls stream to the pane, and the stop chunk carries the transaction's outcome.
    /// </summary>
    private async Task<AiTurnStopChunk> RunAiTurnAsync(string type, JsonNode? payload, Action<JsonNode> chunk,
        CancellationToken cancellation)
    {
        // HandleBridgeStream turns this exception into the stream's error message.
        if (_loop is null || _mcp is null) throw new InvalidOperationException("The AI gateway is not configured.");
        var prompt = (string?)payload?["prompt"] ?? throw new JsonException($"{type}: payload.prompt missing");
        // Only "aiRefineMermaidStream" refines; any other stream type generates, which first
        // replaces the slide's document with an empty one.
        var behavior = type == "aiRefineMermaidStream" ? AiBehavior.Refine : AiBehavior.Generate;
        var slideId = _slides.ActiveSlideId().ToString(CultureInfo.InvariantCulture);
        await SeedDocumentAsync(slideId, replace: behavior == AiBehavior.Generate, cancellation);

        var clock = Stopwatch.StartNew();
        using var trace = _traces!.StartTurn(type);
        // From here every path either aborts this MCP turn or ends it, so a failed or refused turn
        // leaves the document's edits unapplied.
        var turn = await _mcp.StartTurnAsync(slideId, cancellation);
        LlmLoopStopped? stopped = null;
        LlmLoopRefused? refused = null;
        try
        {
            var request = new LlmRequest([LlmMessage.Text("user", prompt)], _behaviors.SystemPrompt(behavior),
                _behaviors.Tools(behavior), MaxTokens: 4096, Feature: type, TraceTurnId: trace.TurnId);
            // Text and resolved tool calls stream to the pane as they arrive; stop and refusal are
            // only recorded; a loop error is thrown into the catch below.
            await foreach (var step in _loop.RunAsync(request, cancellation))
            {
                switch (step)
                {
                    case LlmLoopText text:
                        chunk(new JsonObject { ["kind"] = "text", ["text"] = text.Text });
                        break;
                    case LlmLoopToolResolved tool:
                        chunk(new JsonObject { ["kind"] = "tool", ["name"] = tool.ToolUse.Name, ["isError"] = tool.IsError });
                        break;
                    case LlmLoopStopped stop:
                        stopped = stop;
                        break;
                    case LlmLoopRefused refusal:
                        refused = refusal;
                        break;
                    case LlmLoopError error:
                        throw new InvalidOperationException(error.Message);
                }
            }
        }
        catch
        {
            // Any failure, cancellation included, aborts the turn, marks the trace failed and
            // rethrows to the stream handler.
            _mcp.AbortTurn(turn);
            trace.Complete("failed");
            throw;
        }

        // A refusal discards the turn's edits and skips drawing, so the stop chunk reports
        // Rejected, layout engine "none" and layout not applied.
        if (refused is not null)
        {
            _mcp.AbortTurn(turn);
            trace.Complete("refused");
            return new AiTurnStopChunk
            {
                TransactionId = turn.CorrelationId, TransactionOutcome = OutcomeStatus.Rejected,
                LayoutEngine = "none", LayoutNotApplied = true, LatencyMs = clock.ElapsedMilliseconds,
                RefusalCode = refused.Code, RefusalMessage = refused.Message,
                InputTokens = refused.InputTokens, OutputTokens = refused.OutputTokens,
            };
        }

        // The turn's edits are committed before the slide is redrawn from the stored document;
        // token counts come from the stop step and are null if the loop never stopped.
        var outcome = await _mcp.EndTurnAsync(cancellation);
        trace.Complete(outcome.Status.ToString());
        var drawn = await DrawDocumentAsync(slideId, cancellation);
        return new AiTurnStopChunk
        {
            TransactionId = outcome.CorrelationId, TransactionOutcome = outcome.Status,
            StaleConflict = outcome.StaleHashConflict, RejectedOps = outcome.RejectedOps,
            NewLogicalHash = outcome.NewLogicalHash, NewRevision = outcome.NewRevision,
            LayoutEngine = drawn.Engine, LayoutNotApplied = !drawn.Applied,
            LayoutRefusal = drawn.Refusal, LayoutRefusalReason = drawn.Reason,
            InputTokens = stopped?.Stop.InputTokens, OutputTokens = stopped?.Stop.OutputTokens,
            CacheCreationInputTokens = stopped?.Stop.CacheCreationInputTokens,
            CacheReadInputTokens = stopped?.Stop.CacheReadInputTokens,
            LatencyMs = clock.ElapsedMilliseconds, ResponseText = stopped?.Text, StopReason = stopped?.Stop.StopReason,
        };
    }

    /// <summary>Gives the slide an empty document when it has none (or, to generate anew, in any case).</summary>
    private async Task SeedDocumentAsync(string slideId, bool replace, CancellationToken cancellation)
    {
        // A refine or relay call keeps an existing document; generating always starts from the
        // empty one.
        if (replace || await _documents.GetAsync(slideId, cancellation) is null)
            await _documents.SaveAsync(slideId, AiBehaviors.EmptyDocument(slideId), cancellationToken: cancellation);
    }

    /// <summary>Runs the relay's tool calls on the active slide, each in a turn of its own.</summary>
    private sealed class RelayToolRunner(Connect connect) : IRemoteToolCallRunner
    {
        public async Task<RemoteToolCallResult> RunAsync(string toolName, IReadOnlyDictionary<string, JsonElement> arguments,
            CancellationToken cancellationToken)
        {
            // A relay call acts on whichever slide is active when it arrives.
            var slideId = connect._slides.ActiveSlideId().ToString(CultureInfo.InvariantCulture);
            await connect.SeedDocumentAsync(slideId, replace: false, cancellationToken);
            // _mcp and _ai are set in StartAi before the connector that calls this runner is
            // created.
            var turn = await connect._mcp!.StartTurnAsync(slideId, cancellationToken);
            (string Json, bool IsError) result;
            try
            {
                result = await McpToolDispatcher.DispatchAsync(connect._ai!, toolName, arguments, cancellationToken);
            }
            catch
            {
                connect._mcp.AbortTurn(turn);
                throw;
            }

            // A tool error discards the turn's edits and skips the redraw, returning the tool's
            // JSON flagged as an error.
            if (result.IsError)
            {
                connect._mcp.AbortTurn(turn);
                return new RemoteToolCallResult(result.Json, true, "error", string.Empty);
            }

            var outcome = await connect._mcp.EndTurnAsync(cancellationToken);
            await connect.DrawDocumentAsync(slideId, cancellationToken);
            // "ok" only when the turn applied fully, any other status "partial"; the drawing
            // result is not reported.
            return new RemoteToolCallResult(result.Json, false, outcome.Status == OutcomeStatus.Applied ? "ok" : "partial",
                string.Empty);
        }
    }

    private sealed class RelayObserver : IRelayConnectorObserver
    {
        /// <summary>
        /// Connector state changes and completed calls are only logged.
        /// </summary>
        public void StateChanged(RelayConnectorState state, string reason) =>
            Log.Information("[relay] {State} ({Reason})", state, reason);

        public void CallCompleted(RemoteToolCallReport report) =>
            Log.Information("[relay] {Tool}: {Outcome}", report.ToolName, report.Outcome);
    }
}
