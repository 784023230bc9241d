namespace Torsavan.Layout.Model.Identity;

/// <summary>The default ordinal identity comparer; centralizes every domain equality and handles null and the same reference.</summary>
internal sealed class OrdinalIdComparer<T> : IOrdinalComparer<T> where T : ModelIdentity, IComparable<T>, IEquatable<T>
{
    public int Compare(T? a, T? b)
    {
        // Both null compare equal here, before the null-first rule.
        if (ReferenceEquals(a, b))
        {
            return 0;
        }

        if (a is null)
        {
            return -1;
        }

        // A non-null a with null b is left to the identity's CompareTo, which orders null first.
        return a.CompareTo(b);
    }

    public bool Equals(T? a, T? b) => a is null ? b is null : a.Equals(b);

    public int GetHashCode(T obj) => obj is null ? 0 : obj.GetHashCode();
}

/// <summary>The single implementation site of ordinal identifier text equality for the identity family.</summary>
internal static class OrdinalText
{
    public static bool Equal(string a, string b) => string.Equals(a, b, StringComparison.Ordinal);

    public static int Hash(string value) => StringComparer.Ordinal.GetHashCode(value);

    /// <summary>
    /// Sign normalises the result to -1, 0 or 1 for stable comparer results.
    /// </summary>
    public static int Compare(string a, string b) => Math.Sign(string.CompareOrdinal(a, b));
}
