/*
 * Finds the maximal rectangles of the inside frame whose interiors stay clear of every grown
 * keep-out. Grid gathers the distinct edge coordinates on each axis, Rectangles tries every pair
 * of x lines with every pair of y lines, and Free tests each candidate against all keep-outs. A
 * free candidate is kept only when it cannot grow by one grid step on any side. The kept boxes are
 * then sorted and numbered. Every stage charges or polls the shared meter.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

using Dy = Dyadic;

internal sealed partial class Run
{
    /// <summary>The maximal usable rectangles of the inside frame that are clear of every grown
    /// keep-out, in the rectangle order, or the refusal: no inside rectangle, more than eight
    /// keep-outs, or no usable area (usable-rectangle/2 and slide-obstacles/1).</summary>
    internal static ImmutableArray<UsableRectangle> Rectangles(ScoringRequest request, ValidationMeter meter, out string? refusal)
    {
        refusal = null;
        // The canvas's inner rectangle wins; the intent canvas's is the fallback. With neither,
        // the refusal is set and an empty array is returned.
        var frame = request.Canvas?.InnerRect ?? request.IntentCanvas?.InnerRect;
        if (frame is null) { refusal = "MissingInnerRectangle"; return []; }
        var inside = Box.FromXywh(frame.X, frame.Y, frame.Width, frame.Height);
        var raw = Keepouts(request, inside, meter);
        // The keep-out limit is checked before the grid is built, since the four nested loops
        // below make roughly n²·m² Free calls.
        if (raw.Length > 8) { refusal = "ObstacleLimitExceeded"; return []; }
        var xs = Grid(meter, inside.X1, inside.X2, raw, true);
        var ys = Grid(meter, inside.Y1, inside.Y2, raw, false);
        var n = xs.Length;
        var m = ys.Length;
        var found = new GrowthList<Box>(meter, "Run.rectangles.found");
        for (var i = 0; i < n; i++)
            for (var j = i + 1; j < n; j++)
                for (var p = 0; p < m; p++)
                    for (var q = p + 1; q < m; q++)
                        if (Free(meter, raw, xs[i], ys[p], xs[j], ys[q]))
                        {
                            // Maximal means that moving any one side out to the next grid line
                            // makes the box not free. A side already on the frame edge cannot
                            // move. Example: frame x 0..10, one keep-out spanning the full height
                            // at x 3..5 gives xs 0,3,5,10. Then [0,3] and [5,10] are maximal, and
                            // [0,10] is not free.
                            var maximal = (i == 0 || !Free(meter, raw, xs[i - 1], ys[p], xs[j], ys[q]))
                                && (j == n - 1 || !Free(meter, raw, xs[i], ys[p], xs[j + 1], ys[q]))
                                && (p == 0 || !Free(meter, raw, xs[i], ys[p - 1], xs[j], ys[q]))
                                && (q == m - 1 || !Free(meter, raw, xs[i], ys[p], xs[j], ys[q + 1]));
                            if (maximal) found.Add(new Box(xs[i], ys[p], xs[j], ys[q]));
                        }
        // If no free box is found, the refusal UsableAreaEmpty is returned.
        if (found.Count == 0) { refusal = "UsableAreaEmpty"; return []; }
        var order = InputSized.Array<Box>(meter, found.Count, "Run.rectangles.order");
        for (var i = 0; i < order.Length; i++) order[i] = found[i];
        var sumX = X.Add(inside.X1, inside.X2);
        var sumY = X.Add(inside.Y1, inside.Y2);
        // The order receives the sums of the frame's two x edges and two y edges, which is twice
        // the frame's centre.
        var ordering = new RectangleOrder(sumX, sumY);
        Sorting.Sort(meter, order, ordering);
        var builder = InputSized.Builder<UsableRectangle>(meter, order.Length, "Run.rectangles.list");
        for (var i = 0; i < order.Length; i++)
        {
            meter.Poll();
            // The index is the position after sorting, so the rectangle numbers follow the
            // rectangle order.
            InputSized.Append(builder, new UsableRectangle(i, order[i].X1, order[i].Y1, order[i].X2, order[i].Y2));
        }
        return InputSized.Freeze(builder);
    }

    /// <summary>The inside frame's edges and every grown keep-out's two edges on the axis,
    /// deduplicated and sorted ascending. slide-obstacles/1 and usable-rectangle/2.</summary>
    private static Dy[] Grid(ValidationMeter meter, Dy lo, Dy hi, Keepout[] keepouts, bool x)
    {
        // Slots 0 and 1 hold the frame edges; each keep-out fills two more, so the size is 2 + 2k.
        var values = InputSized.Array<Dy>(meter, 2 + 2 * keepouts.Length, "Run.rectangles.grid");
        values[0] = lo;
        values[1] = hi;
        for (var i = 0; i < keepouts.Length; i++)
        {
            values[2 + 2 * i] = x ? keepouts[i].Grown.X1 : keepouts[i].Grown.Y1;
            values[3 + 2 * i] = x ? keepouts[i].Grown.X2 : keepouts[i].Grown.Y2;
        }
        Sorting.Sort(meter, values, DyadicOrder.Instance);
        var count = 0;
        // A first pass counts the values that differ from their sorted predecessor, so the
        // distinct array can be sized exactly before the second pass copies them.
        for (var i = 0; i < values.Length; i++) if (i == 0 || values[i] != values[i - 1]) count++;
        var distinct = InputSized.Array<Dy>(meter, count, "Run.rectangles.distinct");
        var at = 0;
        for (var i = 0; i < values.Length; i++) if (i == 0 || values[i] != values[i - 1]) distinct[at++] = values[i];
        return distinct;
    }

    /// <summary>Whether the cell's interior meets no grown keep-out's interior.
    /// slide-obstacles/1 and usable-rectangle/2.</summary>
    private static bool Free(ValidationMeter meter, Keepout[] keepouts, Dy x1, Dy y1, Dy x2, Dy y2)
    {
        // One unit is charged per cell plus one per keep-out tested.
        meter.Charge(1 + keepouts.Length);
        var cell = new Box(x1, y1, x2, y2);
        foreach (var k in keepouts) if (InteriorsMeet(cell, k.Grown)) return false;
        return true;
    }
}
