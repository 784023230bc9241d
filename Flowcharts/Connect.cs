/*
 * Serves as the COM add-in PowerPoint loads and as the bridge the task pane calls into.
 * OnConnection runs first: it hands this instance to the host, loads settings, configures logging,
 * optional error reporting, slide commands and the AI side, and OnDisconnection cancels open
 * streams before shutting those down. A bridge request is parsed into type, id and payload,
 * answered synchronously through Dispatch and wrapped in a response envelope. A stream request
 * runs an AI turn on a thread-pool task, pushing chunks, a final stop chunk, then Done or Error,
 * and can be cancelled by its id while it runs.
 */
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Flowcharts.Core.Bridge;
using NetOffice.PowerPointApi;
using OfficePlatform.Implementation.NetOffice;
using OfficePlatform.Implementation.NetOffice.Diagnostics;
using Serilog;
using Torsavan.Logging;
using Torsavan.Product.Core.Observability;

namespace Flowcharts;

/// <summary>
/// The product add-in that PowerPoint loads (ProgId <c>Flowcharts.Connect</c>). OnConnection creates
/// and wires every part; the six bridge methods are the ones the task pane's BridgeProxy late-binds.
/// </summary>
public sealed partial class Connect
{
    public const string ProgId = "Flowcharts.Connect";

    /// <summary>
    /// Web defaults give camelCase names; enums travel as strings, and relaxed escaping keeps
    /// non-ASCII label text readable instead of escaped.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Cancellation sources of running streams, keyed by request id; a repeated id replaces the
    /// earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _streams = new(StringComparer.Ordinal);
    /// <summary>
    /// Set only by the internal constructor; when null, OnConnection loads the settings file.
    /// </summary>
    private readonly Settings? _given;
    private Settings _settings = null!;
    private Application _application = null!;
    private SlideCommands _slides = null!;
    private SentryObservabilityService? _observability;
    private BridgeSink? _pushSink;
    /// <summary>
    /// Holds the last observabilityUser payload; the trace recorder reads its id.
    /// </summary>
    private JsonObject _user = new();

    public Connect()
    {
    }

    /// <summary>A Connect that uses the given settings instead of the settings file.</summary>
    internal Connect(Settings settings) => _given = settings;

    public void OnConnection(object application, int connectMode, object addInInst, ref Array custom)
    {
        // The add-in instance arrives as a plain object, so its Object property is set by
        // reflection to expose this instance.
        addInInst.GetType().GetProperty("Object")!.SetValue(addInInst, this);
        _settings = _given ?? Settings.Load();
        Log.Logger = new LoggerConfiguration().MinimumLevel.Debug()
            .WriteTo.TorsavanDebugViewer("Flowcharts").CreateLogger();

        // Error reporting starts only with a DSN; otherwise _observability stays null and every
        // later use is null-guarded.
        if (!string.IsNullOrWhiteSpace(_settings.SentryDsn))
        {
            var version = typeof(Connect).Assembly.GetName().Version?.ToString();
            SentryBootstrap.Init(_settings.SentryDsn, powerpointVersion: null, addInVersion: version);
            _observability = new SentryObservabilityService();
            _observability.Init(new ObservabilityOptions
            {
                Dsn = _settings.SentryDsn, Release = version, Layer = "addin", Product = "flowcharts",
            });
        }

        _application = (Application)application;
        _slides = new SlideCommands(new NetOfficeSlideService(_application), _application);
        // StartAi follows the slide commands because relay tool calls, possible once the connector
        // starts, read the active slide through _slides.
        StartAi();
        Log.Information("[Connect] connected (mode {Mode})", connectMode);
    }

    public void OnDisconnection(int removeMode, ref Array custom)
    {
        // Streams are cancelled before StopAi so running turns abort while the MCP server still
        // exists.
        foreach (var stream in _streams.Values) stream.Cancel();
        StopAi();
        Log.Information("[Connect] disconnected (mode {Mode})", removeMode);
        if (_observability is not null)
        {
            SentryBootstrap.FlushOnExit();
            _observability.Shutdown();
        }
        Log.CloseAndFlush();
    }

    /// <summary>Whether the message is answered by a stream of chunks: the AI turn messages.</summary>
    public bool IsBridgeStream(string type) => BridgeContracts.Find(type)?.Response == typeof(AiTurnStopChunk);

