using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Torsavan.Layout.Measurement;

/// <summary>One immutable value of the declared JSON shape.</summary>
/// <remarks>This is the single structured-value shape handed into <see cref="Canon.Encode"/>.
/// A number is only ever an <em>integer</em> within ±(2^53 − 1). A string is a sequence of
/// Unicode scalar values. An object's members are sorted into canonical order on construction, so a
/// parsed document is held in canonical order too. Immutable, so a value is safe to pass between
/// stages.</remarks>
public sealed class CanonValue
{
    /// <summary>The largest magnitude the shape admits (2^53 − 1).</summary>
    public const long MaxMagnitude = (1L << 53) - 1L;

    /// <summary>
    /// Private, so every value comes through a factory that checks range, surrogates and member
    /// order. The fields a kind does not use keep their defaults.
    /// </summary>
    private CanonValue(CanonKind kind, bool flag = false, long number = 0, string? text = null,
        ImmutableArray<CanonValue> items = default,
        ImmutableArray<KeyValuePair<string, CanonValue>> members = default)
    {
        Kind = kind;
        Flag = flag;
        Number = number;
        Text = text;
        // A default ImmutableArray throws on Length and on enumeration, so a scalar gets empty
        // Items and Members instead. That is why Get on a non-object finds nothing and returns
        // null rather than throwing.
        Items = items.IsDefault ? ImmutableArray<CanonValue>.Empty : items;
        Members = members.IsDefault ? ImmutableArray<KeyValuePair<string, CanonValue>>.Empty : members;
    }

    /// <summary>Which kind of value this is.</summary>
    public CanonKind Kind { get; }

    /// <summary>The boolean, when <see cref="Kind"/> is <see cref="CanonKind.Bool"/>.</summary>
    public bool Flag { get; }

    /// <summary>The integer, when <see cref="Kind"/> is <see cref="CanonKind.Integer"/>.</summary>
    public long Number { get; }

    /// <summary>The string, when <see cref="Kind"/> is <see cref="CanonKind.String"/>; otherwise null.</summary>
    public string? Text { get; }

    /// <summary>The elements, when <see cref="Kind"/> is <see cref="CanonKind.Array"/>.</summary>
    public ImmutableArray<CanonValue> Items { get; }

    /// <summary>The members, when <see cref="Kind"/> is <see cref="CanonKind.Object"/>, in canonical order.</summary>
    public ImmutableArray<KeyValuePair<string, CanonValue>> Members { get; }

    /// <summary>The singleton null value.</summary>
    public static CanonValue Null { get; } = new(CanonKind.Null);

    /// <summary>A boolean value.</summary>
    public static CanonValue Of(bool b) => b ? True : False;

    /// <summary>The singleton boolean true value.</summary>
    public static CanonValue True { get; } = new(CanonKind.Bool, true);

    /// <summary>The singleton boolean false value.</summary>
    public static CanonValue False { get; } = new(CanonKind.Bool, false);

    /// <summary>An integer value; an integer beyond 2^53 − 1 in magnitude cannot be constructed.</summary>
    /// <exception cref="CanonException">The integer lies outside the range.</exception>
    public static CanonValue Of(long n)
    {
        // The bounds are symmetric, so long.MinValue and long.MaxValue are both refused:
        // 9007199254740991 is accepted, 9007199254740992 throws.
        if (n > MaxMagnitude || n < -MaxMagnitude) throw new CanonException(
            $"the integer {n.ToString(System.Globalization.CultureInfo.InvariantCulture)} lies outside minus (2^53 - 1) to 2^53 - 1");
        return new CanonValue(CanonKind.Integer, number: n);
    }

    /// <summary>A string value; a lone surrogate (unpaired UTF-16 surrogate) cannot be constructed.</summary>
    /// <exception cref="CanonException">The string holds a lone surrogate.</exception>
    public static CanonValue Of(string s)
    {
        // A null string is an argument error, not an out-of-shape value; OfNullable maps an absent
        // text to Null.
        ArgumentNullException.ThrowIfNull(s);
        if (!Canon.IsValidUnicode(s)) throw new CanonException("a string holds a lone surrogate");
        return new CanonValue(CanonKind.String, text: s);
    }

