/*
 * Exercises the LLM gateway client end to end against the HTTP endpoints of the StandIns fixture.
 * The first test checks a streamed reply made of text, exactly one tool call and a closing stop
 * event. The second checks how error answers surface to the caller. Both tests join the "StandIns"
 * xUnit collection, so they share that fixture. Tokens come from JWTs whose lifetimes are set
 * relative to now.
 */
using System.Net;
using Torsavan.Product.Core.Ai.Exceptions;
using Torsavan.Product.Core.Ai.Llm;
using Xunit;

namespace Torsavan.Tests.TorsavanProductCoreAi;

[Collection("StandIns")]
public sealed class GatewayTests(StandIns standIns)
{
    [Fact]
    public async Task StreamsTheModelsReply_RefreshingARefusedTokenOnce()
    {
        // The first token is expired by the gateway's clock though the cache thinks it good.
        var tokens = Ai.Tokens(Ai.Jwt(TimeSpan.FromMinutes(-5)), Ai.Jwt(TimeSpan.FromMinutes(30)));
        // The test passes only if the client, once the gateway refuses the expired token, takes
        // the next one (valid for 30 minutes) and replays the request.
        var client = Ai.Gateway(standIns, tokens);

        var events = await client.StreamAsync(Ai.Ask("Draw: Order -> Paid? -> Ship", Ai.DiagramTools())).ToList();

        // Reply text can arrive split over several text events, so they are concatenated before
        // the comparison.
        Assert.Equal("Adding 3 steps.", string.Concat(events.OfType<LlmTextEvent>().Select(t => t.Text)));
        var call = Assert.Single(events.OfType<LlmToolUseEvent>());
        Assert.Equal("addNodes", call.Name);
        // The "nodes" argument must be a JSON array whose items carry a "label", in the order the
        // prompt names them.
        Assert.Equal(["Order", "Paid?", "Ship"], call.Arguments["nodes"].EnumerateArray().Select(n => n.GetProperty("label").GetString()));
        // The stop event must come last, reporting "tool_use" because the reply ended in a tool
        // call.
        var stop = Assert.IsType<LlmStopEvent>(events[^1]);
        Assert.Equal("tool_use", stop.StopReason);
        Assert.StartsWith("req_", stop.RequestId);
        Assert.True(stop.InputTokens > 0 && stop.OutputTokens > 0);
    }

    [Fact]
    public async Task AllowanceAnswerIsARefusal_OtherErrorsThrow()
    {
        var client = Ai.Gateway(standIns, Ai.Tokens(Ai.Jwt(TimeSpan.FromMinutes(30))));

        // An oversized maxTokens draws the allowance answer, which arrives as a single refusal
        // event in the stream rather than as an exception.
        var refused = Assert.Single(await client.StreamAsync(Ai.Ask("hello", maxTokens: 10_000_000)).ToList());
        var refusal = Assert.IsType<LlmRefusalEvent>(refused);
        Assert.Equal(LlmRefusalCodes.AllowanceReached, refusal.Code);
        Assert.True(refusal.Upgradable);

        // The stream is materialized inside the lambda so that the HTTP 400 raised while
        // enumerating is caught by ThrowsAsync.
        var error = await Assert.ThrowsAsync<AiGatewayException>(() =>
            client.StreamAsync(new LlmRequest([], null, [], MaxTokens: 100)).ToList());
        Assert.Equal(HttpStatusCode.BadRequest, error.StatusCode);
        Assert.Equal("http-400", error.ErrorType);
    }
}
