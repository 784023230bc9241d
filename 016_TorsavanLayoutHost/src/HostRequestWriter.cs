/*
 * Turns a host chart into two outputs for the layout solver: a compact JSON request string and a
 * SizeAndMeasurementInput that holds one record per sized or measured carrier. The request side
 * walks nodes, edges, lanes, obstacles, the optional ordering and the optional current geometry,
 * and reuses small builders for text, icons and rectangles. The records side fixes one size per
 * node kind from the floors and picks one measurement basis and convention for the whole chart.
 * Every record is then tagged with that basis and convention.
 */
using System.Text.Json.Nodes;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Host;

/// <summary>
/// Writes a host chart as the solve request document together with the
/// SizeAndMeasurementInput records that describe its measured texts.
/// </summary>
public static class HostRequestWriter
{
    /// <summary>
    /// Stamped on the records container only; the JSON request never carries it.
    /// </summary>
    public const string GeometryConvention = "torsavan-host/slide-frame-binary32/1";
    /// <summary>
    /// Written into every text object in the request and every text record, so both outputs always
    /// agree on alignment.
    /// </summary>
    public const string Alignment = "Centre";
    /// <summary>
    /// Every node in the request and every text record carries this wrap value; no other wrap mode
    /// is ever written.
    /// </summary>
    public const string NoWrap = "NoWrap";

    public static (string RequestJson, SizeAndMeasurementInput Records) Write(HostChart chart)
    {
        // A null chart throws here, before either builder dereferences it, so no partial output is
        // produced.
        ArgumentNullException.ThrowIfNull(chart);
        return (RequestJson(chart), Records(chart));
    }

    private static string RequestJson(HostChart chart)
    {
        var nodes = new JsonArray();
        foreach (var n in chart.Nodes)
        {
            // Optional node parts (text, loose position, icon, box) are added only when present,
            // so their keys are left out rather than set to null; sizePolicy and its floor are
            // always written.
            var o = new JsonObject
            {
                ["id"] = n.Id, ["kind"] = n.Kind, ["laneId"] = n.LaneId, ["wrap"] = NoWrap,
            };
            if (n.Text is { } t) o["text"] = Text(t);
            o["sizePolicy"] = new JsonObject
            {
                // UserMinimum is floor-only, never the converged size.
                ["kind"] = n.SizeOrigin == HostSizeOrigin.UserMinimum ? "userMinimum" : "sizeHint",
                ["floor"] = new JsonObject { ["width"] = n.FloorWidth, ["height"] = n.FloorHeight },
            };
            if (n.LooseTopLeft is { } p) o["loose"] = new JsonObject
            { ["authoredTopLeft"] = new JsonObject { ["x"] = p.X, ["y"] = p.Y } };
            if (n.Icon is { } icon) o["icon"] = Icon(icon);
            if (n.Box is { } b) o["box"] = Rect(b);
            nodes.Add(o);
        }
        var edges = new JsonArray();
        foreach (var e in chart.Edges)
        {
            // Unlike nodes, every edge always has a label key, which holds JSON null when the edge
            // has no label; direction is always the fixed value Forward.
            edges.Add(new JsonObject
            {
                ["id"] = e.Id, ["from"] = e.From, ["to"] = e.To, ["direction"] = "Forward",
                ["label"] = e.Label is { } t ? Text(t) : null,
            });
        }
        var lanes = new JsonArray();
        foreach (var l in chart.Lanes)
        {
            // The three header keys follow Header: with no header, all three are written as JSON
            // null even though HeaderSide and HeaderBandPt still hold values.
            lanes.Add(new JsonObject
            {
                ["id"] = l.Id, ["label"] = l.Label, ["authoredOrder"] = l.Order,
                ["orientation"] = l.Orientation.ToString(),
                ["headerText"] = l.Header is { } t ? Text(t) : null,
                ["headerSide"] = l.Header is null ? null : l.HeaderSide.ToString(),
                ["headerBandPt"] = l.Header is null ? null : (JsonNode)l.HeaderBandPt,
            });
        }
        var obstacles = new JsonArray();
        foreach (var ob in chart.Obstacles)
        {
            var o = new JsonObject { ["id"] = ob.Id, ["bounds"] = Rect(ob.Bounds) };
            // An obstacle gets a placeholder object only when it has a placeholder kind; hasText
            // travels inside that object.
            if (ob.Placeholder is { } ph)
                o["placeholder"] = new JsonObject
                { ["kind"] = ph.ToString(), ["hasText"] = ob.PlaceholderHasText };
            obstacles.Add(o);
        }
        // pins and pinTransitions are always sent as empty arrays; the canvas, direction and
        // floorPt come straight from the chart.
        var intent = new JsonObject
        {
            ["nodes"] = nodes, ["lanes"] = lanes, ["edges"] = edges,
            ["pins"] = new JsonArray(), ["pinTransitions"] = new JsonArray(),
            ["obstacles"] = obstacles, ["direction"] = chart.Direction.ToString(),
            ["canvas"] = new JsonObject
            {
                ["slideSize"] = new JsonObject
                { ["width"] = chart.SlideWidth, ["height"] = chart.SlideHeight },
                ["innerRect"] = Rect(chart.InnerRect),
            },
            ["floorPt"] = chart.FloorPt,
        };
        // A null or empty ordering list leaves the ordering key out entirely instead of sending an
        // empty array.
        if (chart.Ordering is { Count: > 0 } ord)
            intent["ordering"] = new JsonArray(ord.Select(o => (JsonNode)new JsonObject
            {
                ["target"] = o.Target, ["relation"] = o.Relation, ["anchor"] = o.Anchor,
                ["weight"] = o.Weight,
            }).ToArray());
        var root = new JsonObject { ["intent"] = intent };
        // The references block, and with it currentGeometry, exists only when the chart has
        // current geometry.
        if (chart.Current is { } g)
            root["references"] = new JsonObject { ["currentGeometry"] = CurrentGeometry(g) };
        return root.ToJsonString();
    }

