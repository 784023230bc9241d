using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Torsavan.Product.Core.Ai.Interfaces;
using Torsavan.Product.Core.Ai.Llm;
using Torsavan.Product.Core.Ai.Mcp;
using Torsavan.Product.Core.Ai.Models;
using Torsavan.Product.Core.Ai.Models.Document;
using Torsavan.Product.Core.Ai.Registries;
using Torsavan.Product.Core.Ai.Relay;
using Torsavan.Product.Core.Ai.Services;
using Torsavan.StandInServers;
using Xunit;

namespace Torsavan.Tests.TorsavanProductCoreAi;

/// <summary>The stand-in gateway and relay, started once in-process for the AI core's tests.</summary>
public sealed class StandIns : IAsyncDisposable
{
    /// <summary>
    /// Port 0 picks a free port; BaseAddress gives the address actually bound.
    /// </summary>
    public WebApplication App { get; } = StandInServers.StandInServers.Start(0);

    /// <summary>
    /// The trailing slash keeps relative request paths appended to the base, not replacing its last
    /// segment.
    /// </summary>
    public Uri BaseUri => new(App.BaseAddress() + "/");

    public HttpClient Plain() => new() { BaseAddress = BaseUri };

    public ValueTask DisposeAsync() => App.DisposeAsync();
}

/// <summary>
/// Test classes marked with this collection share one StandIns instance, disposed after the
/// collection's last test.
/// </summary>
[CollectionDefinition("StandIns")]
public sealed class StandInsCollection : ICollectionFixture<StandIns>;

internal static class Ai
{
    /// <summary>An unsigned JWT whose <c>exp</c> is <paramref name="validFor"/> from now.</summary>
    public static string Jwt(TimeSpan validFor)
    {
        // Base64url form: padding stripped, '+' turned into '-' and '/' into '_'.
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The header says no algorithm, the payload holds only exp in Unix seconds, and the
        // signature is the literal "sig". For one hour, exp is the current Unix time plus 3600.
        return B64("{\"alg\":\"none\"}") + "." + B64($"{{\"exp\":{DateTimeOffset.UtcNow.Add(validFor).ToUnixTimeSeconds()}}}") + ".sig";
    }

    /// <summary>A provider handing out the given tokens in turn, each claimed good for an hour.</summary>
    public static CachingBearerTokenProvider Tokens(params string[] tokens)
    {
        // next++ walks the tokens in order and then keeps returning the last one. For ("a", "b"),
        // the calls yield a, b, b and so on.
        var next = 0;
        return new CachingBearerTokenProvider(_ =>
            Task.FromResult(new BearerTokenResult(tokens[Math.Min(next++, tokens.Length - 1)], DateTimeOffset.UtcNow.AddHours(1))));
    }

    public static AnthropicLlmStreamClient Gateway(StandIns s, IBearerTokenProvider tokens)
    {
        // The handler is given a loopback-host check on the request URI. Its InnerHandler must be
        // set because a delegating handler cannot send without one.
        var handler = new BearerTokenHandler(tokens, uri => RelayWire.IsLoopbackHost(uri!)) { InnerHandler = new HttpClientHandler() };
        // The product id "flowcharts" matches the one Core registers.
        return new AnthropicLlmStreamClient(new HttpClient(handler) { BaseAddress = s.BaseUri },
            NullLogger<AnthropicLlmStreamClient>.Instance, "flowcharts");
    }

    /// <summary>
    /// Specs are gathered from five tool classes into one flat list.
    /// </summary>
    public static IReadOnlyList<LlmToolSpec> DiagramTools() =>
        new[] { typeof(Product.Core.Ai.Mcp.Tools.NodeTools), typeof(Product.Core.Ai.Mcp.Tools.EdgeTools),
                typeof(Product.Core.Ai.Mcp.Tools.GroupTools), typeof(Product.Core.Ai.Mcp.Tools.StyleTools),
                typeof(Product.Core.Ai.Mcp.Tools.HistoryTools) }
            .SelectMany(t => McpToolSpecFactory.FromToolType(t)).ToArray();

