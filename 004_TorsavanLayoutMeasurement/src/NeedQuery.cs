/*
 * Pairs a need identity with its text and refuses a pair whose text hash disagrees. It exposes the
 * need hash as its key and "need" as its kind, which are what snapshot lookup and missing-query
 * deduplication go by.
 */
namespace Torsavan.Layout.Measurement;

/// <summary>
/// A coordinate into the need plane: a need's own identity and text.
/// </summary>
public sealed record NeedQuery : MeasurementQuery
{
    private readonly NeedIdentity id;
    private readonly string txt;

    public NeedQuery(NeedIdentity identity, string text)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(text);
        // The ordinal comparison means any difference in the hash string rejects the pair, even
        // letter case alone.
        if (!string.Equals(Canon.TextSha256(text), identity.TextSha256, StringComparison.Ordinal))
            throw new ArgumentException("the identity's textSha256 is not the text's", nameof(identity));
        id = identity;
        txt = text;
    }

    public NeedIdentity Identity => id;

    public override string Text => txt;

    public override string Kind => "need";

    public override string Key => id.NeedHash;

    public override CanonValue ToCanon() => CanonValue.Object(
        ("needIdentity", id.ToCanon()),
        ("query", CanonValue.Of(Kind)),
        ("text", CanonValue.Of(Text)));
}
