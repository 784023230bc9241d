using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Fraction = Torsavan.Layout.Solver.PresetOutlineTable.Fraction;

namespace Torsavan.Layout.Solver;

/// <summary>
/// The flowchart presets the solver names as shapes: for each its code,
/// name, MSO shape type number, footprint ratio, and text rectangle as
/// fractions of the shape's width and height, with a note on its outline.
/// </summary>
public static class PresetKindsTable {
    /// <summary>
    /// The version of the table; a published version is never edited in place.
    /// </summary>
    public const string Version = "preset-kinds-table/2";

    /// <summary>
    /// Provenance: read from PowerPoint, ppt-presets-1029 (sha256 af42481f): sites by
    /// glued connectors, text rectangles with zero margins from a 6 pt glyph
    /// less its 1.25 pt advance at the right edge, outlines as SVG; 280 x 160,
    /// 400 x 400 and 160 x 280 pt.
    /// </summary>
    public const string Source = "read from PowerPoint, ppt-presets-1029 (sha256 af42481f): sites by glued connectors, text rectangles with zero margins from a 6 pt glyph less its 1.25 pt advance at the right edge, outlines as SVG; 280 x 160, 400 x 400 and 160 x 280 pt";

    /// <summary>
    /// The PunchedTape's half-stroke allowance: a port on its wavy outline is taken as inside
    /// the outline only within 3/4 of the port's centreline, over the wave's stretch at s = 3/4.
    /// </summary>
    public const string PunchedTapeAllowance = "punched-tape/half-stroke-allowance: inside the outline only within 3/4 of the port's centreline, over the wave's stretch h/10 sqrt(8 s/w - 16 s^2/w^2) at s = 3/4";

    private static Fraction F(long n, long d) => new(n, d);

    /// <summary>Whether a given code is one the solver's own vocabulary names as a shape.</summary>
    public static bool Describes(string code) =>
        code is not null && Kinds.Any(k => k.Code == code);

    /// <summary>The entry for a given shape code, or null where the vocabulary does not name it.</summary>
    public static Kind Of(string code) =>
        code is null ? null : Kinds.FirstOrDefault(k => k.Code == code);

    /// <summary>
    /// The text rectangle's four bounds as fractions of the shape, or null
    /// when the code names no shape.
    /// </summary>
    public static (Fraction Left, Fraction Top, Fraction Right, Fraction Bottom)? TextRectangle(string code) {
        // Lookups are linear scans over the fourteen entries, and a code matches only by exact,
        // case-sensitive string equality.
        var k = Of(code);
        return k is null ? null : (k.Left, k.Top, k.Right, k.Bottom);
    }

    /// <summary>
    /// These give 0.14645 and 0.85355 of each side, the inscribed square's corners.
    /// </summary>
    private static readonly Fraction Round = F(2929, 20_000);
    private static readonly Fraction RoundFar = F(17071, 20_000);

