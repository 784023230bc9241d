using Torsavan.Layout.Model;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Port placement arithmetic over float32: the port's side position runs along the node's
/// own local axes, and the flips apply to the local fraction before scaling by size.
/// </summary>
public static class PlaceF32Port
{
    public enum Place
    {
        Left,
        Right,
        Top,
        Bottom
    }

    /// <summary>
    /// Port world position for a node at (<paramref name="x"/>, <paramref name="y"/>) with
    /// declared size, the port's side placement, and flip flags. The doubles mirror .NET's
    /// mixed float32/double expression semantics; -0 normalises to +0.
    /// </summary>
    public static (float X, float Y) Point(float x, float y, float width, float height, Place place, bool flipH = false, bool flipV = false)
    {
        // The arithmetic is done in double and rounded to float only at the end. A zero width or
        // height takes the fraction 0 on that axis, so the port stands at the node's position.
        double w = width, h = height;
        double hw = w * 0.5, hh = h * 0.5;
        var effective = place switch
        {
            Place.Left => flipH ? Place.Right : Place.Left,
            Place.Right => flipH ? Place.Left : Place.Right,
            Place.Top => flipV ? Place.Bottom : Place.Top,
            _ => flipV ? Place.Top : Place.Bottom,
        };
        double u = effective switch { Place.Left => 0.0, Place.Right => w, _ => hw };
        double v = effective switch { Place.Top => 0.0, Place.Bottom => h, _ => hh };
        double fx = w == 0 ? 0.0 : u / w, fy = h == 0 ? 0.0 : v / h;
        // A flip mirrors the local fraction after the side has already been swapped above. Both
        // steps apply together, so removing either changes the result.
        if (flipH) fx = 1.0 - fx;
        if (flipV) fy = 1.0 - fy;
        double lx = fx * w, ly = fy * h;
        // The local offset is rounded to float32 before it is added. The sum is then rounded
        // again, giving two roundings, as the float expression does.
        var aux = (float)lx;
        var auy = (float)ly;
        var wx = (float)(x + aux);
        var wy = (float)(y + auy);
        // -0f compares equal to 0f, so a negative zero result comes back as +0.
        return (wx == 0f ? 0f : wx, wy == 0f ? 0f : wy);
    }
}
