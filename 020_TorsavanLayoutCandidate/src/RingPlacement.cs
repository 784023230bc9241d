using System.Globalization;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The ring placement on the abstract grid: the main path of the graph is wound
/// around the sides of a rectangle (Left, Bottom, Right, Top), and the remaining
/// vertices are placed in the free cells inside it.
/// </summary>
public static class RingPlacement
{
    public const string Version = "ring/1";

    // The four sides, in the order the main path is wound around them.
    public const int Left = 0;
    public const int Bottom = 1;
    public const int Right = 2;
    public const int Top = 3;

    // The three sheet bands, from the left edge to the right one.
    public const int LeftBand = 0;
    public const int MiddleBand = 1;
    public const int RightBand = 2;

    // The run of a vertex that is not on the main path: it sits inside the ring.
    public const int Inside = 4;

    /// <summary>
    /// The width charge of the first pass of <see cref="Arrange"/>, per smallest
    /// vertex width a column has to grow by.
    /// </summary>
    private const long NearFirst = 2;

    /// <summary>
    /// The width and height charge of the second pass of <see cref="Arrange"/>,
    /// used for the dimensions that have a room to fit into.
    /// </summary>
    private const long TightFirst = 1L << 24;

    /// <summary>
    /// The main path: the longest chain of forward edges from a vertex without a
    /// forward entry, shortened where a path vertex has a forward edge further
    /// along the chain.  Ties are broken by the canonical rank of the keys.
    /// </summary>
    public static int[] MainPath(
        int n, int[] from, int[] to, bool[] ret, string[] key, StageBudget b)
    {
        // Canonical rank by key breaks the ties.
        int[] rank = Canonical(n, key, b);
        // Vertices left out of the order because they sit on a forward cycle keep level 0 and
        // parent -1, so they never start or join the main path.
        int[] order = Topological(n, from, to, ret, rank, b);

        int[] level = new int[n];
        int[] parent = new int[n];
        Array.Fill(parent, -1);

        // Walked in reverse topological order, every forward successor already
        // has its final height when a vertex is reached.
        for (int i = order.Length - 1; i >= 0; i--)
        {
            int v = order[i];
            level[v] = 1;
            for (int e = 0; e < from.Length; e++)
            {
                b.Step();
                if (ret[e] || from[e] != v) continue;
                int h = to[e];
                // A strictly longer chain always wins; an equal one only replaces the parent when
                // the new successor has a lower key rank, so the chosen path does not depend on
                // edge order.
                if (level[h] + 1 > level[v]
                    || (level[h] + 1 == level[v] && parent[v] >= 0
                        && rank[h] < rank[parent[v]]))
                {
                    level[v] = level[h] + 1;
                    parent[v] = h;
                }
            }
        }

        int start = -1;
        for (int v = 0; v < n; v++)
        {
            b.Step();
            if (HasForwardEntry(v, to, ret)) continue;
            // Only vertices with no forward entry may start the path; among them the tallest wins
            // and equal heights go to the lowest rank.
            if (start < 0 || level[v] > level[start]
                || (level[v] == level[start] && rank[v] < rank[start]))
                start = v;
        }

        int[] onPath = new int[n];
        Array.Fill(onPath, -1);
        List<int> order2 = [];
        // Following parent links from the start yields the chain in path order, and onPath records
        // each vertex's position on that chain.
        for (int v = start; v >= 0; v = parent[v])
        {
            onPath[v] = order2.Count;
            order2.Add(v);
        }

        // A path vertex with a forward edge to a later path vertex skips the
        // vertices in between.
        List<int> main = [];
        // Each kept vertex jumps to the furthest later chain vertex it has a direct forward edge
        // to. For example, with chain a b c d and an edge a to d, a keeps d and b and c are
        // dropped.
        for (int i = 0; i < order2.Count;)
        {
            main.Add(order2[i]);
            int end = i + 1;
            for (int e = 0; e < from.Length; e++)
            {
                b.Step();
                if (ret[e] || from[e] != order2[i]) continue;
                int x = onPath[to[e]];
                // Off-chain targets have onPath -1 and never move end, so only a shortcut along
                // the chain can lengthen the jump.
                if (x > end) end = x;
            }
            i = end;
        }

        return main.ToArray();
    }

