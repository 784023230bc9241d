using System;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using static Torsavan.Layout.Measurement.Fields;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// What was measured: the inputs that identify a fit need. The fitted size is not part
/// of it. The probe height is included because it changes the rejection tests.
/// </summary>
/// <remarks>
/// <para><b>The paragraph.</b> The paragraph shape — paragraph count, break opportunities,
/// and the style level — enters the identity (<see cref="ParagraphContext"/>).</para>
/// <para><b>The fit rule is named, not stored.</b> <c>Rule</c> has exactly one value; it is
/// written into the canon form and checked on read, never read as a choice.</para>
/// </remarks>
public sealed record NeedIdentity
{
    /// <summary>The fit rule, version one — bisect the widest word to the authored size.</summary>
    public const string Rule = "bisect-widest-word-to-authored/1";

    /// <summary>The curve grid in mpt. One value, written into the canon form and checked
    /// on read.</summary>
    public const long GridMpt = 250L;

    /// <summary>
    /// HostId is read back as a 64-character lowercase hex hash, while ThemeId is any string.
    /// </summary>
    public required string HostId { get; init; }
    public required string ThemeId { get; init; }

    /// <summary>
    /// The convention — a function of the theme, so not a field. A record read back must
    /// agree with its theme.
    /// </summary>
    public string Convention => RecordIdentity.ConventionOf(ThemeId);

    /// <summary>
    /// The role the need names — the requested face's slot ("slot:body" or "slot:heading").
    /// </summary>
    public required string FaceRequested { get; init; }

    /// <summary>The hash of the face mapping the measurement used.</summary>
    public required string FaceMapId { get; init; }

    /// <summary>Carried for the consumer — the face the mapping named when measured.</summary>
    public required string FaceExpected { get; init; }

    /// <summary>
    /// Sizes in cpt and mpt are plain integers here; Read checks no range on them, only that they
    /// are integers.
    /// </summary>
    public required long SizeCpt { get; init; }
    public required bool Bold { get; init; }
    public required bool Italic { get; init; }
    public required string TextSha256 { get; init; }
    public required long Preset { get; init; }
    /// <summary>
    /// Order matters: the adjustments enter the canon form in array order, so reordering them
    /// changes NeedHash.
    /// </summary>
    public required ImmutableArray<long> Adjustments { get; init; }
    public required Margins Margins { get; init; }
    public required string Orientation { get; init; }
    public required long RotationDeg { get; init; }
    public required long FloorWidthMpt { get; init; }
    public required long FloorHeightMpt { get; init; }
    /// <summary>
    /// Unlike the floor sizes, ProbeHeightMpt is part of the identity but is not passed to ProbeAt,
    /// which takes the height as an argument.
    /// </summary>
    public required long ProbeHeightMpt { get; init; }
    /// <summary>
    /// Read rejects Paragraphs or Level below 1 and BreakOpportunities below 0.
    /// </summary>
    public required long Paragraphs { get; init; }
    public required long BreakOpportunities { get; init; }
    public required long Level { get; init; }
    public required ParagraphContext Paragraph { get; init; }

    /// <summary>
    /// The key set read back must match this list exactly, and it is kept in ordinal order to
    /// mirror ToCanon; a key added to the canon form and not here makes every record fail to read.
    /// </summary>
    public static readonly ImmutableArray<string> Keys =
        ImmutableCollectionsMarshal.AsImmutableArray(new[] { "adjustments", "alignment", "anchor", "autofit", "bold", "breakOpportunities", "convention", "faceExpected", "faceMapId", "faceRequested", "floorHeightMpt", "floorWidthMpt", "gridMpt", "hostId", "italic", "level", "margins", "orientation", "paragraph", "paragraphs", "preset", "probeHeightMpt", "role", "rotationDeg", "rule", "sizeCpt", "textSha256", "themeId", "wrap" });

    /// <summary>The canonical form of the need, keys in order.</summary>
    public CanonValue ToCanon() => CanonValue.Object(
        ("adjustments", CanonValue.Array(Adjustments.Select(CanonValue.Of))),
        ("alignment", CanonValue.Of("centre")),
        ("anchor", CanonValue.Of("middle")),
        ("autofit", CanonValue.Of(0L)),
        ("bold", CanonValue.Of(Bold)),
        ("breakOpportunities", CanonValue.Of(BreakOpportunities)),
        ("convention", CanonValue.Of(Convention)),
        ("faceExpected", CanonValue.Of(FaceExpected)),
        ("faceMapId", CanonValue.Of(FaceMapId)),
        ("faceRequested", CanonValue.Of(FaceRequested)),
        ("floorHeightMpt", CanonValue.Of(FloorHeightMpt)),
        ("floorWidthMpt", CanonValue.Of(FloorWidthMpt)),
        ("gridMpt", CanonValue.Of(GridMpt)),
        ("hostId", CanonValue.Of(HostId)),
        ("italic", CanonValue.Of(Italic)),
        ("level", CanonValue.Of(Level)),
        ("margins", Margins.ToCanon()),
        ("orientation", CanonValue.Of(Orientation)),
        ("paragraph", Paragraph.ToCanon()),
        ("paragraphs", CanonValue.Of(Paragraphs)),
        ("preset", CanonValue.Of(Preset)),
        ("probeHeightMpt", CanonValue.Of(ProbeHeightMpt)),
        ("role", CanonValue.Of("node")),
        ("rotationDeg", CanonValue.Of(RotationDeg)),
        ("rule", CanonValue.Of(Rule)),
        ("sizeCpt", CanonValue.Of(SizeCpt)),
        ("textSha256", CanonValue.Of(TextSha256)),
        ("themeId", CanonValue.Of(ThemeId)),
        ("wrap", CanonValue.Of(true)));