    /// <summary>A string value, or the null value when the text is absent (an absent
    /// text field is null, not the empty string).</summary>
    public static CanonValue OfNullable(string? s) => s is null ? Null : Of(s);

    /// <summary>An array value, its elements kept in the order given.</summary>
    public static CanonValue Array(IEnumerable<CanonValue> items) =>
        new(CanonKind.Array, items: [.. items]);

    /// <summary>An array value, its elements kept in the order given.</summary>
    public static CanonValue Array(params CanonValue[] items) => new(CanonKind.Array, items: [.. items]);

    /// <summary>An object value. The members are sorted into canonical order (by code point) on
    /// construction, so a constructed value is already canonical; a member name is unique.</summary>
    /// <exception cref="CanonException">A name is duplicated, or holds a lone surrogate.</exception>
    public static CanonValue Object(IEnumerable<KeyValuePair<string, CanonValue>> members)
    {
        // The input is enumerated once into a private list, so the caller's sequence is neither
        // sorted nor read twice.
        List<KeyValuePair<string, CanonValue>> sorted = [.. members];
        foreach (KeyValuePair<string, CanonValue> m in sorted)
            if (!Canon.IsValidUnicode(m.Key)) throw new CanonException("a member name holds a lone surrogate");
        // Sorted into canonical order here, so a constructed object is already canonical.
        sorted.Sort((a, b) => Canon.CompareCodePoints(a.Key, b.Key));
        // After sorting, equal names sit next to each other, so comparing neighbours finds every
        // duplicate: b, a, b sorts to a, b, b and the second b throws.
        for (int i = 1; i < sorted.Count; i++)
            if (Canon.CompareCodePoints(sorted[i - 1].Key, sorted[i].Key) == 0)
                throw new CanonException($"the member '{sorted[i].Key}' is given twice");
        // An empty member list gives an empty object, encoded as {}.
        return new CanonValue(CanonKind.Object, members: [.. sorted]);
    }

    /// <summary>An object value from name-value pairs.</summary>
    /// <exception cref="CanonException">A name is duplicated, or holds a lone surrogate.</exception>
    public static CanonValue Object(params (string Name, CanonValue Value)[] members) =>
        Object(members.Select(m => new KeyValuePair<string, CanonValue>(m.Name, m.Value)));

    /// <summary>Looks up one member by its exact name (ordinal equality, never a case-insensitive match).</summary>
    /// <returns>The member's value, or null when this value is not an object, or holds no member with that name.</returns>
    public CanonValue? Get(string name)
    {
        // This is a linear scan; Members is empty for any non-object, so such a value yields null.
        foreach (KeyValuePair<string, CanonValue> m in Members)
            if (string.Equals(m.Key, name, StringComparison.Ordinal)) return m.Value;
        return null;
    }

    /// <summary>Whether this value has a member with exactly the given name.</summary>
    public bool Has(string name) => Get(name) is not null;

    /// <summary>A copy of this object with the named member taken out, the order of the other members
    /// unchanged (it stays canonical).</summary>
    /// <returns>A copy with the named member removed; for an object with no such member, an equal copy.</returns>
    /// <exception cref="CanonException">The value is not an object.</exception>
    public CanonValue Without(string name)
    {
        // Get answers null for a non-object, but removing a member from a non-object is an error.
        if (Kind != CanonKind.Object) throw new CanonException("only an object has members");
        ImmutableArray<KeyValuePair<string, CanonValue>> rest =
            [.. Members.Where(m => !string.Equals(m.Key, name, StringComparison.Ordinal))];
        // Filtering a sorted, unique array keeps it sorted and unique, so the copy can skip Object
        // and its checks.
        return new CanonValue(CanonKind.Object, members: rest);
    }

    /// <summary>The canonical JSON octets — the input to every digest.</summary>
    public byte[] Encode() => Canon.Encode(this);

    /// <summary>The lower-case hexadecimal SHA-256 of the canonical encoding — a value's identity.</summary>
    public string Sha256() => Canon.Sha256(Encode());
}

/// <summary>A value lies outside the declared shape, or bytes are not one such value.</summary>
public sealed class CanonException : Exception
{
    /// <summary>Initializes a new instance carrying the given detail string.</summary>
    /// <param name="detail">The detail message.</param>
    public CanonException(string detail) : base(detail) { }
}
