/*
 * Lays out a host chart and returns either a drawing in host types or a refusal that names the
 * stage that stopped it. Run writes the chart into request JSON and records, and uses ReadingsFor
 * to decide which readings to bind from what the chart carries. It then admits them into a context
 * and runs the structural search with a fixed budget. HasHostTextFit picks host-measured or
 * scripted text sizes for that search. A materialised result is mapped into host records, with
 * icons, margins and broken ordering read back out of the drawing's geometry JSON.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Search;
using Torsavan.Layout.Solver;
using EdgeId = Torsavan.Layout.Model.Identity.EdgeId;

namespace Torsavan.Layout.Host;

// The host embed: one small vocabulary over the layout core. It covers the readings a chart presents,
// the structural options for the search and the materialised drawing mapped into host types.

public static class LayoutHost
{
    /// <summary>
    /// Passed to StructuralLayout.Run as the search budget; run.Spent in the result reports how
    /// much of it was used.
    /// </summary>
    public const long Budget = 4_294_967_296L;                 // 2^32

    public const string OrderingReading = "ordering-constraints/1";
    /// <summary>
    /// Differs from HostSizedOptions only in supplying SyntheticSizes instead of HostSizes; every
    /// other option is identical.
    /// </summary>
    internal static readonly StructuralOptions ScriptedOptions = new StructuralOptions
    {
        Profile = "link-compact-lanes/5",
        SyntheticSizes = SyntheticScriptedNeedProvider.Text,
        RequireZeroImbalance = true,
        WithFarBranches = true,
        WithLaneBus = true,
    };
    /// <summary>
    /// Chosen by Run only when HasHostTextFit holds for the chart.
    /// </summary>
    internal static readonly StructuralOptions HostSizedOptions = new StructuralOptions
    {
        Profile = "link-compact-lanes/5",
        HostSizes = HostMeasuredNeedProvider.Text,
        RequireZeroImbalance = true,
        WithFarBranches = true,
        WithLaneBus = true,
    };

    // The canonical readings the host presents for a chart, in a fixed order: size-origin/1, slide-obstacles/1,
    // preset-kinds/2 and loose-bands/1 always. Then current-geometry/1, node-icons/1, ordering-constraints/1 and
    // node-boxes/1 follow, each only when the chart carries its substrate.
    public const string NodeIconsReading = "node-icons/1";
    public const string SizeOriginReading = "size-origin/1";
    public const string CurrentGeometryReading = "current-geometry/1";

    /// <summary>
    /// Concatenation keeps the order fixed, e.g. a chart with Current and Ordering but no icons or
    /// boxes yields six readings: the four fixed ones, then current-geometry/1, then
    /// ordering-constraints/1.
    /// </summary>
    public static IReadOnlyList<string> ReadingsFor(HostChart chart) =>
        new[] { SizeOriginReading, "slide-obstacles/1", "preset-kinds/2", "loose-bands/1" }
            .Concat(chart.Current is null ? Array.Empty<string>() : [CurrentGeometryReading])
            .Concat(HasIcons(chart) ? [NodeIconsReading] : Array.Empty<string>())
            .Concat(HasOrdering(chart) ? [OrderingReading] : Array.Empty<string>())
            .Concat(HasBoxes(chart) ? ["node-boxes/1"] : Array.Empty<string>())
            .ToList();

    // any node carries a Box — the substrate for node-boxes/1
    public static bool HasBoxes(HostChart chart) => chart.Nodes.Any(n => n.Box is not null);

    /// <summary>
    /// A null Ordering and an empty one both count as no ordering.
    /// </summary>
    public static bool HasOrdering(HostChart chart) =>
        chart.Ordering is { Count: > 0 };

    public static bool HasIcons(HostChart chart) =>
        chart.Nodes.Any(n => n.Icon is not null);

    // Does every text slot carry rungs? Then the host-measured sizes drive the search; otherwise the
    // scripted ones do.
    public static bool HasHostTextFit(HostChart chart)
    {
        // OfType<HostText> drops null node texts, edge labels and lane headers, so a slot without
        // text never blocks the host fit.
        var text = chart.Nodes.SelectMany(n => new[] { n.Text }).Concat(chart.Edges.Select(e => e.Label))
            .Concat(chart.Lanes.Select(l => l.Header)).OfType<HostText>().ToList();
        // A chart with no text at all falls back to scripted sizes, and so does one where even a
        // single text, say one edge label, has no rungs.
        return text.Count > 0 && text.All(t => t.Rungs is { Count: > 0 });
    }

    /// <summary>
    /// Lays out a chart: the request and records HostRequestWriter writes, admitted under the readings of
    /// ReadingsFor, searched under the structural policy with host-measured or scripted sizes. A drawing,
    /// or the refusal of the stage that stopped it; a run the token stopped is cut at the deadline.
    /// </summary>
    public static HostLayoutResult Run(HostChart chart, CancellationToken cancellation = default)
    {
        // Started before the request is written, so Elapsed covers the whole call, refusals
        // included.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var (requestJson, records) = HostRequestWriter.Write(chart);
        var readings = ReadingsFor(chart);
        // Yields null for any reading not presented, so Admit receives a binding only for readings
        // in the list, in the same order ReadingsFor uses.
        string Bound(string reading, string binding) => readings.Contains(reading) ? binding : null;
        var admitted = ContextAdmission.Admit(requestJson, records, DomainProfile.R8,
            Bound(SizeOriginReading, SizeOrigin.Binding), Bound("slide-obstacles/1", SlideObstacles.Binding),
            Bound("preset-kinds/2", PresetKinds.Binding), Bound("loose-bands/1", LooseBands.Binding),
            Bound(CurrentGeometryReading, CurrentGeometry.Binding), Bound(NodeIconsReading, NodeIcons.Binding),
            Bound(OrderingReading, OrderingConstraints.Binding), Bound("node-boxes/1", NodeBoxes.Binding));
        // An admission refusal reports zero spent budget and neither cut flag.
        if (!admitted.TryGetValue(out var context))
            return new HostLayoutResult(null, HostRefusalStage.Admission, admitted.Rejection.ToString(), admitted.Detail ?? "",
                false, false, 0, clock.Elapsed) { Reason = HostRefusals.OfAdmission(admitted.Rejection) };
        var run = StructuralLayout.Run(context, Budget, cancellation, LayoutPolicy.Structural,
            HasHostTextFit(chart) ? HostSizedOptions : ScriptedOptions);
        // A token stop does not by itself mean a refusal: a run stopped by the token can still
        // carry a drawing.
        var cut = run.StoppedByToken;
        // A drawing from a token-stopped run is returned with the first flag set to cut and the
        // second false.
        if (run.Materialized is { } drawn)
            return new HostLayoutResult(Drawing(drawn, run.UniformScale ?? ""), null, run.Outcome.ToString(), run.Detail,
                cut, false, run.Spent, clock.Elapsed);
        // With no drawing, a token stop is reported as the Deadline stage with the flags swapped:
        // the first is false and the second is cut. An outcome of Cancelled maps straight to the
        // Cancelled reason, while every other outcome goes through HostRefusals.OfSearch with the
        // scope outcome, the cut flag and whether the chart has obstacles.
        return new HostLayoutResult(null, cut ? HostRefusalStage.Deadline : HostRefusalStage.Search, run.Outcome.ToString(),
            run.Detail, false, cut, run.Spent, clock.Elapsed)
        {
            Reason = run.Outcome == StructuralSearchOutcome.Cancelled ? HostRefusalReason.Cancelled
                : HostRefusals.OfSearch(run.Outcome, run.Scope.Outcome, cut, chart.Obstacles.Count > 0),
            RefusedNodeId = run.Scope.NodeId,
        };
    }

    /// <summary>
    /// Icons and margins are looked up by node id, and a node absent from either map gets that
    /// map's default value.
    /// </summary>
    static HostDrawing Drawing(MaterializedDrawing m, string uniformScale)
    {
        var icons = Icons(m.GeometryJson);
        var margins = Margins(m.GeometryJson);
        return new HostDrawing(
            [.. m.Nodes.Select(n => new HostDrawnNode(n.Id.Value, Rect(n.Box), HostRequestWriter.F32(n.FontPt), n.LineCount,
                icons.GetValueOrDefault(n.Id.Value), margins.GetValueOrDefault(n.Id.Value)))],
            [.. m.Routes.Select(r => new HostDrawnRoute(r.Id.Value, r.From.Value, Side(r.FromSide), r.To.Value, Side(r.ToSide),
                [.. r.Points.Select(p => new HostPoint(p.Item1, p.Item2))]))],
            [.. m.Labels.Select(l => new HostDrawnLabel(l.Id.Value, Rect(l.Box), HostRequestWriter.F32(l.FontPt)))],
            [.. m.Lanes.Select(l => new HostDrawnLane(l.Id.Value, Rect(l.Bounds), l.Header is { } h ? Rect(h) : null, l.HeaderFontPt is { } f ? HostRequestWriter.F32(f) : null))],
            uniformScale, m.GeometryJson,
            BrokenOrdering(m.GeometryJson),
            Captions(m),
            Counts(m));
    }

    /// <summary>
    /// The first element of each tuple is discarded; only the last three bend counts and the last
    /// two route terms reach the host.
    /// </summary>
    static HostRouteCounts Counts(MaterializedDrawing m)
    {
        var (_, out2, out3, out4) = PlacementRules.BendCounts(m);
        var (_, score2, score3) = PlacementRules.RouteTerms(m);
        return new HostRouteCounts(out2, out3, out4, score2, score3);
    }

    /// <summary>
    /// Returns null rather than an empty list when there are no captions, covering a default array
    /// as well as an empty one.
    /// </summary>
    static List<HostSharedCaption> Captions(MaterializedDrawing m) =>
        m.Captions.IsDefaultOrEmpty ? null : [.. m.Captions.Select(c => new HostSharedCaption(c.Carrier.Value, [.. c.Owners.Select(o => o.Value)])) ];

    static List<HostBrokenOrdering> BrokenOrdering(string geometryJson)
    {
        using var doc = JsonDocument.Parse(geometryJson);
        // A missing brokenOrdering property gives null, while a present but empty array gives an
        // empty list; a missing field inside an entry throws from GetProperty.
        if (!doc.RootElement.TryGetProperty("brokenOrdering", out var broken)) return null;
        return [.. broken.EnumerateArray().Select(b => new HostBrokenOrdering(
            b.GetProperty("target").GetString(), b.GetProperty("relation").GetString(), b.GetProperty("anchor").GetString(),
            b.GetProperty("weight").GetInt32(), b.GetProperty("reason").GetString()))];
    }

    /// <summary>
    /// A node gets an icon entry only when it has both icon and margins, since the icon's four
    /// margin values come from the node's own margins object. With a duplicated nodeId, the later
    /// node overwrites the earlier one.
    /// </summary>
    static Dictionary<string, HostDrawnIcon> Icons(string geometryJson)
    {
        var map = new Dictionary<string, HostDrawnIcon>(StringComparer.Ordinal);
        using var doc = JsonDocument.Parse(geometryJson);
        if (!doc.RootElement.TryGetProperty("nodes", out var nodes)) return map;
        foreach (var n in nodes.EnumerateArray())
            if (n.TryGetProperty("icon", out var icon) && n.TryGetProperty("margins", out var m))
            {
                var b = icon.GetProperty("box");
                map[n.GetProperty("nodeId").GetString()] = new HostDrawnIcon(
                    new HostRect(b.GetProperty("x").GetSingle(), b.GetProperty("y").GetSingle(), b.GetProperty("width").GetSingle(), b.GetProperty("height").GetSingle()),
                    icon.GetProperty("sizePt").GetSingle(),
                    m.GetProperty("l").GetSingle(), m.GetProperty("r").GetSingle(), m.GetProperty("t").GetSingle(), m.GetProperty("b").GetSingle());
            }
        return map;
    }

    /// <summary>
    /// Collects margins for every node that has them, whether or not the node also has an icon.
    /// </summary>
    static Dictionary<string, HostMargins> Margins(string geometryJson)
    {
        var map = new Dictionary<string, HostMargins>(StringComparer.Ordinal);
        using var doc = JsonDocument.Parse(geometryJson);
        if (!doc.RootElement.TryGetProperty("nodes", out var nodes)) return map;
        foreach (var n in nodes.EnumerateArray())
            if (n.TryGetProperty("margins", out var m))
                map[n.GetProperty("nodeId").GetString()] = new HostMargins(
                    m.GetProperty("l").GetSingle(), m.GetProperty("r").GetSingle(), m.GetProperty("t").GetSingle(), m.GetProperty("b").GetSingle());
        return map;
    }

    static HostRect Rect(Box32 b) => new(b.X, b.Y, b.Width, b.Height);

    /// <summary>
    /// Any PhysicalPlace other than the four sides throws, which aborts Drawing and therefore Run.
    /// </summary>
    static HostSide Side(PhysicalPlace p) => p switch
    {
        PhysicalPlace.Top => HostSide.Top,
        PhysicalPlace.Bottom => HostSide.Bottom,
        PhysicalPlace.Left => HostSide.Left,
        PhysicalPlace.Right => HostSide.Right,
        _ => throw new ArgumentOutOfRangeException(nameof(p), p, "a route end on no side of its node"),
    };
}

public enum HostDirection { TopDown, BottomUp, LeftRight, RightLeft }
public enum HostIconMode { IconText, IconOnly }
public enum HostIconPosition { Above, Right, Below, Left }
public enum HostLaneOrientation { Horizontal, Vertical }
public enum HostPlaceholderKind { Title, Body, Subtitle }
public enum HostSizeOrigin { UserMinimum, SizeHint }
public enum HostSide { Top, Bottom, Left, Right }

/// <summary>
/// Run sets Cancelled directly; the other reasons come from HostRefusals.
/// </summary>
public enum HostRefusalReason
{
    NoReadableFit, TookTooLong, NodeTooLarge, NoRoomBesideContent, UnsupportedStructure, Cancelled, Internal,
}

/// <summary>
/// Admission is used when the context is not admitted, Deadline when a token-stopped search drew
/// nothing, and Search for every other search without a drawing.
/// </summary>
public enum HostRefusalStage { Admission, Search, Deadline }
