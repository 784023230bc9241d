using System.Numerics;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// The canonical form of a record value (a <see cref="JNode"/> tree): the same octets
/// <see cref="Canon"/> writes, so a record's hashes and a profile's hashes agree. A value the
/// canonical form cannot carry — a float, an integer beyond <see cref="SafeMagnitude"/>, a lone
/// surrogate — is a <see cref="RecordShapeException"/>.
/// </summary>
public static class RecordJson
{
    /// <summary>The largest integer magnitude a canonical number carries (2^53 − 1); beyond it a
    /// typed fraction takes its string form.</summary>
    public const long SafeMagnitude = CanonValue.MaxMagnitude;

    /// <summary>The canonical JSON octets of <paramref name="node"/>.</summary>
    public static byte[] Canonical(JNode node) => Canon.Encode(ToCanon(node));

    /// <summary>The lower-case hexadecimal SHA-256 of the canonical octets.</summary>
    public static string Hash(JNode node) => Canon.Sha256(Canonical(node));

    /// <summary>An observation's id: the hash of the observation without its own id member.</summary>
    public static string ObservationId(JObj observation) => Hash(observation.Without("observationId"));

    /// <summary>The lower-case hexadecimal SHA-256 of the text's UTF-8 octets.</summary>
    public static string TextSha256(string text)
    {
        try { return Canon.TextSha256(text); }
        catch (CanonException e) { throw new RecordShapeException(e.Message); }
    }

    private static CanonValue ToCanon(JNode node)
    {
        try
        {
            return node switch
            {
                JNull => CanonValue.Null,
                JBool b => CanonValue.Of(b.Value),
                JInt i when BigInteger.Abs(i.Value) <= SafeMagnitude => CanonValue.Of((long)i.Value),
                JInt => throw new RecordShapeException("an integer beyond the safe range has no canonical form"),
                JStr s => CanonValue.Of(s.Value),
                JArr a => CanonValue.Array(a.Items.Select(ToCanon)),
                JObj o => CanonValue.Object(o.Members.Select(m => new KeyValuePair<string, CanonValue>(m.Key, ToCanon(m.Value)))),
                _ => throw new RecordShapeException("a float has no canonical form"),
            };
        }
        catch (CanonException e) { throw new RecordShapeException(e.Message); }
    }
}