    public void HandleBridgeRequest(string raw, object sink)
    {
        var bridge = new BridgeSink(sink);
        // Parsing happens outside the try, so malformed JSON throws to the caller instead of being
        // answered; a missing type or id becomes "".
        var (type, id, payload) = Parse(raw);
        JsonNode? answer;
        try
        {
            answer = Dispatch(type, payload);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException
                                       or NotSupportedException or KeyNotFoundException)
        {
            // Only these exception types become an error envelope; any other propagates and the
            // sink gets no response.
            Log.Warning(ex, "[Connect] {Type} failed", type);
            bridge.Response(Envelope(type, id, null, ex.Message));
            return;
        }

        bridge.Response(Envelope(type, id, answer, null));
    }

    public void HandleBridgeStream(string raw, object sink)
    {
        var bridge = new BridgeSink(sink);
        var (type, id, payload) = Parse(raw);
        var cancellation = new CancellationTokenSource();
        // Registered before the task starts, so CancelBridgeStream can reach the turn at once.
        _streams[id] = cancellation;
        _ = Task.Run(async () =>
        {
            try
            {
                var stop = await RunAiTurnAsync(type, payload, chunk => bridge.Chunk(type, id, chunk.ToJsonString(Json)),
                    cancellation.Token);
                bridge.Chunk(type, id, JsonSerializer.Serialize(stop, Json));
                bridge.Done(type, id);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Connect] stream {Type} {Id} failed", type, id);
                // Once cancellation was requested, the pane gets "cancelled" whatever the
                // exception says.
                bridge.Error(type, id, cancellation.IsCancellationRequested ? "cancelled" : ex.Message);
            }
            finally
            {
                // The entry is removed before its source is disposed, once per stream whatever the
                // outcome.
                _streams.TryRemove(id, out _);
                cancellation.Dispose();
            }
        });
    }

    public void CancelBridgeStream(string streamId)
    {
        // An unknown or finished id is ignored.
        if (_streams.TryGetValue(streamId, out var cancellation)) cancellation.Cancel();
    }

    public void RegisterBridgePushSink(object sink) => _pushSink = new BridgeSink(sink);

    public void ClearBridgePushSink(object sink)
    {
        // Only the sink that is registered can clear itself, so an older pane cannot drop a newer
        // registration.
        if (ReferenceEquals(_pushSink?.Target, sink)) _pushSink = null;
    }

    private JsonNode? Dispatch(string type, JsonNode? payload)
    {
        switch (type)
        {
            case "getActiveSlideId":
                return new JsonObject { ["slideId"] = _slides.ActiveSlideId() };
            case "aiInsertBlankSlide":
                var slideId = _slides.InsertBlankSlide();
                // Besides answering, the new slide id is pushed as a slideChanged message to the
                // registered sink, if any.
                _pushSink?.Response(new JsonObject
                {
                    ["type"] = "slideChanged", ["payload"] = new JsonObject { ["slideId"] = slideId },
                }.ToJsonString(Json));
                return new JsonObject { ["slideId"] = slideId };
            case "getDiagramSettings":
                return _slides.GetDiagramSettings();
            case "setDiagramSettings":
                _slides.SetDiagramSettings(payload);
                return new JsonObject { ["success"] = true };
            case "observabilityUser":
                // A non-object payload throws JsonException, which reaches the pane as an error
                // envelope.
                _user = payload as JsonObject ?? throw new JsonException("observabilityUser needs an object payload");
                var userId = (string?)_user["id"];
                SentryBootstrap.IdentifyUser(userId, (string?)_user["email"]);
                _observability?.SetUser(userId);
                return null;
            case "getObservabilityUser":
                // A clone, so the answer's tree is not the stored one.
                return _user.DeepClone();
            default:
                // Other types go to the slide commands; an unhandled one throws
                // NotSupportedException, worded differently when the contract table knows the
                // type.
                if (_slides.TryHandle(type, payload, out var answer)) return answer;
                throw new NotSupportedException(BridgeContracts.Find(type) is null
                    ? $"Unknown bridge message '{type}'."
                    : $"'{type}' is not handled by this add-in.");
        }
    }

    private static (string Type, string Id, JsonNode? Payload) Parse(string raw)
    {
        var message = JsonNode.Parse(raw)!.AsObject();
        return ((string?)message["type"] ?? "", (string?)message["id"] ?? "", message["payload"]);
    }

    /// <summary>The pane's response envelope: <c>{type: "X:response", id, payload}</c> or with <c>error</c>.</summary>
    private static string Envelope(string type, string id, JsonNode? payload, string? error)
    {
        var envelope = new JsonObject { ["type"] = type + ":response", ["id"] = id };
        // The envelope carries the payload or the error, never both.
        if (error is null) envelope["payload"] = payload;
        else envelope["error"] = error;
        return envelope.ToJsonString(Json);
    }
}
