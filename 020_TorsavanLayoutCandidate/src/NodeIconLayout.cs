/*
 * Rewrites a drawing's geometry JSON so that each node with an icon in the admitted context gets
 * freshly computed "margins" and "icon" objects, while every other property is copied through
 * unchanged. Declare skips all work when the context has no icons. Otherwise Json parses the text
 * and streams it back through a Utf8JsonWriter, rebuilding only the entries of the top-level
 * "nodes" array. For each icon node, the box, font size and label extent are brought into drawn
 * units by Drawn. NodeIcons.Expected then places the icon, and Frame maps each result back before
 * Number writes it.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

// The node-icon detector re-places graph icon geometry exactly by recovering source intent from serialized
// geometry.
public static class NodeIconLayout
{
    public static MaterializedDrawing Declare(
        MaterializedDrawing drawing, AdmittedContext context)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(context);
        // With no icons, the same drawing instance is returned, so the JSON is neither reparsed
        // nor reformatted.
        if (!context.HasIcons) return drawing;
        return drawing with
        {
            GeometryJson = Json(drawing.GeometryJson, context),
        };
    }

    /// <summary>
    /// Computes mantissa × 2^exponent in double and rounds to float; for example, mantissa 3 and
    /// exponent -1 give 1.5f.
    /// </summary>
    private static float F32(Dyadic d) => (float)double.ScaleB((double)d.Mantissa, d.Exponent);

    private static string Json(string json, AdmittedContext context)
    {
        // Nesting deeper than 24 levels makes Parse throw instead of returning a document.
        var options = new JsonDocumentOptions { MaxDepth = 24 };
        using var document = JsonDocument.Parse(json, options);
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer,
            new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                writer.WritePropertyName(property.Name);
                // Only the top-level "nodes" value is rebuilt; every other root property is
                // deep-copied in its original order.
                if (property.Name != "nodes")
                {
                    Copy(writer, property.Value);
                    continue;
                }
                writer.WriteStartArray();
                foreach (var node in property.Value.EnumerateArray())
                {
                    // Every node must carry a string "nodeId"; GetProperty throws if it is absent.
                    var id = node.GetProperty("nodeId").GetString()!;
                    var icon = context.IconOf(id);
                    writer.WriteStartObject();
                    foreach (var part in node.EnumerateObject())
                    {
                        // Old margins and icon are dropped only for icon nodes, so the values
                        // written below are the sole copies; nodes without an icon keep theirs.
                        if (icon is not null && part.Name is "margins" or "icon") continue;
                        writer.WritePropertyName(part.Name);
                        Copy(writer, part.Value);
                    }
                    // An icon node whose id fails NodeId.Create or has no authoring tuple keeps
                    // neither its old nor any new margins and icon.
                    if (icon is not null &&
                        NodeId.Create(id).TryGetValue(out var nodeId) &&
                        context.NodeAuthoring(nodeId) is (var shape, var width, var height))
                    {
                        // The box fields and "fontPt" are required numbers; GetSingle throws on a
                        // missing or non-numeric value.
                        var self = node.GetProperty("box");
                        var minimumX = Drawn(self.GetProperty("x").GetSingle());
                        var minimumY = Drawn(self.GetProperty("y").GetSingle());
                        var minimumWidth = Drawn(self.GetProperty("width").GetSingle());
                        var minimumHeight = Drawn(self.GetProperty("height").GetSingle());
                        var fontPoints = Drawn(node.GetProperty("fontPt").GetSingle());
                        // An absent or non-numeric lineCount is passed to LabelExtent as null.
                        long? lineCount =
                            node.TryGetProperty("lineCount", out var value) &&
                            value.ValueKind == JsonValueKind.Number
                                ? value.GetInt64()
                                : default(long?);
                        var (labelWidth, labelHeight) = NodeIcons.LabelExtent(
                            context, id, icon, lineCount);
                        // The label extent is shrunk like the box, so Expected combines values in
                        // one unit.
                        labelWidth = Drawn(labelWidth);
                        labelHeight = Drawn(labelHeight);
                        var drawn = NodeIcons.Expected(
                            icon, shape, fontPoints, minimumX, minimumY,
                            minimumWidth, minimumHeight, labelWidth, labelHeight);
                        // The new objects are appended after the copied properties, so they come
                        // last in the node object.
                        writer.WriteStartObject("margins");
                        Number(writer, "l", Frame(drawn.MarginLeft));
                        Number(writer, "r", Frame(drawn.MarginRight));
                        Number(writer, "t", Frame(drawn.MarginTop));
                        Number(writer, "b", Frame(drawn.MarginBottom));
                        writer.WriteEndObject();
                        writer.WriteStartObject("icon");
                        writer.WriteStartObject("box");
                        Number(writer, "x", Frame(drawn.X));
                        Number(writer, "y", Frame(drawn.Y));
                        // Width and height both come from Size, which makes the icon box square.
                        Number(writer, "width", Frame(drawn.Size));
                        Number(writer, "height", Frame(drawn.Size));
                        writer.WriteEndObject();
                        Number(writer, "sizePt", Frame(drawn.Size));
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        // Line endings are normalized to "\n" and a trailing newline is added, so the output does
        // not vary with the platform's newline.
        return Encoding.UTF8.GetString(buffer.ToArray()).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";

        // Identity when no rung is set.
        float Drawn(float v) => context.Rung is null ? v : context.Rung.Shrink(v);
        // A value that NodeIcons.Unscaled recovers is used as is; otherwise the float is lifted to
        // an exact Dyadic, enlarged by the rung, and rounded back.
        float Frame(float v) =>
            NodeIcons.Unscaled(v, context.Rung) is { } unscaled
                ? unscaled : F32(context.Rung.Enlarge(Dyadic.FromBinary32(v)));
    }

    /// <summary>
    /// Objects and arrays are rebuilt so the writer's indentation applies throughout, while scalars
    /// keep their raw source text, including number spellings.
    /// </summary>
    private static void Copy(Utf8JsonWriter w, JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                w.WriteStartObject();
                foreach (var p in e.EnumerateObject()) { w.WritePropertyName(p.Name); Copy(w, p.Value); }
                w.WriteEndObject(); break;
            case JsonValueKind.Array:
                w.WriteStartArray();
                foreach (var item in e.EnumerateArray()) Copy(w, item);
                w.WriteEndArray(); break;
            default: w.WriteRawValue(e.GetRawText(), skipInputValidation: true); break;
        }
    }

    /// <summary>
    /// "R" with the invariant culture writes a float that round-trips, with '.' as separator in any
    /// locale.
    /// </summary>
    private static void Number(Utf8JsonWriter w, string name, float v)
    {
        w.WritePropertyName(name);
        // JSON has no NaN or infinity spelling. If an admitted geometry field ever has one,
        // the model law must be amended before this detector invents a spelling.
        w.WriteRawValue(v.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            skipInputValidation: false);
    }
}
