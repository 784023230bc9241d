/*
 * Tests the Connect add-in's request messages through ConnectSession. These cover crash reporting
 * and logging set up at connection, the sync messages that draw and edit shapes on the slide,
 * subgraph frames, and diagram settings along with error replies. Each test opens its own session;
 * all but the first use Offline settings, with every address empty.
 */
using System.Text.Json.Nodes;
using Flowcharts;
using NetOffice.OfficeApi.Enums;
using OfficePlatform.Implementation.NetOffice.Diagnostics;
using Serilog;
using Torsavan.Tests.ProductCoreObservability;
using Xunit;

namespace Torsavan.Tests.FlowchartsStart;

/// <summary>
/// Joins the SentrySdk collection, since SentryBootstrap's state is static and shared with other
/// tests.
/// </summary>
[Collection("SentrySdk")]
public class ConnectTests
{
    private static readonly Settings Offline = new("", "", "");

    [Fact]
    public async Task Connection_sets_the_add_in_object_and_reports_crashes_until_disconnection()
    {
        // The local Sentry receiver supplies a DSN whose events the test can read back.
        await using var sentry = new StandInSentry();
        var session = new ConnectSession(new Settings("", "", sentry.Dsn));
        Assert.Same(session.Connect, session.Instance.Object);
        Assert.True(SentryBootstrap.Initialized);
        // Once connected, a real logger replaces Serilog's Logger.None.
        Assert.NotSame(Serilog.Core.Logger.None, Log.Logger);

        // The user set through observabilityUser is read back, and it must also be attached to the
        // crash event sent later.
        session.Request("observabilityUser", new JsonObject { ["id"] = "u-7", ["email"] = "ann@example.com" });
        Assert.Equal("u-7", (string?)session.Request("getObservabilityUser")["payload"]!["id"]);
        SentryBootstrap.Report(new InvalidOperationException("slide went away"));
        // Disconnecting shuts reporting down, so Initialized turns false, yet the event reported
        // just before must still arrive.
        session.Dispose();
        Assert.False(SentryBootstrap.Initialized);

        // Waits until at least one event item has reached the receiver.
        var items = await sentry.ItemsAsync(all => all.OfType("event").Any());
        var sent = items.OfType("event").Single()["payload"]!;
        Assert.Contains("slide went away", sent.ToJsonString());
        Assert.Equal("u-7", (string?)sent["user"]!["id"]);
    }

    [Fact]
    public void Pane_messages_draw_move_restyle_and_delete_shapes_on_the_slide()
    {
        using var session = new ConnectSession(Offline);
        var created = session.Request("syncCreateShape", JsonNode.Parse(
            """{"id":"torsavan_1_1","shapeType":"Decision","label":"Ok?","x":100,"y":50,"width":120,"height":80}"""));
        Assert.Equal(true, (bool?)created["payload"]!["success"]);
        session.Request("syncCreateConnector", JsonNode.Parse(
            """{"name":"c1","points":[{"x":160,"y":130},{"x":160,"y":200}],"lineWeight":1,"startArrowType":0,"endArrowType":4}"""));
        session.Request("syncCreateLabel", JsonNode.Parse("""{"name":"c1-label","x":170,"y":150,"width":40,"height":20,"text":"yes"}"""));
        // The unknown id gone is skipped, so moved reports 1.
        var moved = session.Request("syncMoveShapes", JsonNode.Parse("""{"moves":[{"id":"torsavan_1_1","x":300,"y":60},{"id":"gone","x":0,"y":0}]}"""));
        session.Request("syncUpdateShapeLabel", JsonNode.Parse("""{"id":"torsavan_1_1","text":"Approved?"}"""));
        session.Request("syncUpdateStyle", JsonNode.Parse("""{"id":"torsavan_1_1","style":{"fillColorBgr":255}}"""));
        session.Request("syncDeleteLabel", JsonNode.Parse("""{"id":"c1-label"}"""));

        Assert.Equal(1, (int?)moved["payload"]!["moved"]);
        var shapes = session.Slide.Shapes;
        // After the label is deleted, two shapes remain: the decision and connector c1.
        Assert.Equal(2, shapes.Count);
        var decision = shapes[1];
        // Decision is drawn as a diamond, moved to Left 300 and relabelled.
        Assert.Equal((MsoAutoShapeType.msoShapeDiamond, 300f, "Approved?"),
            (decision.AutoShapeType, decision.Left, decision.TextFrame.TextRange.Text));
        // fillColorBgr 255 reads back as RGB 255.
        Assert.Equal(255, decision.Fill.ForeColor.RGB);
        Assert.Equal("c1", shapes[2].Name);
        // The first slide's id is 256; the inserted blank slide gets 257 and becomes the active,
        // empty slide.
        Assert.Equal(256, (int?)session.Request("getActiveSlideId")["payload"]!["slideId"]);
        var inserted = session.Request("aiInsertBlankSlide");
        Assert.Equal(257, (int?)inserted["payload"]!["slideId"]);
        Assert.Equal(0, session.Slide.Shapes.Count);
    }

