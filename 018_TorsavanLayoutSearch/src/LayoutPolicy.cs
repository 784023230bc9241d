namespace Torsavan.Layout.Search;

/// <summary>
/// The auditable objective policy used by querychord's layout-search boundary.
/// </summary>
public sealed record LayoutPolicy(string Family, int Version)
{
    /// <summary>The policy that reproduces the reference solver for equal anchors.</summary>
    public static LayoutPolicy Reproduction { get; } = new("reproduction", 1);

    /// <summary>The policy with separate placement and transition objective tiers.</summary>
    public static LayoutPolicy Structural { get; } = new("structural", 2);

    /// <summary>
    /// Invariant culture keeps the rendered identifier stable across machines, so Structural always
    /// prints as "structural/2" and can be compared in audits.
    /// </summary>
    public override string ToString() => Family + "/" + Version.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
