using System.Collections.Immutable;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// The face map: a theme's body and heading faces and the font files named for them.
/// </summary>
public sealed record FaceMap(
    string ThemeId,
    string BodyFace,
    string HeadingFace,
    ImmutableSortedDictionary<string, string> FontFiles)
{
    /// <summary>
    /// Members are listed in ordinal key order so that the encoding and the id are stable.
    /// </summary>
    public CanonValue ToCanon() => CanonValue.Object(
        ("bodyFace", CanonValue.Of(BodyFace)),
        ("fontFiles", CanonValue.Object(FontFiles.Select(kv => new KeyValuePair<string, CanonValue>(kv.Key, CanonValue.Of(kv.Value))))),
        ("headingFace", CanonValue.Of(HeadingFace)),
        ("themeId", CanonValue.Of(ThemeId)));

    /// <summary>
    /// The id is a hash of the whole canonical form, so changing any face, the theme or any font
    /// file entry changes it.
    /// </summary>
    public string FaceMapId => ToCanon().Sha256();

    /// <summary>The face a named slot resolves to. Any name other than the heading slot resolves to
    /// the body face.</summary>
    public string FaceOf(string faceRequested) => faceRequested switch
    {
        "slot:heading" => HeadingFace,
        _ => BodyFace,
    };
}
