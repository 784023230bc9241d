namespace Torsavan.Layout.Validation;

/// Ordinal so core semantics do not change with CultureInfo.CurrentCulture.
internal sealed class OrdinalIds : IEqualityComparer<string>
{
    public static OrdinalIds Instance { get; } = new();

    public bool Equals(string? x, string? y) => string.Equals(x, y, StringComparison.Ordinal);
    /// <summary>
    /// The hash must use the same ordinal rule as Equals, or equal keys could land in different
    /// buckets.
    /// </summary>
    public int GetHashCode(string obj) => obj.GetHashCode(StringComparison.Ordinal);
}