    /// <summary>
    /// anchor(v): the main path vertex v hangs from.  Path vertices anchor
    /// themselves; others take the anchor furthest along the path among their
    /// forward predecessors, else the earliest among their forward successors,
    /// else the start of the path.
    /// </summary>
    public static int[] Anchors(
        int n, int[] from, int[] to, bool[] ret, string[] key, int[] path, StageBudget b)
    {
        int[] rank = Canonical(n, key, b);
        int[] order = Topological(n, from, to, ret, rank, b);

        int[] row = new int[n];
        Array.Fill(row, -1);
        for (int i = 0; i < path.Length; i++) row[path[i]] = i;

        int[] anchor = new int[n];
        Array.Fill(anchor, -1);
        foreach (int v in path) anchor[v] = v;

        // Forward predecessors, in topological order.
        foreach (int v in order)
        {
            if (anchor[v] >= 0) continue;
            for (int e = 0; e < from.Length; e++)
            {
                b.Step();
                if (ret[e] || to[e] != v || anchor[from[e]] < 0) continue;
                int h = anchor[from[e]];
                // Taking the anchor with the larger path row hangs the vertex after its latest
                // predecessor on the path.
                if (anchor[v] < 0 || row[h] > row[anchor[v]]) anchor[v] = h;
            }
        }

        // Forward successors, in reverse topological order.
        for (int i = order.Length - 1; i >= 0; i--)
        {
            int v = order[i];
            if (anchor[v] >= 0) continue;
            for (int e = 0; e < from.Length; e++)
            {
                b.Step();
                if (ret[e] || from[e] != v || anchor[to[e]] < 0) continue;
                int h = anchor[to[e]];
                // The reverse pass only fills vertices still unanchored, preferring the successor
                // anchor earliest on the path.
                if (anchor[v] < 0 || row[h] < row[anchor[v]]) anchor[v] = h;
            }
        }

        // Vertices reached by neither pass, such as isolated ones, fall back to the path start;
        // this needs a non-empty path.
        for (int v = 0; v < n; v++)
            if (anchor[v] < 0) anchor[v] = path[0];

        return anchor;
    }

    /// <summary>
    /// Every split of <paramref name="count"/> path vertices over the four sides
    /// with at least two on the left and one on the bottom; a right side of one
    /// vertex is only allowed when the top is empty.
    /// </summary>
    public static List<Split> Splits(int count, StageBudget b)
    {
        List<Split> splits = [];
        // Left begins at two because SideRows gives the first and last left vertex the top and
        // bottom corner rows.
        for (int left = 2; left < count; left++)
        {
            for (int bottom = 1; left + bottom <= count; bottom++)
            {
                for (int right = 0; left + bottom + right <= count; right++)
                {
                    b.Step();
                    int top = count - left - bottom - right;
                    // With top > 0, a lone right vertex is rejected, so a right side beside a
                    // non-empty top always has at least two vertices.
                    if (top <= 0 || right >= 2)
                        splits.Add(new Split(left, bottom, right, top));
                }
            }
        }
        return splits;
    }

