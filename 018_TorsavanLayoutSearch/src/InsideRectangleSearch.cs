/*
 * Retries a layout that drew nothing by searching each usable rectangle whose run drew nothing
 * again on its own, with a fixed profile. All of these searches share one capped budget. The first
 * search that materializes a drawing is returned, with the earlier work added to it; otherwise the
 * original result is returned.
 */
using System.Globalization;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Search;

/// <summary>
/// inside-rectangle/1: after the usable-rectangle runs drew nothing, each rectangle that ran is
/// searched again as the whole canvas (its inner rectangle the usable rectangle, the obstacles
/// lifted), on the work the runs left.
/// </summary>
internal static class InsideRectangleSearch
{
    public static StructuralLayoutResult After(StructuralLayoutResult result, AdmittedContext admitted, long budget,
        CancellationToken token, LayoutPolicy policy, StructuralOptions opt, ISizeProvider provider)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(admitted);
        // The input comes back unchanged if it already has a drawing, has no usable-area record,
        // is out of scope or is cancelled.
        if (result.Materialized is not null || result.UsableArea is not { } area || !admitted.InsideRectangleInScope
            || token.IsCancellationRequested)
            return result;
        // The cap applies before the earlier spending is subtracted: a budget of 50000000 with
        // 8000000 already spent leaves 40000000 for all the rectangles.
        long left = Math.Min(budget, 48000000L) - result.Spent, work = 0;
        var inner = opt with { Profile = "link-compact-lanes/4" };
        foreach (var row in area.Rows.Where(x => x.Status is UsableRectangleStatus.RanNoDrawing))
        {
            if (left - work <= 0 || token.IsCancellationRequested)
                break;
            var inside = admitted.WithUsableRectangle(row.Rectangle).InsideUsableRectangle();
            var run = ThirdProfileSearch.Search(inside, left - work, token, policy, inner, provider);
            work += run.Spent;
            if (run.Materialized is not null)
                return run.WithWorkBeside(result.Spent, "; inside-rectangle/1 inside " + row.Rectangle.Text
                    + " after the runs drew nothing (" + result.Outcome + ")");
        }
        // If no search ran, the result is returned without a note.
        return work == 0 ? result : result.WithWorkBeside(work, "; inside-rectangle/1 after the runs: work "
            + work.ToString(CultureInfo.InvariantCulture) + ", left " + (left - work).ToString(CultureInfo.InvariantCulture));
    }
}
