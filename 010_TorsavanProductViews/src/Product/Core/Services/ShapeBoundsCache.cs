namespace Torsavan.Product.Core.Services;

/// <summary>Shapes' bounds on screen; the overlays use its screen rectangle.</summary>
public static class ShapeBoundsCache
{
    /// <summary>A rectangle in physical screen pixels: Left/Top inclusive, Right/Bottom its far edges.</summary>
    public readonly record struct ScreenRect(int Left, int Top, int Right, int Bottom)
    {
        public bool Contains(int x, int y) => x >= Left && x <= Right && y >= Top && y <= Bottom;
    }
}