    /// <summary>
    /// Places the graph with the main path split over the sides as given.  When
    /// the result overruns the room, a second pass charges growing columns and
    /// rows heavily, and it is kept if it overruns less.
    /// </summary>
    public static Arrangement Arrange(
        int n, int[] from, int[] to, bool[] ret, string[] key, int[] path, int[] anchor,
        Split split, long[] width, long[] height, long gap, long roomWidth, long roomHeight,
        StageBudget b)
    {
        int[] rank = Canonical(n, key, b);
        int[] order = Topological(n, from, to, ret, rank, b);

        int[] at = new int[n];
        Array.Fill(at, -1);
        for (int i = 0; i < path.Length; i++) at[path[i]] = i;

        // Wind the path around the sides.
        int[] runOfMain = new int[path.Length];
        int[] indexInRun = new int[path.Length];
        int[] count = [split.Left, split.Bottom, split.Right, split.Top];
        // The while loop skips sides whose count is zero, so an empty right or top side takes no
        // vertices.
        for (int i = 0, side = 0, k = 0; i < path.Length; i++)
        {
            while (k == count[side])
            {
                side++;
                k = 0;
            }
            runOfMain[i] = side;
            indexInRun[i] = k++;
        }

        // At least one middle column exists even when both bottom and top are empty.
        int middle = Math.Max(1, Math.Max(count[Bottom], count[Top]));
        int[] bottomCol = new int[count[Bottom]];
        int[] topCol = new int[count[Top]];
        long[] bottomWidth = new long[count[Bottom]];
        long[] topWidth = new long[count[Top]];
        for (int i = 0; i < path.Length; i++)
        {
            b.Step();
            if (runOfMain[i] == Bottom) bottomWidth[indexInRun[i]] = width[path[i]];
            // Top widths are stored reversed because the path runs right to left along the top,
            // while the column fit works left to right.
            if (runOfMain[i] == Top) topWidth[count[Top] - 1 - indexInRun[i]] = width[path[i]];
        }

        // The longer of bottom and top takes one column per vertex; the shorter
        // is fitted against it.
        if (count[Bottom] >= count[Top])
        {
            for (int i = 0; i < count[Bottom]; i++) bottomCol[i] = i;
            int[] cols = Columns(topWidth, bottomWidth, middle, true, b);
            for (int i = 0; i < count[Top]; i++) topCol[count[Top] - 1 - i] = cols[i];
        }
        else
        {
            int[] cols = Columns(bottomWidth, topWidth, middle, false, b);
            for (int i = 0; i < count[Bottom]; i++) bottomCol[i] = cols[i];
            // With the top longer, top vertex k sits in column middle - 1 - k, so the path walks
            // the top from right to left.
            for (int i = 0; i < count[Top]; i++) topCol[i] = middle - 1 - i;
        }

        int off = n - path.Length;
        // Inside vertices get enough rows to fit them all, one per middle column. For example, 7
        // off-path vertices over 3 columns need 3 rows.
        int insideRows = off == 0 ? 0 : (off + middle - 1) / middle;
        int[] level = Levels(n, from, to, ret, order, b);

        var incident = new List<int>[n];
        for (int v = 0; v < n; v++) incident[v] = [];
        for (int e = 0; e < from.Length; e++)
        {
            b.Step();
            incident[from[e]].Add(e);
            // A self-loop is listed once so Pull does not count it twice.
            if (to[e] != from[e]) incident[to[e]].Add(e);
        }

        Arrangement loose = Place(n, from, to, ret, incident, order, level, path, anchor, at,
            runOfMain, indexInRun, count, middle, bottomCol, topCol, insideRows, width, height,
            NearFirst, 0, b);
        double overrun = Overrun(loose, width, height, gap, roomWidth, roomHeight);
        // An overrun of at most 1 fits the room, so the cheaper first pass is kept.
        if (overrun <= 1) return loose;

        Arrangement tight = Place(n, from, to, ret, incident, order, level, path, anchor, at,
            runOfMain, indexInRun, count, middle, bottomCol, topCol, insideRows, width, height,
            roomWidth > 0 ? TightFirst : NearFirst, roomHeight > 0 ? TightFirst : 0, b);
        return Overrun(tight, width, height, gap, roomWidth, roomHeight) < overrun ? tight : loose;
    }