    /// <summary>
    /// Mirrors the host's existing drawing: node boxes, lane bounds, route polylines and label
    /// boxes keyed by id, with font sizes, line counts and header bands added only when they are
    /// known.
    /// </summary>
    private static JsonObject CurrentGeometry(HostCurrentGeometry g)
    {
        var nodes = new JsonArray();
        foreach (var n in g.Nodes)
        {
            var o = new JsonObject { ["nodeId"] = n.Id, ["box"] = Rect(n.Box) };
            if (n.FontPt is { } f) o["fontPt"] = f;
            if (n.LineCount is { } lc) o["lineCount"] = lc;
            nodes.Add(o);
        }
        var lanes = new JsonArray();
        foreach (var l in g.Lanes)
        {
            var o = new JsonObject { ["laneId"] = l.Id, ["bounds"] = Rect(l.Bounds) };
            if (l.HeaderBand is { } hb) o["headerBand"] = Rect(hb);
            if (l.HeaderFontPt is { } hf) o["headerFontPt"] = hf;
            lanes.Add(o);
        }
        var routes = new JsonArray();
        // Route points keep the host's order, and each endpoint is written as a node id plus the
        // side's enum name.
        foreach (var r in g.Routes)
            routes.Add(new JsonObject
            {
                ["edgeId"] = r.EdgeId,
                ["from"] = new JsonObject { ["nodeId"] = r.From.NodeId, ["side"] = r.From.Side.ToString() },
                ["to"] = new JsonObject { ["nodeId"] = r.To.NodeId, ["side"] = r.To.Side.ToString() },
                ["points"] = new JsonArray(r.Points
                    .Select(p => (JsonNode)new JsonObject { ["x"] = p.X, ["y"] = p.Y }).ToArray()),
            });
        var labels = new JsonArray();
        foreach (var lb in g.Labels)
        {
            var o = new JsonObject { ["edgeId"] = lb.EdgeId, ["box"] = Rect(lb.Box) };
            if (lb.FontPt is { } f) o["fontPt"] = f;
            labels.Add(o);
        }
        return new JsonObject
        {
            ["nodes"] = nodes, ["lanes"] = lanes, ["routes"] = routes, ["labels"] = labels,
            ["slideSize"] = new JsonObject
            { ["width"] = g.SlideWidth, ["height"] = g.SlideHeight },
        };
    }

    /// <summary>
    /// Shared by node text, edge labels and lane headers; the alignment comes from the Centre
    /// constant rather than from the host text.
    /// </summary>
    private static JsonObject Text(HostText t) => new()
    {
        ["text"] = t.Text,
        ["font"] = new JsonObject { ["family"] = t.Font.Family, ["sizePt"] = t.Font.SizePt },
        ["style"] = new JsonObject
        { ["bold"] = t.Font.Bold, ["italic"] = t.Font.Italic, ["alignment"] = Alignment },
    };

    /// <summary>The host's two sizing variants as one object; exactly one of
    /// fontRatio/fixedPt is present.</summary>
    private static JsonObject Icon(HostIcon icon)
    {
        // A set FixedPt takes precedence, so fontRatio and scale are dropped even if they hold
        // values.
        JsonObject size = icon.Size.FixedPt is { } fixedPt
            ? new JsonObject { ["fixedPt"] = fixedPt }
            : new JsonObject { ["fontRatio"] = icon.Size.FontRatio, ["scale"] = icon.Size.Scale };
        // Any mode other than IconText is written as "iconOnly".
        var o = new JsonObject
        {
            ["mode"] = icon.Mode == HostIconMode.IconText ? "iconText" : "iconOnly",
        };
        // The enum name is lowercased, so a member named Top would be written as top; with no
        // position the key is left out.
        if (icon.Position is { } position) o["position"] = position.ToString().ToLowerInvariant();
        o["size"] = size;
        o["gapPt"] = icon.GapPt;
        // fontPt is written for iconOnly icons only.
        if (icon.Mode == HostIconMode.IconOnly) o["fontPt"] = icon.FontPt;
        return o;
    }

    private static JsonObject Rect(HostRect r) => new()
    {
        ["x"] = r.X, ["y"] = r.Y, ["width"] = r.Width, ["height"] = r.Height,
    };

