/*
 * Checks the trace pipeline. TracingLlmStreamClient records a turn's model calls through
 * AiTraceRecorder, and OpikRelayTraceSink delivers each turn as a trace with spans to the
 * collector endpoints of the StandIns fixture. Delivery is checked by polling the collector's
 * stored lists, because it runs in the background. Two further tests cover the spool directory. A
 * batch that cannot be sent is written there as a JSON file and sent later by another sink. A
 * batch the collector rejects is neither stored nor spooled.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Torsavan.Product.Core.Ai.Tracing;
using Xunit;

namespace Torsavan.Tests.TorsavanProductCoreAi;

[Collection("StandIns")]
public sealed class TracingTests(StandIns standIns) : IDisposable
{
    private static readonly OpikRelayTraceOptions Options = new("flowcharts-ai", "flowcharts");
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own temp spool directory,
    /// which Dispose then deletes with its contents.
    /// </summary>
    private readonly string _spool = Directory.CreateTempSubdirectory("opik-spool").FullName;

    public void Dispose() => Directory.Delete(_spool, recursive: true);

    [Fact]
    public async Task ModelCallsOfATurnAreRecordedAndDelivered()
    {
        var sink = new OpikRelayTraceSink(standIns.Plain(), Options);
        var recorder = new AiTraceRecorder(sink);
        var client = new TracingLlmStreamClient(Ai.Gateway(standIns, Ai.Tokens(Ai.Jwt(TimeSpan.FromMinutes(30)))), recorder);

        // The turn's id travels to the client on the request as TraceTurnId, and it is the trace
        // id looked up afterwards.
        var turn = recorder.StartTurn("refine");
        await client.StreamAsync(Ai.Ask("Draw: A -> B", Ai.DiagramTools()) with { TraceTurnId = turn.TurnId }).ToList();
        // The outcome passed here is what the stored trace must show as metadata "outcome":
        // "success".
        turn.Complete(AiTurnOutcomes.Success);

        var (trace, span) = await Stored(turn.TurnId);
        Assert.Equal(("refine", "success"), ((string?)trace["name"], (string?)trace["metadata"]!["outcome"]));
        // The span takes its model name and stop reason from the streamed reply.
        Assert.Equal(("stand-in-model", "tool_use"), ((string?)span["model"], (string?)span["metadata"]!["stop_reason"]));
        Assert.True((int)span["usage"]!["total_tokens"]! > 0);
    }

    [Fact]
    public async Task AnUndeliverableBatchIsSpooledAndSentLater()
    {
        // A version 7 GUID gives an id the collector accepts, unlike the "turn-1" id used in the
        // rejection test.
        var batch = Batch(Guid.CreateVersion7().ToString());
        // The sink points at a port nothing listens on, so the send fails and the batch must land
        // in the spool as one file.
        var offline = new OpikRelayTraceSink(new HttpClient { BaseAddress = ClosedPort() }, Options with { SpoolDirectory = _spool });
        await offline.SubmitAsync(batch);
        Assert.Single(Directory.GetFiles(_spool, "*.json"));

        var online = new OpikRelayTraceSink(standIns.Plain(), Options with { SpoolDirectory = _spool });
        // A sink sharing the spool sends the waiting file once; after success the directory must
        // be empty.
        await online.ReplayWaitingOnceAsync();

        Assert.Empty(Directory.GetFiles(_spool));
        await Stored(batch.TraceId);
    }

    [Fact]
    public async Task ABatchTheRelayRejectsIsDropped()
    {
        var sink = new OpikRelayTraceSink(standIns.Plain(), Options with { SpoolDirectory = _spool });

        await sink.SubmitAsync(Batch("turn-1"));  // not a UUID: the collector answers 422

        // Unlike a failed connection, a rejection leaves nothing in the spool, so the batch is
        // gone for good.
        Assert.Empty(Directory.GetFiles(_spool));
        var stored = await standIns.Plain().GetFromJsonAsync<JsonObject>("v1/llm-traces/traces");
        Assert.DoesNotContain(stored!["traces"]!.AsArray(), t => (string?)t!["id"] == "turn-1");
    }

    private static AiTraceBatch Batch(string traceId)
    {
        // All times derive from one instant: the trace spans 2 s and its single model call the
        // first second, with 10 input and 5 output tokens.
        var at = DateTimeOffset.UtcNow;
        return new AiTraceBatch(traceId, "refine", AiTurnOutcomes.Success, "", "corr-1", at, at.AddSeconds(2),
            [new LlmCallRecord(at, at.AddSeconds(1), "stand-in-model", LlmCallStatus.Completed, InputTokens: 10, OutputTokens: 5)]);
    }

    private static Uri ClosedPort()
    {
        // Port 0 lets the OS choose a free port; stopping the listener again leaves a loopback
        // address that refuses connections.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    /// <summary>The trace and its first span as the collector stored them (delivery runs in the background).</summary>
    private async Task<(JsonObject Trace, JsonObject Span)> Stored(string traceId)
    {
        using var http = standIns.Plain();
        // Polls up to 100 × 50 ms, roughly 5 s, until both the trace and a span with its id are
        // listed.
        for (var i = 0; i < 100; i++)
        {
            var stored = await http.GetFromJsonAsync<JsonObject>("v1/llm-traces/traces");
            var trace = stored!["traces"]!.AsArray().OfType<JsonObject>().FirstOrDefault(t => (string?)t["id"] == traceId);
            var span = stored["spans"]!.AsArray().OfType<JsonObject>().FirstOrDefault(s => (string?)s["trace_id"] == traceId);
            if (trace is not null && span is not null) return (trace, span);
            await Task.Delay(50);
        }
        throw new TimeoutException($"trace {traceId} was not delivered");
    }
}