    /// <summary>How far the arrangement exceeds the room, as the larger ratio of
    /// extent to room over the dimensions that have a room.</summary>
    private static double Overrun(
        Arrangement a, long[] width, long[] height, long gap, long roomWidth, long roomHeight)
    {
        double overrun = 0;
        if (roomWidth > 0)
            overrun = (double)Extent(a.Col, a.Cols, width, gap) / roomWidth;
        if (roomHeight > 0)
            overrun = Math.Max(overrun, (double)Extent(a.Row, a.Rows, height, gap) / roomHeight);
        return overrun;
    }

    /// <summary>The sum of the used lines' largest sizes, with a gap between
    /// consecutive used lines.</summary>
    private static long Extent(int[] at, int lines, long[] size, long gap)
    {
        long[] extent = new long[lines];
        bool[] used = new bool[lines];
        for (int v = 0; v < at.Length; v++)
        {
            if (at[v] < 0) continue;
            extent[at[v]] = Math.Max(extent[at[v]], size[v]);
            used[at[v]] = true;
        }

        // Starting at -gap leaves exactly one gap fewer than the used lines. For example, lines 10
        // and 20 with gap 5 give 35.
        long total = -gap;
        for (int i = 0; i < lines; i++)
            if (used[i]) total += extent[i] + gap;
        return Math.Max(0L, total);
    }

    /// <summary>The rows of the left and right side vertices.  The corner
    /// vertices take the first and last rows; the inner vertices of the longer
    /// side take one row each and the shorter side is fitted against them.</summary>
    private static (int[], int[]) SideRows(
        int[] count, int rows, long[] leftHeight, long[] rightHeight, StageBudget b)
    {
        int left = count[Left];
        int right = count[Right];
        int[] leftRow = new int[left];
        int[] rightRow = new int[right];

        leftRow[0] = 0;
        if (left > 1) leftRow[left - 1] = rows - 1;

        // The last right vertex takes row 0 only when the path continues onto the top, or when the
        // right side has as many vertices as there are rows.
        bool closed = right > 1 && (count[Top] > 0 || right == rows);
        if (right > 0) rightRow[0] = rows - 1;
        if (closed) rightRow[right - 1] = 0;

        int leftInner = Math.Max(0, left - 2);
        int rightInner = right == 0 ? 0 : right - (closed ? 2 : 1);
        // Inner rows exclude the first and last, which belong to the corners; fitted slots are
        // shifted back by one.
        long[] inner = new long[Math.Max(0, rows - 2)];

        if (leftInner >= rightInner)
        {
            for (int i = 1; i <= leftInner; i++)
            {
                leftRow[i] = i;
                inner[i - 1] = leftHeight[i];
            }
            long[] shorter = new long[rightInner];
            // The right side runs bottom to top, so its inner heights are reversed to match the
            // inner rows, which are listed top to bottom.
            for (int i = 0; i < rightInner; i++) shorter[i] = rightHeight[rightInner - i];
            int[] fitted = Columns(shorter, inner, inner.Length, true, b);
            for (int i = 0; i < rightInner; i++) rightRow[rightInner - i] = fitted[i] + 1;
        }
        else
        {
            for (int i = 1; i <= rightInner; i++)
            {
                rightRow[i] = rows - 1 - i;
                inner[rows - 2 - i] = rightHeight[i];
            }
            long[] shorter = new long[leftInner];
            for (int i = 0; i < leftInner; i++) shorter[i] = leftHeight[i + 1];
            int[] fitted = Columns(shorter, inner, inner.Length, false, b);
            for (int i = 0; i < leftInner; i++) leftRow[i + 1] = fitted[i] + 1;
        }

        return (leftRow, rightRow);
    }