    /// <summary>
    /// Builds one user message with a fixed system prompt. Null tools become an empty list.
    /// </summary>
    public static LlmRequest Ask(string text, IReadOnlyList<LlmToolSpec>? tools = null, int maxTokens = 1024) =>
        new([LlmMessage.Text("user", text)], "You edit flowcharts.", tools ?? [], Model: "stand-in-model", MaxTokens: maxTokens);

    /// <summary>
    /// Ordinal comparison makes registry names case-sensitive.
    /// </summary>
    private static HashSet<string> Set(params string[] v) => new(v, StringComparer.Ordinal);

    public static readonly TorsavanKindRegistry Kinds = new(Set("process", "decision"), Set("swimlane"),
        Set("layered"), Set("TB", "LR"), Set("rightOf", "below"));

    /// <summary>
    /// The first dimension is given a pattern for six-digit hex colours such as #1A2B3C besides its
    /// two names; the other two dimensions get names only.
    /// </summary>
    public static readonly TorsavanStyleRegistries Styles = new(
        new StyleDimRegistry(Set("accent", "muted"), "^#[0-9A-Fa-f]{6}$"),
        new StyleDimRegistry(Set("solid", "dashed")),
        new StyleDimRegistry(Set("arrow", "none")));

    /// <summary>
    /// A minimal document around the given nodes: no edges or groups, empty layout and overrides,
    /// and epoch timestamps, so it is the same on every call.
    /// </summary>
    public static TorsavanDocument Doc(params LogicalNode[] nodes) => new(
        new DocumentHeader("doc-1", 1, 1, "", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch),
        new Envelope(new Canvas(9144000, 6858000), new Theme("default", "Aptos Display", "Aptos")),
        new Logical(nodes, [], []),
        new Product.Core.Ai.Models.Document.Layout("layered", new Dictionary<string, LayoutNodeGeometry>(), new Dictionary<string, LayoutEdgeGeometry>(), 1f),
        new Overrides(new Dictionary<string, NodeOverride>(), new Dictionary<string, EdgeOverride>(), null));

    /// <summary>The AI core as the program registers it, over an in-memory store seeded with <paramref name="doc"/>.</summary>
    public static (ServiceProvider Services, InMemoryDocumentStore Store, RecordingSink Events) Core(
        TorsavanDocument doc, IUndoRedoHost? history = null)
    {
        var store = new InMemoryDocumentStore();
        // Seeded synchronously under "slide-1", the id the tests then use.
        store.SaveAsync("slide-1", doc).GetAwaiter().GetResult();
        var events = new RecordingSink();
        var services = new ServiceCollection()
            .AddSingleton<IDocumentStore>(store)
            .AddSingleton<IChangeEventSink>(events);
        // The undo/redo host is registered only when given.
        if (history is not null) services.AddSingleton(history);
        services.AddTorsavanAiMcpServer(o =>
        {
            o.ProductId = "flowcharts";
            o.ClientProvenance = new ClientProvenance("1.0", "test", "install-1");
            o.KindRegistry = Kinds;
            o.StyleRegistries = Styles;
        });
        // The store and sink are returned along with the provider so tests can inspect state and
        // events after tool calls.
        return (services.BuildServiceProvider(), store, events);
    }

    /// <summary>
    /// The JSON text becomes a name-to-JsonElement map of arguments. The result is the tool's JSON
    /// reply and whether it is an error.
    /// </summary>
    public static Task<(string Json, bool IsError)> Call(IServiceProvider services, string tool, string json) =>
        McpToolDispatcher.DispatchAsync(services, tool,
            JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!);

    public static async Task<List<T>> ToList<T>(this IAsyncEnumerable<T> items)
    {
        var list = new List<T>();
        // Drains the whole async sequence into a list before returning.
        await foreach (var item in items) list.Add(item);
        return list;
    }
}

/// <summary>A change-event sink that keeps what it is given.</summary>
internal sealed class RecordingSink : IChangeEventSink
{
    public List<TorsavanChangeEvent> Events { get; } = [];

    public Task EmitAsync(TorsavanChangeEvent changeEvent, CancellationToken cancellationToken = default)
    {
        // The lock lets concurrent EmitAsync calls append to the one list without clashing.
        lock (Events) Events.Add(changeEvent);
        return Task.CompletedTask;
    }
}
