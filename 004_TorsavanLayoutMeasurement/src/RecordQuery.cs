namespace Torsavan.Layout.Measurement;

/// <summary>
/// A coordinate into the record plane: which record, in which version.
/// Identity here is a content hash over the canonicalization: two queries
/// with equal fields are the same query, and canonicalization does not
/// depend on object identity.
/// </summary>
public sealed record RecordQuery : MeasurementQuery
{
    private readonly RecordIdentity id;
    private readonly string txt;

    public RecordQuery(RecordIdentity identity, string text)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(text);
        // The text must hash to the identity's own textSha256, so a query can never pair one
        // record's identity with another text.
        if (!string.Equals(Canon.TextSha256(text), identity.TextSha256, StringComparison.Ordinal))
            throw new ArgumentException("the identity's textSha256 is not the text's", nameof(identity));
        id = identity;
        txt = text;
    }

    public RecordIdentity Identity => id;

    public override string Text => txt;

    public override string Kind => "record";

    /// <summary>
    /// Keyed by the identity hash, not the text, so the snapshot lookup and missing-set dedup
    /// follow the identity.
    /// </summary>
    public override string Key => id.IdentityHash;

    /// <summary>
    /// Members are listed in ascending name order, matching the canonical form's sorted keys.
    /// </summary>
    public override CanonValue ToCanon() => CanonValue.Object(
        ("identity", id.ToCanon()),
        ("query", CanonValue.Of(Kind)),
        ("text", CanonValue.Of(Text)));
}
