using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Torsavan.Layout.Solver;

/// <summary>
/// The outline geometry and connection sites of the three flowchart presets whose host
/// outlines the model applies itself: Document (67, wave), Data (64, slant), Magnetic Disk
/// (86, cap ellipse). Every entry is persisted as an exact integer ratio over the box, so a
/// preset measured in any unit serves every spatial model. Each value carries its own
/// status; Confirmed is set only where a native capture of the product-created shape bore
/// it out, and nothing is manufactured here.
/// </summary>
public static class PresetOutlineTable
{
    /// <summary>
    /// This label is written into Text, so changing it changes Sha256 even when no value changes.
    /// </summary>
    public const string Version = "preset-outline-table/1";

    /// <summary>
    /// Unconfirmed appends this phrase after the names of unconfirmed parts, and the same string is
    /// an entry's status value.
    /// </summary>
    public const string Pending = "analytic, native confirmation pending";

    /// <summary>
    /// NativeConfirmed and Unconfirmed compare statuses to this exact string, so any other wording,
    /// including a near copy, counts as unconfirmed.
    /// </summary>
    public const string Confirmed = "native confirmed (product-created shape, COM target state)";

    /// <summary>
    /// The text-fit reading is native-measured, but only for the body font of the two themes
    /// the probe ran in; the display name "Candara" does not occur in the table below, and a
    /// font stays unmeasured until a probe names it.
    /// </summary>
    public const string FitMeasuredForThemeFonts = "native measured for theme fonts; other fonts unmeasured";

    // The capture that set every Confirmed label of this table: shapes created through the
    // product ribbon, then set to their COM target state.
    public const string NativeEvidence = "PowerPoint 16.0.20430.20182 x64; shapes created through the product ribbon (add-in 327f7c6), then set to their COM target state; themes with body fonts Calibri and Aptos; boxes 120 x 64 and 84 x 48; capture records sha256 d9716b3b16456c6422f5e12eaf7c9148081a95e3f774b973f858d153803ab956; text-fit measure summary sha256 32163e83ed3609e8fc43990918331a385e233285c972576a52ecd2f43e046e9d";

    /// <summary>
    /// These kind keys are the strings that Describes, TextRectangle and the status queries match
    /// on; a kind outside these three is reported as not described.
    /// </summary>
    public const string Document = "4";
    public const string Data = "5";
    public const string MagneticDisk = "17";

    /// <summary>
    /// Every TextFit's Measured text starts with this probe description, so editing it changes Text
    /// and Sha256.
    /// </summary>
    private const string FitProbe = "\"Store record\" at 11 pt in the theme body font, wrapped, on " +
        "an AutoSize 0 twin of the product shape rendered by the host, at 120 x 64 and 84 x 48 in " +
        "each theme";

    public sealed record PresetIdentity(string Kind, int Preset, string MsoName, string PresetName,
        string Form, string Status);

    public sealed record Entry(string Name, string Kind, int Preset, Fraction Value,
        string Source, bool Derived, string Status, string? Note);

    public sealed record Site(string Kind, int Index, Fraction X, Fraction Y, string Status);

    public sealed record TextFit(string Kind, int Preset, string Measured, string Status);

