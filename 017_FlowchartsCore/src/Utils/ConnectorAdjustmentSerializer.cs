/*
 * Reads, writes and mirrors a JSON envelope of connector segment adjustments kept in an alt-text
 * string. TryDeserialize and ReverseEntry check each entry the same way: they require a usable
 * index, an axis letter and a finite fraction, and they default the optional offset, point count
 * and axis mask. Serialize writes the keys those readers look up. Reverse re-emits a version-3
 * payload entry by entry as hand-built JSON, using ComplementFraction and ReverseBits to mirror
 * entries that fall inside their recorded segment interval. IsOurs checks only the envelope shape,
 * and the version test lives in the readers.
 */
using System.Globalization;
using System.Text.Json;

namespace Flowcharts.Core.Utils;

/// <summary>
/// Per-connector V/H segment adjustments, carried as a JSON envelope in the alt/description string.
/// <para>
/// v3 carries the topology fence with every adjustment: the point count and axis mask that were live when the user changed
/// one point. Payloads of any other version are rejected whole.
/// </para>
/// </summary>
public static class ConnectorAdjustmentSerializer
{
    /// <summary>
    /// Serialize and Reverse write this value, and the readers accept only an exact match, so any
    /// other fcadj number reads as null or passes through Reverse untouched.
    /// </summary>
    private const int SchemaVersion = 3;

    /// <summary>Upper bound on masked bend owners (<see cref="ConnectorAdjustmentState.AxisMask"/> is an <c>int</c>).</summary>
    private const int MaxMaskedSegments = 32;

    /// <summary>Alt-text string → valid adjustment states, or <c>null</c> if absent/invalid/not ours.</summary>
    public static IReadOnlyList<ConnectorAdjustmentState> TryDeserialize(string? altText)
    {
        if (string.IsNullOrWhiteSpace(altText)) return null!;
        try
        {
            // Malformed JSON throws JsonException, which is caught at the end and turned into
            // null.
            using var doc = JsonDocument.Parse(altText);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null!;
            if (!root.TryGetProperty("fcadj", out JsonElement versionEl) || versionEl.ValueKind != JsonValueKind.Number ||
                !versionEl.TryGetInt32(out int version) || version != SchemaVersion) return null!;
            if (!root.TryGetProperty("adjs", out JsonElement adjsEl) || adjsEl.ValueKind != JsonValueKind.Array) return null!;

            var list = new List<ConnectorAdjustmentState>();
            // Entries are judged one by one, so a bad entry is skipped instead of failing the
            // whole payload.
            foreach (JsonElement e in adjsEl.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                if (!e.TryGetProperty("pi", out JsonElement piEl) || piEl.ValueKind != JsonValueKind.Number ||
                    !piEl.TryGetInt32(out int pi)) continue;
                if (!e.TryGetProperty("axis", out JsonElement axEl) || axEl.ValueKind != JsonValueKind.String) continue;
                string axis = axEl.GetString()!;
                bool vertical;
                // The axis letter is case-insensitive: X sets vertical, Y clears it, and any other
                // string skips the entry.
                if (string.Equals(axis, "X", StringComparison.OrdinalIgnoreCase)) vertical = true;
                else if (string.Equals(axis, "Y", StringComparison.OrdinalIgnoreCase)) vertical = false;
                else continue;
                // t is required and must be finite, and it is then clamped, so 1.3 becomes 1 and
                // -0.2 becomes 0.
                if (!e.TryGetProperty("t", out JsonElement tEl) || tEl.ValueKind != JsonValueKind.Number ||
                    !tEl.TryGetSingle(out float t) || float.IsNaN(t) || float.IsInfinity(t)) continue;
                t = Math.Clamp(t, 0f, 1f);
                float o = 0f;
                if (e.TryGetProperty("o", out JsonElement oEl) && oEl.ValueKind == JsonValueKind.Number &&
                    oEl.TryGetSingle(out float oParsed) && !float.IsNaN(oParsed) && !float.IsInfinity(oParsed)) o = oParsed;
                int pointCount = 0;
                int axisMask = 0;
                // A missing or negative n leaves PointCount at 0, which MatchesTopology treats as
                // unknown topology.
                if (e.TryGetProperty("n", out JsonElement nEl) && nEl.ValueKind == JsonValueKind.Number &&
                    nEl.TryGetInt32(out int n) && n >= 0) pointCount = n;
                if (e.TryGetProperty("ax", out JsonElement axMaskEl) && axMaskEl.ValueKind == JsonValueKind.Number &&
                    axMaskEl.TryGetInt32(out int mask)) axisMask = mask;
                list.Add(new ConnectorAdjustmentState(pi, vertical, t, o, pointCount, axisMask));
            }
            // An empty adjs array, or one whose entries were all skipped, yields null rather than
            // an empty list.
            return list.Count > 0 ? list : null!;
        }
        catch (JsonException) { return null!; }
    }

