using System.Text.Json;
using Serilog;

namespace Torsavan.Product.Views.Infrastructure;

/// <summary>
/// Message bridge between an overlay and its web app. The web app posts <c>{type, id, payload}</c>;
/// the handler registered for the type gets the payload's JSON, and its result goes back as
/// <c>{type: "&lt;type&gt;:response", id, payload}</c> (or with <c>error</c> when it threw).
/// Host-initiated messages go out as <c>{type, payload}</c>.
/// </summary>
public sealed class WebViewBridge
{
    private readonly Dictionary<string, Func<string, Task<object?>>> _handlers = new(StringComparer.Ordinal);
    private readonly Action<string> _postJson;
    private readonly string _tag;

    public WebViewBridge(Action<string> postJson, string tag)
    {
        _postJson = postJson;
        _tag = tag;
    }

    /// <summary>Registers (or replaces) the handler for one message type.</summary>
    public void RegisterHandler(string type, Func<string, Task<object?>> handler)
    {
        lock (_handlers)
            _handlers[type] = handler;
    }

    public void Post(string type, object? payload) =>
        _postJson(JsonSerializer.Serialize(new { type, payload }));

    /// <summary>Runs the handler for one message from the web app and posts its response.</summary>
    public async Task DispatchAsync(string messageJson)
    {
        string type = string.Empty, id = string.Empty, payload = "null";
        try
        {
            using (var doc = JsonDocument.Parse(messageJson))
            {
                var root = doc.RootElement;
                type = root.TryGetProperty("type", out var t) ? t.GetString() ?? string.Empty : string.Empty;
                id = root.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() ?? string.Empty : string.Empty;
                payload = root.TryGetProperty("payload", out var p) ? p.GetRawText() : "null";
            }

            Func<string, Task<object?>>? handler;
            lock (_handlers)
                _handlers.TryGetValue(type, out handler);
            if (handler is null)
            {
                Log.Debug("[{Overlay}] no bridge handler for '{Type}'", _tag, type);
                return;
            }
            var result = await handler(payload);
            _postJson(JsonSerializer.Serialize(new { type = type + ":response", id, payload = result }));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[{Overlay}] bridge message '{Type}' failed", _tag, type);
            try { _postJson(JsonSerializer.Serialize(new { type = type + ":response", id, error = ex.Message })); }
            catch (Exception postEx) { Log.Debug(postEx, "[{Overlay}] bridge error response failed", _tag); }
        }
    }
}
