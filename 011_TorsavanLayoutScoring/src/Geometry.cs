using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

// A segment's axis direction, read off the sign of the compare rather than the raw
// coordinate difference.
internal static class Geometry
{
    /// <summary>
    /// Each component is -1, 0 or 1, which lets callers compare directions regardless of segment
    /// length.
    /// </summary>
    public static (int X, int Y) Direction(Pt<Plan> a, Pt<Plan> b) =>
        (System.Math.Sign(b.X.CompareTo(a.X)), System.Math.Sign(b.Y.CompareTo(a.Y)));
}
