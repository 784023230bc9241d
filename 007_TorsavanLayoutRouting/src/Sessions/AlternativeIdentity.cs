using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Rules;

namespace Torsavan.Layout.Routing.Sessions;

/// <summary>One canonical solution alternative.</summary>
/// <remarks>The encoding is the bit-exact identity. The digest is a separate, always-verified
/// fast equality key: a colliding digest that maps two different encodings to one value keeps
/// both alternatives. Every byte of both is charged to the meter.</remarks>
internal sealed record AlternativeKey(string Encoding, string Sha256Hex);

/// <summary>Canonical identity of a complete assignment, metered byte by byte.</summary>
/// <remarks>Encoded: edge index and the identifier's UTF-16 bytes; side numbers; point count and
/// every coordinate as its IEEE single bit pattern (negative zero folded onto zero so the two
/// spellings of one origin cannot fork an alternative); the label box as four coordinates; and
/// "no label" as a place holder. Each field is delimited, so a boundary shift changes the bytes.
/// "FormatTag": "torsavan-alt/1".</remarks>
internal static class AlternativeIdentity
{
    public const string FormatTag = "torsavan-alt/1";
    private const long NumberUnits = 2L;
    private const string HexDigits = "0123456789abcdef";

    public static AlternativeKey Compute(MeterGate gate, ImmutableArray<EdgeChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(gate);
        if (choices.IsDefault)
        {
            throw new ArgumentException("A complete assignment is required.", nameof(choices));
        }

        gate.Charge(WorkUnits.StringScan(FormatTag.Length));
        StringBuilder text = new();
        text.Append(FormatTag);
        for (int edge = 0; edge < choices.Length; edge++)
        {
            EdgeChoice choice = choices[edge];
            // A null slot or one out of place would make the same bytes describe a different
            // assignment, so the array must be complete and positioned by edge index.
            if (choice == null || choice.EdgeIndex != edge)
            {
                throw new ArgumentException("Choices must be indexed by edge index.", nameof(choices));
            }

            AppendEdge(gate, text, choice);
        }

        string encoding = text.ToString();
        // Charged before hashing; every character is ASCII (tag, digits, hex and delimiters), so
        // the ASCII encoding maps one character to one byte without loss.
        gate.Charge(WorkUnits.Sha256(encoding.Length));
        byte[] raw = SHA256.HashData(Encoding.ASCII.GetBytes(encoding));
        return new AlternativeKey(encoding, Convert.ToHexStringLower(raw));
    }

    private static void AppendEdge(MeterGate gate, StringBuilder text, EdgeChoice choice)
    {
        string edgeId = choice.Edge.Id;
        // Each UTF-16 unit becomes four hex digits, hence four times the scan cost, plus the two
        // number units for the length prefix.
        gate.Charge(MeterGate.Add(NumberUnits, MeterGate.Multiply(4L, WorkUnits.StringScan(edgeId.Length))));
        text.Append('E');
        // The length prefix keeps identifiers unambiguous: "ab" and "a" followed by a field can
        // never produce the same bytes.
        text.Append(edgeId.Length.ToString(CultureInfo.InvariantCulture));
        text.Append(':');
        foreach (char unit in edgeId)
        {
            // Writing code units as fixed-width hex keeps delimiter characters inside an
            // identifier from being read as field boundaries.
            AppendHex(text, unit, 4);
        }

        RouteShape route = choice.Route;
        gate.Charge(4L);
        text.Append('|');
        text.Append(((int)route.FromSide).ToString(CultureInfo.InvariantCulture));
        text.Append(',');
        text.Append(((int)route.ToSide).ToString(CultureInfo.InvariantCulture));
        ImmutableArray<Point> points = route.Points;
        // One tick per point covers both coordinates; the extra unit pays for the count prefix.
        // For example, 3 points admit 3 × 2 + 1 = 7 units.
        BulkAdmission admission = gate.AdmitBulk(MeterGate.Add(MeterGate.Multiply(points.Length, 2L), 1L), 2L);
        text.Append('|');
        text.Append(points.Length.ToString(CultureInfo.InvariantCulture));
        text.Append(':');
        foreach (Point point in points)
        {
            admission.Tick();
            AppendFloat(text, point.X);
            AppendFloat(text, point.Y);
        }

        text.Append('|');
        LabelPlacement label = choice.Label;
        if (label != null)
        {
            // Eight units cover the four label coordinates, two units each.
            gate.Charge(8L);
            text.Append('L');
            AppendFloat(text, label.Box.X);
            AppendFloat(text, label.Box.Y);
            AppendFloat(text, label.Box.Width);
            AppendFloat(text, label.Box.Height);
        }
        else
        {
            gate.Charge(NumberUnits);
            text.Append('N');
        }

        // The terminator closes each edge's record, so the record boundaries of consecutive edges
        // cannot shift.
        text.Append(';');
    }

    private static void AppendFloat(StringBuilder text, float value)
    {
        // Comparing with zero is true for both positive and negative zero, so both fold onto the
        // positive-zero bit pattern; any other value, NaN included, keeps its own bits.
        float folded = value == 0f ? 0f : value;
        AppendHex(text, (uint)System.BitConverter.SingleToInt32Bits(folded), 8);
    }

    private static void AppendHex(StringBuilder text, uint value, int digits)
    {
        // Digits are written most significant first. For example, 0x3F80 with four digits writes
        // "3f80".
        for (int shift = (digits - 1) * 4; shift >= 0; shift -= 4)
        {
            text.Append(HexDigits[(int)((value >> shift) & 0xF)]);
        }
    }
}

