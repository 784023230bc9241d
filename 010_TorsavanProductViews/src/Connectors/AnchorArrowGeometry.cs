/*
 * Builds one frozen, unit-sized arrow outline that is shared through a static property; the arrow
 * points toward negative y, which is up in WPF.
 */
using System.Windows;
using System.Windows.Media;

namespace Torsavan.Product.Views.Connectors {
    public static class AnchorArrowGeometry {
        public const double UnitStrokeThickness = 0.13;

        private static Geometry BuildUnitArrow() {
            var g = new StreamGeometry();
            using (var ctx = g.Open()) {
                // Unfilled open figures: a shaft from y 0.45 to -0.45, then barbs from the tip at
                // (0, -0.45) to x ±0.35.
                ctx.BeginFigure(new Point(0.0, 0.45), false, false);
                ctx.LineTo(new Point(0.0, -0.45), true, false);
                ctx.BeginFigure(new Point(0.0, -0.45), false, false);
                ctx.LineTo(new Point(-0.35, -0.10000000000000003), true, false);
                ctx.BeginFigure(new Point(0.0, -0.45), false, false);
                ctx.LineTo(new Point(0.35, -0.10000000000000003), true, false);
            }
            // Freezing makes the single shared instance immutable and usable across threads.
            g.Freeze();
            return g;
        }

        public static Geometry UnitArrow { get; } = BuildUnitArrow();
    }
}
