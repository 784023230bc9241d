namespace Torsavan.Product.Core.Ai.Relay;

using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;

/// <summary>
/// The byte-level vocabulary of the relay-as-MCP-server design: the frame shapes both ends
/// emit, the close codes that drive recovery, and the pure transforms that keep a product
/// generic. Everything here is deterministic so the designed control loop can be tested
/// without a socket.
/// </summary>
internal static class RelayWire
{
    /// <summary>
    /// The wire protocol carried in the hello; bumped only for an incompatible change.
    /// </summary>
    public const int ProtocolVersion = 1;

    /// <summary>
    /// The largest UTF-8 frame either side sends, counted over the wire encoding.
    /// </summary>
    public const int MaxFrameBytes = 4 * 1024 * 1024;

    /// <summary>
    /// The longest app version reported in the hello; longer values are truncated.
    /// </summary>
    public const int MaxAppVersionLength = 60;

    /// <summary>
    /// The most tool names reported in the hello.
    /// </summary>
    public const int MaxToolNames = 64;

    /// <summary>
    /// The relay endpoint path appended to the API base URI.
    /// </summary>
    public const string SocketPath = "/v1/relay/ws";

    /// <summary>
    /// The decorated MCP error code for a result over the frame cap.
    /// </summary>
    public const int ResultTooLargeCode = -32001;

    /// <summary>
    /// The standard JSON-RPC method-not-found code.
    /// </summary>
    public const int MethodNotFoundCode = -32601;

    /// <summary>
    /// Normal closure.
    /// </summary>
    public const int CloseNormal = 1000;

    /// <summary>
    /// Policy violation; the contract uses this for a protocol error.
    /// </summary>
    public const int CloseProtocolViolation = 1008;

    /// <summary>
    /// Frame too large.
    /// </summary>
    public const int CloseFrameTooLarge = 1009;

    /// <summary>
    /// Try again later.
    /// </summary>
    public const int CloseTryAgainLater = 1013;

    /// <summary>
    /// Not authorised.
    /// </summary>
    public const int CloseNotAuthorised = 4401;

    /// <summary>
    /// The account's plan does not carry the relay.
    /// </summary>
    public const int CloseForbidden = 4403;

    /// <summary>
    /// Replaced by a newer instance.
    /// </summary>
    public const int CloseReplaced = 4409;

    /// <summary>
    /// Too many open sessions.
    /// </summary>
    public const int CloseSessionCap = 4429;

    /// <summary>
    /// The relay could not persist its records.
    /// </summary>
    public const int CloseStorageFailed = 4503;

    private static readonly JsonSerializerOptions s_frameOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Derives the relay WebSocket URI from the configured API base, preserving any
    /// reachable path prefix and applying the same transport rule the HTTP transport uses:
    /// HTTPS anywhere, HTTP only to loopback.
    /// </summary>
    public static Uri? BuildSocketUri(Uri baseUri)
    {
        if (!baseUri.IsAbsoluteUri)
        {
            return null;
        }

        // A query or fragment on the base URI could not be carried over to the socket path in a
        // sensible way, so the whole URI is rejected.
        if (baseUri.Query.Length != 0 || baseUri.Fragment.Length != 0)
        {
            return null;
        }

        string scheme;
        if (baseUri.Scheme == Uri.UriSchemeHttps)
        {
            scheme = "wss";
        }
        else if (baseUri.Scheme == Uri.UriSchemeHttp && IsLoopbackHost(baseUri))
        {
            scheme = "ws";
        }
        else
        {
            return null;
        }

        var builder = new UriBuilder(baseUri)
        {
            Scheme = scheme,
            Port = baseUri.IsDefaultPort ? -1 : baseUri.Port,
            Path = baseUri.AbsolutePath.TrimEnd('/') + SocketPath,
        };

        return builder.Uri;
    }

    /// <summary>
    /// Literal loopback only: a name that merely resolves to loopback must not earn plaintext.
    /// </summary>
    internal static bool IsLoopbackHost(Uri uri)
    {
        // DnsSafeHost removes the IPv6 brackets, so [::1] parses as the IPv6 loopback address.
        string host = uri.DnsSafeHost;
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return System.Net.IPAddress.TryParse(host, out System.Net.IPAddress? address) &&
            (address.Equals(System.Net.IPAddress.Loopback) || address.Equals(System.Net.IPAddress.IPv6Loopback));
    }

    /// <summary>
    /// Encodes the authentication-first hello the relay expects before any session id.
    /// </summary>
    public static byte[] EncodeHello(string instanceId, string appVersion, IReadOnlyList<string> toolNames)
    {
        var names = new JsonArray();
        foreach (string name in toolNames)
        {
            // Names beyond the cap are dropped silently and the first MaxToolNames are kept in
            // order.
            if (names.Count >= MaxToolNames)
            {
                break;
            }

            names.Add(name);
        }

        string version = appVersion ?? string.Empty;
        if (version.Length > MaxAppVersionLength)
        {
            // Truncation counts UTF-16 chars, so the 60-char limit can still be more than 60 UTF-8
            // bytes.
            version = version[..MaxAppVersionLength];
        }

        var frame = new JsonObject
        {
            ["type"] = "hello",
            ["protocol"] = ProtocolVersion,
            ["instance_id"] = instanceId,
            ["app_version"] = version,
            ["tool_names"] = names,
        };

        return Encode(frame);
    }