/// <summary>Remembers the encodings already emitted so each alternative is reported once.</summary>
internal sealed class AlternativeDedup
{
    private readonly HashSet<string> _emitted = new(StringComparer.Ordinal);

    public int Count => _emitted.Count;

    public bool TryAdd(MeterGate gate, AlternativeKey key)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(key);
        gate.Charge(WorkUnits.StringScan(key.Encoding.Length));
        // Ordinal comparison of the full encoding decides duplicates, so a shared digest alone
        // never merges two alternatives.
        return _emitted.Add(key.Encoding);
    }
}

/// <summary>One fully checked assignment's metrics, from its final canonical coordinates.</summary>
/// <remarks><c>preferDirectionReversals</c> counts segments whose axis and sign equal the edge's own
/// through direction; every backward, inward, or perpendicular segment does not count.</remarks>
internal static class MetricsCalculator
{
    public static RoutingMetrics Compute(RuleContext ctx, ImmutableArray<EdgeChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        if (choices.IsDefault)
        {
            throw new ArgumentException("A complete assignment is required.", nameof(choices));
        }

        MeterGate gate = ctx.Gate;
        Axis flow = ctx.Scene.Frame.FlowAxis;
        long segments = 0;
        long bends = 0;
        long bendsPerEdgeMaximum = 0;
        long reversals = 0;
        RouterDyadic total = RouterDyadic.Zero;
        foreach (EdgeChoice choice in choices)
        {
            RouteShape route = choice.Route;
            gate.Charge(MeterGate.Multiply(route.SegmentCount, 2L));
            segments = checked(segments + route.SegmentCount);
            bends = checked(bends + route.BendCount);
            bendsPerEdgeMaximum = Math.Max(bendsPerEdgeMaximum, route.BendCount);
            // The through direction is the opposite sign of the edge's local sign, measured along
            // the flow axis.
            int through = -choice.Edge.LocalSign;
            foreach (RouteSegment segment in route.Segments)
            {
                if (segment.Axis == flow && segment.Sign == through)
                {
                    reversals = checked(reversals + 1);
                }

                total += segment.Length;
            }
        }

        // The total is summed exactly as dyadic values and formatted once at the end, so no
        // rounding builds up across segments.
        gate.Charge(WorkUnits.DecimalFormat(total.MantissaBitLength, total.Exponent));
        return new RoutingMetrics(
            segments, bends, bendsPerEdgeMaximum, reversals, total.ToDecimalString());
    }
}

/// <summary>Builds the public solution from a complete assignment (metered, cloned labels).</summary>
/// <remarks>"SearchIdentification": "torsavan-router-search/3;domain=sp1;segments=ascending-uncapped
/// ;pairs=supplied-distinct;tracks=near-midpoint-lower-first;events=ev5;midpoints=1
/// ;labels=lb5;order=or3;backtrack=chronological".</remarks>
internal static class SolutionFactory
{
    public static RoutingSolution Create(
        RuleContext ctx, ImmutableArray<EdgeChoice> choices, AlternativeKey key, RoutingMetrics metrics)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(metrics);
        if (choices.IsDefault)
        {
            throw new ArgumentException("A complete assignment is required.", nameof(choices));
        }

        MeterGate gate = ctx.Gate;
        // Validation runs in full before anything is built, so a corrupt assignment throws before
        // any output is charged or allocated.
        BulkAdmission preflight = gate.AdmitBulk(choices.Length, 2L);
        int labelCount = 0;
        for (int index = 0; index < choices.Length; index++)
        {
            preflight.Tick();
            EdgeChoice choice = choices[index];
            if (choice == null || choice.EdgeIndex != index)
            {
                throw new ArgumentException("Choices must be indexed by edge index.", nameof(choices));
            }

            if (choice.Edge.Source.Label.HasValue != (choice.Label != null))
            {
                // The problem model already rejected this; a placement without its label record
                // is a corrupted assignment, never a successful solution.
                throw new ArgumentException(
                    "A labelled edge needs exactly one label, an unlabelled edge none.", nameof(choices));
            }

            if (choice.Label != null)
            {
                labelCount++;
            }
        }

        ImmutableArray<RoutedEdge>.Builder edges = ImmutableArray.CreateBuilder<RoutedEdge>(choices.Length);
        // The builders are sized to the exact counts, which MoveToImmutable requires; labelCount
        // comes from the preflight pass.
        ImmutableArray<PlacedLabel>.Builder labels = ImmutableArray.CreateBuilder<PlacedLabel>(labelCount);
        foreach (EdgeChoice choice in choices)
        {
            RouteShape route = choice.Route;
            LabelPlacement label = choice.Label;
            gate.Charge(
                MeterGate.Multiply(MeterGate.Add(route.Points.Length, label != null ? 1 : 0), 1L));
            edges.Add(new RoutedEdge(choice.Edge.Id, route.FromSide, route.ToSide, route.Points));
            if (label != null)
            {
                labels.Add(new PlacedLabel(choice.Edge.Id, label.Box));
            }
        }

        return new RoutingSolution(
            ctx.Scene.Problem.Identity,
            "torsavan-router-search/3;domain=sp1;segments=ascending-uncapped;pairs=supplied-distinct"
            + ";tracks=near-midpoint-lower-first;events=ev5;midpoints=1;labels=lb5;order=or3;backtrack=chronological",
            key.Sha256Hex,
            edges.MoveToImmutable(),
            labels.MoveToImmutable(),
            metrics);
    }
}