    /// <summary>
    /// Fits the <paramref name="shorter"/> line into <paramref name="columns"/>
    /// slots in order, minimizing the total amount by which its sizes exceed the
    /// <paramref name="longer"/> line's sizes in the same slots.  Among the
    /// optimal fits the leftmost or the rightmost slot is taken.
    /// </summary>
    private static int[] Columns(long[] shorter, long[] longer, int columns, bool rightmost, StageBudget b)
    {
        // The sentinel is well below long.MaxValue, so adding a finite extra to a reachable cost
        // cannot overflow.
        const long Unreachable = (1L << 61) - 1;

        long Extra(int node, int col)
            => Math.Max(0L, shorter[node] - (col < longer.Length ? longer[col] : 0L));

        int nodes = shorter.Length;
        int[] result = new int[nodes];
        if (nodes == 0) return result;

        long[,] best = new long[nodes + 1, columns + 1];
        // Nodes left over when no columns remain cannot be placed; with no nodes left the cost is
        // zero.
        for (int i = 0; i < nodes; i++) best[i, columns] = Unreachable;

        for (int i = nodes - 1; i >= 0; i--)
        {
            for (int c = columns - 1; c >= 0; c--)
            {
                b.Step();
                // best[i, c] is the least excess for placing nodes i onward in columns c onward:
                // either node i takes column c or column c is skipped.
                long take = best[i + 1, c + 1] >= Unreachable
                    ? Unreachable
                    : Extra(i, c) + best[i + 1, c + 1];
                long skip = best[i, c + 1];
                best[i, c] = Math.Min(take, skip);
            }
        }

        for (int i = 0, first = 0; i < nodes; i++)
        {
            int chosen = -1;
            for (int c = first; c < columns; c++)
            {
                if (best[i + 1, c + 1] >= Unreachable) break;
                // A column is chosen only when the remaining nodes still reach the optimum from
                // there, which keeps the reconstruction optimal; rightmost scans on for the last
                // such column.
                if (Extra(i, c) + best[i + 1, c + 1] == best[i, first])
                {
                    chosen = c;
                    if (!rightmost) break;
                }
            }
            result[i] = chosen;
            first = chosen + 1;
        }

        return result;
    }

