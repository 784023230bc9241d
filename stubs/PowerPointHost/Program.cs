// Stand-in for PowerPoint, the host program: it does PowerPoint's part and no more. It builds the
// stand-in Application (stubs/NetOffice) with a presentation and a slide, creates the add-in by its
// ProgId (Flowcharts.Connect) and calls OnConnection, then reads standard input, one JSON line at a
// time, and writes one JSON line for each thing the add-in hands back:
//   {"type":..., "id":..., "payload":...}  a pane message, as the task pane posts it: streams
//                                          (IsBridgeStream) go to HandleBridgeStream, the rest to
//                                          HandleBridgeRequest, each after the streams before it
//                                          end; {"type":"$cancel","payload":{"id"}} cancels a stream.
//   {"type":"$shapes"}                     prints the active slide's shapes (fill, line colour, dash and
//                                          end arrowhead included).
//   {"call":"<bridge method>","args":[...]} a bridge call forwarded by stubs/TaskPaneHost; answered
//                                          {"result":...} or {"error":...}; a sink argument is given as
//                                          the string "$sink" (one sink object for every call).
// Every sink callback is printed as {"sink":"Chunk|Done|Error|Response","args":[...]}.
// At the end of input it waits for running streams and calls OnDisconnection.
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using NetOffice.PowerPointApi;
using NetOffice.PowerPointApi.Enums;

var application = new Application();
application.Presentations.Add().Slides.Add(1, PpSlideLayout.ppLayoutBlank);

var addIn = new COMAddIn("Flowcharts.Connect");
dynamic connect = Activator.CreateInstance(Type.GetType("Flowcharts.Connect, Flowcharts", throwOnError: true)!)!;
Array custom = Array.Empty<object>();
connect.OnConnection(application, 1 /* ext_cm_Startup */, addIn, ref custom);
if (!ReferenceEquals(addIn.Object, (object)connect)) throw new InvalidOperationException("OnConnection did not set AddInInst.Object");

var output = new object();
var sink = new PrintingSink(output);
var running = new ConcurrentDictionary<string, TaskCompletionSource>();
sink.Ended = id => { if (running.TryRemove(id, out var done)) done.TrySetResult(); };

void Print(JsonNode node) { lock (output) Console.WriteLine(node.ToJsonString(PrintingSink.Relaxed)); }

string? line;
while ((line = Console.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    var message = JsonNode.Parse(line)!.AsObject();
    if (message["call"] is { } call)
    {
        var callArgs = message["args"]!.AsArray()
            .Select(a => a is JsonValue v && v.TryGetValue<string>(out var s) ? (s == "$sink" ? sink : (object)s) : null).ToArray();
        try
        {
            object? result = typeof(Flowcharts.Connect).GetMethod((string)call!)!.Invoke((object)connect, callArgs);
            Print(new JsonObject { ["result"] = JsonValue.Create(result) });
        }
        catch (Exception ex)
        {
            Print(new JsonObject { ["error"] = (ex.InnerException ?? ex).Message });
        }

        continue;
    }

    var type = (string?)message["type"] ?? "";
    if (type == "$cancel") { connect.CancelBridgeStream((string)message["payload"]!["id"]!); continue; }
    // A session runs in order: each pane message waits for the streams before it.
    Task.WaitAll(running.Values.Select(r => r.Task).ToArray(), TimeSpan.FromMinutes(2));
    if (type == "$shapes")
    {
        Print(Shapes(application));
        continue;
    }

    if ((bool)connect.IsBridgeStream(type))
    {
        running[(string?)message["id"] ?? ""] = new TaskCompletionSource();
        connect.HandleBridgeStream(line, sink);
    }
    else
    {
        connect.HandleBridgeRequest(line, sink);
    }
}

Task.WaitAll(running.Values.Select(r => r.Task).ToArray(), TimeSpan.FromMinutes(2));
Array noCustom = Array.Empty<object>();
connect.OnDisconnection(1 /* ext_dm_UserClosed */, ref noCustom);

static JsonNode Shapes(Application application)
{
    var slide = (Slide)application.ActiveWindow.View.Slide;
    var shapes = new JsonArray();
    for (var i = 1; i <= slide.Shapes.Count; i++)
    {
        var shape = slide.Shapes[i];
        shapes.Add(new JsonObject
        {
            ["name"] = shape.Name,
            ["type"] = shape.Type.ToString(),
            ["autoShape"] = shape.AutoShapeType.ToString(),
            ["left"] = shape.Left, ["top"] = shape.Top, ["width"] = shape.Width, ["height"] = shape.Height,
            ["text"] = shape.HasTextFrame == NetOffice.OfficeApi.Enums.MsoTriState.msoTrue ? shape.TextFrame.TextRange.Text : null,
            ["fill"] = shape.Fill.Visible == NetOffice.OfficeApi.Enums.MsoTriState.msoTrue ? Hex(shape.Fill.ForeColor.RGB) : null,
            ["line"] = shape.Line.Visible == NetOffice.OfficeApi.Enums.MsoTriState.msoTrue
                ? $"{Hex(shape.Line.ForeColor.RGB)} {shape.Line.DashStyle} {shape.Line.EndArrowheadStyle}" : null,
        });
    }

    return new JsonObject { ["slideId"] = slide.SlideID, ["shapes"] = shapes };

    // An OLE colour (red in the low byte) as #RRGGBB.
    static string Hex(int ole) => $"#{ole & 0xFF:X2}{(ole >> 8) & 0xFF:X2}{(ole >> 16) & 0xFF:X2}";
}

/// <summary>The add-in instance PowerPoint hands to OnConnection (COMAddIn: ProgId and Object).</summary>
public sealed class COMAddIn(string progId)
{
    public string ProgId { get; } = progId;
    public object? Object { get; set; }
}

/// <summary>Prints each sink callback as a JSON line (the pane side of the bridge).</summary>
public sealed class PrintingSink(object output)
{
    public static readonly JsonSerializerOptions Relaxed = new(JsonSerializerOptions.Default) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public Action<string>? Ended { get; set; }

    public void Chunk(string type, string requestId, string chunkJson) => Print("Chunk", type, requestId, chunkJson);
    public void Done(string type, string requestId) { Print("Done", type, requestId); Ended?.Invoke(requestId); }
    public void Error(string type, string requestId, string message) { Print("Error", type, requestId, message); Ended?.Invoke(requestId); }
    public void Response(string responseJson) => Print("Response", responseJson);

    private void Print(string name, params string[] args)
    {
        var line = new JsonObject { ["sink"] = name, ["args"] = new JsonArray(args.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray()) };
        lock (output) Console.WriteLine(line.ToJsonString(Relaxed));
    }
}
