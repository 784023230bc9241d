namespace Torsavan.Product.Views.Connectors;

/// <summary>
/// Rotation of the unit hover arrow (which points up) on an anchor dot: outward from the
/// shape's side, or inward, into the shape, on a drop target.
/// </summary>
public static class AnchorArrowRotation
{
    public static double GetDegrees(string side, bool dropTarget)
    {
        double outward = side?.ToLowerInvariant() switch
        {
            "right" => 90,
            "bottom" => 180,
            "left" => 270,
            _ => 0,
        };
        return dropTarget ? (outward + 180) % 360 : outward;
    }
}
