/*
 * Carries out the pane's slide messages on the active slide, most through the ISlideService layer
 * and slide insertion and slide ids through the NetOffice Application directly. TryHandle maps a
 * message type to a handler that reads the JSON payload into a request, draws or changes shapes,
 * and answers with a JSON result. Shapes are found again by the Name returned when they were
 * created, so later move, style, label and delete messages depend on the pane keeping those names.
 * Diagram settings live in one slide tag as serializer JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Flowcharts.Core.Bridge;
using Flowcharts.Core.Models;
using Flowcharts.Core.Utils;
using NetOffice.PowerPointApi;
using NetOffice.PowerPointApi.Enums;
using OfficePlatform.Contracts;
using OfficePlatform.Contracts.Enums;
using OfficePlatform.Contracts.Specs;
using OfficePlatform.Contracts.ValueObjects;

namespace Flowcharts;

/// <summary>
/// The pane's slide messages (sync*, slide ids, diagram settings), carried out on the active slide
/// through the Office layer (014).
/// </summary>
internal sealed class SlideCommands(ISlideService slides, Application application)
{
    /// <summary>Slide tag that holds the diagram settings JSON.</summary>
    internal const string DiagramSettingsKey = "FLOWCHARTS_DIAGRAM_SETTINGS";

    /// <summary>
    /// Default colour for created shapes' lines and text, and the fallback when a shape has no line
    /// or font to start from.
    /// </summary>
    private static readonly OfficeColor Black = new(0, 0, 0);

    /// <summary>
    /// Computed on every read, so each use asks the service for whichever slide is active at that
    /// moment; MoveShapes keeps it in a local so one request works on one slide.
    /// </summary>
    public ISlide Active => slides.ForActiveSlide();

    /// <summary>
    /// Reads the slide shown in the active window rather than going through ISlideService, and
    /// answers its SlideID, which stays the same when slides are reordered, unlike the index.
    /// </summary>
    public int ActiveSlideId() => ((NetOffice.PowerPointApi.Slide)application.ActiveWindow.View.Slide).SlideID;

    public int InsertBlankSlide()
    {
        var presentation = application.ActivePresentation;
        // The new slide goes straight after the active one: with slide 3 active it is added at 4
        // and the old slide 4 becomes 5.
        var index = Active.SlideIndex + 1;
        var slide = presentation.Slides.Add(index, PpSlideLayout.ppLayoutBlank);
        // Showing the new slide makes it the active one, so later calls through Active act on it.
        application.ActiveWindow.View.GotoSlide(index);
        return slide.SlideID;
    }

    public JsonNode GetDiagramSettings()
    {
        // The tag's raw value, possibly absent, goes through the migration's Decide with null as
        // its second argument; only the Settings it picks are used, and they are serialized again,
        // so the pane gets the serializer's form rather than the stored text.
        var read = FlowchartDiagramSettingsMigration.Decide(Active.GetProperty(DiagramSettingsKey), null);
        return JsonNode.Parse(FlowchartDiagramSettingsSerializer.Serialize(read.Settings))!;
    }

    public void SetDiagramSettings(JsonNode? payload)
    {
        // A null payload or JSON that TryDeserialize rejects throws before the tag is touched;
        // storing the serializer's output means the tag never holds the pane's raw JSON.
        var settings = FlowchartDiagramSettingsSerializer.TryDeserialize(payload?.ToJsonString())
                       ?? throw new JsonException("setDiagramSettings: malformed diagram settings");
        Active.SetProperty(DiagramSettingsKey, FlowchartDiagramSettingsSerializer.Serialize(settings));
    }

    public bool TryHandle(string type, JsonNode? payload, out JsonNode? answer)
    {
        // An unknown type yields null, so TryHandle returns false for the caller to try elsewhere;
        // a handler that throws (missing payload or id, unknown shape name) is not caught here.
        answer = type switch
        {
            "syncCreateShape" => CreateShape(Read<ShapeCreateRequest>(payload)),
            "syncCreateSubgraph" => CreateSubgraph(Read<SubgraphCreateRequest>(payload)),
            "syncCreateConnector" => CreateConnector(Read<ConnectorCreateRequest>(payload)),
            "syncCreateLabel" => CreateLabel(Read<ConnectorLabelCreateRequest>(payload)),
            "syncMoveShapes" => MoveShapes(Read<SyncMoveShapesRequest>(payload)),
            "syncUpdateStyle" => UpdateStyle(payload),
            "syncUpdateShapeLabel" => UpdateLabel(payload),
            "syncDeleteShape" or "syncDeleteConnector" or "syncDeleteLabel" =>
                new JsonObject { ["success"] = Active.Delete(Id(payload)) },
            _ => null,
        };
        // Every handled type produces a non-null node, so true means the type was recognised.
        return answer is not null;
    }

    /// <summary>
    /// A JSON null payload deserializes to null and throws with the request type's name.
    /// </summary>
    private static T Read<T>(JsonNode? payload) =>
        payload.Deserialize<T>(Connect.Json) ?? throw new JsonException($"{typeof(T).Name} payload missing");

    /// <summary>
    /// Both a null payload and an absent id throw JsonException.
    /// </summary>
    private static string Id(JsonNode? payload) =>
        (string?)payload?["id"] ?? throw new JsonException("payload.id missing");

    private JsonNode CreateShape(ShapeCreateRequest request)
    {
        // An unmapped shape type does not throw: it answers Success false with the request's id
        // and draws nothing.
        var kind = AutoShapeFor(request.ShapeType);
        // On success the answered Id is the new shape's Name, which later messages pass to
        // FindByName.
        var result = kind is null
            ? new ShapeCreateResult { Success = false, Id = request.Id, Error = $"{request.ShapeType} has no Office shape" }
            : new ShapeCreateResult
            {
                Success = true,
                Id = Active.AddAutoShape(new AutoShapeSpec(request.Id, kind.Value,
                    new ShapeGeometry(request.X, request.Y, request.Width, request.Height),
                    line: new LineSpec(Black),
                    text: new TextSpec(request.Label, new FontSpec("Calibri", 12f, Black),
                        TextAlignment.Center, verticalAnchor: VerticalAnchor.Middle))).Name,
            };
        return JsonSerializer.SerializeToNode(result, Connect.Json)!;
    }

    /// <summary>A subgraph's frame, drawn as a drawn document's lane: no fill, a grey line, the label.</summary>
    private JsonNode CreateSubgraph(SubgraphCreateRequest request)
    {
        // A rectangle with no fill and a grey line; unlike CreateShape it sets no vertical text
        // anchor.
        var shape = Active.AddAutoShape(new AutoShapeSpec(request.Id, AutoShapeType.Rectangle,
            new ShapeGeometry(request.X, request.Y, request.Width, request.Height), FillSpec.None(), new LineSpec(Connect.Gray),
            new TextSpec(request.Label, new FontSpec("Calibri", 12f, Black), TextAlignment.Center)));
        return JsonSerializer.SerializeToNode(new SubgraphCreateResult { Success = true, Id = shape.Name }, Connect.Json)!;
    }

    private JsonNode CreateConnector(ConnectorCreateRequest request)
    {
        // A missing colour gives black; a given one is read as an OLE colour value.
        var color = request.ColorRgb is { } rgb ? OfficeColor.FromOleColor(rgb) : Black;
        var line = new LineSpec(color, request.LineWeight, DashStyle.Solid,
            Arrow(request.StartArrowType), Arrow(request.EndArrowType));
        // Points keep the request's order and become one polyline, so the connector is straight
        // segments through them; its name comes from request.Name, not an Id.
        var points = request.Points.Select(p => (p.X, p.Y)).ToList();
        var shape = Active.AddPolyline(new PolylineSpec(request.Name, points, line, request.AlternativeText));
        return new JsonObject { ["success"] = true, ["id"] = shape.Name };
    }

    private JsonNode CreateLabel(ConnectorLabelCreateRequest request)
    {
        // Connector labels use 10pt text against 12pt for shapes.
        var shape = Active.AddTextBox(new TextBoxSpec(request.Name,
            new ShapeGeometry(request.X, request.Y, request.Width, request.Height),
            new TextSpec(request.Text, new FontSpec("Calibri", 10f, Black), TextAlignment.Center)));
        return new JsonObject { ["success"] = true, ["id"] = shape.Name };
    }

    private JsonNode MoveShapes(SyncMoveShapesRequest request)
    {
        var slide = Active;
        // Shapes not found are skipped without error; Success is true only when every move found
        // its shape: three moves with one unknown id give Moved 2 and Success false.
        var moved = 0;
        foreach (var move in request.Moves)
        {
            var shape = slide.FindByName(move.Id);
            if (shape is null) continue;
            shape.SetPosition(move.X, move.Y);
            moved++;
        }

        return JsonSerializer.SerializeToNode(
            new SyncMoveShapesResult { Success = moved == request.Moves.Count, Moved = moved }, Connect.Json)!;
    }

    /// <summary>syncUpdateStyle: <c>{id, style: FlowchartShapeStyleUpdate}</c>; BGR colours as Office keeps them.</summary>
    private JsonNode UpdateStyle(JsonNode? payload)
    {
        // An unknown shape throws here, before the style is read.
        var shape = Find(Id(payload));
        // payload cannot be null here because Id has already thrown for that case.
        var style = Read<FlowchartShapeStyleUpdate>(payload!["style"]);
        // A fill transparency sent without a fill colour is ignored.
        if (style.FillColorBgr is { } fill)
            shape.ApplyFill(FillSpec.Solid(OfficeColor.FromOleColor(fill)).WithTransparency(style.FillTransparency));
        if (style.LineColorBgr is not null || style.LineWeightPt is not null)
        {
            // The current line is the starting point, so changing only the weight keeps the
            // existing colour; a shape without a line starts from a black one.
            var line = shape.ReadLine() ?? new LineSpec(Black);
            if (style.LineColorBgr is { } lineColor) line = line.WithColor(OfficeColor.FromOleColor(lineColor));
            if (style.LineWeightPt is { } weight) line = line.WithWeight(weight);
            shape.ApplyLine(line);
        }

        // Font changes are applied only to shapes that already have text; on a textless shape they
        // are dropped while the answer still reports success.
        var text = shape.ReadText();
        if (text is not null)
        {
            // A text without a font starts from Calibri 12pt black before the requested changes.
            var font = text.Font ?? new FontSpec("Calibri", 12f, Black);
            if (style.FontName is { } name) font = font.WithFamily(name);
            if (style.FontSizePt is { } size) font = font.WithSize(size);
            if (style.FontColorBgr is { } fontColor) font = font.WithColor(OfficeColor.FromOleColor(fontColor));
            if (style.Bold is { } bold) font = font.WithBold(bold);
            if (style.Italic is { } italic) font = font.WithItalic(italic);
            if (style.Underline is { } underline) font = font.WithUnderline(underline);
            shape.ApplyText(text.WithFont(font));
        }

        // Success is fixed once the shape was found; the individual changes are not checked.
        return new JsonObject { ["success"] = true };
    }

    /// <summary>syncUpdateShapeLabel: <c>{id, text}</c>.</summary>
    private JsonNode UpdateLabel(JsonNode? payload)
    {
        var shape = Find(Id(payload));
        // An absent text clears the label to an empty string.
        var content = (string?)payload!["text"] ?? "";
        // Existing text keeps its font and alignment and only the content changes; a shape without
        // text gets Calibri 12pt centred.
        var text = shape.ReadText() ?? new TextSpec(content, new FontSpec("Calibri", 12f, Black), TextAlignment.Center);
        shape.ApplyText(text.WithContent(content));
        return new JsonObject { ["success"] = true };
    }

    /// <summary>
    /// Names are those answered by the create handlers; an unknown one throws rather than answering
    /// success false.
    /// </summary>
    private IShape Find(string name) =>
        Active.FindByName(name) ?? throw new KeyNotFoundException($"No shape named '{name}' on the slide.");

    /// <summary>Visio-style arrow codes of ConnectorCreateRequest: 0 none, 1 open, 4 filled, 5/8 circle.</summary>
    private static ArrowSpec Arrow(int code) => code switch
    {
        0 => ArrowSpec.None,
        1 => new ArrowSpec(ArrowStyle.Open),
        5 or 8 => new ArrowSpec(ArrowStyle.Oval),
        _ => ArrowSpec.Triangle,
    };

    /// <summary>The Office auto shape of a flowchart shape; null where the Office layer has none.</summary>
    internal static AutoShapeType? AutoShapeFor(FlowchartShapeType type) => type switch
    {
        FlowchartShapeType.Process => AutoShapeType.Rectangle,
        FlowchartShapeType.Decision => AutoShapeType.Diamond,
        FlowchartShapeType.Terminator => AutoShapeType.FlowchartTerminator,
        FlowchartShapeType.Document => AutoShapeType.FlowchartDocument,
        FlowchartShapeType.Data => AutoShapeType.Parallelogram,
        FlowchartShapeType.AlternateProcess => AutoShapeType.RoundedRectangle,
        FlowchartShapeType.PredefinedProcess => AutoShapeType.FlowchartPredefinedProcess,
        FlowchartShapeType.ManualInput => AutoShapeType.FlowchartManualInput,
        FlowchartShapeType.ManualOperation => AutoShapeType.FlowchartManualOperation,
        FlowchartShapeType.Connector => AutoShapeType.FlowchartConnector,
        FlowchartShapeType.OffpageConnector => AutoShapeType.FlowchartOffpageConnector,
        FlowchartShapeType.InternalStorage => AutoShapeType.FlowchartInternalStorage,
        FlowchartShapeType.MagneticDisk => AutoShapeType.FlowchartMagneticDisk,
        FlowchartShapeType.StoredData => AutoShapeType.FlowchartStoredData,
        FlowchartShapeType.Display => AutoShapeType.FlowchartDisplay,
        FlowchartShapeType.Preparation => AutoShapeType.FlowchartPreparation,
        _ => null,
    };
}
