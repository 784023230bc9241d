/*
 * Covers the turn life cycle of TorsavanMcpServer. A turn is started on a slide, tools dispatched
 * through McpToolDispatcher queue changes, and EndTurnAsync applies them to the store, returning
 * an outcome with its status and rejected operations. The tests check a model-driven tool loop and
 * every edit tool in one turn. They also check conflicts with a document the user saved mid-turn,
 * and the clean-up of references when groups are removed or edges rewired. Further tests cover
 * undo and redo delegated to the host, and the rule that only one turn runs at a time. Ai.Core
 * returns the services, the store and a recorder of published change events.
 */
using Microsoft.Extensions.DependencyInjection;
using Torsavan.Product.Core.Ai.Interfaces;
using Torsavan.Product.Core.Ai.Llm;
using Torsavan.Product.Core.Ai.Mcp;
using Torsavan.Product.Core.Ai.Models;
using Torsavan.Product.Core.Ai.Models.Document;
using Xunit;

namespace Torsavan.Tests.TorsavanProductCoreAi;

[Collection("StandIns")]
public sealed class TurnTests(StandIns standIns)
{
    [Fact]
    public async Task ToolLoopDrawsTheFlowIntoTheDocument()
    {
        var (services, store, events) = Ai.Core(Ai.Doc());
        var server = services.GetRequiredService<TorsavanMcpServer>();
        // The loop streams from the gateway and resolves each tool use by dispatching it to the
        // server's tools, returning the JSON and error flag as the tool result.
        var loop = new LlmToolUseLoop(Ai.Gateway(standIns, Ai.Tokens(Ai.Jwt(TimeSpan.FromMinutes(30)))),
            async (use, ct) =>
            {
                var (json, isError) = await McpToolDispatcher.DispatchAsync(services, use.Name, use.Arguments, ct);
                return new LlmToolResult(json, isError);
            });

        await server.StartTurnAsync("slide-1");
        var run = await loop.RunAsync(Ai.Ask("Draw: Order -> Paid? -> Ship", Ai.DiagramTools())).ToList();
        var outcome = await server.EndTurnAsync();

        // Two rounds are expected: addNodes, then addEdges, after which the model stops with a
        // final text.
        Assert.Equal(["addNodes", "addEdges"], run.OfType<LlmLoopToolResolved>().Select(r => r.ToolUse.Name));
        Assert.Equal("Done: addEdges applied.", Assert.IsType<LlmLoopStopped>(run[^1]).Text);
        Assert.Equal(OutcomeStatus.Applied, outcome.Status);
        var doc = (await store.GetAsync("slide-1"))!;
        Assert.Equal(["Order", "Paid?", "Ship"], doc.Logical.Nodes.Select(n => n.Label));
        // "Paid?" must come out as a decision node, the kind the reply's tool call chose.
        Assert.Equal("decision", doc.Logical.Nodes[1].Kind);
        var ids = doc.Logical.Nodes.Select(n => n.Id).ToArray();
        // Edges chain in prompt order, from node 0 to 1 and from 1 to 2, using the ids that
        // addNodes assigned.
        Assert.Equal([(ids[0], ids[1]), (ids[1], ids[2])], doc.Logical.Edges.Select(e => (e.From, e.To)));
        // After the turn the header's revision reads 2 and its logical hash matches the outcome's
        // new hash.
        Assert.Equal(2, doc.Header.Revision);
        Assert.Equal(outcome.NewLogicalHash, doc.Header.LogicalHash);
        // The applied turn publishes exactly one change event, of tier 1.
        Assert.Equal(1, Assert.Single(events.Events).Changes.Tier);
    }

