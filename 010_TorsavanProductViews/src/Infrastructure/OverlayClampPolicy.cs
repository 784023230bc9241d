namespace Torsavan.Product.Views.Infrastructure;

/// <summary>
/// How an anchored popup is kept on its monitor: the margin (DIPs) it keeps from the work area's
/// edges, and whether it flips above its anchor when it would run off the bottom.
/// </summary>
public sealed record OverlayClampPolicy(int EdgeMarginDip, bool FlipAboveWhenClipped)
{
    /// <summary>Dropdown pickers: 8 DIPs from the edges, flipping above the anchor when needed.</summary>
    public static OverlayClampPolicy DefaultPicker { get; } = new(8, true);
}