    private static SizeAndMeasurementInput Records(HostChart chart)
    {
        // Each node is later looked up by its Kind, so all nodes of one kind receive the same
        // width and height pair.
        var floors = SizePolicy.Assign(chart.Nodes.Select(n =>
            (n.Kind, Dyadic.FromBinary32(n.FloorWidth), Dyadic.FromBinary32(n.FloorHeight))));
        // Upgrade only when the host attached rung tables; everything else keeps the current basis.
        var basis = LayoutHost.HasHostTextFit(chart)
            ? MeasurementBasis.HostTextFit : MeasurementBasis.Heuristic;
        // The convention chosen here is used by every record and by the container, so they cannot
        // disagree.
        var convention = basis == MeasurementBasis.HostTextFit
            ? "flowcharts-wpf-formattedtext/1" : chart.MeasurementConvention;
        var records = new List<CarrierRecordInput>();
        foreach (var n in chart.Nodes)
        {
            var (w, h) = floors[n.Kind];
            // A node without text still gets a record so that every node is sized; its measured
            // text is all zeros and its font size is the icon's FontPt, or 0 when there is no
            // icon.
            var r = n.Text is { } text
                ? Record(CarrierKind.Node, n.Id, text, convention, basis)
                : new CarrierRecordInput
                {
                    Kind = CarrierKind.Node, Id = n.Id, FontSizePt = n.Icon?.FontPt ?? 0,
                    Measured = new MeasuredText(0, 0, 0), MeasurementConvention = convention,
                    Basis = basis,
                };
            // The per-kind floor replaces the record's width and height, after conversion from
            // dyadic to binary32 through F32.
            records.Add(r with { Width = F32(w), Height = F32(h) });
        }
        // A label's box is its measured extent rounded up to the quarter point, the lattice node sizes
        // settle on: the layout centres a label on its place and draws it exact in binary32.
        foreach (var e in chart.Edges)
            if (e.Label is { } label)
                records.Add(Record(CarrierKind.EdgeLabel, e.Id, label, convention, basis)
                    with { Width = Quarter(label.Measured.Width), Height = Quarter(label.Measured.Height) });
        // Only lanes that have a header get a record, and its thickness is the header band width
        // rather than a measured size.
        foreach (var l in chart.Lanes)
            if (l.Header is { } header)
                records.Add(Record(CarrierKind.LaneHeader, l.Id, header, convention, basis)
                    with { Thickness = l.HeaderBandPt });
        // The size convention and validation profile are fixed strings; only the measurement
        // convention and the basis vary with the chart.
        return new SizeAndMeasurementInput
        {
            GeometryConvention = GeometryConvention, MeasurementConvention = convention,
            SizeConvention = "structural/one-size-per-kind-largest-floor-quarter-grid/1",
            ValidationProfile = "torsavan-scoring/domain-check/c3a-1", Basis = basis,
            Records = records,
        };
    }

    /// <summary>
    /// Builds the text record shared by nodes, labels and headers; the caller sets the size fields
    /// afterwards with a with expression.
    /// </summary>
    private static CarrierRecordInput Record(CarrierKind kind, string id, HostText t,
        string convention, MeasurementBasis basis) =>
        new()
        {
            Kind = kind, Id = id, Text = t.Text, FontFamily = t.Font.Family,
            FontSizePt = t.Font.SizePt, Bold = t.Font.Bold, Italic = t.Font.Italic,
            Alignment = Alignment, Wrap = NoWrap,
            Measured = new MeasuredText(t.Measured.Width, t.Measured.Height, t.Measured.LineCount),
            MeasurementConvention = convention, Basis = basis,
            // The rung table is attached only on the full basis; the current basis never receives it.
            Rungs = basis == MeasurementBasis.HostTextFit
                ? t.Rungs.Select(Rung).ToList() : null,
        };

    /// <summary>Host rung → RungMeasurementInput.</summary>
    private static RungMeasurementInput Rung(HostRung r) => new()
    {
        FontPt = r.FontPt,
        NoWrap = Fit(r.NoWrap),
        Lines = r.Lines.Select(Fit).ToList(),
    };

    /// <summary>
    /// A field-by-field copy of one host line fit, used for both the no-wrap fit and each wrapped
    /// line of a rung.
    /// </summary>
    private static LineFitInput Fit(HostLineFit f) => new()
    {
        Width = f.Width, LineCount = f.LineCount, LongestLine = f.LongestLine,
        BlockHeight = f.BlockHeight, BreaksWord = f.BreaksWord,
    };

    /// <summary>
    /// Converts the float to an exact dyadic, rounds it up to a multiple of 0.25 and converts back;
    /// for example 13.1 becomes 13.25. F32 computes Mantissa × 2^Exponent, so 53 × 2^-2 returns as
    /// 13.25.
    /// </summary>
    private static float Quarter(float v) => F32(SizePolicy.RoundUpToQuarter(Dyadic.FromBinary32(v)));

    /// <summary>Exact dyadic → the host's binary32 value.</summary>
    internal static float F32(Dyadic d) => (float)Math.ScaleB((double)d.Mantissa, d.Exponent);
}