    [Fact]
    public async Task EditToolsChangeTheDocumentInOneTurn()
    {
        var (services, store, events) = Ai.Core(Ai.Doc(new LogicalNode("a", "process", "Draft"), new LogicalNode("b", "process", "Old")));
        var server = services.GetRequiredService<TorsavanMcpServer>();
        await server.StartTurnAsync("slide-1");

        var groups = await Ai.Call(services, "addGroups", """{"groups":[{"label":"Sales","kind":"swimlane"}]}""");
        // The new group's id is read from the "added" array of the tool's JSON reply, so
        // updateNodes can place node "a" in it.
        var groupId = System.Text.Json.JsonDocument.Parse(groups.Json).RootElement.GetProperty("added")[0].GetProperty("id").GetString();
        // Each call must succeed; the tool name is passed as the message so a failing assertion
        // names the offending tool.
        foreach (var (tool, args) in new[]
        {
            ("updateNodes", $$"""{"nodes":[{"id":"a","label":"Review","groupId":"{{groupId}}"}]}"""),
            ("removeNodes", """{"nodes":[{"id":"b"}]}"""),
            ("setStyle", """{"target":{"kind":"node","id":"a"},"changes":[{"dim":"color","value":"accent"}]}"""),
            ("setLayout", """{"direction":"LR"}"""),
            ("setIntent", """{"text":"Group the review step"}"""),
        })
            Assert.False((await Ai.Call(services, tool, args)).IsError, tool);
        // The preview shows the pending result while the store still holds "Draft", as the next
        // assertion checks.
        var preview = await server.PreviewTurnAsync();
        Assert.Equal("Draft", (await store.GetAsync("slide-1"))!.Logical.Nodes[0].Label);
        var outcome = await server.EndTurnAsync();

        Assert.Equal(OutcomeStatus.Applied, outcome.Status);
        var doc = (await store.GetAsync("slide-1"))!;
        Assert.Equal(doc.Logical.Nodes, preview.Logical.Nodes);
        var node = Assert.Single(doc.Logical.Nodes);
        Assert.Equal(("Review", groupId), (node.Label, node.GroupId));
        Assert.Equal("Sales", Assert.Single(doc.Logical.Groups).Label);
        // A setStyle color change lands as the node's Fill override.
        Assert.Equal("accent", doc.Overrides.Nodes["a"].Fill);
        Assert.Equal("LR", doc.Overrides.Layout?.Direction);
        Assert.Equal("Group the review step", doc.Logical.Context?.LastIntent);
        // This turn publishes two events, of tiers 1 and 3, in that order.
        Assert.Equal([1, 3], events.Events.Select(e => e.Changes.Tier));
    }

    [Fact]
    public async Task OpsOnWhatTheUserRemovedMidTurnAreReportedRejected()
    {
        var start = Ai.Doc(new LogicalNode("a", "process", "A"), new LogicalNode("b", "process", "B"), new LogicalNode("c", "process", "C"));
        var (services, store, _) = Ai.Core(start);
        var server = services.GetRequiredService<TorsavanMcpServer>();
        await server.StartTurnAsync("slide-1");
        // The edge to "ghost" names a node that never existed, while b to c relies on C, which the
        // user deletes below.
        await Ai.Call(services, "addEdges", """{"edges":[{"from":"a","to":"b"},{"from":"b","to":"c"},{"from":"a","to":"ghost"}]}""");
        await Ai.Call(services, "updateNodes", """{"nodes":[{"id":"a","label":"Start"}]}""");

        // The user deletes C on the slide while the model is working.
        await store.SaveAsync("slide-1", start with { Logical = start.Logical with { Nodes = start.Logical.Nodes.Take(2).ToArray() } });
        // EndTurnAsync merges against the document as saved now, which holds only A and B.
        var outcome = await server.EndTurnAsync();

        Assert.Equal(OutcomeStatus.PartiallyApplied, outcome.Status);
        // b to c is rejected as removed-mid-turn and a to ghost as missing-id; the a to b edge and
        // the rename survive, hence PartiallyApplied.
        Assert.Equal(["removed-mid-turn", "missing-id"], outcome.RejectedOps.Select(r => r.Reason));
        var doc = (await store.GetAsync("slide-1"))!;
        Assert.Equal(("a", "b"), (Assert.Single(doc.Logical.Edges).From, doc.Logical.Edges[0].To));
        Assert.Equal("Start", doc.Logical.Nodes[0].Label);
    }

