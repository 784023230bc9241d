/*
 * Runs the MCP server and an MCP client in one process, wired together by two in-memory pipes. It
 * checks that the client sees every dispatcher tool, can call one inside a turn and can read the
 * current document as a resource. Tools act only within a turn opened on the TorsavanMcpServer
 * from the same service provider. The store shows the added node only after EndTurnAsync has run.
 */
using System.IO.Pipelines;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Torsavan.Product.Core.Ai.Mcp;
using Torsavan.Product.Core.Ai.Models.Document;
using Xunit;

namespace Torsavan.Tests.TorsavanProductCoreAi;

public sealed class McpServerTests
{
    [Fact]
    public async Task ToolsAndDocumentResourcesServeAnMcpClient()
    {
        var (services, store, _) = Ai.Core(Ai.Doc(new LogicalNode("a", "process", "Start")));
        // Each pipe carries one direction: the server reads toServer and writes toClient, and the
        // client does the reverse.
        var toServer = new Pipe();
        var toClient = new Pipe();
        using var stop = new CancellationTokenSource();
        await using var mcp = McpServer.Create(
            new StreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream()),
            services.GetRequiredService<IOptions<McpServerOptions>>().Value, NullLoggerFactory.Instance, services);
        // RunAsync is deliberately not awaited; it keeps serving until the stop token is cancelled
        // after the calls.
        var running = mcp.RunAsync(stop.Token);
        await using var client = await McpClient.CreateAsync(
            new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()));

        var tools = await client.ListToolsAsync();
        var server = services.GetRequiredService<TorsavanMcpServer>();
        // The addNodes call must fall inside this turn; the node appears in the store only once
        // EndTurnAsync runs.
        await server.StartTurnAsync("slide-1");
        var added = await client.CallToolAsync("addNodes",
            new Dictionary<string, object?> { ["nodes"] = new[] { new { kind = "process", label = "Ship" } } });
        // The resource is read before the turn ends, and the assertion checks only that its JSON
        // text holds the seed label.
        var logical = await client.ReadResourceAsync("document://current/logical");
        await server.EndTurnAsync();
        stop.Cancel();

        // Both sides are sorted, so the order in which tools are listed does not matter, but every
        // name must match.
        Assert.Equal(McpToolDispatcher.ToolNames.Order(), tools.Select(t => t.Name).Order());
        Assert.NotEqual(true, added.IsError);
        Assert.Contains("\"Start\"", Assert.IsType<TextResourceContents>(Assert.Single(logical.Contents)).Text);
        Assert.Equal(["Start", "Ship"], (await store.GetAsync("slide-1"))!.Logical.Nodes.Select(n => n.Label));
    }
}