    /// <summary>Serialize states into the versioned envelope.</summary>
    public static string Serialize(IReadOnlyList<ConnectorAdjustmentState> adjustments)
    {
        // An empty input still produces an envelope with an empty adjs array, which TryDeserialize
        // reads back as null.
        var entries = new object[adjustments.Count];
        for (int i = 0; i < adjustments.Count; i++)
        {
            ConnectorAdjustmentState a = adjustments[i];
            // Anonymous-type member names become the JSON keys verbatim and match the keys both
            // readers look up; Vertical true is written as X.
            entries[i] = new { pi = a.PointIndex, axis = a.Vertical ? "X" : "Y", t = a.T, o = a.O, n = a.PointCount, ax = a.AxisMask };
        }
        return JsonSerializer.Serialize(new { fcadj = SchemaVersion, adjs = entries });
    }

    /// <summary>True iff the string parses as our envelope.</summary>
    public static bool IsOurs(string? altText)
    {
        if (string.IsNullOrWhiteSpace(altText)) return false;
        try
        {
            using var doc = JsonDocument.Parse(altText);
            JsonElement root = doc.RootElement;
            // Only the presence and kinds of fcadj and adjs are tested, so a payload of another
            // version, or with unreadable entries, still counts as ours.
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("fcadj", out JsonElement v) && v.ValueKind == JsonValueKind.Number
                && root.TryGetProperty("adjs", out JsonElement a) && a.ValueKind == JsonValueKind.Array;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Mirrors a connector's adjustments for a reversed connector: each interior entry's point index is reflected across
    /// the masked-segment interval, its axis mask bits are reversed and its fraction is complemented about <c>0.5</c>.
    /// Entries outside the interval are kept as they are. A non-ours or other-version payload passes through unchanged.
    /// </summary>
    public static string Reverse(string altText)
    {
        if (!IsOurs(altText)) return altText;
        using var doc = JsonDocument.Parse(altText);
        JsonElement root = doc.RootElement;
        // IsOurs accepts any numeric fcadj, so a version other than SchemaVersion is caught here
        // and the input is returned unchanged.
        if (!root.TryGetProperty("fcadj", out JsonElement v) || v.ValueKind != JsonValueKind.Number ||
            !v.TryGetInt32(out int version) || version != SchemaVersion) return altText;
        var entries = new List<string>();
        foreach (JsonElement e in root.GetProperty("adjs").EnumerateArray())
        {
            // Entries that ReverseEntry cannot read are dropped from the output, not copied.
            string? reversed = ReverseEntry(e);
            if (reversed is not null) entries.Add(reversed);
        }
        // The envelope is built by concatenation so each entry's raw number text survives; if
        // every entry was dropped, the result has an empty adjs array.
        return "{\"fcadj\":" + SchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + ",\"adjs\":[" + string.Join(",", entries) + "]}";
    }

    /// <summary>One entry, mirrored: index reflected and fraction complemented about 0.5; everything else verbatim.</summary>
    private static string? ReverseEntry(JsonElement entry)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        if (entry.ValueKind != JsonValueKind.Object) return null;
        // Validation matches TryDeserialize, except that a bad entry returns null here and t is
        // not clamped.
        if (!entry.TryGetProperty("pi", out JsonElement piEl) || piEl.ValueKind != JsonValueKind.Number ||
            !piEl.TryGetInt32(out int pi)) return null;
        if (!entry.TryGetProperty("axis", out JsonElement axEl) || axEl.ValueKind != JsonValueKind.String) return null;
        string axis = axEl.GetString()!;
        bool vertical;
        if (string.Equals(axis, "X", StringComparison.OrdinalIgnoreCase)) vertical = true;
        else if (string.Equals(axis, "Y", StringComparison.OrdinalIgnoreCase)) vertical = false;
        else return null;
        if (!entry.TryGetProperty("t", out JsonElement tEl) || tEl.ValueKind != JsonValueKind.Number ||
            !tEl.TryGetSingle(out float t) || float.IsNaN(t) || float.IsInfinity(t)) return null;

        // The offset is copied as its raw JSON text, so no float rounding touches it; a missing or
        // non-finite offset becomes 0.
        string oText = "0";
        if (entry.TryGetProperty("o", out JsonElement oEl) && oEl.ValueKind == JsonValueKind.Number &&
            oEl.TryGetSingle(out float oParsed) && !float.IsNaN(oParsed) && !float.IsInfinity(oParsed))
            oText = oEl.GetRawText();

        int pointCount = 0;
        int axisMask = 0;
        if (entry.TryGetProperty("n", out JsonElement nEl) && nEl.ValueKind == JsonValueKind.Number &&
            nEl.TryGetInt32(out int n) && n >= 0) pointCount = n;
        if (entry.TryGetProperty("ax", out JsonElement axMaskEl) && axMaskEl.ValueKind == JsonValueKind.Number &&
            axMaskEl.TryGetInt32(out int mask)) axisMask = mask;

        // t stays as raw text unless the entry is mirrored, so entries outside the interval keep
        // their exact number.
        string tText = tEl.GetRawText();
        // A connector with n points has n - 1 segments, so valid indices run from 0 to n - 2.
        int intervalWidth = pointCount - 1;
        // Mirroring needs a known topology, a width within the mask bound and an index inside the
        // interval; otherwise pi, the mask and t stay as read.
        if (pointCount >= 2 && intervalWidth <= MaxMaskedSegments && pi >= 0 && pi < intervalWidth)
        {
            // Example: n = 5 gives width 4, so pi 1 becomes 4 - 1 - 1 = 2 and pi 0 becomes 3.
            pi = intervalWidth - 1 - pi;
            // With width 4, mask 0b0011 becomes 0b1100, so each bit follows its segment to the
            // mirrored index.
            axisMask = ReverseBits(axisMask, intervalWidth);
            tText = ComplementFraction(tText, t);
        }

        // All six keys are always written, so a missing n or ax comes back as an explicit 0.
        return "{\"pi\":" + pi.ToString(inv) + ",\"axis\":\"" + (vertical ? "X" : "Y") + "\",\"t\":" + tText
            + ",\"o\":" + oText + ",\"n\":" + pointCount.ToString(inv) + ",\"ax\":" + axisMask.ToString(inv) + "}";
    }

    /// <summary>The raw fraction mirrored across 0.5, without transient binary-floating rounding.</summary>
    private static string ComplementFraction(string rawText, float fallback)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Parsing the raw text as decimal keeps its digits exact; if that fails, the float read
        // earlier is clamped and used instead.
        if (!decimal.TryParse(rawText, NumberStyles.Float, inv, out decimal t))
            t = (decimal)Math.Clamp(fallback, 0f, 1f);
        // Clamping first keeps the result within 0 to 1, so a raw 1.2 mirrors to 0.
        decimal mirrored = decimal.One - Math.Clamp(t, decimal.Zero, decimal.One);
        if (mirrored == decimal.Zero) return "0";

        // Dividing by one written with a large scale drops trailing zeros, so 1 - 0.250 prints as
        // 0.75 rather than 0.750.
        mirrored /= 1.0000000000000000000000000000m;
        // Tiny results switch to exponent form: a raw 0.99995 mirrors to 0.00005 and prints as
        // 5E-05, which is still a valid JSON number.
        return mirrored < 0.0001m
            ? mirrored.ToString("0.#########E+00", inv)
            : mirrored.ToString(inv);
    }

    /// <summary>Reflects bits across a fixed-width interval: old owner <c>i</c> becomes <c>width - 1 - i</c>.</summary>
    private static int ReverseBits(int mask, int width)
    {
        int reversed = 0;
        // Bits at or above width are discarded; for example, with width 3, mask 0b001 becomes
        // 0b100.
        for (int i = 0; i < width; i++)
            if ((mask & (1 << i)) != 0) reversed |= 1 << (width - 1 - i);
        return reversed;
    }
}
