namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// Where an anchor dot is drawn relative to its anchor: pushed outward from the shape's side by
/// the offset magnitude (DIPs), times the scale (monitor DPI × zoom) to get screen pixels.
/// </summary>
public static class AnchorVisualOffset
{
    public static (float X, float Y) GetScreenOffset(string side, float scale, float magnitudeDip)
    {
        var d = magnitudeDip * scale;
        return side?.ToLowerInvariant() switch
        {
            "top" => (0f, -d),
            "bottom" => (0f, d),
            "left" => (-d, 0f),
            "right" => (d, 0f),
            _ => (0f, 0f),
        };
    }
}
