using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>
/// Adds the broken entries of an ordering-constrained search's published drawing to its geometry
/// document as a <c>brokenOrdering</c> record. The document is then validated again under the
/// drawing's own context, so the record that is published is the record that was checked.
/// </summary>
internal static class OrderingPublication
{
    /// <summary>
    /// Each refusal path returns the result with its drawing removed and an OrderingRecord whose
    /// first field is false. Only the success path mutates and returns the same result instance.
    /// </summary>
    public static StructuralLayoutResult Publish(StructuralLayoutResult result)
    {
        var context = result.DrawingContext;
        var drawn = result.Materialized;

        if (drawn is null || result.Drawing is null || context?.OrderingReading is null
            || context.Ordering.IsEmpty)
            return result;

        // A certificate issued under another context cannot be revalidated with this context, so
        // the drawing is withdrawn and no validation work is charged, recorded as zero.
        if (!string.Equals(result.Drawing.ContextIdentity, context.Identity, StringComparison.Ordinal))
        {
            const string refusal = "ordering-constraints/1: the certificate was issued for another context than the drawing's, " +
                "so its record cannot be validated with it; no drawing is published";
            var refused = result.WithoutDrawing(StructuralSearchOutcome.IndependentCheckFailed, refusal);
            refused.OrderingRecord = new OrderingRecordPass(false, 0, refusal);
            return refused;
        }

        // A reason is assigned only to entries the geometry breaks, and the winner row's conflict
        // turns only choose between the two default reasons.
        var broken = Broken(context.Ordering, drawn, Conflicts(result.Winner));
        var json = Json(drawn.GeometryJson, broken);

        // The document with its record is validated again under the drawing's own context,
        // departure length, convention, capability and relaxations.
        var validation = AdomainValidator.Validate(
            context, json, result.Drawing.DepartureLength,
            result.Drawing.ConventionKind, result.Drawing.Capability,
            result.Drawing.Relaxations ?? RuleRelaxations.None, 1L << 40, CancellationToken.None);
        var certificate = validation.Validated;
        if (certificate is null)
        {
            var diagnostic = "ordering-constraints/1: the drawing with its record was refused, so no drawing is published: " +
                validation.Failure;
            var refused = result.WithoutDrawing(StructuralSearchOutcome.IndependentCheckFailed, diagnostic);
            refused.OrderingRecord = new OrderingRecordPass(false, validation.Failure.Spent, diagnostic);
            return refused;
        }

        // The materialized JSON, the certificate and the drawing identity are replaced together,
        // so the published bytes match the certificate the identity is derived from.
        result.Materialized = drawn with { GeometryJson = json };
        result.Drawing = certificate;
        result.DrawingIdentity = result.Fingerprint?.DrawingIdentity(certificate);

        var met = 0;
        foreach (var verdict in certificate.Ordering)
            if (verdict.Met) { met++; }
        result.OrderingRecord = new OrderingRecordPass(
            true, certificate.Spent,
            "ordering-constraints/1: " + I(met) + " of " + I(certificate.Ordering.Length) +
            " met; " + I(broken.Count) + " broken entr" + (broken.Count == 1 ? "y" : "ies") +
            " written as brokenOrdering and validated with the drawing, work " + I(certificate.Spent) +
            " charged to no budget");
        return result;
    }

    /// <summary>The entries whose relation the drawing did not meet.</summary>
    internal static List<(OrderingEntry Entry, string Reason)> Broken(
        System.Collections.Immutable.ImmutableArray<OrderingEntry> entries,
        MaterializedDrawing drawn,
        IReadOnlySet<int>? conflicts = null)
    {
        // A later node with the same id overwrites an earlier one. An entry whose target or anchor
        // has no node throws KeyNotFoundException instead of being reported.
        var boxes = new Dictionary<string, Box32>(StringComparer.Ordinal);
        foreach (var node in drawn.Nodes) boxes[node.Id.Value] = node.Box;

        var list = new List<(OrderingEntry Entry, string Reason)>();
        foreach (var entry in entries)
            if (!Holds(entry.Relation, boxes[entry.Target.Value], boxes[entry.Anchor.Value]))
                list.Add((entry, entry.Reason ?? (conflicts is not null && conflicts.Contains(entry.Turn)
                    ? "conflictsWithOrdering" : "notHonoured")));
        return list;
    }

    /// <summary>
    /// The turns the winner row's own diagnostics record as conflicting with the ordering;
    /// null when the row records none.
    /// </summary>
    private static HashSet<int>? Conflicts(ProposalRow? winner)
    {
        if (winner?.Diagnostics is not { } row
            || !row.TryGetValue("ordering-constraints/1 conflicts", out var list))
            return null;
        var turns = new HashSet<int>();
        // An empty or missing value gives an empty set or null. A part that is not an integer
        // throws FormatException, and spaces around commas are accepted by int.Parse.
        foreach (var part in list.Split(',', StringSplitOptions.RemoveEmptyEntries))
            turns.Add(int.Parse(part, CultureInfo.InvariantCulture));
        return turns;
    }

