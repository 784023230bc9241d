namespace Torsavan.Layout.Validation;

/// <summary>The layout a drawing declares.</summary>
internal enum DeclaredLayout
{
    /// <summary>
    /// Explicit values pin each member's number, so reordering the members keeps stored values
    /// unchanged.
    /// </summary>
    GridRows = 0,
    Regions = 1,
    FreeRuns = 2,
}
