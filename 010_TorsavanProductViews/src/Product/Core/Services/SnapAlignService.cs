namespace Torsavan.Product.Core.Services;

/// <summary>Snapping a dragged shape into line with others; the guide windows draw its snap lines.</summary>
public static class SnapAlignService
{
    public enum SnapAxis
    {
        /// <summary>A vertical line at an x position.</summary>
        Vertical,

        /// <summary>A horizontal line at a y position.</summary>
        Horizontal,
    }

    /// <summary>A guide line across the slide at Position (screen pixels) on its axis.</summary>
    public readonly record struct SnapLine(SnapAxis Axis, int Position);
}
