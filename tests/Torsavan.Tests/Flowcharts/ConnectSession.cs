/*
 * Builds one add-in session on the NetOffice PowerPoint Application: a presentation with one blank
 * slide, a Connect made from the given Settings, and OnConnection called with an AddIn holder.
 * Request sends one bridge message with a fresh id to the shared Pane sink and returns the
 * matching response, and Dispose calls OnDisconnection. Sink records responses and stream frames
 * in concurrent queues and completes Ended on Done or Error.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Flowcharts;
using NetOffice.PowerPointApi;
using NetOffice.PowerPointApi.Enums;

namespace Torsavan.Tests.FlowchartsStart;

/// <summary>A Connect loaded into the stand-in PowerPoint with one blank slide, and what its sink received.</summary>
internal sealed class ConnectSession : IDisposable
{
    public readonly Application Application = new();
    public readonly Connect Connect;
    public readonly AddIn Instance = new();
    public readonly Sink Pane = new();

    public ConnectSession(Settings settings)
    {
        // The presentation and blank slide are added before connecting, so the add-in starts with
        // a slide to draw on.
        Application.Presentations.Add().Slides.Add(1, PpSlideLayout.ppLayoutBlank);
        Connect = new Connect(settings);
        Array custom = Array.Empty<object>();
        // Mode 1 and the AddIn holder go to OnConnection; ConnectTests checks that Connect stores
        // itself in Instance.Object.
        Connect.OnConnection(Application, 1, Instance, ref custom);
    }

    public Slide Slide => (Slide)Application.ActiveWindow.View.Slide;

    /// <summary>Sends a request and returns its response envelope.</summary>
    public JsonObject Request(string type, JsonNode? payload = null)
    {
        // A new GUID per call keeps the responses of repeated requests apart.
        var id = Guid.NewGuid().ToString("N");
        Connect.HandleBridgeRequest(new JsonObject { ["type"] = type, ["id"] = id, ["payload"] = payload }.ToJsonString(), Pane);
        // Last picks this request's response from a queue that holds every earlier one, and throws
        // InvalidOperationException if the request got no reply.
        return Pane.Responses.Select(r => JsonNode.Parse(r)!.AsObject()).Last(r => (string?)r["id"] == id);
    }

    public void Dispose()
    {
        Array custom = Array.Empty<object>();
        Connect.OnDisconnection(1, ref custom);
    }

    public sealed class AddIn
    {
        public object? Object { get; set; }
    }

    /// <summary>The pane side: records every callback the add-in makes.</summary>
    public class Sink
    {
        public readonly ConcurrentQueue<string> Responses = new();
        public readonly ConcurrentQueue<(string Kind, string Id, string? Json)> Frames = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from running on the add-in's
        /// callback thread when the stream ends.
        /// </summary>
        public readonly TaskCompletionSource Ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Response(string json) => Responses.Enqueue(json);
        /// <summary>
        /// The stream type is dropped; frames keep only their kind, id and body.
        /// </summary>
        public void Chunk(string type, string id, string json) => Frames.Enqueue(("chunk", id, json));
        /// <summary>
        /// TrySetResult lets a second terminal callback arrive without throwing.
        /// </summary>
        public void Done(string type, string id) { Frames.Enqueue(("done", id, null)); Ended.TrySetResult(); }
        public void Error(string type, string id, string message) { Frames.Enqueue(("error", id, message)); Ended.TrySetResult(); }
    }
}
