using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

// The node-inset refinement declares a uniform inset on the margins of nodes whose authored
// kind carries a slot anchor.
public static class NodeInset
{
    public const string Version = "node-inset/1";

    // The three drawable kinds carry a slot anchor bit; every other kind, including any
    // producer kind not yet named, declares nothing and the materializer's uniform margin
    // supplies the whole inset.
    public static bool Declares(string kind) => kind is "1" or "2" or "3";
    /// <summary>
    /// Same three kinds as the string overload; the two must be kept in step.
    /// </summary>
    public static bool Declares(ShapeKind kind) => kind is ShapeKind.Process or ShapeKind.Decision or ShapeKind.Terminator;

    /// <summary>
    /// The inset is 2 on the left and right sides and 1 on the top and bottom ends.
    /// </summary>
    public static readonly Dyadic Side = Dyadic.FromInteger(2), End = Dyadic.FromInteger(1);

    public static MaterializedDrawing Minimum(MaterializedDrawing drawing, AdmittedContext context)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        // Ids are stored quoted because the lookup below compares against the raw JSON text of
        // "nodeId", quotes included.
        ArgumentNullException.ThrowIfNull(context); var declaring = new HashSet<string>(StringComparer.Ordinal);
        // The context carries each node's authored kind, so the declaration does not depend
        // on the serialized geometry's self-reported shape tag.
        foreach (var record in context.Records)
            if (record.Kind == CarrierKind.Node &&
                NodeId.Create(record.Id).TryGetValue(out var id) &&
                context.NodeAuthoring(id) is (var shape, _, _) &&
                Declares(shape))
                declaring.Add(CodeUnitText.Quote(record.Id));
        // Membership comes from the authored shape in the context, so a node whose id cannot be
        // parsed or that has no authoring gets no inset.
        return Declared(drawing, declaring);
    }

    internal static MaterializedDrawing Declared(MaterializedDrawing drawing, HashSet<string> declaring) =>
        drawing with { GeometryJson = Json(drawing.GeometryJson, declaring) };

    private static string Json(string json, HashSet<string> declaring)
    {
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
                if (property.Name != "nodes") { Copy(writer, property.Value); continue; }
                writer.WriteStartArray();
                foreach (var node in property.Value.EnumerateArray())
                {
                    writer.WriteStartObject();
                    // The comparison uses the raw token, so a node id only matches when its
                    // serialized spelling equals the output of CodeUnitText.Quote.
                    var declares = node.TryGetProperty("nodeId", out var id) && declaring.Contains(id.GetRawText());
                    // Every existing property of the node is copied before any inset is
                    // written, except the margins of a declaring node, which the inset replaces.
                    foreach (var part in node.EnumerateObject())
                    {
                        if (declares && part.Name == "margins") continue;
                        writer.WritePropertyName(part.Name);
                        Copy(writer, part.Value);
                    }
                    if (declares)
                    {
                        writer.WriteStartObject("margins");
                        Number(writer, "l", Side);
                        Number(writer, "r", Side);
                        Number(writer, "t", End);
                        Number(writer, "b", End);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        // Same normalization as the icon pass: "\n" line endings and a single trailing newline.
        return Encoding.UTF8.GetString(buffer.ToArray())
            .Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
    }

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
    /// A dyadic value is written as a round-trip float, so Side is written as 2 and End as 1.
    /// </summary>
    private static void Number(Utf8JsonWriter w, string name, Dyadic d) { w.WritePropertyName(name); w.WriteRawValue(((float)double.ScaleB((double)d.Mantissa, d.Exponent)).ToString("R", CultureInfo.InvariantCulture), false); }
}
