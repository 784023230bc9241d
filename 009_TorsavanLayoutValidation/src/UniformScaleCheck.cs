/*
 * Checks a JSON drawing that carries an enlargement beside an unscaled copy of itself. It confirms
 * the capability and context, the drawing's shape and the factor's place on the ladder, then walks
 * the four core members side by side so each outer number must equal the inner one shrunk by the
 * rung. Only after that does it validate the inner drawing on the enlarged request, read the outer
 * drawing's core, and optionally check a reported ordering record. One meter is threaded through
 * every step, and each nested call gets the budget left after what the meter has already spent.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

/// <summary>
/// uniform-scale/1: a drawing that declares <c>uniformScale</c> carries its enlargement and the
/// unscaled drawing. A drawing that declares no <c>uniformScale</c> is left to the ordinary path.
/// One that declares it is refused unless the capability is link-compact-lanes/4, the context
/// carries no rectangle or stands inside the usable rectangle, the enlargement is on the ladder
/// the context admits, every number of the drawing is the unscaled drawing's shrunk by that
/// enlargement, and the unscaled drawing is valid on the enlarged request.
/// </summary>
internal static class UniformScaleCheck
{
    /// <summary>
    /// RootMembers is CoreMembers plus the enlargement member; CoreMembers' order fixes both the
    /// comparison order and the member order Core writes.
    /// </summary>
    internal const string Member = "uniformScale";
    private const string Quoted = "\"uniformScale\"";
    private static readonly string[] RootMembers = ["nodes", "lanes", "routes", "labels", Member];
    private static readonly string[] CoreMembers = ["nodes", "lanes", "routes", "labels"];

    /// <summary>
    /// Returns null only when the enlargement member is absent or the text does not parse as JSON;
    /// otherwise it returns an outcome.
    /// </summary>
    internal static ValidationOutcome? Validate(
        AdmittedContext context, string json, float? departureLengthPt, DrawingConvention convention,
        ValidationCapability capability, RuleRelaxations relaxations, ValidationMeter meter, long budget,
        CancellationToken cancellation)
    {
        // An ordinal substring test spares the JSON parse for drawings without the member; a hit
        // inside some string value still falls through to the real property lookup below.
        if (!json.Contains(Quoted, StringComparison.Ordinal)) return null;
        JsonDocument document;
        // Nesting deeper than 24 levels fails the parse and yields null, like any other
        // unparseable text.
        try { document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 24 }); }
        catch (Exception exception) when (exception is JsonException or ArgumentException) { return null; }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(Member, out var enlargement)) return null;
            // The document length is charged only once the member is confirmed on an object root,
            // so drawings sent elsewhere pay nothing here.
            InputSized.External(meter, json.Length, "UniformScale.document");
            // A context with a pool but no slide obstacles is refused; one with no pool is used
            // as-is, and one with both is narrowed to the usable rectangle.
            if (!ValidationCapabilities.Fourth(capability) || (context.Pool is not null && context.SlideObstacles is null))
                return Refuse(meter, ValidationRule.UniformScaleOutOfScope, "uniform-scale/1 is declared only under link-compact-lanes/4, on a context bound to no rectangle or, under slide-obstacles/1, to the usable rectangle the drawing lies in");
            var frame = context.Pool is null ? context : context.InsideUsableRectangle();
            // The extra root member brokenOrdering is tolerated only when the context carries an
            // ordering reading.
            var broken = context.OrderingReading is not null;
            foreach (var property in root.EnumerateObject())
            {
                meter.Read();
                if (!RootMembers.Contains(property.Name, StringComparer.Ordinal)
                    && !(broken && string.Equals(property.Name, "brokenOrdering", StringComparison.Ordinal)))
                    return Refuse(meter, ValidationRule.MalformedDrawing, $"a drawing that declares {Member} has only nodes, lanes, routes, labels and {Member}; '{property.Name}' is unknown");
            }
            // Exactly two members are required, so a repeated name pushes the count past two and
            // is refused even when both names are present.
            if (enlargement.ValueKind != JsonValueKind.Object || !enlargement.TryGetProperty("enlargement", out var declared)
                || !enlargement.TryGetProperty("drawing", out var inner) || inner.ValueKind != JsonValueKind.Object
                || enlargement.EnumerateObject().Count() != 2)
                return Refuse(meter, ValidationRule.MalformedDrawing, "the drawing's uniformScale holds exactly its enlargement and the unscaled drawing");
            if (inner.TryGetProperty(Member, out _))
                return Refuse(meter, ValidationRule.UniformScaleOutOfScope, "the unscaled drawing declares an enlargement of its own; uniform-scale/1 is never nested");
            var factor = F32(declared);
            UniformScale? rung;
            // The if-body is empty because rung is assigned inside the condition; failing any of
            // the three tests goes to the refusal, which lists the rungs this frame admits.
            if (factor is { } k && (rung = UniformScale.Of(Dyadic.FromBinary32(k))) is not null && frame.AdmitsUniformScale(rung)) { }
            else return Refuse(meter, ValidationRule.UniformScaleFactor, $"the enlargement {declared.GetRawText()} is no whole number of 1024ths above 1, at most 2, that keeps every text at or above the floor here (the engine's ladder: {Rungs(frame)})");
            // Both drawings must hold each core member, and the first differing value found stops
            // the check.
            foreach (var name in CoreMembers)
            {
                if (!root.TryGetProperty(name, out var outerMember) || !inner.TryGetProperty(name, out var innerMember))
                    return Refuse(meter, ValidationRule.MalformedDrawing, $"the drawing and its unscaled drawing both hold '{name}'");
                var mismatch = Mismatch(outerMember, innerMember, name, name, rung, meter);
                if (mismatch is not null)
                    return Refuse(meter, ValidationRule.UniformScaleMismatch, $"{mismatch}, not the unscaled drawing's shrunk by {rung.Text}");
            }
            // The enlarged model comes from the frame, not the raw context, so a pooled request
            // keeps its usable-rectangle narrowing.
            var model = frame.UnderUniformScale(rung);
            if (model.SlideObstacles is not null)
            {
                // The remaining budget is clamped at zero, so an overspent meter passes zero
                // rather than a negative budget.
                var re = UsableAreaValidator.Recompute(model, Math.Max(0L, budget - meter.Spent), cancellation);
                meter.Charge(re.Spent);
                // Anything other than a single recomputed rectangle, including a refusal from the
                // recomputation, refuses the drawing.
                if (re.Refusal is not null || re.Rectangles.Length != 1)
                    return Refuse(meter, ValidationRule.UniformScaleOutOfScope, $"the enlarged request has {re.Rectangles.Length} usable rectangle(s){(re.Refusal is null ? "" : $" ({re.Refusal})")}; uniform-scale/1 lays out in exactly one");
                model = model.WithUsableRectangle(re.Rectangles[0]);
            }
            // The inner drawing is validated on the enlarged model; on failure its spend and reads
            // are added to this meter's totals rather than charged to it.
            var inner21 = AdomainValidator.Validate(model, inner.GetRawText(), departureLengthPt, convention, capability,
                relaxations, Math.Max(0L, budget - meter.Spent), cancellation);
            if (inner21.Failure is { } inside)
                return ValidationOutcome.Refuse(new ValidationFailure(inside.Kind, inside.Violations, meter.Spent + inside.Spent, meter.Reads + inside.Reads));
            var drawing = inner21.Validated!;
            // The inner validation's spend joins this meter only once it has succeeded.
            meter.Charge(drawing.Spent);
            FinalDrawing final;
            // The outer drawing is read from its four core members alone, so the enlargement and
            // brokenOrdering members never reach the reader.
            try { final = DrawingReader.Read(Core(root), meter, ValidationCapability.FirstDomain, false); }
            catch (MalformedDrawing malformed) { return Refuse(meter, malformed.Rule, malformed.Message); }
            var verdicts = ImmutableArray<OrderingVerdict>.Empty;
            if (broken && root.TryGetProperty("brokenOrdering", out _))
            {
                DrawnOrderingRecord reported;
                try { reported = DrawingReader.ReadOrderingRecord(root, meter); }
                catch (MalformedDrawing malformed) { return Refuse(meter, malformed.Rule, malformed.Message); }
                // A default result from the count leaves the verdicts empty and skips the
                // comparison with the reported record.
                var counted = OrderingCheck.Count(context.Request.Ordering, final, meter, reported);
                if (!counted.IsDefault)
                {
                    if (OrderingCheck.Mismatch(counted, reported, meter) is { } failure)
                        return Refuse(meter, ValidationRule.OrderingRecordMismatch, failure);
                    verdicts = counted;
                }
            }
            // The accepted record keeps the inner validation's checks, departure length, crossings
            // and transitions, but the outer final drawing and the original JSON text.
            var rules = drawing.ChecksRun.Add($"uniform-scale/1: a drawing valid on the request enlarged by {rung.Enlargement.ToFractionString()}, shrunk by {rung.Text}, every text at or above the floor{OrderingCheck.Text(verdicts)}");
            return ValidationOutcome.Accept(new ValidatedDrawing(context.Identity, drawing.DepartureLength, final, json,
                rules, drawing.Crossings, meter.Spent, meter.Reads + drawing.Reads, convention, drawing.AuthorizedTransitions)
            { Ordering = verdicts, Capability = capability, Relaxations = relaxations });
        }
    }

    /// <summary>The enlargements the ladder admits under this context, for the refusal's record.</summary>
    private static string Rungs(AdmittedContext context)
    {
        // An empty ladder is reported as "none" in the refusal text.
        var scales = context.UniformScales();
        return scales.IsEmpty ? "none" : string.Join(", ", scales.Select(s => s.Text));
    }

    /// <summary>
    /// Parses the raw number text as binary32; text such as 1e39 overflows to infinity and is
    /// rejected by the finiteness test, as is any non-number element.
    /// </summary>
    private static float? F32(JsonElement v) => v.ValueKind == JsonValueKind.Number
        && float.TryParse(v.GetRawText(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
        && float.IsFinite(x) ? x : null;

    /// <summary>
    /// The enlargement's equality, member for member: every number of the drawing equals the
    /// unscaled drawing's number shrunk by the rung, the count lineCount as declared, and every
    /// other value verbatim.
    /// </summary>
    private static string? Mismatch(JsonElement outer, JsonElement inner, string path, string name, UniformScale rung, ValidationMeter meter)
    {
        // One unit is charged per element visited, so the cost of the comparison grows with the
        // size of both trees.
        meter.Charge(1);
        if (outer.ValueKind != inner.ValueKind)
            return $"{path} is a {outer.ValueKind} where the unscaled drawing holds a {inner.ValueKind}";
        switch (outer.ValueKind)
        {
            case JsonValueKind.Object:
                // Members are compared by position, so the same names in a different order are a
                // mismatch even when the values correspond.
                var properties = outer.EnumerateObject().ToList();
                var unscaled = inner.EnumerateObject().ToList();
                if (properties.Count != unscaled.Count) return $"{path} has {properties.Count} members where the unscaled drawing's has {unscaled.Count}";
                for (var i = 0; i < properties.Count; i++)
                {
                    if (!string.Equals(properties[i].Name, unscaled[i].Name, StringComparison.Ordinal))
                        return $"{path} member {i} is '{properties[i].Name}' where the unscaled drawing's is '{unscaled[i].Name}'";
                    if (Mismatch(properties[i].Value, unscaled[i].Value, $"{path}.{properties[i].Name}", properties[i].Name, rung, meter) is { } deeper) return deeper;
                }
                return null;
            case JsonValueKind.Array:
                var count = outer.GetArrayLength();
                if (count != inner.GetArrayLength()) return $"{path} has {count} items where the unscaled drawing's has {inner.GetArrayLength()}";
                for (var i = 0; i < count; i++)
                {
                    if (Mismatch(outer[i], inner[i], $"{path}[{i}]", name, rung, meter) is { } deeper) return deeper;
                }
                return null;
            // lineCount values, including items of a lineCount array since arrays pass the parent
            // name down, must match character for character, so 2 and 2.0 differ.
            case JsonValueKind.Number when name == "lineCount":
                return string.Equals(outer.GetRawText(), inner.GetRawText(), StringComparison.Ordinal) ? null : $"{path} = {outer.GetRawText()} where the unscaled drawing's is {inner.GetRawText()}";
            // Other numbers are compared after parsing, so differently written literals of equal
            // value match when the outer one equals the shrunk inner one.
            case JsonValueKind.Number:
                var scaled = F32(outer);
                var original = F32(inner);
                if (scaled is not { } scaledValue || original is not { } originalValue) return $"{path} is not a finite binary32 value";
                return scaledValue.Equals(rung.Shrink(originalValue))
                    ? null : $"{path} = {outer.GetRawText()} where the unscaled value is {inner.GetRawText()}";
            // Strings, booleans and nulls are compared by their raw text, so the same string
            // written with different escapes is a mismatch.
            default:
                return string.Equals(outer.GetRawText(), inner.GetRawText(), StringComparison.Ordinal)
                    ? null : $"{path} = {outer.GetRawText()} where the unscaled drawing's is {inner.GetRawText()}";
        }
    }

    /// <summary>
    /// GetProperty cannot miss here because the core-member loop in Validate has already confirmed
    /// each member on the root.
    /// </summary>
    private static string Core(JsonElement root)
    {
        using var memory = new MemoryStream();
        // The writer is disposed, and so flushed, before the buffer is read; reading inside the
        // block could miss pending bytes.
        using (var writer = new Utf8JsonWriter(memory))
        {
            writer.WriteStartObject();
            foreach (var name in CoreMembers)
            {
                writer.WritePropertyName(name);
                root.GetProperty(name).WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(memory.ToArray());
    }

    /// <summary>
    /// Only the MalformedDrawing rule maps to the malformed kind; every other rule becomes Invalid,
    /// with the meter's totals so far.
    /// </summary>
    private static ValidationOutcome Refuse(ValidationMeter meter, ValidationRule rule, string detail)
        => ValidationOutcome.Refuse(new ValidationFailure(
            rule == ValidationRule.MalformedDrawing ? FailureKind.MalformedDrawing : FailureKind.Invalid,
            ImmutableArray.Create(new Violation(rule, [], detail)), meter.Spent, meter.Reads));
}