    /// <summary>
    /// Puts the main path on the ring and each other vertex, in topological
    /// order, on the free inner cell of least cost: distance to the path vertex
    /// at its level, the pull of its placed neighbours, and the charged growth
    /// of its column and row.
    /// </summary>
    private static Arrangement Place(
        int n, int[] from, int[] to, bool[] ret, List<int>[] incident, int[] order, int[] level,
        int[] path, int[] anchor, int[] at, int[] runOfMain, int[] indexInRun, int[] count,
        int middle, int[] bottomCol, int[] topCol, int insideRows, long[] width, long[] height,
        long widen, long heighten, StageBudget b)
    {
        // There are at least two rows for the top and bottom, plus the inside rows.
        int rows = Math.Max(Math.Max(count[Left], count[Right]), 2 + insideRows);
        int firstMiddle = 1;
        int endMiddle = 1 + middle;
        int cols = endMiddle + (count[Right] > 0 ? 1 : 0);
        int rightCol = cols - 1;

        int[] row = new int[n];
        int[] col = new int[n];
        int[] band = new int[n];
        int[] run = new int[n];
        // Cells are indexed row * cols + col; no two vertices share a cell.
        bool[] taken = new bool[rows * cols];
        long[] colWidth = new long[cols];
        long[] rowHeight = new long[rows];

        long minWidth = long.MaxValue;
        long minHeight = long.MaxValue;
        for (int v = 0; v < n; v++)
        {
            // Sizes are clamped to at least 1 so the growth charge below never divides by zero.
            minWidth = Math.Min(minWidth, Math.Max(1L, width[v]));
            minHeight = Math.Min(minHeight, Math.Max(1L, height[v]));
        }
        Array.Fill(row, -1);

        long[] leftHeight = new long[count[Left]];
        long[] rightHeight = new long[count[Right]];
        for (int i = 0; i < path.Length; i++)
        {
            if (runOfMain[i] == Left) leftHeight[indexInRun[i]] = height[path[i]];
            if (runOfMain[i] == Right) rightHeight[indexInRun[i]] = height[path[i]];
        }
        var (leftRow, rightRow) = SideRows(count, rows, leftHeight, rightHeight, b);

        for (int i = 0; i < path.Length; i++)
        {
            b.Step();
            int side = runOfMain[i];
            int k = indexInRun[i];
            var (r, c, bnd) = side switch
            {
                Left => (leftRow[k], 0, LeftBand),
                Bottom => (rows - 1, firstMiddle + bottomCol[k], MiddleBand),
                Right => (rightRow[k], rightCol, RightBand),
                _ => (0, firstMiddle + topCol[k], MiddleBand),
            };
            int v = path[i];
            row[v] = r;
            col[v] = c;
            band[v] = bnd;
            run[v] = side;
            taken[r * cols + c] = true;
            colWidth[c] = Math.Max(colWidth[c], width[v]);
            rowHeight[r] = Math.Max(rowHeight[r], height[v]);
        }

        // The topological order places predecessors first, so Pull sees their cells; vertices
        // missing from the order stay at row -1.
        foreach (int v in order)
        {
            if (at[v] >= 0) continue;
            run[v] = Inside;
            band[v] = MiddleBand;

            int way = runOfMain[at[anchor[v]]];
            // Level v picks the path vertex at the same depth, capped at the last one, and the
            // target cell is the inner cell next to it.
            int near = path[Math.Min(path.Length - 1, level[v])];
            var (nearRow, nearCol) = runOfMain[at[near]] switch
            {
                Left => (row[near], firstMiddle),
                Bottom => (rows - 2, col[near]),
                Right => (row[near], endMiddle - 1),
                _ => (1, col[near]),
            };

            long best = long.MaxValue;
            int bestRow = -1;
            int bestCol = -1;
            // Only interior rows and middle columns are searched. If every such cell is taken,
            // bestRow stays -1 and the index below goes out of range.
            for (int r = 1; r < rows - 1; r++)
            {
                for (int c = firstMiddle; c < endMiddle; c++)
                {
                    b.Step();
                    if (taken[r * cols + c]) continue;
                    // Grid distance weighs three per cell, and growth is charged per smallest
                    // vertex size. For example, widen 2, 30 units over a column of width 10 with
                    // minWidth 10 adds 4.
                    long cost = 3L * (Math.Abs(r - nearRow) + Math.Abs(c - nearCol))
                        + Pull(v, r, c, way, from, to, ret, incident[v], row, col, b)
                        + widen * Math.Max(0L, width[v] - colWidth[c]) / minWidth
                        + heighten * Math.Max(0L, height[v] - rowHeight[r]) / minHeight;
                    // The strict comparison keeps the first cell scanned, top row first, on a tie.
                    if (cost < best)
                    {
                        best = cost;
                        bestRow = r;
                        bestCol = c;
                    }
                }
            }

            row[v] = bestRow;
            col[v] = bestCol;
            taken[bestRow * cols + bestCol] = true;
            colWidth[bestCol] = Math.Max(colWidth[bestCol], width[v]);
            rowHeight[bestRow] = Math.Max(rowHeight[bestRow], height[v]);
        }

        return new Arrangement(rows, cols, row, col, band, run);
    }

    /// <summary>The position of a cell along the direction of a side.</summary>
    private static int Along(int way, int atRow, int atCol) => way switch
    {
        Left => atRow,
        Bottom => atCol,
        Right => -atRow,
        _ => -atCol,
    };

