/*
 * Ranks layout candidates by a lexicographic key and renders that key as invariant-culture text.
 * Smaller values sort first. Optional parts (line counts, size area) are compared only when both
 * sides supply them.
 */
using System.Globalization;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

/// <summary>The staged acceptance key from the specification.</summary>
public sealed record StageQuality(int LicensedBends, int Classes, int LargestLines, int TotalLines, Dyadic TurnScore, int Bands, int DOrder)
    : IComparable<StageQuality>
{
    /// <summary>
    /// Compared second, straight after licensed bends, even though it is not a positional
    /// parameter; it defaults to zero.
    /// </summary>
    public int AgainstFlow { get; init; }
    public bool LinesCompared { get; init; } = true;
    public Dyadic? SizeArea { get; init; }

    /// <summary>Lexicographic quality: bends, against-flow, class count, turn score, band count, then lines (when compared), size area and D order as tie-breakers.</summary>
    public int CompareTo(StageQuality? other)
    {
        ArgumentNullException.ThrowIfNull(other);
        int c;
        if ((c = LicensedBends.CompareTo(other.LicensedBends)) != 0) return c;
        if ((c = AgainstFlow.CompareTo(other.AgainstFlow)) != 0) return c;
        if ((c = Classes.CompareTo(other.Classes)) != 0) return c;
        if ((c = TurnScore.CompareTo(other.TurnScore)) != 0) return c;
        if ((c = Bands.CompareTo(other.Bands)) != 0) return c;
        // Both sides must opt in; e.g. 5/20 against 3/10 lines falls through to size area if
        // either flag is false.
        if (LinesCompared && other.LinesCompared)
        {
            if ((c = LargestLines.CompareTo(other.LargestLines)) != 0) return c;
            if ((c = TotalLines.CompareTo(other.TotalLines)) != 0) return c;
        }
        // A null size area on either side skips this step.
        if (SizeArea is { } size && other.SizeArea is { } otherSize && (c = size.CompareTo(otherSize)) != 0) return c;

        return DOrder.CompareTo(other.DOrder);
    }

    /// <summary>
    /// Not used by CompareTo, but record equality includes it, so CompareTo returning zero does not
    /// imply Equals.
    /// </summary>
    public string Version { get; init; } = "stage-quality/6";

    public override string ToString()
    {
        var inv = CultureInfo.InvariantCulture;
        string lines = LinesCompared
            ? ", lines " + LargestLines.ToString(inv) + "/" + TotalLines.ToString(inv)
            : ", lines not compared (S1)";
        string area = SizeArea is { } size ? ", size area " + size.ToFractionString() : "";
        return Version
            + ": licensed bends " + LicensedBends.ToString(inv)
            + ", against-flow " + AgainstFlow.ToString(inv)
            + ", classes " + Classes.ToString(inv)
            + ", turn score " + TurnScore.ToFractionString()
            + ", bands " + Bands.ToString(inv)
            + lines
            + area
            + ", D " + (DOrder == 0 ? "14" : "8");
    }
}