    [Fact]
    public async Task RemovingAGroupOrRewiringAnEdgeLeavesNoDanglingReference()
    {
        var start = Ai.Doc(new LogicalNode("a", "process", "A"), new LogicalNode("b", "process", "B"));
        // Group h is nested in g, and edge e1 points at group g rather than at a node.
        start = start with { Logical = start.Logical with
        {
            Groups = [new LogicalGroup("g", "Sales", "swimlane"), new LogicalGroup("h", "Team", "swimlane", "g")],
            Edges = [new LogicalEdge("e1", "a", "g"), new LogicalEdge("e2", "a", "b")],
        } };
        var (services, store, _) = Ai.Core(start);
        var server = services.GetRequiredService<TorsavanMcpServer>();
        await server.StartTurnAsync("slide-1");
        await Ai.Call(services, "updateEdges", """{"edges":[{"id":"e2","to":"ghost"}]}""");
        // Removing g clears h's parent and drops e1, yet only the rewire to "ghost" is listed as
        // rejected.
        await Ai.Call(services, "removeGroups", """{"groups":[{"id":"g"}]}""");
        var outcome = await server.EndTurnAsync();

        Assert.Equal(["missing-id"], outcome.RejectedOps.Select(r => r.Reason));
        var doc = (await store.GetAsync("slide-1"))!;
        Assert.Null(Assert.Single(doc.Logical.Groups).ParentGroupId);
        // e2 keeps its original a to b wiring, because its rewire was rejected.
        Assert.Equal(("a", "b"), (Assert.Single(doc.Logical.Edges).From, doc.Logical.Edges[0].To));
    }

    [Fact]
    public async Task UndoRunsTheHostsStepAndAnnouncesIt()
    {
        var history = new OneStepHistory();
        var (services, _, events) = Ai.Core(Ai.Doc(), history);
        var server = services.GetRequiredService<TorsavanMcpServer>();
        // Undo and redo run inside a turn; AbortTurn ends it without applying anything.
        var turn = await server.StartTurnAsync("slide-1");

        var undo = await Ai.Call(services, "undo", "{}");
        var redo = await Ai.Call(services, "redo", "{}");
        server.AbortTurn(turn);

        // The host's undo returns a transaction id and its redo returns null, which the tool
        // reports as nothing-to-redo and which publishes no event.
        Assert.Contains("\"undone\":true", undo.Json);
        Assert.Contains("nothing-to-redo", redo.Json);
        var evt = Assert.Single(events.Events);
        // Only the undo publishes an event, naming the operation and the host's transaction id.
        Assert.Equal(("undo", "tx-7"), (evt.Actor.Operation, evt.Changes.Payload["affectedTransactionId"].GetString()));
    }

    [Fact]
    public async Task TurnsAreOneAtATime()
    {
        var (services, _, _) = Ai.Core(Ai.Doc());
        var server = services.GetRequiredService<TorsavanMcpServer>();
        var turn = await server.StartTurnAsync("slide-1");

        // A second start while a turn is open throws TurnBusyException; once the turn is aborted,
        // a new one can start.
        await Assert.ThrowsAsync<TurnBusyException>(() => server.StartTurnAsync("slide-1"));
        server.AbortTurn(turn);
        server.AbortTurn(await server.StartTurnAsync("slide-1"));
    }

    /// <summary>
    /// Undo always yields transaction "tx-7", and redo always yields null, meaning nothing to redo.
    /// </summary>
    private sealed class OneStepHistory : IUndoRedoHost
    {
        public Task<string> TryUndoAsync(string slideId, CancellationToken cancellationToken = default) => Task.FromResult("tx-7");

        public Task<string> TryRedoAsync(string slideId, CancellationToken cancellationToken = default) => Task.FromResult<string>(null!);
    }
}
