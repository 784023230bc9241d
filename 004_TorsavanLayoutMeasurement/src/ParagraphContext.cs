using System.Collections.Immutable;
using System.Text;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// The context behind a segment's wrap: its encoded integer settings, keyed by name.
/// </summary>
public sealed record ParagraphContext(ImmutableSortedDictionary<string, long> Settings)
{
    /// <summary>
    /// Settings are sorted by ordinal key, so the same settings give the same canonical object
    /// whatever order they were added in.
    /// </summary>
    public CanonValue ToCanon() => CanonValue.Object(
        Settings.Select(kv => new KeyValuePair<string, CanonValue>(kv.Key, CanonValue.Of(kv.Value))));

    /// <summary>The context key, a canonical JSON string. Two contexts are one exactly when their
    /// keys are byte-equal, so the key is a legal dictionary index.</summary>
    public string Key => Encoding.UTF8.GetString(ToCanon().Encode());

    internal static ParagraphContext From(CanonValue v, string path)
    {
        if (v.Kind != CanonKind.Object) throw new CanonException($"{path} is not an object");
        // The first member that is not an integer throws, naming the path and that member's key.
        return new ParagraphContext(v.Members
            .ToImmutableSortedDictionary(
                kv => kv.Key,
                kv => kv.Value.Kind == CanonKind.Integer
                    ? kv.Value.Number
                    : throw new CanonException($"{path}.{kv.Key} is not an integer"),
                StringComparer.Ordinal));
    }
}
