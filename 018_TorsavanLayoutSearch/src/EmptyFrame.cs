using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;
using static Torsavan.Layout.Model.Frames.FlowDirection;

namespace Torsavan.Layout.Search;

/// <summary>
/// <c>empty-frame/1</c>: the frame that spends its node reserve on none. A diagram with no node has one
/// admissible arrangement: every declared lane stacked across the inner rectangle in lane-reading order,
/// each header band pinned to its declared edge. It is returned as a complete result of this search, stamped
/// with the fingerprint and on the same policy vocabulary, so the caller's ordinary seal/check/digest
/// pipeline finalises it with no hand-off and no second seal: no stage composition seals here. The pass is
/// one validation of that arrangement, coupling guards on.
/// </summary>
public static class EmptyFrame
{
    /// <summary>The algorithm version minted into the fingerprint.</summary>
    public const string Version = "empty-frame/1";

    /// <summary>True exactly when the model passed for analysis declares no node.</summary>
    public static bool Applies(AdmittedContext context)
    {
        return context.NodeCount == 0;
    }

    /// <summary>
    /// The whole search of a node-less diagram, <c>null</c> when its single arrangement is not admitted:
    /// the reading derived inside the stage budget, every lane a rectangle inside the inner rectangle,
    /// header bands inside their lane, and the validation of the composed arrangement passing.
    /// </summary>
    public static StructuralLayoutResult? Draw(
        AdmittedContext context, long budget, CancellationToken cancellation, LayoutPolicy policy,
        AlgorithmFingerprint? fingerprint)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);
        if (!Applies(context)) return null;
        long spent = 0;
        // A result stamped with the fingerprint carries the derived reading like any fingerprinted result,
        // so the choice derives the reading under the same budget first and hands the derived context on.
        var turned = context.LaneReading is { Derived: false };
        // Only an underived reading is turned. A reading that is already derived skips the
        // derivation and spends nothing here.
        if (turned)
        {
            var derivation = EffectiveLanes.TryDerive(
                context, new StageBudget(Math.Max(1L, budget), cancellation), out var refused);
            if (refused || derivation?.Context is not { } derivedContext) return null;
            context = derivedContext;
            spent = derivation.Spent;
        }
        if (context.InnerRectangle() is not var (left, top, right, bottom)) return null;
        if (Lanes(context, (left, top, right, bottom)) is not { } lanes) return null;
        var json = Json(lanes);
        var validation = AdomainValidator.Validate(
            context, json, 14f,
            DrawingConvention.V45R9, ValidationCapability.LinkCompactLanes4 | ValidationCapability.LinkCompactLanes4,
            Math.Max(1L, budget - spent), cancellation);
        // When there is no Validated result, Failure is read to get the spent count.
        spent += validation.Validated?.Spent ?? validation.Failure.Spent;
        if (validation.Validated is not { } validated) return null;
        var materialized = new MaterializedDrawing(
            ImmutableArray<DrawnNode32>.Empty, ImmutableArray<DrawnRoute32>.Empty,
            ImmutableArray<DrawnLabel32>.Empty, lanes, Dyadic.FromBinary32(14f),
            json, Sidecar(14f));
        var detail = "empty-frame/1: no node; " + lanes.Length.ToString(CultureInfo.InvariantCulture)
            + " lane(s) drawn alone across the inner rectangle"
            + (turned ? ", turned under lane-reorientation/1" : "")
            + ", validated whole";
        return new StructuralLayoutResult
        {
            Scope = new StructuralResult
            {
                Outcome = StructuralOutcome.InScope, Detail = detail,
                Policy = policy.ToString(), Budget = budget, Spent = spent,
            },
            Outcome = StructuralSearchOutcome.FirstValidInDeclaredOrder, Detail = detail,
            Drawing = validated, Materialized = materialized, DrawingContext = context,
            DepartureLength = 14f,
            Spent = spent, Fingerprint = fingerprint, DrawingIdentity = fingerprint?.DrawingIdentity(validated),
        };
    }

    /// <summary>
    /// The lane rectangles: the lanes in lane-reading order stacked (columns on a vertical diagram, rows
    /// on a horizontal one) across the inner rectangle in exact dyadic arithmetic. Each lane takes its
    /// header room plus an even share of the remaining slack in quarter steps, the last closing on the
    /// trailing edge, and each header band is pinned to its declared edge. <c>null</c> when a lane frame
    /// is not the one the direction declares, the header rooms exceed the inner extent, or a coordinate
    /// is not exactly representable.
    /// </summary>
    private static ImmutableArray<DrawnLane32>? Lanes(
        AdmittedContext context, (Dyadic Left, Dyadic Top, Dyadic Right, Dyadic Bottom) inner)
    {
        var reading = context.LanesInOrder();
        // Zero lanes still produce a valid, empty arrangement and are not refused.
        if (reading.IsEmpty) return ImmutableArray<DrawnLane32>.Empty;
        var vertical = context.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
        // Every lane frame must match the direction, Vertical for Ttb/Btt and Horizontal
        // otherwise. A single mismatch refuses the arrangement.
        foreach (var (_, frame, _, _, _) in reading)
            if (!string.Equals(frame, vertical ? "Vertical" : "Horizontal", StringComparison.Ordinal))
                return null;
        var rooms = context.HeaderRooms();
        var thickness = new Dictionary<string, Dyadic>(StringComparer.Ordinal);
        var caps = new Dictionary<string, Dyadic>(StringComparer.Ordinal);
        foreach (var r in context.Records)
            if (r.Kind == CarrierKind.LaneHeader)
            {
                if (r.Thickness is { } t) thickness[r.Id] = t;
                if (r.MinimumCrossExtent is { } q) caps[r.Id] = q;
            }
        var count = reading.Length;
        var heights = new Dyadic[count];
        for (var i = 0; i < count; i++)
        {
            var (id, _, header, _, _) = reading[i];
            heights[i] = Dyadic.Zero;
            if (header is not null)
            {
                if (rooms.TryGetValue(id, out var room)) heights[i] = room;
                // A declared minimum cross extent raises the header room, so the lane's fixed
                // share is the larger of the two.
                if (caps.TryGetValue(id, out var q) && q > heights[i]) heights[i] = q;
            }
        }
        var (lead, trail) = vertical ? (inner.Left, inner.Right) : (inner.Top, inner.Bottom);
        var (crossLead, crossTrail) = vertical ? (inner.Top, inner.Bottom) : (inner.Left, inner.Right);
        // One shared power-of-two scale for the edges, every header room and every band thickness.
        var exponent = Math.Min(-2, new[] { lead, trail, crossLead, crossTrail }.Concat(heights).Concat(thickness.Values)
            .Concat(reading.Where(l => l.Item3 is not null && !thickness.ContainsKey(l.Item1) && l.Item4.HasValue)
                .Select(l => l.Item4.Value)).Min(d => d.Exponent));
        BigInteger Unit(Dyadic d) => d.Mantissa << d.Exponent - exponent;
        // This is one quarter step in shared units, that is 2^(−2−exponent). With an exponent of
        // −4 it is 4.
        var unit = BigInteger.One << -2 - exponent;
        var roomTotal = BigInteger.Zero;
        foreach (var height in heights) roomTotal += Unit(height);
        // Slack is the inner extent left over after all header rooms. A negative slack means the
        // header rooms exceed the extent and no arrangement exists.
        var slack = Unit(trail) - Unit(lead) - roomTotal;
        if (slack.Sign < 0) return null;
        var edges = new BigInteger[count + 1];
        var cursor = Unit(lead);
        for (var i = 0; i < count; i++)
        {
            // Each lane's leading edge is its own start plus floor(slack·i/count) rounded down to
            // whole quarter units, so the slack is shared evenly in quarter steps and edges never
            // decrease. With a slack of 3 units of a quarter and three lanes, the offsets are 0, 1
            // and 2 quarters.
            edges[i] = cursor + BigInteger.Divide(slack * i, unit * count) * unit;
            cursor += Unit(heights[i]);
        }
        // The last edge is set to the trailing inner edge rather than the cursor, so the rounding
        // remainder of the slack goes to the last lane and the stack closes exactly on the inner
        // rectangle.
        edges[count] = Unit(trail);
        var crossStart = Unit(crossLead);
        var crossEnd = Unit(crossTrail);
        var lanes = ImmutableArray.CreateBuilder<DrawnLane32>(count);
        for (var i = 0; i < count; i++)
        {
            var (id, _, header, fallback, headerFontPt) = reading[i];
            var start = edges[i];
            var end = edges[i + 1];
            // Lane extents must be positive. Zero slack together with a zero header room gives an
            // empty lane, which refuses the arrangement.
            if (end <= start) return null;
            var bounds = vertical ? Box(start, crossStart, end - start, crossEnd - crossStart, exponent)
                : Box(crossStart, start, crossEnd - crossStart, end - start, exponent);
            if (bounds is not { } rectangle) return null;
            Box32? band = null;
            if (header is not null)
            {
                var thicknessValue = thickness.TryGetValue(id, out var th) ? th : fallback;
                if (thicknessValue is { } measure)
                {
                    // The band thickness is clamped to the cross extent so a band never leaves its
                    // lane.
                    var carried = BigInteger.Min(Unit(measure), crossEnd - crossStart);
                    band = header switch
                    {
                        "Top" when vertical  => Box(start, crossStart, end - start, carried, exponent),
                        "Bottom" when vertical => Box(start, crossEnd - carried, end - start, carried, exponent),
                        "Left" when !vertical => Box(crossStart, start, carried, end - start, exponent),
                        "Right" when !vertical => Box(crossEnd - carried, start, carried, end - start, exponent),
                        _ => default(Box32?),
                    };
                    if (band is null) return null;
                }
            }
            if (LaneId.Create(id).TryGetValue(out var laneId) is false) return null;
            // A header font is recorded only when a band was actually drawn.
            lanes.Add(new DrawnLane32(laneId, rectangle, band, band is null ? null : headerFontPt));
        }
        return lanes.MoveToImmutable();
    }

    /// <summary>The exact <c>Matrix2D</c> box of four corner coordinates on the shared denominator.</summary>
    private static Box32? Box(BigInteger x, BigInteger y, BigInteger w, BigInteger h, int e) =>
        F(x, e) is { } bx && F(y, e) is { } by && F(w, e) is { } bw && F(h, e) is { } bh
            ? new Box32(bx, by, bw, bh) : null;

    /// <summary>The binary32 value of a coordinate, <c>null</c> when it is not representable exactly.</summary>
    private static float? F(BigInteger v, int e)
    {
        // The double round trip is accepted only when the binary32 value equals the exact dyadic.
        // Anything that is rounded or overflows yields null.
        var f = (float)((double)v * Math.Pow(2, e));
        return float.IsFinite(f) && Dyadic.FromBinary32(f) == Dyadic.Create(v, e) ? f : null;
    }

    /// <summary>Write the carriers as one versioned document — the upstream DTO schema, every array present.</summary>
    private static string Json(ImmutableArray<DrawnLane32> lanes)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            // Empty nodes, routes and labels arrays are still written, so every array of the
            // schema is present.
            writer.WriteStartArray("nodes"); writer.WriteEndArray();
            writer.WriteStartArray("lanes");
            foreach (var lane in lanes)
            {
                writer.WriteStartObject();
                writer.WriteString("laneId", lane.Id.Value);
                Box(writer, "bounds", lane.Bounds);
                if (lane.Header is { } band) Box(writer, "headerBand", band);
                if (lane.HeaderFontPt is { } font)
                    writer.WriteNumber("headerFontPt", (double)font.Mantissa * Math.Pow(2, font.Exponent));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartArray("routes"); writer.WriteEndArray();
            writer.WriteStartArray("labels"); writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>One exact rectangle in the <c>Matrix2D</c> convention.</summary>
    private static void Box(Utf8JsonWriter w, string name, Box32 b)
    {
        w.WriteStartObject(name);
        w.WriteNumber("x", b.X); w.WriteNumber("y", b.Y);
        w.WriteNumber("width", b.Width); w.WriteNumber("height", b.Height);
        w.WriteEndObject();
    }

    /// <summary>The convention-v4.5 sidecar input the probe departure length is validated against.</summary>
    private static string Sidecar(float departure)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("profile", "drawing-convention-v4.5-r4");
            writer.WriteNumber("departureLength", departure);
            // The convention field is written only when the profile has an identifier.
            if (ConventionProfiles.IdOf(ConventionProfile.R9) is { } v) writer.WriteString("convention", v);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}