    /// <summary>
    /// Encodes a call result. Callers must have checked the size first.
    /// </summary>
    public static byte[] EncodeResult(string callId, JsonObject response)
    {
        var frame = new JsonObject
        {
            ["type"] = "result",
            ["call_id"] = callId,
            ["response"] = response,
        };

        return Encode(frame);
    }

    public static byte[] Encode(JsonObject frame) =>
        JsonSerializer.SerializeToUtf8Bytes(frame, s_frameOptions);

    /// <summary>
    /// The presentation-safe message for a result that cannot fit a frame: a size, never
    /// content.
    /// </summary>
    public static string ResultTooLargeMessage(int frameBytes)
    {
        // Rounds the overage up to whole KB, with a minimum of 1. For example, 4,194,305 bytes,
        // one byte over 4,194,304, gives (1+1023)/1024 = 1 KB over the 4096 KB limit.
        long over = Math.Max(1L, (frameBytes - (long)MaxFrameBytes + 1023L) / 1024L);
        return string.Create(
            CultureInfo.InvariantCulture,
            $"The result is too large to relay ({over} KB over the {MaxFrameBytes / 1024} KB limit). Ask for a narrower view.");
    }

    public static JsonObject ErrorResponse(string callId, int code, string message) =>
        new()
        {
            ["jsonrpc"] = "2.0",
            ["id"] = callId,
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        };

    public static JsonObject ResultResponse(string callId, JsonNode? result) =>
        new()
        {
            ["jsonrpc"] = "2.0",
            ["id"] = callId,
            ["result"] = result,
        };

    /// <summary>
    /// Parses one server-to-agent text frame. Never throws: text that is not a JSON object,
    /// that holds duplicate keys, or that lacks the recognised frame's fields is
    /// <see cref="RelayServerFrame.Malformed"/>; an unrecognised frame type is
    /// <see cref="RelayServerFrame.Unknown"/>.
    /// </summary>
    public static RelayServerFrame ParseServerFrame(ReadOnlySpan<byte> utf8)
    {
        JsonObject? obj;
        try
        {
            // Valid JSON that is not an object, such as an array or a number, becomes null here
            // and is then reported as Malformed.
            obj = JsonNode.Parse(utf8) as JsonObject;
            // JsonNode parses lazily. Walking the tree forces duplicate keys and other deferred
            // errors to throw here, inside the try, and not later in the caller.
            ReadEveryObject(obj);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return RelayServerFrame.Malformed;
        }

        if (obj is null || !TryGetString(obj, "type", out string type))
        {
            return RelayServerFrame.Malformed;
        }

        // Matching is exact and case-sensitive, so any other type value, including a different
        // case, counts as Unknown.
        switch (type)
        {
            case "session":
                if (!TryGetString(obj, "session_id", out string session) || session.Length == 0)
                {
                    return RelayServerFrame.Malformed;
                }

                return new RelayServerFrame(RelayServerFrameKind.Session, session, null, null);

            case "call":
                if (!TryGetString(obj, "call_id", out string callId) || callId.Length == 0)
                {
                    return RelayServerFrame.Malformed;
                }

                // A request that is missing, null, or not an object makes the whole frame
                // Malformed.
                if (obj["request"] is not JsonObject request)
                {
                    return RelayServerFrame.Malformed;
                }

                // Detach the request from the parsed frame so the caller can own it and
                // attach it to another tree.
                obj.Remove("request");

                return new RelayServerFrame(RelayServerFrameKind.Call, null, callId, request);

            default:
                return RelayServerFrame.Unknown;
        }
    }

    /// <summary>
    /// Walks a parsed subtree so every nested object and array is materialised inside the
    /// caller's exception guard.
    /// </summary>
    private static void ReadEveryObject(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (KeyValuePair<string, JsonNode?> kv in obj)
                {
                    ReadEveryObject(kv.Value);
                }

                break;
            case JsonArray arr:
                foreach (JsonNode? child in arr)
                {
                    ReadEveryObject(child);
                }

                break;
        }
    }

    private static bool TryGetString(JsonObject obj, string name, out string value)
    {
        value = string.Empty;
        // A missing key, a JSON null, or a non-string value all count as absent. Numbers are not
        // turned into strings.
        if (obj[name] is not JsonValue jsonValue || jsonValue.GetValueKind() != JsonValueKind.String)
        {
            return false;
        }

        value = jsonValue.GetValue<string>();
        return true;
    }
}
