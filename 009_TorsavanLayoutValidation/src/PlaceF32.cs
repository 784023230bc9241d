/*
 * Turns a side name into a point on a box, an outward unit step, or parses it from text; y grows
 * downward, so Top has the smaller y.
 */
namespace Torsavan.Layout.Validation;

public static class PlaceF32
{
    public static (float X, float Y) Point(float x, float y, float width, float height, PlaceName place)
    {
        var w = (double)width;
        var h = (double)height;
        var cx = w * (1.0 / 2.0);
        var cy = h * (1.0 / 2.0);
        // Left and Right fix x at an edge while Top and Bottom take the center; for a box at (2,3)
        // sized 10×4, Right gives (12,5).
        var ox = place switch
        {
            PlaceName.Left => 0.0,
            PlaceName.Right => w,
            _ => cx,
        };
        var oy = place switch
        {
            PlaceName.Top => 0.0,
            PlaceName.Bottom => h,
            _ => cy,
        };
        var rx = ox / w;
        var ry = oy / h;
        var px = (float)(rx * w);
        var py = (float)(ry * h);
        var vx = x + px;
        var vy = y + py;
        // Replaces a negative zero with positive zero, since -0f compares equal to 0f.
        return ((vx == 0.0f ? 0.0f : vx), (vy == 0.0f ? 0.0f : vy));
    }

    public static (int X, int Y) Outward(PlaceName place) => place switch
    {
        PlaceName.Left => (-1, 0),
        PlaceName.Right => (1, 0),
        PlaceName.Top => (0, -1),
        _ => (0, 1),
    };

    public static bool TryParse(string text, out PlaceName place)
    {
        switch (text)
        {
            case "Left": place = PlaceName.Left; return true;
            case "Right": place = PlaceName.Right; return true;
            case "Top": place = PlaceName.Top; return true;
            case "Bottom": place = PlaceName.Bottom; return true;
            // Matching is exact and case-sensitive; on failure place is set to Left.
            default: place = PlaceName.Left; return false;
        }
    }
}
