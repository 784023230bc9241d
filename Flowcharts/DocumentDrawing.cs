using Flowcharts.Core.Models;
using NetOffice.OfficeApi.Enums;
using OfficePlatform.Contracts.Enums;
using OfficePlatform.Contracts.Specs;
using OfficePlatform.Contracts.ValueObjects;
using Torsavan.Layout.Host;
using Torsavan.Product.Core.Ai.Models.Document;
using Torsavan.Product.Core.Connectors;

namespace Flowcharts;

public sealed partial class Connect
{
    /// <summary>Names of the shapes a drawn document puts on the slide: the prefix, then the document's id.</summary>
    internal const string DrawnPrefix = "flowchart:";

    /// <summary>Text is measured as the host's heuristic: half an em a character, one line.</summary>
    private const string MeasurementConvention = "flowcharts-heuristic/1";
    private const float FontPt = 12f;

    /// <summary>How the slide's document reached the slide after a turn.</summary>
    private sealed record Drawn(string Engine, bool Applied, string? Refusal, string? Reason);

    /// <summary>
    /// Lays the slide's document out with the layout engine (016's LayoutHost) and draws the result
    /// on the slide in place of the last drawing: nodes, routes, labels and lanes.
    /// </summary>
    private async Task<Drawn> DrawDocumentAsync(string slideId, CancellationToken cancellation)
    {
        var document = await _documents.GetAsync(slideId, cancellation);
        var slide = _slides.Active;
        if (document is null || document.Logical.Nodes.Count == 0)
        {
            slide.DeleteAllByPrefix(DrawnPrefix);
            return new Drawn("torsavan", true, null, null);
        }

        var size = slide.GetSlideSize();
        var result = LayoutHost.Run(ChartOf(document, size.Width, size.Height), cancellation);
        // A refused layout leaves the last drawing on the slide.
        if (!result.IsDrawn)
            return new Drawn("torsavan", false, result.Reason?.ToString() ?? result.Code, result.Detail);

        slide.DeleteAllByPrefix(DrawnPrefix);
        var drawing = result.Drawing!;
        var nodes = document.Logical.Nodes.ToDictionary(n => n.Id);
        foreach (var lane in drawing.Lanes)
            slide.AddAutoShape(new AutoShapeSpec(DrawnPrefix + lane.Id, AutoShapeType.Rectangle, Geometry(lane.Bounds),
                FillSpec.None(), new LineSpec(Gray), new TextSpec(document.Logical.Groups.FirstOrDefault(g => g.Id == lane.Id)?.Label ?? "",
                    new FontSpec("Calibri", lane.HeaderFontPt ?? FontPt, Black), TextAlignment.Center)));
        foreach (var node in drawing.Nodes)
        {
            var logical = nodes[node.Id];
            var type = Enum.TryParse<FlowchartShapeType>(logical.Kind, ignoreCase: true, out var t) ? t : FlowchartShapeType.Process;
            var fill = document.Overrides.Nodes.GetValueOrDefault(node.Id)?.Fill is { } f ? FillSpec.Solid(ColorOf(f)) : null;
            slide.AddAutoShape(new AutoShapeSpec(DrawnPrefix + node.Id, SlideCommands.AutoShapeFor(type) ?? AutoShapeType.Rectangle,
                Geometry(node.Box), fill, new LineSpec(Black), new TextSpec(logical.Label,
                    new FontSpec("Calibri", node.FontPt, Black), TextAlignment.Center, verticalAnchor: VerticalAnchor.Middle)));
        }
        foreach (var route in drawing.Routes)
        {
            var style = document.Overrides.Edges.GetValueOrDefault(route.EdgeId);
            slide.AddPolyline(new PolylineSpec(DrawnPrefix + route.EdgeId, route.Points.Select(p => (p.X, p.Y)).ToList(),
                new LineSpec(style?.Color is { } c ? ColorOf(c) : Black, 1f, style?.Style is { } d ? DashOf(d) : DashStyle.Solid,
                    ArrowSpec.None, style?.ArrowEnd is { } a ? new ArrowSpec(Enum.Parse<ArrowStyle>(a, ignoreCase: true)) : ArrowSpec.Triangle)));
        }
        var edgeLabels = document.Logical.Edges.ToDictionary(e => e.Id, e => e.Label ?? "");
        foreach (var label in drawing.Labels)
            slide.AddTextBox(new TextBoxSpec(DrawnPrefix + label.EdgeId + "-label", Geometry(label.Box),
                new TextSpec(edgeLabels[label.EdgeId], new FontSpec("Calibri", label.FontPt, Black), TextAlignment.Center)));
        return new Drawn("torsavan", true, null, null);
    }