    /// <summary>
    /// The distance from a cell to the placed neighbours of <paramref name="v"/>,
    /// plus four for every forward edge that would run against the direction of
    /// the anchor's side.
    /// </summary>
    private static long Pull(
        int v, int r, int c, int way, int[] from, int[] to, bool[] ret, List<int> incident,
        int[] row, int[] col, StageBudget b)
    {
        long pull = 0;
        foreach (int e in incident)
        {
            b.Step();
            int other = from[e] == v ? to[e] : to[e] == v ? from[e] : -1;
            // Neighbours not yet placed have row -1 and add nothing.
            if (other < 0 || other == v || row[other] < 0) continue;
            pull += Math.Abs(r - row[other]) + Math.Abs(c - col[other]);
            if (ret[e]) continue;
            int ahead = Along(way, r, c) - Along(way, row[other], col[other]);
            // A forward edge costs four when its head would not lie strictly further along the
            // anchor's side than its tail.
            if (from[e] == other ? ahead <= 0 : ahead >= 0) pull += 4;
        }
        return pull;
    }

    /// <summary>The longest forward distance from a source to each vertex.</summary>
    private static int[] Levels(int n, int[] from, int[] to, bool[] ret, int[] order, StageBudget b)
    {
        int[] level = new int[n];
        foreach (int v in order)
        {
            for (int e = 0; e < from.Length; e++)
            {
                b.Step();
                if (!ret[e] && from[e] == v)
                    level[to[e]] = Math.Max(level[to[e]], level[v] + 1);
            }
        }
        return level;
    }

    /// <summary>Each vertex's rank in the ordinal order of the keys.</summary>
    private static int[] Canonical(int n, string[] key, StageBudget b)
    {
        int[] byKey = new int[n];
        for (int v = 0; v < n; v++)
        {
            b.Step();
            byKey[v] = v;
        }
        // The comparison is ordinal, so ranks do not depend on culture; equal keys may come out in
        // either order.
        Array.Sort(byKey, (p, q) => string.CompareOrdinal(key[p], key[q]));

        int[] rank = new int[n];
        for (int i = 0; i < n; i++) rank[byKey[i]] = i;
        return rank;
    }

    /// <summary>A topological order of the forward edges, taking the ready
    /// vertex of lowest rank first.</summary>
    private static int[] Topological(int n, int[] from, int[] to, bool[] ret, int[] rank, StageBudget b)
    {
        int[] indegree = new int[n];
        for (int e = 0; e < from.Length; e++)
        {
            b.Step();
            if (!ret[e]) indegree[to[e]]++;
        }

        var ready = new PriorityQueue<int, int>();
        for (int v = 0; v < n; v++)
            if (indegree[v] == 0) ready.Enqueue(v, rank[v]);

        List<int> order = new(n);
        while (ready.TryDequeue(out int v, out _))
        {
            order.Add(v);
            for (int e = 0; e < from.Length; e++)
            {
                b.Step();
                if (!ret[e] && from[e] == v && --indegree[to[e]] == 0)
                    ready.Enqueue(to[e], rank[to[e]]);
            }
        }
        return order.ToArray();
    }

    private static bool HasForwardEntry(int v, int[] to, bool[] ret)
    {
        for (int e = 0; e < to.Length; e++)
            if (!ret[e] && to[e] == v) return true;
        return false;
    }

    /// <summary>The number of main path vertices on each ring side.</summary>
    public readonly record struct Split(int Left, int Bottom, int Right, int Top)
    {
        public override string ToString()
            => Left.ToString(CultureInfo.InvariantCulture) + "/"
                + Bottom.ToString(CultureInfo.InvariantCulture) + "/"
                + Right.ToString(CultureInfo.InvariantCulture) + "/"
                + Top.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The grid size and each vertex's row, column, band and run.</summary>
    public sealed class Arrangement
    {
        public Arrangement(int rows, int cols, int[] row, int[] col, int[] band, int[] run)
        {
            Rows = rows;
            Cols = cols;
            Row = row;
            Col = col;
            Band = band;
            Run = run;
        }

        public int Rows { get; }

        public int Cols { get; }

        public int[] Row { get; }

        public int[] Col { get; }

        public int[] Band { get; }

        public int[] Run { get; }
    }
}
