using System.Text.Json;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The single admission front door. Takes decoded JSON text and either rejects it
/// with a bounded reason or returns a <see cref="DomainCheckedDrawing"/> that is
/// parse-time bounded and which the scoring calls of the same context accept unchanged
/// (control-record Part H, 2026-05-23).
/// </summary>
/// <remarks>
/// <para>
/// <b>Why a minted token and not a method.</b> R5 says the scoring entry points take
/// "an object accepted only by the domain checker". In C#, a bare
/// "DrawingScorer.Score(PlanDrawing)" overload cannot enforce that — the compiler has
/// no "minted only by the checker" annotation, and <c>internal</c> fails across the
/// library boundary the consumer sits on. So the checked form is a sealed record whose
/// value member carries the proof: <see cref="DrawingScorer.Score(AdmittedContext, DomainCheckedDrawing)"/>
/// refuses both a null token and a token minted by a different
/// <see cref="AdmittedContext"/>.
/// </para>
/// <para>
/// <b>Why the checker re-binds the sizes.</b> The checker compares every node, label and
/// header band against the assigned records the admitted context holds, and rejects a
/// drawing whose sizes differ rather than minting a token.
/// </para>
/// </remarks>
public static class DomainChecker
{
    /// <summary>The identity of C3a-1. A later profile that widens the accepted JSON mints a new value; it never edits this one.</summary>
    public const string ProfileId = "torsavan-scoring/domain-check/c3a-1";

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: null inputs, JSON syntax, drawing
    /// shape, assigned sizes, then admission against the request. Only a drawing that passes all of
    /// them is minted into a token.
    /// </summary>
    public static Outcome<DomainCheckedDrawing> Check(AdmittedContext context, string drawingJson)
    {
        if (context is null) return Outcome<DomainCheckedDrawing>.Reject(ScoreRejection.NullInput, "the admitted context is null");
        if (drawingJson is null) return Outcome<DomainCheckedDrawing>.Reject(ScoreRejection.NullInput, "the drawing JSON is null");

        JsonDocument document;
        FinalDrawing drawing;
        // One refusal record is shared by the reader, the size check and admission, so whichever
        // step fails leaves its reason and detail here for the reject.
        Refusal reading = new();
        try
        {
            // The depth cap bounds how deeply nested the drawing text may be before it is rejected
            // as malformed JSON rather than walked.
            document = JsonDocument.Parse(drawingJson, new JsonDocumentOptions { MaxDepth = 64 });
        }
        catch (JsonException ex)
        {
            return Outcome<DomainCheckedDrawing>.Reject(ScoreRejection.MalformedJson, $"the drawing is not well-formed JSON: {ex.Message}");
        }
        catch (ArgumentException ex)
        {
            // The JSON parser reports text that is not valid UTF-16 as an ArgumentException
            // instead of a JsonException, so both are mapped to MalformedJson.
            return Outcome<DomainCheckedDrawing>.Reject(ScoreRejection.MalformedJson, $"the drawing text is not valid UTF-16: {ex.Message}");
        }

        // The document owns pooled buffers, so it is disposed as soon as the drawing is read.
        // Everything after this point works only on the read FinalDrawing.
        using (document)
        {
            if (!DrawingReader.TryRead(document.RootElement, reading, context.OrderingReading, out drawing))
                return Outcome<DomainCheckedDrawing>.Reject(reading.Reason, reading.Detail);
        }

        // Sizes are compared before admission, so a drawing with the wrong sizes gets a
        // size-mismatch reason instead of whatever geometric fault those sizes would later cause.
        if (!TryCheckSizes(context, drawing, reading))
            return Outcome<DomainCheckedDrawing>.Reject(reading.Reason, reading.Detail);

        if (!Admission.TryAdmit(context.Request, drawing, new Exact(), reading, context.SizeOrigin, out PlanDrawing plan))
            return Outcome<DomainCheckedDrawing>.Reject(reading.Reason, reading.Detail);

        // The token keeps the context object it was checked in. Score later compares that by
        // reference, so a token from any other context is refused.
        return Outcome<DomainCheckedDrawing>.Accept(new DomainCheckedDrawing(context, drawing, plan, Canonical(drawing)));
    }