    private static readonly OfficeColor Black = new(0, 0, 0);
    internal static readonly OfficeColor Gray = new(128, 128, 128);

    private static ShapeGeometry Geometry(HostRect r) => new(r.X, r.Y, r.Width, r.Height);

    /// <summary>
    /// A colour of the style registry: a <c>#RRGGBB</c> literal, or a theme colour name (dark1 ... accent6)
    /// read from the presentation's theme.
    /// </summary>
    private OfficeColor ColorOf(string value) => value.StartsWith('#')
        ? new OfficeColor(Convert.ToByte(value[1..3], 16), Convert.ToByte(value[3..5], 16), Convert.ToByte(value[5..7], 16))
        : OfficeColor.FromOleColor(_application.ActivePresentation.SlideMaster.Theme.ThemeColorScheme
            .Colors(Enum.Parse<MsoThemeColorSchemeIndex>("msoTheme" + value, ignoreCase: true)).RGB);

    /// <summary>A connector dash of the style registry as the Office layer's dash.</summary>
    private static DashStyle DashOf(string value) => Enum.Parse<ConnectorDashStyle>(value, ignoreCase: true) switch
    {
        ConnectorDashStyle.Dot or ConnectorDashStyle.RoundDot => DashStyle.Dot,
        ConnectorDashStyle.Dash or ConnectorDashStyle.LongDash => DashStyle.Dash,
        ConnectorDashStyle.DashDot or ConnectorDashStyle.LongDashDot => DashStyle.DashDot,
        ConnectorDashStyle.DashDotDot or ConnectorDashStyle.LongDashDotDot => DashStyle.DashDotDot,
        _ => DashStyle.Solid,
    };

    /// <summary>The layout engine's chart of a document: its nodes, edges and lanes, top down or left to right.</summary>
    internal static HostChart ChartOf(TorsavanDocument document, float slideWidth, float slideHeight)
    {
        static HostText Text(string text) =>
            new(text, new HostFont("Calibri", FontPt), new HostMeasure(Math.Max(1, text.Length) * FontPt / 2, FontPt * 1.2f, 1));
        var lanes = document.Logical.Groups.Select((g, i) =>
            new HostLane(g.Id, g.Label, i, HostLaneOrientation.Vertical, HostSide.Top, 24, Text(g.Label))).ToList();
        var nodes = document.Logical.Nodes.Select(n => new HostNode(n.Id, KindCode(n.Kind),
            lanes.Count > 0 ? n.GroupId ?? lanes[0].Id : null!, Text(n.Label), HostSizeOrigin.SizeHint, 72, 36)).ToList();
        var edges = document.Logical.Edges.Select(e =>
            new HostEdge(e.Id, e.From, e.To, string.IsNullOrEmpty(e.Label) ? null : Text(e.Label))).ToList();
        var direction = document.Overrides.Layout?.Direction == "LR" ? HostDirection.LeftRight : HostDirection.TopDown;
        var ordering = document.Overrides.Layout?.Constraints?.SelectMany(c =>
            c.Value.Select(o => new HostOrdering(c.Key, o.Relation, o.AnchorId, 1))).ToList();
        return new HostChart(direction, slideWidth, slideHeight, new HostRect(20, 20, slideWidth - 40, slideHeight - 40), 8,
            nodes, edges, lanes, [], MeasurementConvention, Ordering: ordering);
    }

    /// <summary>The layout engine's node kind code of a flowchart shape kind (the preset kind tables' codes).</summary>
    private static string KindCode(string kind) =>
        Enum.TryParse<FlowchartShapeType>(kind, ignoreCase: true, out var type) ? type switch
        {
            FlowchartShapeType.Decision => "2",
            FlowchartShapeType.Terminator => "3",
            FlowchartShapeType.Document => "4",
            FlowchartShapeType.Data => "5",
            FlowchartShapeType.Card => "6",
            FlowchartShapeType.AlternateProcess => "10",
            FlowchartShapeType.PredefinedProcess => "11",
            FlowchartShapeType.ManualInput => "12",
            FlowchartShapeType.ManualOperation => "13",
            FlowchartShapeType.Connector => "14",
            FlowchartShapeType.OffpageConnector => "15",
            FlowchartShapeType.InternalStorage => "16",
            FlowchartShapeType.MagneticDisk => "17",
            FlowchartShapeType.PunchedTape => "18",
            FlowchartShapeType.StoredData => "19",
            FlowchartShapeType.Display => "20",
            FlowchartShapeType.Delay => "21",
            FlowchartShapeType.SummingJunction => "22",
            FlowchartShapeType.Preparation => "23",
            _ => "1",
        } : "1";
}