    /// <summary>
    /// Whether the target box stands in the relation to the anchor box. Every sum is exact;
    /// the alignment relations hold when the doubled centres differ by at most one.
    /// </summary>
    internal static bool Holds(OrderingRelation relation, Box32 t, Box32 a)
    {
        var left = Exact(t.X);
        var top = Exact(t.Y);
        var anchorLeft = Exact(a.X);
        var anchorTop = Exact(a.Y);
        var right = Plus(left, Exact(t.Width));
        var bottom = Plus(top, Exact(t.Height));
        var anchorRight = Plus(anchorLeft, Exact(a.Width));
        var anchorBottom = Plus(anchorTop, Exact(a.Height));
        switch (relation)
        {
            // Edges that touch count as met, so a target whose left equals the anchor's right is
            // before it.
            case OrderingRelation.RightOf: return left >= anchorRight;
            case OrderingRelation.LeftOf: return right <= anchorLeft;
            case OrderingRelation.Above: return bottom <= anchorTop;
            case OrderingRelation.Below: return top >= anchorBottom;
            // Doubled centres are compared so no halving is needed. For example, 0 to 10 gives 10
            // and 1 to 10 gives 11, which are within one of each other, so they count as aligned.
            case OrderingRelation.SameColumn: return Close(Plus(left, right), Plus(anchorLeft, anchorRight));
            case OrderingRelation.SameRow: return Close(Plus(top, bottom), Plus(anchorTop, anchorBottom));
            default: throw new ArgumentOutOfRangeException(nameof(relation), "not an ordering relation");
        }
    }

    /// <summary>
    /// Appends the record to the document before its closing brace, leaving the bytes before it
    /// unchanged. Each entry carries target, relation, anchor, weight and reason.
    /// </summary>
    internal static string Json(
        string json, IReadOnlyList<(OrderingEntry Entry, string Reason)> broken)
    {
        var close = json.LastIndexOf('}');
        if (close < 0) throw new InvalidOperationException("the published drawing is not a JSON object");
        // Trailing whitespace before the final brace is cut, so the comma follows the last value
        // directly. The text from the brace on is appended unchanged.
        var body = close;
        while (body > 0 && char.IsWhiteSpace(json[body - 1])) body--;

        // The capacity is only an estimate of 64 characters of framing and 160 per entry, and the
        // builder grows past it if needed.
        var s = new System.Text.StringBuilder(json.Length + 64 + 160 * broken.Count);
        s.Append(json, 0, body).Append(",\n  \"").Append("brokenOrdering").Append("\": [");
        for (var k = 0; k < broken.Count; k++)
        {
            var (entry, reason) = broken[k];
            s.Append(k == 0 ? "\n" : ",\n").Append("    {\n");
            s.Append("      \"target\": ").Append(Quote(entry.Target.Value)).Append(",\n");
            s.Append("      \"relation\": \"").Append(entry.RelationName).Append("\",\n");
            s.Append("      \"anchor\": ").Append(Quote(entry.Anchor.Value)).Append(",\n");
            // The "R" format writes the weight with enough digits to read back the same binary32
            // value.
            s.Append("      \"weight\": ").Append(entry.WeightBinary32.ToString("R", CultureInfo.InvariantCulture)).Append(",\n");
            // The reason is written without escaping, so it must not contain quotes, backslashes
            // or control characters.
            s.Append("      \"reason\": \"").Append(reason).Append("\"\n");
            s.Append("    }");
        }
        // With no broken entries the record is written as an empty array.
        s.Append(broken.Count == 0 ? "]\n" : "\n  ]\n");
        s.Append(json, close, json.Length - close);
        return s.ToString();
    }

    /// <summary>
    /// A JSON string literal: quotes and backslashes escaped, control, non-ASCII and
    /// markup-sensitive characters written as <c>\u</c> escapes.
    /// </summary>
    private static string Quote(string value)
    {
        var s = new System.Text.StringBuilder(value.Length + 2).Append('"');
        foreach (var c in value)
        {
            if (c == '"') s.Append("\\\"");
            else if (c == '\\') s.Append("\\\\");
            else if (c < ' ' || c > '~' || c is '&' or '<' or '>' or '\'' or '`' or '+') s.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
            else s.Append(c);
        }
        return s.Append('"').ToString();
    }

    private static string I(long v) => v.ToString(CultureInfo.InvariantCulture);

    internal static Dyadic Exact(float f) => Dyadic.FromBinary32(f);

    internal static Dyadic Plus(Dyadic p, Dyadic q)
    {
        // The exact sum is required, and an edge the Dyadic type cannot hold is treated as an
        // error, not rounded.
        if (!Dyadic.TryAdd(p, q, out var sum)) throw new InvalidOperationException("a box edge left the Dyadic domain");
        return sum;
    }

    internal static bool Close(Dyadic p, Dyadic q)
    {
        var v = Plus(p, -q);
        // The tolerance of one applies to doubled coordinates, so the centres themselves may
        // differ by at most one half.
        return (v.Sign < 0 ? -v : v) <= Dyadic.One;
    }
}
