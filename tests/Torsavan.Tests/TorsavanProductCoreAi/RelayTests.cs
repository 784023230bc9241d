/*
 * Drives a RelayConnector against the relay endpoints of the StandIns fixture. The connector opens
 * a session offering prefixed tool names. The test then posts a JSON-RPC tools/call into that
 * session, as a remote caller would, and the call runs through McpToolDispatcher on a live turn.
 * Closing the session with code 1012 must send the connector through Retrying into a fresh
 * session. A fixed jitter and a clock whose timers run ten times faster keep the backoff both
 * short and predictable.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Torsavan.Product.Core.Ai.Llm;
using Torsavan.Product.Core.Ai.Mcp;
using Torsavan.Product.Core.Ai.Relay;
using Xunit;

namespace Torsavan.Tests.TorsavanProductCoreAi;

[Collection("StandIns")]
public sealed class RelayTests(StandIns standIns)
{
    [Fact]
    public async Task ConnectorOffersTheToolsAnswersCallsAndReconnectsAfterAClose()
    {
        var (services, _, _) = Ai.Core(Ai.Doc());
        // Dispatched tools need an open turn, so one is started on "slide-1" before the connector
        // can receive calls.
        await services.GetRequiredService<TorsavanMcpServer>().StartTurnAsync("slide-1");
        var options = new RelayConnectorOptions
        {
            RelayBaseUri = standIns.BaseUri,
            PermitsDestination = RelayWire.IsLoopbackHost,
            ToolPrefix = "fc",
            AppVersionLabel = "1.0",
            ProductDisplayName = "Flowcharts",
        };
        var host = new RemoteToolHost(new Behaviors(), new DispatchingRunner(services), options, NullLogger.Instance);
        var observer = new Observer();
        await using var connector = new RelayConnector(options, Ai.Tokens(Ai.Jwt(TimeSpan.FromMinutes(30))), host,
            observer, NullLogger<RelayConnector>.Instance, new FastTime(), jitter: () => 0.5);
        using var http = standIns.Plain();

        connector.Start();
        // The fixture lists every relay session, so the connector's InstanceId picks out its own.
        var first = await OpenSession(http, connector.InstanceId, null);
        Assert.Contains("fc_add_nodes", first["toolNames"]!.AsArray().Select(n => (string?)n));
        // fc_set_intent must be absent, so the relay offers fewer tools than the dispatcher
        // serves.
        Assert.DoesNotContain("fc_set_intent", first["toolNames"]!.AsArray().Select(n => (string?)n));

        // The request carries JSON-RPC 2.0 with id 1; the reply's result holds isError and the
        // tool's JSON as the first text content item.
        var answer = await (await http.PostAsJsonAsync($"v1/relay/sessions/{first["sessionId"]}/mcp", new JsonObject
        {
            ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "tools/call",
            ["params"] = new JsonObject { ["name"] = "fc_add_nodes", ["arguments"] = JsonNode.Parse("""{"nodes":[{"kind":"process","label":"Ship"}]}""") },
        })).Content.ReadFromJsonAsync<JsonObject>();
        Assert.False((bool)answer!["result"]!["isError"]!);
        Assert.Contains("Ship", (string?)answer["result"]!["content"]![0]!["text"]);
        // The report follows the answer on the call's own task.
        for (var i = 0; i < 100 && observer.Reports.Count == 0; i++) await Task.Delay(20);
        // The report arrives after the answer, hence the polling above (up to 100 × 20 ms);
        // exactly one report must show the tool as ok.
        var report = Assert.Single(observer.Reports);
        Assert.Equal(("fc_add_nodes", "ok", false), (report.ToolName, report.Outcome, report.IsError));

        (await http.PostAsync($"v1/relay/sessions/{first["sessionId"]}/close?code=1012", null)).EnsureSuccessStatusCode();
        // Passing the closed session's id makes OpenSession wait for a new session instead of
        // returning the old one.
        var second = await OpenSession(http, connector.InstanceId, (string?)first["sessionId"]);

        Assert.Contains(RelayConnectorState.Retrying, observer.States);
        // NextAttemptDelay reports the unscaled 5 s, while FastTime makes the actual wait 0.5 s.
        Assert.Equal(TimeSpan.FromSeconds(5), connector.NextAttemptDelay);
        Assert.NotNull(second);
    }

    /// <summary>Waits for an open relay session of the instance other than <paramref name="after"/>.</summary>
    private static async Task<JsonObject> OpenSession(HttpClient http, string instanceId, string? after)
    {
        // Polls up to 200 times at 50 ms intervals, roughly 10 s, before throwing
        // TimeoutException.
        for (var i = 0; i < 200; i++)
        {
            var sessions = await http.GetFromJsonAsync<JsonArray>("v1/relay/sessions");
            // When several open sessions match, the last one listed is returned.
            var open = sessions!.OfType<JsonObject>().LastOrDefault(s => (string?)s["instanceId"] == instanceId
                && (bool)s["open"]! && (string?)s["sessionId"] != after);
            if (open is not null) return open;
            await Task.Delay(50);
        }
        throw new TimeoutException("no relay session opened");
    }

    /// <summary>
    /// Gives every behavior the same fixed prompt and the diagram tools, and leaves retry prompts
    /// unchanged.
    /// </summary>
    private sealed class Behaviors : IAiBehaviorCatalog
    {
        public string SystemPrompt(AiBehavior behavior) => "You edit flowcharts.";

        public IReadOnlyList<LlmToolSpec> Tools(AiBehavior behavior) => Ai.DiagramTools();

        public string ApplyStrictRetry(string userPrompt) => userPrompt;
    }

    /// <summary>
    /// Adapts the dispatcher's result for the relay: the error flag sets the outcome to "error" or
    /// "ok", which the call report then carries.
    /// </summary>
    private sealed class DispatchingRunner(IServiceProvider services) : IRemoteToolCallRunner
    {
        public async Task<RemoteToolCallResult> RunAsync(string toolName, IReadOnlyDictionary<string, JsonElement> arguments, CancellationToken cancellationToken)
        {
            var (json, isError) = await McpToolDispatcher.DispatchAsync(services, toolName, arguments, cancellationToken);
            return new RemoteToolCallResult(json, isError, isError ? "error" : "ok", string.Empty);
        }
    }

    /// <summary>
    /// Both lists are locked on write, because the connector invokes these callbacks from its own
    /// tasks.
    /// </summary>
    private sealed class Observer : IRelayConnectorObserver
    {
        public List<RelayConnectorState> States { get; } = [];
        public List<RemoteToolCallReport> Reports { get; } = [];

        public void StateChanged(RelayConnectorState state, string reason) { lock (States) States.Add(state); }

        public void CallCompleted(RemoteToolCallReport report) { lock (Reports) Reports.Add(report); }
    }

    /// <summary>Real time, with every timer running ten times faster, so a 5 s backoff takes 0.5 s.</summary>
    private sealed class FastTime : TimeProvider
    {
        /// <summary>
        /// Only timers are scaled; time readings stay real.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            base.CreateTimer(callback, state, Scale(dueTime), Scale(period));

        /// <summary>
        /// Zero, negative and infinite spans pass through unchanged, so "fire now" and "never" keep
        /// their meaning; a one-second period becomes 100 ms.
        /// </summary>
        private static TimeSpan Scale(TimeSpan t) => t <= TimeSpan.Zero || t == Timeout.InfiniteTimeSpan ? t : t / 10;
    }
}