    /// <summary>The need, hashed by canon.</summary>
    public string NeedHash => ToCanon().Sha256();

    /// <summary>
    /// Bind the need's probe identity at the given size to the handshake's capture.
    /// </summary>
    public RecordIdentity ProbeAt(long widthMpt, long heightMpt, CaptureContext capture) =>
        new()
        {
            HostId = HostId,
            ThemeId = ThemeId,
            Role = "node",
            FaceRequested = FaceRequested,
            FaceMapId = FaceMapId,
            FaceExpected = FaceExpected,
            SizeCpt = SizeCpt,
            Bold = Bold,
            Italic = Italic,
            TextSha256 = TextSha256,
            Preset = Preset,
            Adjustments = Adjustments,
            WidthMpt = widthMpt,
            HeightMpt = heightMpt,
            RotationDeg = RotationDeg,
            Margins = Margins,
            Orientation = Orientation,
            Wrap = true,
            Paragraph = Paragraph,
            Capture = capture,
        };

    /// <summary>
    /// Reads a canon record strictly: unknown or missing keys, wrong kinds, closed values outside
    /// their set and determined fields with any other value all throw CanonException with the path
    /// of the field.
    /// </summary>
    public static NeedIdentity Read(CanonValue v, string path)
    {
        // Checked first so an extra or missing key is reported before any typed read.
        ExactKeys(v, Keys, path);
        // Fields are read before the determined checks because the convention check needs the
        // parsed theme id.
        var n = new NeedIdentity
        {
            HostId = Hash(v, "hostId", path),
            ThemeId = Str(v, "themeId", path),
            FaceRequested = OneOf(v, "faceRequested", path, "slot:body", "slot:heading"),
            FaceMapId = Hash(v, "faceMapId", path),
            FaceExpected = Str(v, "faceExpected", path),
            SizeCpt = Int(v, "sizeCpt", path),
            Bold = Bool(v, "bold", path),
            Italic = Bool(v, "italic", path),
            TextSha256 = Hash(v, "textSha256", path),
            Preset = Int(v, "preset", path),
            Adjustments = Ints(v, "adjustments", path),
            Margins = Margins.From(Obj(v, "margins", path), path + ".margins"),
            Orientation = OneOf(v, "orientation", path, "horizontal", "upward", "downward"),
            RotationDeg = Int(v, "rotationDeg", path),
            FloorWidthMpt = Int(v, "floorWidthMpt", path),
            FloorHeightMpt = Int(v, "floorHeightMpt", path),
            ProbeHeightMpt = Int(v, "probeHeightMpt", path),
            Paragraphs = Int(v, "paragraphs", path),
            BreakOpportunities = Int(v, "breakOpportunities", path),
            Level = Int(v, "level", path),
            Paragraph = ParagraphContext.From(Obj(v, "paragraph", path), path + ".paragraph"),
        };
        // Determined fields: convention, role, wrap, autofit, alignment, anchor, gridMpt,
        // and rule — one value each, checked exactly and never read as a choice. Convention
        // is a function of the theme and must agree with it.
        Fixed(v, "convention", RecordIdentity.ConventionOf(n.ThemeId), path);
        // Role, wrap, autofit, alignment and anchor are written as constants by ToCanon and have
        // no property, so they are only checked, never stored.
        Fixed(v, "role", "node", path);
        Fixed(v, "wrap", true, path);
        Fixed(v, "autofit", 0L, path);
        Fixed(v, "alignment", "centre", path);
        Fixed(v, "anchor", "middle", path);
        Fixed(v, "gridMpt", GridMpt, path);
        Fixed(v, "rule", Rule, path);
        // The margins record carries exactly the keys b, l, r and t.
        ExactKeys(Obj(v, "margins", path), ["b", "l", "r", "t"], path + ".margins");
        // Checked after construction so the message covers all three bounds; a single paragraph at
        // level 1 with 0 break opportunities is the smallest valid shape.
        if (n.Paragraphs < 1 || n.Level < 1 || n.BreakOpportunities < 0)
            throw new CanonException(path + ": paragraphs and level are at least 1 and break opportunities at least 0");
        return n;
    }
}