    [Fact]
    public void A_subgraph_is_framed_like_a_lane_and_deleted_by_its_id()
    {
        using var session = new ConnectSession(Offline);
        var created = session.Request("syncCreateSubgraph", JsonNode.Parse(
            """{"id":"g1","label":"Billing","x":40,"y":30,"width":300,"height":200}"""));
        Assert.Equal((true, "g1"), ((bool?)created["payload"]!["success"], (string?)created["payload"]!["id"]));
        var frame = session.Slide.Shapes[1];
        // The frame takes the subgraph id as its shape name, which is how syncDeleteShape finds it
        // later.
        Assert.Equal(("g1", 40f, 30f, 300f, 200f, "Billing"),
            (frame.Name, frame.Left, frame.Top, frame.Width, frame.Height, frame.TextFrame.TextRange.Text));
        // The frame has no fill and a 0x808080 outline.
        Assert.Equal((MsoTriState.msoFalse, 0x808080), (frame.Fill.Visible, frame.Line.ForeColor.RGB));
        // g2, sent with only an id and a position, gets an error reply.
        Assert.NotNull(session.Request("syncCreateSubgraph", JsonNode.Parse("""{"id":"g2","x":0,"y":0}"""))["error"]);

        session.Request("syncDeleteShape", JsonNode.Parse("""{"id":"g1"}"""));
        Assert.Equal(0, session.Slide.Shapes.Count);
    }

    [Fact]
    public void Diagram_settings_are_stored_on_the_slide_and_bad_payloads_get_an_error_frame()
    {
        using var session = new ConnectSession(Offline);
        // Before any set, the slide reports topDown.
        Assert.Equal("topDown", (string?)session.Request("getDiagramSettings")["payload"]!["layoutDirection"]);

        session.Request("setDiagramSettings", JsonNode.Parse("""{"layoutDirection":"leftToRight","diagramType":"process"}"""));
        var read = session.Request("getDiagramSettings")["payload"]!;
        Assert.Equal(("leftToRight", "process"), ((string?)read["layoutDirection"], (string?)read["diagramType"]));

        // A JSON array where an object is expected produces an error reply instead of an
        // exception.
        Assert.NotNull(session.Request("setDiagramSettings", new JsonArray(1, 2))["error"]);
        // surveyEvent's error names the message type, while an unknown type's error contains
        // Unknown.
        Assert.Contains("surveyEvent", (string?)session.Request("surveyEvent", new JsonObject())["error"]);
        Assert.Contains("Unknown", (string?)session.Request("noSuchMessage")["error"]);
        // IsBridgeStream separates one-reply requests from streamed AI turns.
        Assert.False(session.Connect.IsBridgeStream("getDiagramSettings"));
        Assert.True(session.Connect.IsBridgeStream("aiGenerateMermaidStream"));
    }
}
