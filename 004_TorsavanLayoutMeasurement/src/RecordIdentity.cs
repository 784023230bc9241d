using System.Collections.Immutable;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// The identity of one measured record: the 24 keys of <c>fixtures/schema.json#/$defs/identity</c> and
/// nothing else. It is what Torsavan asked the host to measure, rendered through the measured theme's host
/// face — never a substituted glyph, never a nearby run. <c>autofit</c>,
/// <c>alignment</c> and <c>anchor</c> are normalisation pins the schema hard-codes
/// (<c>x-schema:source</c> <c>constant</c>); <c>convention</c> likewise. All four are checked, so an
/// identity that does not say what the contract says does not load.
/// </summary>
public sealed record RecordIdentity
{
    public const string SlotBody = "slot:body";
    public const string SlotHeading = "slot:heading";

    /// <summary>
    /// HostId, FaceMapId and TextSha256 are read through Fields.Hash, so they must pass its
    /// hash-format check, unlike ThemeId and FaceExpected.
    /// </summary>
    public required string HostId { get; init; }
    public required string ThemeId { get; init; }
    /// <summary>
    /// Not stored: always recomputed from ThemeId, so it cannot disagree with the theme.
    /// </summary>
    public string Convention => ConventionOf(ThemeId);
    public required string Role { get; init; }                 // node | label | header
    public required string FaceRequested { get; init; }        // slot:body | slot:heading
    public required string FaceMapId { get; init; }
    public required string FaceExpected { get; init; }
    public required long SizeCpt { get; init; }
    public required bool Bold { get; init; }
    public required bool Italic { get; init; }
    public required string TextSha256 { get; init; }
    public required long Preset { get; init; }
    public required ImmutableArray<long> Adjustments { get; init; }
    public required long WidthMpt { get; init; }
    public required long HeightMpt { get; init; }
    public required long RotationDeg { get; init; }
    public required Margins Margins { get; init; }
    public required string Orientation { get; init; }          // horizontal | upward | downward
    public required bool Wrap { get; init; }
    public required ParagraphContext Paragraph { get; init; }
    public required CaptureContext Capture { get; init; }

    // Normalisation pins: the producing host holds these constant and the schema states it.
    public long Autofit => 0;
    public string Alignment => "centre";
    public string Anchor => "middle";

    /// <summary>
    /// For a theme id "t" this yields "host-native/t/1"; the same function produces the stored
    /// value and the one checked on read.
    /// </summary>
    public static string ConventionOf(string themeId) => "host-native/" + themeId + "/1";

    /// <summary>
    /// Keys are written in ordinal order, matching Keys, so the serialisation and IdentityHash
    /// depend only on field values; reordering entries here changes every hash.
    /// </summary>
    public CanonValue ToCanon() => CanonValue.Object(("adjustments", CanonValue.Array(Adjustments.Select(CanonValue.Of))),
        ("alignment", CanonValue.Of(Alignment)), ("anchor", CanonValue.Of(Anchor)), ("autofit", CanonValue.Of(Autofit)),
        ("bold", CanonValue.Of(Bold)), ("capture", Capture.ToCanon()), ("convention", CanonValue.Of(Convention)),
        ("faceExpected", CanonValue.Of(FaceExpected)), ("faceMapId", CanonValue.Of(FaceMapId)),
        ("faceRequested", CanonValue.Of(FaceRequested)), ("heightMpt", CanonValue.Of(HeightMpt)),
        ("hostId", CanonValue.Of(HostId)), ("italic", CanonValue.Of(Italic)), ("margins", Margins.ToCanon()),
        ("orientation", CanonValue.Of(Orientation)), ("paragraph", Paragraph.ToCanon()), ("preset", CanonValue.Of(Preset)),
        ("role", CanonValue.Of(Role)), ("rotationDeg", CanonValue.Of(RotationDeg)), ("sizeCpt", CanonValue.Of(SizeCpt)),
        ("textSha256", CanonValue.Of(TextSha256)), ("themeId", CanonValue.Of(ThemeId)), ("widthMpt", CanonValue.Of(WidthMpt)),
        ("wrap", CanonValue.Of(Wrap)));

    /// <summary>
    /// Stable identifier for this identity — sha256 over its canonical serialisation. It identifies the
    /// identity itself, so two runs that requested the same record get the same value.
    /// </summary>
    public string IdentityHash => ToCanon().Sha256();

    public static RecordIdentity Read(CanonValue v, string path)
    {
        // Runs before any field is read, so a missing or unexpected top-level key fails first,
        // whatever the other fields hold.
        Fields.ExactKeys(v, Keys, path);
        var identity = new RecordIdentity
        {
            HostId = Fields.Hash(v, "hostId", path), ThemeId = Fields.Str(v, "themeId", path),
            Role = Fields.OneOf(v, "role", path, "node", "label", "header"),
            FaceRequested = Fields.OneOf(v, "faceRequested", path, SlotBody, SlotHeading),
            FaceMapId = Fields.Hash(v, "faceMapId", path), FaceExpected = Fields.Str(v, "faceExpected", path),
            SizeCpt = Fields.Int(v, "sizeCpt", path), Bold = Fields.Bool(v, "bold", path), Italic = Fields.Bool(v, "italic", path),
            TextSha256 = Fields.Hash(v, "textSha256", path), Preset = Fields.Int(v, "preset", path),
            Adjustments = Fields.Ints(v, "adjustments", path), WidthMpt = Fields.Int(v, "widthMpt", path),
            HeightMpt = Fields.Int(v, "heightMpt", path), RotationDeg = Fields.Int(v, "rotationDeg", path),
            Margins = Measurement.Margins.From(Fields.Obj(v, "margins", path), path + ".margins"),
            Orientation = Fields.OneOf(v, "orientation", path, "horizontal", "upward", "downward"),
            Wrap = Fields.Bool(v, "wrap", path), Paragraph = ParagraphContext.From(Fields.Obj(v, "paragraph", path), path + ".paragraph"),
            Capture = CaptureContext.From(Fields.Obj(v, "capture", path), path + ".capture"),
        };
        // Convention is derived from ThemeId, so it can only be checked after the object is built;
        // a document whose convention names another theme fails here.
        Fields.Fixed(v, "convention", ConventionOf(identity.ThemeId), path);
        // Autofit, alignment and anchor are never read into the record, only compared, so a
        // document with any other value is rejected rather than silently normalised.
        Fields.Fixed(v, "autofit", 0L, path);
        Fields.Fixed(v, "alignment", "centre", path);
        Fields.Fixed(v, "anchor", "middle", path);
        // Margins.From reads the four edges, and this check also rejects extra keys inside
        // margins, keeping the nested object as strict as the top level.
        Fields.ExactKeys(Fields.Obj(v, "margins", path), ["b", "l", "r", "t"], path + ".margins");
        return identity;
    }

    /// <summary>
    /// Must list exactly the keys ToCanon writes; a key added to one and not the other makes
    /// records either fail to load or hash differently from what was read.
    /// </summary>
    public static readonly ImmutableArray<string> Keys = ["adjustments", "alignment", "anchor", "autofit", "bold", "capture", "convention",
        "faceExpected", "faceMapId", "faceRequested", "heightMpt", "hostId", "italic", "margins", "orientation", "paragraph",
        "preset", "role", "rotationDeg", "sizeCpt", "textSha256", "themeId", "widthMpt", "wrap"];
}
