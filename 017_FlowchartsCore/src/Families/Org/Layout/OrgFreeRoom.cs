using System.Drawing;
using Flowcharts.Core.Layout;
using Flowcharts.Core.Models;

namespace Flowcharts.Core.Families.Org.Layout;

/// <summary>
/// The free room inside the slide: the maximal rectangles of the inner area that no obstacle overlaps, largest first.
///
/// For each pair of vertical edges (obstacle lefts and rights plus the inner left and right), the free vertical gaps are the
/// segments not covered by any obstacle overlapping that column span; a gap is kept only when it cannot be widened, that is
/// when neither the strip to its left nor the strip to its right is free over the same height.
/// </summary>
public static class OrgFreeRoom
{
    /// <summary>
    /// The maximal free rectangles, largest area first, ties broken on the top edge, then the left edge.
    /// </summary>
    public static IReadOnlyList<RectangleF> Maximal(RectangleF inner, IReadOnlyList<SlideShapeBounds> obstacles)
    {
        ArgumentNullException.ThrowIfNull(obstacles);
        // Clipping keeps every edge inside the room, so a shape hanging off the slide splits
        // columns only where it actually blocks.
        var blocks = obstacles // clipped to the inner rectangle; material outside does not subtract
            .Select(o => RectangleF.Intersect(inner, new RectangleF(o.X, o.Y, o.Width, o.Height)))
            .Where(r => r.Width > 0 && r.Height > 0).ToList();
        // With nothing inside the room, the whole inner rectangle is the only maximal one.
        if (blocks.Count == 0)
            return [inner];

        // every vertical grid edge: both flanks of each block plus the two flanks of the room
        var edges = new SortedSet<float> { inner.Left, inner.Right };
        foreach (var block in blocks)
        {
            edges.Add(block.Left);
            edges.Add(block.Right);
        }
        var sorted = edges.ToList();
        var maximal = new List<RectangleF>();
        for (var i = 0; i < sorted.Count - 1; i++)
        {
            for (var j = i + 1; j < sorted.Count; j++)
            {
                var x1 = sorted[i]; // the column spans from one edge to any later one
                var x2 = sorted[j];
                // Blocks that only touch the column's edge do not overlap it, so the comparisons
                // are strict.
                var segments = blocks.Where(b => b.Left < x2 && b.Right > x1) // only these blocks overlap the column horizontally
                    .Select(b => new { b.Top, b.Bottom })
                    .OrderBy(s => s.Top);
                // The blocks are sorted by top and the cursor only moves down, so overlapping
                // blocks merge into one covered run.
                var cursor = inner.Top; // sweep the room's height; each free gap is a candidate tested below
                foreach (var seg in segments)
                {
                    if (seg.Top > cursor) // a free gap above this block
                        EmitStripIfMaximal(blocks, inner, sorted, i, j, x1, x2, cursor, seg.Top, maximal);
                    // Max keeps a block nested inside an earlier, taller one from pulling the
                    // cursor back up.
                    cursor = Math.Max(cursor, seg.Bottom);
                }
                if (inner.Bottom > cursor) // the free tail below the lowest block (or the whole column when none overlaps)
                    EmitStripIfMaximal(blocks, inner, sorted, i, j, x1, x2, cursor, inner.Bottom, maximal);
            }
        }
        // Area first, then top, then left makes the order deterministic among equal areas.
        return [.. maximal.OrderByDescending(r => r.Width * r.Height).ThenBy(r => r.Top).ThenBy(r => r.Left)];
    }

    /// <summary>
    /// Emit the free band [x1,x2)×[top,bottom] when it cannot be widened: neither the strip between the previous edge and x1
    /// nor the strip between x2 and the next edge is free over the same height.
    /// </summary>
    private static void EmitStripIfMaximal(IReadOnlyList<RectangleF> blocks, RectangleF inner, IReadOnlyList<float> edges,
        int leftIndex, int rightIndex, float x1, float x2, float top, float bottom, List<RectangleF> sink)
    {
        // The band counts as widenable only when a whole neighbouring strip is free over its full
        // height; at the room's outer edges there is no strip, so that side never widens.
        var leftFree = leftIndex > 0 && StripFree(blocks, edges[leftIndex - 1], x1, top, bottom);
        var rightFree = rightIndex < edges.Count - 1 && StripFree(blocks, x2, edges[rightIndex + 1], top, bottom);
        if (!leftFree && !rightFree)
            sink.Add(RectangleF.FromLTRB(x1, top, x2, bottom));
    }

    private static bool StripFree(IReadOnlyList<RectangleF> blocks, float left, float right, float top, float bottom) =>
        !blocks.Any(b => b.Left < right && b.Right > left && b.Top < bottom && b.Bottom > top);
}
