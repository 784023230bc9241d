/*
 * Drives the Flowcharts Connect add-in end to end. Each test gets fresh local servers on a free
 * port and a ConnectSession wired to them, sends AI turns through HandleBridgeStream, and calls
 * the relay's MCP endpoint to edit the flowchart as a model would. Stream records every frame the
 * pane sink receives until Done or Error. Relay looks up the open relay session and posts a
 * JSON-RPC tools/call. Assertions then read the slide's shapes, which Drawn finds by the
 * Connect.DrawnPrefix naming.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Flowcharts;
using Microsoft.AspNetCore.Builder;
using NetOffice.OfficeApi.Enums;
using Torsavan.StandInServers;
using Xunit;

namespace Torsavan.Tests.FlowchartsStart;

public sealed class ConnectAiTests : IAsyncLifetime
{
    /// <summary>
    /// Started in the field initializer with port 0, so the OS picks a free port, and xUnit's new
    /// instance per test gives each test its own servers.
    /// </summary>
    private readonly WebApplication _servers = StandInServers.StandInServers.Start(0);
    private ConnectSession _session = null!;

    public Task InitializeAsync()
    {
        // One base address serves both addresses; the third argument, which ConnectTests fills
        // with a Sentry DSN, stays empty.
        _session = new ConnectSession(new Settings(_servers.BaseAddress(), _servers.BaseAddress(), ""));
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        _session.Dispose();
        await _servers.DisposeAsync();
    }

    private async Task<List<(string Kind, string Id, string? Json)>> Stream(string type, string prompt, Action<string>? onChunk = null)
    {
        // With a callback, a CancellingSink is used so that each chunk is also handed to onChunk.
        var pane = onChunk is null ? new ConnectSession.Sink() : new CancellingSink(onChunk);
        // Every turn uses stream id s1, which is the id the cancellation test cancels.
        _session.Connect.HandleBridgeStream(new JsonObject
        {
            ["type"] = type, ["id"] = "s1", ["payload"] = new JsonObject { ["prompt"] = prompt },
        }.ToJsonString(), pane);
        var sink = (ConnectSession.Sink)pane;
        // Ended completes on Done or Error; WaitAsync throws TimeoutException if neither arrives
        // within 30 seconds, so a stuck turn fails the test instead of hanging it.
        await sink.Ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // ToList copies the queue, so later frames can't change what the test inspects.
        return sink.Frames.ToList();
    }

    [Fact]
    public async Task An_ai_turn_edits_the_slides_document_and_ends_with_its_stop_chunk()
    {
        var frames = await Stream("aiGenerateMermaidStream", "Draw: Order -> Paid? -> Ship");

        // The turn must close with a done frame, and its last chunk is the stop summary.
        Assert.Equal("done", frames[^1].Kind);
        var chunks = frames.Where(f => f.Kind == "chunk").Select(f => JsonNode.Parse(f.Json!)!).ToList();
        // Tool chunks appear in call order: nodes first, then the edges that join them.
        Assert.Equal(["addNodes", "addEdges"], chunks.Where(c => (string?)c["kind"] == "tool").Select(c => (string?)c["name"]));
        var stop = chunks[^1];
        // The stop chunk reports revision 2 after the two tool calls, with no ops rejected and the
        // layout run by the torsavan engine.
        Assert.Equal(("stop", "applied", 2), ((string?)stop["kind"], (string?)stop["transactionOutcome"], (int?)stop["newRevision"]));
        Assert.Empty(stop["rejectedOps"]!.AsArray());
        Assert.Equal(("torsavan", false), ((string?)stop["layoutEngine"], (bool?)stop["layoutNotApplied"]));
        var shapes = Enumerable.Range(1, _session.Slide.Shapes.Count).Select(i => _session.Slide.Shapes[i]).ToList();
        // Sorting text shapes by Top gives the top-down order of the labels; the count of freeform
        // shapes matches the two arrows in the prompt.
        Assert.Equal(["Order", "Paid?", "Ship"], shapes.Where(s => s.HasTextFrame == NetOffice.OfficeApi.Enums.MsoTriState.msoTrue)
            .OrderBy(s => s.Top).Select(s => s.TextFrame.TextRange.Text));
        Assert.Equal(2, shapes.Count(s => s.Type == NetOffice.OfficeApi.Enums.MsoShapeType.msoFreeform));
    }

    [Fact]
    public async Task The_models_undo_and_redo_step_through_the_slides_document_history()
    {
        // Reads newLogicalHash from the last chunk, which is the stop summary.
        static string? Hash(List<(string Kind, string Id, string? Json)> frames) =>
            (string?)JsonNode.Parse(frames.Last(f => f.Kind == "chunk").Json!)!["newLogicalHash"];
        var drawn = Hash(await Stream("aiGenerateMermaidStream", "Draw: A -> B"));
        // Undoing the only drawn turn expects an empty hash; redo must restore exactly the hash
        // the draw produced.
        Assert.Equal("", Hash(await Stream("aiRefineMermaidStream", "undo")));
        Assert.Equal(drawn, Hash(await Stream("aiRefineMermaidStream", "redo")));
    }

    [Fact]
    public async Task A_cancelled_turn_ends_with_an_error_frame()
    {
        // The callback cancels s1 as soon as the first chunk arrives, while the turn is still
        // running; the last frame must be an error whose message is cancelled.
        var frames = await Stream("aiGenerateMermaidStream", "Draw: A -> B", _ => _session.Connect.CancelBridgeStream("s1"));
        Assert.Equal(("error", "cancelled"), (frames[^1].Kind, frames[^1].Json));
    }

    [Fact]
    public async Task An_allowance_refusal_ends_the_turn_with_its_refusal()
    {
        using var http = new HttpClient { BaseAddress = new Uri(_servers.BaseAddress() + "/") };
        var token = (string?)(await (await http.PostAsync("v1/auth/token", null)).Content.ReadFromJsonAsync<JsonObject>())!["token"];
        // A single 760,000-character message, sent with the flowcharts product header and a token
        // from the auth endpoint, uses up the allowance before the turn starts; max_tokens 1 keeps
        // the reply itself minimal.
        var spend = new HttpRequestMessage(HttpMethod.Post, "v1/messages")
        {
            Content = JsonContent.Create(new JsonObject
            {
                ["max_tokens"] = 1,
                ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = new string('x', 760_000) }),
            }),
        };
        spend.Headers.Add("Authorization", "Bearer " + token);
        spend.Headers.Add("X-LLM-Product", "flowcharts");
        (await http.SendAsync(spend)).EnsureSuccessStatusCode();

        var frames = await Stream("aiGenerateMermaidStream", "Draw: A -> B");
        var stop = JsonNode.Parse(frames.Last(f => f.Kind == "chunk").Json!)!;
        // The turn still ends, but its stop chunk carries the refusal code and a rejected
        // transaction.
        Assert.Equal(("ai_allowance_reached", "rejected"), ((string?)stop["refusalCode"], (string?)stop["transactionOutcome"]));
    }

    [Fact]
    public async Task The_relay_is_offered_the_refine_tools_and_its_calls_edit_the_document()
    {
        using var http = new HttpClient { BaseAddress = new Uri(_servers.BaseAddress() + "/") };
        // RelaySession waits until the connector has opened a session, and that session must list
        // fc_add_nodes among its tools.
        Assert.Contains("fc_add_nodes", (await RelaySession(http))["toolNames"]!.AsArray().Select(n => (string?)n));
        await Relay("fc_add_nodes", """{"nodes":[{"kind":"process","label":"Ship"}]}""");

        var frames = await Stream("aiRefineMermaidStream", "Add: Pack -> Ship");
        // Expects revision 3 after the relay's edit followed by this refine turn.
        Assert.Equal(3, (int?)JsonNode.Parse(frames.Last(f => f.Kind == "chunk").Json!)!["newRevision"]);
    }

    [Fact]
    public async Task The_drawing_shows_the_style_overrides_with_theme_colours_read_from_the_presentation()
    {
        // Changing the presentation's accent 2 before drawing shows that theme colours are looked
        // up from the open presentation.
        _session.Application.ActivePresentation.SlideMaster.Theme.ThemeColorScheme.Colors(MsoThemeColorSchemeIndex.msoThemeAccent2).RGB = 0x123456;
        var ids = await Relay("fc_add_nodes", """{"nodes":[{"kind":"process","label":"A"},{"kind":"process","label":"B"}]}""");
        // $$ raw strings keep single braces literal for the JSON and use double braces for
        // interpolation.
        var edge = (await Relay("fc_add_edges", $$"""{"edges":[{"from":"{{ids[0]}}","to":"{{ids[1]}}"}]}"""))[0];
        await Relay("fc_set_style", $$"""{"target":{"kind":"node","id":"{{ids[0]}}"},"changes":[{"dim":"color","value":"accent2"}]}""");
        await Relay("fc_set_style", $$"""{"target":{"kind":"edge","id":"{{edge}}"},"changes":[{"dim":"color","value":"#FF8000"},{"dim":"line","value":"dash"},{"dim":"arrowhead","value":"open"}]}""");

        // The node styled accent2 takes the theme's 0x123456 as its fill.
        Assert.Equal(0x123456, Drawn(ids[0]).Fill.ForeColor.RGB);
        var line = Drawn(edge).Line;
        // Office RGB values keep red in the low byte, so #FF8000 (red FF, green 80, blue 00) reads
        // back as 0x0080FF.
        Assert.Equal((0x0080FF, MsoLineDashStyle.msoLineDash, MsoArrowheadStyle.msoArrowheadOpen),
            (line.ForeColor.RGB, line.DashStyle, line.EndArrowheadStyle));
    }

    // A kind the registry lists passes in any case and is drawn as its shape (other-kinds through the relay).
    [Fact]
    public async Task A_node_kind_in_lower_case_is_added_and_drawn_as_its_shape()
    {
        // The kind is sent in lower case, yet it maps to the manual-input flowchart shape.
        var ids = await Relay("fc_add_nodes", """{"nodes":[{"kind":"manualinput","label":"Scan form"}]}""");

        Assert.Equal(MsoAutoShapeType.msoShapeFlowchartManualInput, Drawn(ids[0]).AutoShapeType);
    }

    // A -> B and A -> C put B and C on one row; the constraint "C above B" puts C's row before B's.
    [Fact]
    public async Task An_ordering_constraint_puts_its_node_before_its_anchor()
    {
        var ids = await Relay("fc_add_nodes", """{"nodes":[{"kind":"process","label":"A"},{"kind":"process","label":"B"},{"kind":"process","label":"C"},{"kind":"process","label":"D"}]}""");
        await Relay("fc_add_edges", $$"""{"edges":[{"from":"{{ids[0]}}","to":"{{ids[1]}}"},{"from":"{{ids[0]}}","to":"{{ids[2]}}"},{"from":"{{ids[2]}}","to":"{{ids[3]}}"}]}""");
        await Relay("fc_set_layout", $$"""{"constraints":[{"targetId":"{{ids[2]}}","relation":"above","anchorId":"{{ids[1]}}"}]}""");

        // C's bottom edge must sit at or above B's top edge, not merely start higher.
        Assert.True(Drawn(ids[2]).Top + Drawn(ids[2]).Height <= Drawn(ids[1]).Top);
    }

    [Fact]
    public async Task A_refused_layout_leaves_the_last_drawing_on_the_slide()
    {
        await Stream("aiGenerateMermaidStream", "Draw: A -> B");
        // With a 400-character label, the edit is applied to the document, but the stop chunk
        // flags the layout as not applied and the slide keeps the earlier A and B drawing.
        var frames = await Stream("aiRefineMermaidStream", "Add: " + new string('w', 400) + " -> C");

        var stop = JsonNode.Parse(frames.Last(f => f.Kind == "chunk").Json!)!;
        Assert.Equal(("applied", true), ((string?)stop["transactionOutcome"], (bool?)stop["layoutNotApplied"]));
        // Order sorts the labels, so the shapes' order on the slide doesn't matter.
        Assert.Equal(["A", "B"], Shapes().Where(s => s.HasTextFrame == MsoTriState.msoTrue).Select(s => s.TextFrame.TextRange.Text).Order());
    }

    private List<NetOffice.PowerPointApi.Shape> Shapes() =>
        Enumerable.Range(1, _session.Slide.Shapes.Count).Select(i => _session.Slide.Shapes[i]).ToList();

    /// <summary>
    /// Single throws when the id matches no shape or several, catching both missing and duplicated
    /// drawings.
    /// </summary>
    private NetOffice.PowerPointApi.Shape Drawn(string id) => Shapes().Single(s => s.Name == Connect.DrawnPrefix + id);

    /// <summary>The relay's open session, once the connector has opened it.</summary>
    private static async Task<JsonObject> RelaySession(HttpClient http)
    {
        JsonObject? session = null;
        // Polls up to 200 times, 50 ms apart (about 10 seconds). The delay sits in the loop's
        // step, so it runs after every probe. If no session opens, null comes back and the
        // caller's indexer throws.
        for (var i = 0; i < 200 && session is null; i++, await Task.Delay(50))
            session = (await http.GetFromJsonAsync<JsonArray>("v1/relay/sessions"))!.OfType<JsonObject>().FirstOrDefault(s => (bool)s["open"]!);
        return session!;
    }

    /// <summary>Calls a tool through the relay's MCP side, as the relay does; returns the ids it added.</summary>
    private async Task<List<string>> Relay(string tool, string arguments)
    {
        using var http = new HttpClient { BaseAddress = new Uri(_servers.BaseAddress() + "/") };
        // Each call looks the open session up again and posts to its MCP path.
        var answer = await (await http.PostAsJsonAsync($"v1/relay/sessions/{(await RelaySession(http))["sessionId"]}/mcp", new JsonObject
        {
            ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "tools/call",
            ["params"] = new JsonObject { ["name"] = tool, ["arguments"] = JsonNode.Parse(arguments) },
        })).Content.ReadFromJsonAsync<JsonObject>();
        // An isError result fails the test, with the whole answer as the message.
        Assert.False((bool)answer!["result"]!["isError"]!, answer.ToJsonString());
        var text = (string?)answer["result"]!["content"]?[0]?["text"];
        // Missing or empty text is parsed as {}, so a tool that adds nothing yields an empty list
        // instead of throwing.
        return JsonNode.Parse(string.IsNullOrEmpty(text) ? "{}" : text)?["added"]?.AsArray().Select(a => (string)a!["id"]!).ToList() ?? [];
    }

    /// <summary>A pane sink that hands every chunk to a callback as well.</summary>
    private sealed class CancellingSink(Action<string> onChunk) : ConnectSession.Sink
    {
        /// <summary>
        /// new hides Sink.Chunk rather than overriding it; the base method records the frame before
        /// the callback runs.
        /// </summary>
        public new void Chunk(string type, string id, string json)
        {
            base.Chunk(type, id, json);
            onChunk(json);
        }
    }
}
