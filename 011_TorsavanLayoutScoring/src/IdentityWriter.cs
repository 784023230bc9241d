using System.Security.Cryptography;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The byte writer the identity of a scored request is computed in, and the hash
/// of a request that precedes it: the C2.b page's canonical-identity-writer's-
/// rules exactly (C2.b §1). The writer and the hash are one thing written once,
/// because a second writer could not agree about a length (§1).
/// </summary>
internal sealed class IdentityWriter
{
    private readonly List<byte> _bytes = new();

    public byte[] ToArray() => _bytes.ToArray();

    /// <summary>The SHA-256 of the bytes, hex and lowercase.</summary>
    public string Hash() =>
        Convert.ToHexString(SHA256.HashData(ToArray())).ToLowerInvariant();

    public void Byte(byte b) => _bytes.Add(b);
    /// <summary>
    /// A tag is one byte, the same as Byte; it only marks where a section starts.
    /// </summary>
    public void Tag(byte t) => _bytes.Add(t);

    /// <summary>Optional is an explicit zero-or-one presence count.</summary>
    public void Present(bool present) => _bytes.Add(present ? (byte)1 : (byte)0);

    /// <summary>A number is eight bytes, signed, big-endian.</summary>
    public void Integer(long n)
    {
        // Big-endian example: 1 writes 00 00 00 00 00 00 00 01, and -1 writes eight FF bytes.
        for (var shift = 56; shift >= 0; shift -= 8)
            _bytes.Add((byte)(n >> shift));
    }

    /// <summary>A count: a non-negative number of eight bytes.</summary>
    public void Count(int n) => Integer(n);

    /// <summary>A text is its length in two-byte code units, then its UTF-16 units.</summary>
    public void Text(string s)
    {
        // The length counts UTF-16 code units, so a surrogate pair counts as two. "ab" writes
        // length 2, then 00 61 00 62. The prefix keeps "ab" followed by "c" distinct from "a"
        // followed by "bc".
        Integer(s.Length);
        foreach (var unit in s)
        {
            _bytes.Add((byte)(unit >> 8));
            _bytes.Add((byte)unit);
        }
    }

    /// <summary>An exact value is its fraction string as a text: one form.</summary>
    public void Value(Dyadic d) => Text(d.ToFractionString());

    /// <summary>
    /// A semantic version is one optional text: the grammar's two keywords are the
    /// literals themselves, so a version is identified by its spelling alone.
    /// </summary>
    public void Version(SemanticVersion v) => OptionalText(v.Value);

    public void OptionalText(string? s)
    {
        // Null writes the single byte 0; an empty string writes 1, then a zero length, so null and
        // empty never collide.
        Present(s != null);
        if (s != null) Text(s);
    }

    public void OptionalValue(Dyadic? d)
    {
        Present(d.HasValue);
        if (d.HasValue) Value(d.Value);
    }

    public void OptionalInteger(long? n)
    {
        Present(n.HasValue);
        if (n.HasValue) Integer(n.Value);
    }

    public void OptionalBool(bool? b)
    {
        Present(b.HasValue);
        // Three forms: absent 00, false 01 00, true 01 01.
        if (b.HasValue) Present(b.Value);
    }

    /// <summary>An admitted text block: its literal text, its font, its style when it has one.</summary>
    public void TextBlock(AdmittedText? t)
    {
        // A null block writes six zero bytes, the same as a block whose members are all absent.
        OptionalText(t?.Text);
        OptionalText(t?.Font.Family);
        OptionalValue(t?.Font.SizePt);
        OptionalBool(t?.Style?.Bold);
        OptionalBool(t?.Style?.Italic);
        OptionalText(t?.Style?.Alignment);
    }

    public void Box(SlideBox b)
    {
        Value(b.X);
        Value(b.Y);
        Value(b.Width);
        Value(b.Height);
    }

    /// <summary>The admitted canvas of one request: the slide, then the prompt's inner rect.</summary>
    public void Canvas(AdmittedCanvas? c)
    {
        // A null canvas writes six zero bytes; a canvas without an inner rect writes two values,
        // then four zero bytes.
        OptionalValue(c?.SlideWidth);
        OptionalValue(c?.SlideHeight);
        OptionalValue(c?.InnerRect?.X);
        OptionalValue(c?.InnerRect?.Y);
        OptionalValue(c?.InnerRect?.Width);
        OptionalValue(c?.InnerRect?.Height);
    }
}
