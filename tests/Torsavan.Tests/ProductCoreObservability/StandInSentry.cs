using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Torsavan.StandInServers;

namespace Torsavan.Tests.ProductCoreObservability;

/// <summary>The stand-in envelope endpoint started in-process, and the items it received.</summary>
internal sealed class StandInSentry : IAsyncDisposable
{
    /// <summary>
    /// The project id appears in both the DSN path and the polling URL, so the two must match.
    /// </summary>
    private const string ProjectId = "42";
    /// <summary>
    /// Port 0 lets the server take any free port; the real address is read back through
    /// BaseAddress.
    /// </summary>
    private readonly WebApplication _app = global::Torsavan.StandInServers.StandInServers.Start(0);
    private readonly HttpClient _http = new();

    public string Dsn
    {
        get
        {
            var address = new Uri(_app.BaseAddress());
            return $"http://key@{address.Host}:{address.Port}/{ProjectId}";
        }
    }

    /// <summary>Every item of every envelope received, waiting until <paramref name="done"/> holds (or 10 s pass).</summary>
    public async Task<List<JsonObject>> ItemsAsync(Func<List<JsonObject>, bool> done)
    {
        var items = new List<JsonObject>();
        // 100 attempts with a 100 ms delay give roughly the 10 s wait.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var json = await _http.GetStringAsync($"{_app.BaseAddress()}/api/{ProjectId}/envelopes/");
            // Each poll re-reads the full list, so items is replaced, not added to.
            items = JsonNode.Parse(json)!.AsArray()
                .SelectMany(envelope => envelope!["items"]!.AsArray())
                .Select(item => item!.AsObject())
                .ToList();
            if (done(items))
            {
                break;
            }

            await Task.Delay(100);
        }

        // If the condition never held, the last list read is returned, and the caller's assertions
        // report what is missing.
        return items;
    }

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        await _app.DisposeAsync();
    }
}

internal static class EnvelopeItems
{
    /// <summary>
    /// Items are matched on the "type" field of their header; items of other types are skipped.
    /// </summary>
    public static IEnumerable<JsonObject> OfType(this IEnumerable<JsonObject> items, string type) =>
        items.Where(item => (string?)item["header"]!["type"] == type);
}
