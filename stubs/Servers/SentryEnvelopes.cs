// Stand-in for Sentry's envelope endpoint (the ingestion server behind a DSN http://key@127.0.0.1:port/projectId),
// which can't be had here. POST /api/{projectId}/envelope/ takes an envelope as the Sentry SDK sends it (gzip or
// plain), splits it into its items and keeps them in memory; GET /api/{projectId}/envelopes/ gives back, as JSON,
// every envelope that project received: { header, items: [ { header, payload } ] }, the payload as JSON when it is
// JSON, else as the base64 of its bytes. Not the real service.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torsavan.StandInServers;

public static class SentryEnvelopes
{
    public static WebApplication MapSentryEnvelopes(this WebApplication app)
    {
        var received = new ConcurrentQueue<(string ProjectId, JsonObject Envelope)>();

        app.MapPost("/api/{projectId}/envelope/", async (string projectId, HttpRequest request) =>
        {
            var envelope = Parse(await ReadBody(request));
            received.Enqueue((projectId, envelope));
            return Results.Json(new { id = envelope["header"]?["event_id"]?.GetValue<string>() });
        });

        app.MapGet("/api/{projectId}/envelopes/", (string projectId) =>
        {
            var envelopes = received.Where(r => r.ProjectId == projectId).Select(r => r.Envelope.DeepClone()).ToArray();
            return Results.Text(new JsonArray(envelopes).ToJsonString(), "application/json");
        });

        return app;
    }

    private static async Task<byte[]> ReadBody(HttpRequest request)
    {
        var body = request.Headers.ContentEncoding.ToString().Contains("gzip")
            ? new GZipStream(request.Body, CompressionMode.Decompress)
            : request.Body;
        using var buffer = new MemoryStream();
        await body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    /// <summary>An envelope: a header line, then items, each a header line and a payload of the header's
    /// length (or up to the next newline when the header gives none).</summary>
    private static JsonObject Parse(byte[] body)
    {
        var position = 0;
        var header = JsonNode.Parse(ReadLine(body, ref position));
        var items = new JsonArray();
        while (position < body.Length)
        {
            var line = ReadLine(body, ref position);
            if (line.Length == 0)
            {
                continue;
            }

            var itemHeader = JsonNode.Parse(line)!.AsObject();
            byte[] payload;
            if (itemHeader["length"] is { } length)
            {
                payload = body[position..(position + length.GetValue<int>())];
                position += payload.Length;
                if (position < body.Length && body[position] == '\n')
                {
                    position++;
                }
            }
            else
            {
                payload = ReadLine(body, ref position);
            }

            items.Add(new JsonObject { ["header"] = itemHeader, ["payload"] = PayloadNode(payload) });
        }

        return new JsonObject { ["header"] = header, ["items"] = items };
    }

    private static byte[] ReadLine(byte[] body, ref int position)
    {
        var end = Array.IndexOf(body, (byte)'\n', position);
        if (end < 0)
        {
            end = body.Length;
        }

        var line = body[position..end];
        position = Math.Min(end + 1, body.Length);
        return line;
    }

    private static JsonNode? PayloadNode(byte[] payload)
    {
        try
        {
            return JsonNode.Parse(payload);
        }
        catch (JsonException)
        {
            return JsonValue.Create(Convert.ToBase64String(payload));
        }
    }
}