    /// <summary>
    /// The ratio is kept unreduced and never converted to floating point; 80613/86400 stays as
    /// written, so its digits can be read against the gd arithmetic.
    /// </summary>
    public readonly record struct Fraction(long Numerator, long Denominator)
    {
        /// <summary>
        /// The invariant culture keeps the digest text identical on every machine locale.
        /// </summary>
        public override string ToString() =>
            Numerator.ToString(CultureInfo.InvariantCulture) + "/" + Denominator.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Derived defaults to false, and the note is omitted from Text when it is null.
    /// </summary>
    private static Entry E(string name, string kind, int preset, long n, long d, string source,
        string status, bool derived = false, string? note = null) =>
        new Entry(name, kind, preset, new Fraction(n, d), source, derived, status, note);

    // The three presets, keyed by the spine's kind, with the host's Mso and OOXML preset names.
    public static ImmutableArray<PresetIdentity> Presets { get; } = ImmutableCollectionsMarshal.AsImmutableArray(
    [
        new PresetIdentity(Document, 67, "msoShapeFlowchartDocument", "flowChartDocument",
            "rotation 0, no flip, no adjustments (the preset has none)", Confirmed),
        new PresetIdentity(Data, 64, "msoShapeFlowchartData", "flowChartInputOutput",
            "rotation 0, no flip, no adjustments (the preset has none)", Confirmed),
        new PresetIdentity(MagneticDisk, 86, "msoShapeFlowchartMagneticDisk", "flowChartMagneticDisk",
            "rotation 0, no flip, no adjustments (the preset has none)", Confirmed),
    ]);

    // Data (64): path w=5 h=5: moveTo (0,5) lnTo (1,0) lnTo (5,0) lnTo (4,5) close - a
    // parallelogram whose slant is 1/5 of the width. At mid-height its slanted sides sit at
    // s/2 and 1 - s/2 of the width, the preset's own connection sites.
    public static Entry DataSlant { get; } = E("data.outline.slant", Data, 64, 1, 5,
        "path w=5 h=5: moveTo (0,5), lnTo (1,0), lnTo (5,0), lnTo (4,5), close",
        Pending);

    /// <summary>
    /// s / 2 = (1/5) / 2 = 1/10 of the width.
    /// </summary>
    public static Entry DataLeftPortX { get; } = E("data.port.left.x", Data, 64, 1, 10,
        "derived: the left side at mid-height, s / 2; the preset's connection site (wd10, vc)",
        Confirmed, derived: true);

    /// <summary>
    /// 1 - s / 2 = 1 - 1/10 = 9/10, which matches the x of site 5.
    /// </summary>
    public static Entry DataRightPortX { get; } = E("data.port.right.x", Data, 64, 9, 10,
        "derived: the right side at mid-height, 1 - s / 2; the preset's connection site (x6 = */ w 9 10, vc)",
        Confirmed, derived: true);

    // Data text: rect [w/5, 0, 4w/5, h].
    public static Entry DataTextLeft { get; } = E("data.text.left", Data, 64, 1, 5, "rect l = wd5",
        Confirmed);

    /// <summary>
    /// A top of 0/1 and a bottom of 1/1 span the full height, because the slant only narrows the
    /// text horizontally.
    /// </summary>
    public static Entry DataTextTop { get; } = E("data.text.top", Data, 64, 0, 1, "rect t = t",
        Confirmed);

    // Open, with no product fix: at 84 x 48 the capture read the right text edge as
    // 0.79970 w in both themes, 0.025 pt short of the declared rect; the cause is unknown,
    // and this model keeps the declared 4/5.
    public static Entry DataTextRight { get; } = E("data.text.right", Data, 64, 4, 5, "rect r = x5 = */ w 4 5",
        Confirmed,
        note: "open: at 84 x 48 the capture read 0.79970 w, 0.025 pt short, in both themes; " +
              "cause unknown; the model keeps 4/5");

    /// <summary>
    /// Together with the left and right edges, the Data text rect is [1/5, 0, 4/5, 1].
    /// </summary>
    public static Entry DataTextBottom { get; } = E("data.text.bottom", Data, 64, 1, 1, "rect b = b",
        Confirmed);

    // Document (67): a rectangle whose bottom is a wave from (w, 17322/21600 h) through the
    // two controls below to (0, 20172/21600 h); every fraction is literal in the shape's own
    // gd or path values.
    public static Entry DocumentWaveStartY { get; } = E("document.outline.wave.start.y", Document, 67,
        17322, 21600, "gd y1 = */ h 17322 21600; lnTo (21600,17322)",
        Pending);

    /// <summary>
    /// Both control points share x = 1/2, which is why the curve's midpoint x is exactly 1/2 w.
    /// </summary>
    public static Entry DocumentControl1X { get; } = E("document.outline.wave.control1.x", Document, 67,
        10800, 21600, "cubicBezTo point 1 (10800,17322)", Pending);

    public static Entry DocumentControl1Y { get; } = E("document.outline.wave.control1.y", Document, 67,
        17322, 21600, "cubicBezTo point 1 (10800,17322)", Pending);

    public static Entry DocumentControl2X { get; } = E("document.outline.wave.control2.x", Document, 67,
        10800, 21600, "cubicBezTo point 2 (10800,23922)", Pending);

    /// <summary>
    /// 23922/21600 is greater than 1, so this control point lies below the box, but the wave itself
    /// does not reach it.
    /// </summary>
    public static Entry DocumentControl2Y { get; } = E("document.outline.wave.control2.y", Document, 67,
        23922, 21600, "cubicBezTo point 2 (10800,23922)", Pending);

    /// <summary>
    /// The wave ends higher on the left (20172) than on the right it starts at 17322? No: a larger
    /// y is lower, so the left end sits lower than the right start.
    /// </summary>
    public static Entry DocumentWaveEndY { get; } = E("document.outline.wave.end.y", Document, 67,
        20172, 21600, "gd y2 = */ h 20172 21600; cubicBezTo point 3 (0,20172)",
        Pending);

    // The port on the bottom wave at t = 1/2: B(1/2) = (start + 3c1 + 3c2 + end) / 8, whose
    // x is exactly 1/2 w and whose y is (17322 + 3 * 17322 + 3 * 23922 + 20172) / 8 / 21600
    // = 80613/86400 of h. Deliberately not snapped to the preset's own connection site
    // (hc, y2 = 80688/86400), which lies h/1152 below the wave.
    public static Entry DocumentBottomPortY { get; } = E("document.port.bottom.y", Document, 67,
        80613, 86400,
        "derived: the wave at t = 1/2, (start + 3 first control + 3 second control + end) / 8, " +
            "where its x is 1/2 w",
        Pending,
        derived: true,
        note: "the preset's own site (hc, y2 = 80688/86400) lies h/1152 below it, as the capture " +
              "read (+0.056 pt at 120 x 64, +0.042 pt at 84 x 48); the port stays on the wave and " +
              "never snaps to that site");

    // Document text: rect [l, t, r, y1], the wave-free rectangle above the wave.
    public static Entry DocumentTextLeft { get; } = E("document.text.left", Document, 67, 0, 1, "rect l = l",
        Confirmed);

    /// <summary>
    /// The Document text rect stops at y1 (17322/21600) so the text never enters the wave.
    /// </summary>
    public static Entry DocumentTextTop { get; } = E("document.text.top", Document, 67, 0, 1, "rect t = t",
        Confirmed);

    public static Entry DocumentTextRight { get; } = E("document.text.right", Document, 67, 1, 1, "rect r = r",
        Confirmed);

    /// <summary>
    /// This is the same ratio as DocumentWaveStartY; keep the two equal if either changes.
    /// </summary>
    public static Entry DocumentTextBottom { get; } = E("document.text.bottom", Document, 67, 17322, 21600,
        "rect b = y1", Confirmed);

    // Magnetic Disk (86): path w=6 h=6 with half-ellipse caps of hR = 1, i.e. a cap radius
    // of 1/6 of the height.
    public static Entry DiskCapRadiusY { get; } = E("disk.outline.cap.ry", MagneticDisk, 86, 1, 6,
        "path w=6 h=6: moveTo (0,1), arcTo wR=3 hR=1 stAng=cd2 swAng=cd2, lnTo (6,5), " +
            "arcTo wR=3 hR=1 stAng=0 swAng=cd2, close",
        Pending);

    // Disk text: rect [l, hd3, r, y3] = [0, h/3, w, 5h/6].
    public static Entry DiskTextLeft { get; } = E("disk.text.left", MagneticDisk, 86, 0, 1, "rect l = l",
        Confirmed);

    /// <summary>
    /// The top is h/3, twice the cap radius of 1/6, so the text starts below the whole upper cap
    /// ellipse.
    /// </summary>
    public static Entry DiskTextTop { get; } = E("disk.text.top", MagneticDisk, 86, 1, 3, "rect t = hd3",
        Confirmed);

    public static Entry DiskTextRight { get; } = E("disk.text.right", MagneticDisk, 86, 1, 1, "rect r = r",
        Confirmed);

    /// <summary>
    /// The bottom is 5/6 = 1 - 1/6, which leaves out the lower cap.
    /// </summary>
    public static Entry DiskTextBottom { get; } = E("disk.text.bottom", MagneticDisk, 86, 5, 6, "rect b = y3 = */ h 5 6",
        Confirmed);

    // The preset ports by index: data 64 has six, document 67 four, disk 86 five.
    public static ImmutableArray<Site> ConnectionSites { get; } = ImmutableCollectionsMarshal.AsImmutableArray(
    [
        new Site(Data, 0, new Fraction(3, 5), new Fraction(0, 1), Confirmed),
        new Site(Data, 1, new Fraction(1, 2), new Fraction(0, 1), Confirmed),
        new Site(Data, 2, new Fraction(1, 10), new Fraction(1, 2), Confirmed),
        new Site(Data, 3, new Fraction(2, 5), new Fraction(1, 1), Confirmed),
        new Site(Data, 4, new Fraction(1, 2), new Fraction(1, 1), Confirmed),
        new Site(Data, 5, new Fraction(9, 10), new Fraction(1, 2), Confirmed),
        // document 67: (1/2, 0), (0, vc), (1/2, y2), (1, vc); the derived wave port above
        // (80613/86400) stays distinct from the preset's (1/2, y2) site.
        new Site(Document, 0, new Fraction(1, 2), new Fraction(0, 1), Confirmed),
        new Site(Document, 1, new Fraction(0, 1), new Fraction(1, 2), Confirmed),
        new Site(Document, 2, new Fraction(1, 2), new Fraction(20172, 21600), Confirmed),
        new Site(Document, 3, new Fraction(1, 1), new Fraction(1, 2), Confirmed),
        // disk 86: index 0..4.
        new Site(MagneticDisk, 0, new Fraction(1, 2), new Fraction(1, 3), Confirmed),
        new Site(MagneticDisk, 1, new Fraction(1, 2), new Fraction(0, 1), Confirmed),
        new Site(MagneticDisk, 2, new Fraction(0, 1), new Fraction(1, 2), Confirmed),
        new Site(MagneticDisk, 3, new Fraction(1, 2), new Fraction(1, 1), Confirmed),
        new Site(MagneticDisk, 4, new Fraction(1, 1), new Fraction(1, 2), Confirmed),
    ]);

    /// <summary>
    /// These statuses are FitMeasuredForThemeFonts, not Confirmed, so the text fit of each kind is
    /// listed by Unconfirmed and keeps NativeConfirmed false for that kind.
    /// </summary>
    public static ImmutableArray<TextFit> TextFits { get; } = ImmutableCollectionsMarshal.AsImmutableArray(
    [
        new TextFit(Document, 67, FitProbe + ": natural fit in all four, one line in each",
            FitMeasuredForThemeFonts),
        new TextFit(Data, 64, FitProbe +
            ": natural fit in all four; one line at 120 x 64 in Calibri, two lines at 84 x 48 in " +
            "both themes and at 120 x 64 in Aptos",
            FitMeasuredForThemeFonts),
        new TextFit(MagneticDisk, 86, FitProbe + ": natural fit in all four, one line in each",
            FitMeasuredForThemeFonts),
    ]);

    /// <summary>
    /// The order of this array fixes the line order in Text and therefore Sha256; reordering it
    /// changes the digest without changing any value.
    /// </summary>
    public static ImmutableArray<Entry> Entries { get; } =
        ImmutableCollectionsMarshal.AsImmutableArray([
        DataSlant, DataLeftPortX, DataRightPortX, DataTextLeft, DataTextTop, DataTextRight, DataTextBottom,
        DocumentWaveStartY, DocumentControl1X, DocumentControl1Y, DocumentControl2X, DocumentControl2Y,
        DocumentWaveEndY, DocumentBottomPortY, DocumentTextLeft, DocumentTextTop, DocumentTextRight,
        DocumentTextBottom, DiskCapRadiusY, DiskTextLeft, DiskTextTop, DiskTextRight, DiskTextBottom,
        ]);

    /// <summary>
    /// Text is built once, at type initialization, from the arrays above, so it assumes those
    /// arrays are already assigned. Their declarations come earlier in the file, which satisfies
    /// this.
    /// </summary>
    public static string Text { get; } = Build();

    /// <summary>
    /// The hash is taken over the UTF-8 bytes of Text, and the hex is lowercase for comparison with
    /// the evidence hashes.
    /// </summary>
    public static string Sha256 { get; } = Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes(Text)));

    /// <summary>
    /// True only when every entry of the named preset's table is native confirmed: the
    /// presets of the kind, its named entries, its preset's connection sites, and its
    /// text-fit. One unconfirmed value would otherwise pass as confirmation of the whole kind.
    /// </summary>
    public static bool NativeConfirmed(string kind) => Describes(kind) &&
        Presets.All(p => p.Kind != kind || p.Status == Confirmed) &&
        Entries.All(e => e.Kind != kind || e.Status == Confirmed) &&
        ConnectionSites.All(s => s.Kind != kind || s.Status == Confirmed) &&
        TextFits.All(f => f.Kind != kind || f.Status == Confirmed);

    /// <summary>
    /// The unconfirmed half of <see cref="NativeConfirmed"/>, spelled for a refusal's
    /// reason.
    /// </summary>
    public static string Unconfirmed(string kind)
    {
        // An unknown kind gives an empty string. Callers cannot tell this apart from a fully
        // confirmed kind, so check Describes first.
        if (!Describes(kind)) return "";
        var reasons = new List<string>();
        // Entry names keep array order, and the preset identity is inserted in front, so the list
        // reads from identity through entries to sites.
        var names = Entries.Where(e => e.Kind == kind && e.Status != Confirmed)
            .Select(e => e.Name).ToList();
        if (Presets.Any(p => p.Kind == kind && p.Status != Confirmed))
            names.Insert(0, "preset identity");
        if (ConnectionSites.Any(s => s.Kind == kind && s.Status != Confirmed))
            names.Add("connection sites");
        // All the Pending parts share a single "... analytic, native confirmation pending" clause,
        // with the names joined by ", ".
        if (names.Count > 0)
            reasons.Add(string.Join(", ", names) + " " + Pending);
        // Text-fit parts carry their own status wording rather than Pending, so each is added as a
        // separate "; " clause.
        foreach (var f in TextFits.Where(f => f.Kind == kind && f.Status != Confirmed))
            reasons.Add("text fit " + f.Status);
        return string.Join("; ", reasons);
    }

    /// <summary>
    /// Keys are matched by ordinal string equality, so "04" or " 4" are not described.
    /// </summary>
    public static bool Describes(string kind) => kind == Document || kind == Data || kind == MagneticDisk;

    /// <summary>The effective text rect of a preset (inset 0 over these literal gd values).</summary>
    public static (Fraction Left, Fraction Top, Fraction Right, Fraction Bottom)? TextRectangle(string kind) =>
        kind switch
        {
            Document => (DocumentTextLeft.Value, DocumentTextTop.Value, DocumentTextRight.Value, DocumentTextBottom.Value),
            Data => (DataTextLeft.Value, DataTextTop.Value, DataTextRight.Value, DataTextBottom.Value),
            MagneticDisk => (DiskTextLeft.Value, DiskTextTop.Value, DiskTextRight.Value, DiskTextBottom.Value),
            _ => null,
        };

    /// <summary>
    /// Lines end in '\n', never Environment.NewLine, so the hashed text does not differ between
    /// operating systems.
    /// </summary>
    private static string Build()
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder(Version).Append('\n');
        sb.Append("evidence ").Append(NativeEvidence).Append('\n');
        foreach (var p in Presets)
            sb.Append("preset ").Append(p.Kind).Append(' ').Append(p.Preset.ToString(inv)).Append(' ')
                .Append(p.MsoName).Append(' ').Append(p.PresetName).Append("; ").Append(p.Form).Append("; ")
                .Append(p.Status).Append('\n');
        // Derived and Note are appended only when present, so adding a note to an entry changes
        // only that entry's line.
        foreach (var e in Entries)
            sb.Append(e.Name).Append(' ').Append(e.Value.ToString()).Append("; ").Append(e.Source)
                .Append(e.Derived ? "; derived" : "").Append("; ").Append(e.Status)
                .Append(e.Note is null ? "" : "; note: " + e.Note).Append('\n');
        // Sites are printed as kind and index, then x and y as unreduced fractions.
        foreach (var s in ConnectionSites)
            sb.Append("site ").Append(s.Kind).Append(' ').Append(s.Index.ToString(inv)).Append(' ')
                .Append(s.X.ToString()).Append(' ').Append(s.Y.ToString()).Append("; ").Append(s.Status)
                .Append('\n');
        foreach (var f in TextFits)
            sb.Append("text-fit ").Append(f.Kind).Append(' ').Append(f.Preset.ToString(inv)).Append("; ")
                .Append(f.Measured).Append("; ").Append(f.Status).Append('\n');
        return sb.ToString();
    }
}