    /// <summary>The fourteen presets the table knows.</summary>
    public static ImmutableArray<Kind> Kinds { get; } = new[] {
        new Kind("6", "Card", 75, 7, 4, F(0,1), F(1,5), F(1,1), F(1,1),
            "the cut corner's diagonal from (0, h/5) to (w/5, 0); text below it"),
        new Kind("10", "AlternateProcess", 62, 7, 4, F(2_441, 87_500), F(2_441, 50_000),
            F(85_059, 87_500), F(47_559, 50_000),
            "corner radius min(w, h)/6, its 45 degree point 0.048816 min(w, h) taken as 0.04882 (inward): 0.04882 x 4/7 of the width and 0.04882 of the height at 7:4 (kinds-table-A)"),
        new Kind("11", "PredefinedProcess", 65, 7, 4, F(1,8), F(0,1), F(7,8), F(1,1),
            "the inner bars at w/8 and 7w/8"),
        new Kind("14", "Connector", 73, 7, 4, Round, Round, RoundFar, RoundFar,
            "an ellipse; the inscribed square at (1 - 1/sqrt 2) / 2; read 0.14645 to 0.85315 at 280 wide"),
        new Kind("15", "OffpageConnector", 74, 7, 4, F(0,1), F(0,1), F(1,1), F(4,5),
            "the point from 4h/5 down to (w/2, h)"),
        new Kind("16", "InternalStorage", 66, 7, 4, F(1,8), F(1,8), F(1,1), F(1,1),
            "the inner lines at w/8 and h/8"),
        new Kind("20", "Display", 88, 7, 4, F(1,6), F(0,1), F(5,6), F(1,1),
            "the point at (0, h/2), the arc's apex at (w, h/2)"),
        new Kind("21", "Delay", 84, 7, 4, F(0,1), Round, RoundFar, RoundFar,
            "the right half an ellipse arc to (w, h/2)"),
        new Kind("22", "SummingJunction", 77, 7, 4, Round, Round, RoundFar, RoundFar,
            "an ellipse with its cross; text as the Connector's"),
        new Kind("23", "Preparation", 70, 7, 4, F(1,5), F(0,1), F(4,5), F(1,1),
            "the hexagon's points at (0, h/2) and (w, h/2)"),
        new Kind("12", "ManualInput", 71, 7, 4, F(0,1), F(1,5), F(1,1), F(1,1),
            "a quadrilateral, the top from (0, h/5) to (w, 0); top port (w/2, h/10)"),
        new Kind("13", "ManualOperation", 72, 7, 4, F(1,5), F(0,1), F(4,5), F(1,1),
            "a trapezoid, the bottom from (w/5, h) to (4w/5, h); ports (w/10, h/2) and (9w/10, h/2)"),
        new Kind("18", "PunchedTape", 76, 7, 4, F(0,1), F(1,5), F(1,1), F(4,5),
            "waves of quarter ellipses w/4 by h/10, vertical at the ports (w/2, h/10) and (w/2, 9h/10); the half stroke allowance there"),
        new Kind("19", "StoredData", 83, 7, 4, F(1,6), F(0,1), F(5,6), F(1,1),
            "the right side a concave quarter ellipse pair w/6 by h/2 centred at (w, h/2); right port (5w/6, h/2)"),
    }.ToImmutableArray();

    /// <summary>ManualInput's top edge starts at (0, h/5).</summary>
    public static Fraction ManualInputTopLeftY { get; } = F(1, 5);

    /// <summary>ManualOperation's bottom: from (w/5,h) to (4w/5,h), the trapezoid's inset.</summary>
    public static Fraction ManualOperationInset { get; } = F(1, 5);

    public static Fraction PunchedTapeWaveWidth { get; } = F(1, 4);

    public static Fraction PunchedTapeWaveDepth { get; } = F(1, 10);

    /// <summary>StoredData: the right side's concave quarter ellipses have semi-axis w/6 in x.</summary>
    public static Fraction StoredDataArcDepth { get; } = F(1, 6);

    /// <summary>The table as text: the version, the source, one line per preset, and the PunchedTape allowance.</summary>
    public static string CanonicalText { get; } = Version + "\n" + Source + "\n" + string.Join("\n", Kinds.Select(k =>
            $"{k.Code} {k.Name} mso {k.MsoType.ToString(CultureInfo.InvariantCulture)} ratio {k.P.ToString(CultureInfo.InvariantCulture)}:{k.Q.ToString(CultureInfo.InvariantCulture)} text {k.Left} {k.Top} {k.Right} {k.Bottom}; {k.Note}")) +
        "\n" + PunchedTapeAllowance;

    /// <summary>SHA-256 of the canonical text above, lower-case hex, formed
    /// over the UTF-8 encoding without a byte-order mark.
    /// </summary>
    public static string Sha256 { get; } = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalText)));

    /// <summary>One preset: its code, its name, the MSO shape type number,
    /// the footprint ratio P:Q, the text rectangle's four bounds as
    /// fractions of the shape, and a note on its outline.
    /// </summary>
    public sealed record Kind(string Code, string Name, int MsoType, int P, int Q,
                              Fraction Left, Fraction Top, Fraction Right, Fraction Bottom,
                              string Note);
}