    /// <summary>
    /// R3: a node or label box body that differs from its assigned size is a geometry
    /// error. Both extents are exact dyadics, so the comparison is exact with no
    /// tolerance; an assigned extent that is absent never matches.
    /// </summary>
    /// <remarks>
    /// <b>Header text is measured (C3a-2).</b> A lane with header text must draw a header
    /// band: its thickness equals the assigned thickness, and — where a minimum cross
    /// extent is assigned — its length along the header side is at least that minimum.
    /// </remarks>
    private static bool TryCheckSizes(AdmittedContext context, FinalDrawing drawing, Refusal refusal)
    {
        foreach (DrawnNode node in drawing.Nodes)
        {
            // Items with no assigned record are skipped here. Their presence and shape are left to
            // the reader and to admission.
            if (!context.Nodes.TryGetValue(node.Id.Value, out MeasurementRecord? assigned)) continue;
            if (node.Box.Width != assigned.Width || node.Box.Height != assigned.Height)
                return refusal.Set(ScoreRejection.AssignedSizeMismatch,
                    $"node '{node.Id.Value}' is {node.Box.Width} x {node.Box.Height}, assigned {assigned.Width} x {assigned.Height}");
        }

        foreach (DrawnLabel label in drawing.Labels)
        {
            if (!context.Labels.TryGetValue(label.Id.Value, out MeasurementRecord? assigned)) continue;
            if (label.Box.Width != assigned.Width || label.Box.Height != assigned.Height)
                return refusal.Set(ScoreRejection.AssignedSizeMismatch,
                    $"label of edge '{label.Id.Value}' is {label.Box.Width} x {label.Box.Height}, assigned {assigned.Width} x {assigned.Height}");
        }

        foreach (DrawnLane lane in drawing.Lanes)
        {
            // Only lanes with an assigned header record must draw a band. A lane without one may
            // have a band or not.
            if (!context.Headers.TryGetValue(lane.Id.Value, out MeasurementRecord? header)) continue;

            SlideBox? band = lane.Header;
            if (band is null)
                return refusal.Set(ScoreRejection.AssignedBandMismatch,
                    $"lane '{lane.Id.Value}' has header text but no header band");

            // For a Top or Bottom header the band's thickness is its height and its length is its
            // width. For a side header the two swap.
            bool horizontal = context.EffectiveRequest.Lanes[lane.Id].HeaderSide is "Top" or "Bottom";
            Dyadic thickness = horizontal ? band.Height : band.Width;
            Dyadic along = horizontal ? band.Width : band.Height;

            if (thickness != header.Thickness)
                return refusal.Set(ScoreRejection.AssignedBandMismatch,
                    $"header band of lane '{lane.Id.Value}' is {thickness} thick, assigned {header.Thickness}");
            // The minimum is a lower bound only, so a band longer than the minimum passes. With no
            // minimum assigned, only the thickness is checked.
            if (header.MinimumCrossExtent is { } minimum && along < minimum)
                return refusal.Set(ScoreRejection.HeaderCrossExtentBelowMinimum,
                    $"header band of lane '{lane.Id.Value}' is {along} long, below the assigned minimum {minimum}");
        }

        return true;
    }

    /// <summary>
    /// The incrementality key: geometry and font sizes in, nothing else. No identity
    /// string, no scorer version.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<byte> Canonical(FinalDrawing d)
    {
        IdentityWriter w = new();
        // The leading tag separates keys of this geometry layout from any other layout fed to the
        // same writer.
        w.Text("torsavan-scoring/candidate-geometry/c3a-v1");

        // Sorting by ordinal id makes the key independent of the order items appear in the JSON.
        // Two drawings that differ only in order produce the same bytes.
        List<DrawnNode> nodes = d.Nodes.OrderBy(n => n.Id, NodeId.Ordinal).ToList();
        // Each list is preceded by its count so that neighbouring sections cannot run into each
        // other. Without it, one node more and one route fewer could encode the same byte run.
        w.Count(nodes.Count);
        foreach (DrawnNode n in nodes) { w.Text(n.Id.Value); w.Box(n.Box); w.Value(n.FontPt); w.OptionalInteger(n.LineCount); }

        List<DrawnRoute> routes = d.Routes.OrderBy(r => r.Id, EdgeId.Ordinal).ToList();
        w.Count(routes.Count);
        foreach (DrawnRoute route in routes)
        {
            w.Text(route.Id.Value); w.Text(route.FromNode.Value); w.Text(route.FromSide);
            w.Text(route.ToNode.Value); w.Text(route.ToSide);
            w.Count(route.Points.Count);
            foreach (var p in route.Points) { w.Value(p.X); w.Value(p.Y); }
        }

        List<DrawnLabel> labels = d.Labels.OrderBy(l => l.Id, EdgeId.Ordinal).ToList();
        w.Count(labels.Count);
        foreach (DrawnLabel l in labels) { w.Text(l.Id.Value); w.Box(l.Box); w.Value(l.FontPt); }

        List<DrawnLane> lanes = d.Lanes.OrderBy(l => l.Id, LaneId.Ordinal).ToList();
        w.Count(lanes.Count);
        foreach (DrawnLane l in lanes)
        {
            w.Text(l.Id.Value);
            w.Box(l.Bounds);
            // A presence flag goes before the optional header box, so a lane without a band cannot
            // encode like a lane whose band bytes follow.
            w.Present(l.Header is not null);
            if (l.Header is not null) w.Box(l.Header);
            // The header font size is a generated-drawing property: it belongs in the
            // key even though it never changes this profile's scores.
            w.OptionalValue(l.HeaderFontPt);
        }

        // The array is wrapped without copying. This is only sound because the fresh array from
        // ToArray is never touched again.
        return System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(w.ToArray().ToArray());
    }
}
