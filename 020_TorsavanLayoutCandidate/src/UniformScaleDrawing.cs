/*
 * Scales a materialized drawing by one UniformScale, passing every box component, font size, route
 * point and lane header through scale.Shrink. Captions are rebuilt from the already-scaled labels,
 * and the geometry JSON is rewritten, while departure length and departure JSON pass through
 * unchanged. The JSON rewrite re-emits four sections with their numbers shrunk. It then adds a
 * uniformScale object that holds the enlargement and the original document.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Text;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Applies one diagram-global scale to a materialized drawing and to its geometry document.
/// </summary>
public static class UniformScaleDrawing
{
    public static MaterializedDrawing Scale(MaterializedDrawing unscaled, UniformScale scale)
    {
        ArgumentNullException.ThrowIfNull(unscaled);
        ArgumentNullException.ThrowIfNull(scale);
        // Shrinking position and size alike scales each box about the origin; if Shrink halves
        // values, (10, 20, 40, 8) becomes (5, 10, 20, 4).
        Box32 B(Box32 b) => new(scale.Shrink(b.X), scale.Shrink(b.Y), scale.Shrink(b.Width), scale.Shrink(b.Height));
        var nodes = ImmutableArray.CreateBuilder<DrawnNode32>(unscaled.Nodes.Length);
        // The with expression keeps every other node field; only Box and FontPt change.
        foreach (var n in unscaled.Nodes) nodes.Add(n with { Box = B(n.Box), FontPt = scale.Shrink(n.FontPt) });
        var routes = ImmutableArray.CreateBuilder<DrawnRoute32>(unscaled.Routes.Length);
        foreach (var r in unscaled.Routes)
        {
            var points = ImmutableArray.CreateBuilder<(float X, float Y)>(r.Points.Length);
            foreach (var (x, y) in r.Points) points.Add((scale.Shrink(x), scale.Shrink(y)));
            // MoveToImmutable needs the count to equal the capacity, which holds because exactly
            // one point is added per input point.
            routes.Add(r with { Points = points.MoveToImmutable() });
        }
        var labels = ImmutableArray.CreateBuilder<DrawnLabel32>(unscaled.Labels.Length);
        foreach (var l in unscaled.Labels) labels.Add(l with { Box = B(l.Box), FontPt = scale.Shrink(l.FontPt) });
        var lanes = ImmutableArray.CreateBuilder<DrawnLane32>(unscaled.Lanes.Length);
        foreach (var l in unscaled.Lanes)
        {
            lanes.Add(l with
            {
                Bounds = B(l.Bounds),
                Header = l.Header is { } h ? B(h) : null,
                HeaderFontPt = l.HeaderFontPt is { } p ? scale.Shrink(p) : null,
            });
        }
        // Each caption takes the box of its carrier label after scaling.
        var scaledLabels = labels.MoveToImmutable();
        var captions = ImmutableArray.CreateBuilder<SharedCaption32>(unscaled.Captions.Length);
        foreach (var c in unscaled.Captions)
        {
            foreach (var l in scaledLabels)
                if (l.Id.Equals(c.Carrier)) captions.Add(c with { Box = l.Box });
        }
        return new MaterializedDrawing(nodes.MoveToImmutable(), routes.MoveToImmutable(), scaledLabels,
            lanes.MoveToImmutable(), unscaled.DepartureLength, Json(unscaled.GeometryJson, scale),
            unscaled.DepartureJson) { Captions = captions.ToImmutable() };
    }

    /// <summary>
    /// Rewrite the geometry sections with every number except line counts divided by the scale, and
    /// record the enlargement next to the original, unscaled document. Numbers are walked in place.
    /// </summary>
    private static string Json(string unscaledJson, UniformScale scale)
    {
        // Input nested deeper than 24 levels makes Parse throw a JsonException.
        using var document = JsonDocument.Parse(unscaledJson, new JsonDocumentOptions { MaxDepth = 24 });
        var root = document.RootElement;
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            // Only these four sections are copied, in this order. GetProperty throws if one is
            // missing, and any other top-level property survives only inside the embedded
            // original.
            foreach (var section in new[] { "nodes", "lanes", "routes", "labels" })
            {
                writer.WritePropertyName(section);
                Write(root.GetProperty(section), section);
            }
            writer.WriteStartObject("uniformScale");
            writer.WritePropertyName("enlargement");
            // Enlargement is StepCount / 1024, so a StepCount of 1536 writes 1.5. The "R" format
            // with the invariant culture always uses a decimal point.
            writer.WriteRawValue((scale.StepCount / 1024f).ToString("R", CultureInfo.InvariantCulture), skipInputValidation: false);
            writer.WritePropertyName("drawing");
            // The unscaled document is embedded verbatim; it has already been parsed above.
            writer.WriteRawValue(root.GetRawText(), skipInputValidation: true);
            writer.WriteEndObject();
            writer.WriteEndObject();

            // The name of the nearest enclosing property is passed down through arrays, so the
            // elements of a lineCount array also stay unscaled.
            void Write(JsonElement element, string name)
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.Object:
                        writer.WriteStartObject();
                        foreach (var property in element.EnumerateObject())
                        {
                            writer.WritePropertyName(property.Name);
                            Write(property.Value, property.Name);
                        }
                        writer.WriteEndObject();
                        break;
                    case JsonValueKind.Array:
                        writer.WriteStartArray();
                        foreach (var item in element.EnumerateArray()) Write(item, name);
                        writer.WriteEndArray();
                        break;
                    // Counts stay integral; every coordinate-like quantity shares the one divisor.
                    case JsonValueKind.Number when name != "lineCount":
                        // The raw number text is parsed as a float with the invariant culture,
                        // then shrunk.
                        var scaled = scale.Shrink(float.Parse(element.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture));
                        writer.WriteRawValue(scaled.ToString("R", CultureInfo.InvariantCulture), skipInputValidation: false);
                        break;
                    default:
                        // Strings, booleans and nulls are copied unchanged.
                        writer.WriteRawValue(element.GetRawText(), skipInputValidation: true);
                        break;
                }
            }
        }
        // The writer's using block has ended by this point, so it has been disposed and flushed
        // before the buffer is read.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}
