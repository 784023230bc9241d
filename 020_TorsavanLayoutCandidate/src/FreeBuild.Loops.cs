/*
 * Works on a grid of boxes and edges in several ways: it picks decision targets that could move
 * onto their source's row, rounds sizes to grid units, reorders the items of each rank to cut edge
 * crossings, and opens or closes the gutters between adjacent columns of a row. The members read
 * shared per-box arrays (_col, _row, _run, _rank), indexed 0.._n-1, and per-edge arrays (_from,
 * _to, _ret, _sFrom, _sTo, _path), indexed 0.._m-1. RowsPass sets _rowsPass, and RowGutters then
 * rebuilds _rowGutter and _rowBan from it. RowGutter, FacesRowGutter, SideFree, RowSpans and
 * UntuckRows read those two arrays afterwards. The other members count snakes in finished paths,
 * choose between a best and a plain outcome, give all runs shared row heights, move loop and label
 * faces, and build the name records of each run.
 */
namespace Torsavan.Layout.Candidate;

using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;

using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Solver;

internal sealed partial class FreeBuild
{
    /// <summary>
    /// Decision edges that leave sideways toward a box on another row of the same run and lane
    /// pull that box onto the source's row, provided nothing else stands on that row between the
    /// two and nothing else meets the box from the same or a later rank or along a two-point path.
    /// </summary>
    private List<(int, int)> RowShifts(HashSet<int> fixedNodes, int[] col, int[] row)
    {
        // Candidates are non-return edges that leave a decision box by its left or right face,
        // each paired with the count of its path's interior points.
        var demand = new List<(int Source, int Edge)>();
        for (var e = 0; e < _m; e++)
        {
            if (_ret[e] || _kind[_from[e]] != ShapeKind.Decision || _sFrom[e] is not (Side.Left or Side.Right))
            {
                continue;
            }
            var points = _path[e];
            // A path that is null or has only two points has no interior point, so it is not a
            // candidate.
            if (points is not null && points.Count > 2)
            {
                // The key is the number of interior points: a five-point path gives 3.
                demand.Add((points.Count - 2, e));
            }
        }
        // The order set by BendsFirst decides which candidate claims a target and row pair first,
        // because the grew.Contains test below skips any later duplicate.
        demand.Sort(BendsFirst);
        List<(int, int)> grew = [];
        foreach (var entry in demand)
        {
            var e = entry.Edge;
            _b.Step();
            var v = _from[e];
            var t = _to[e];
            // The side test compares (_sFrom == Right) with (col[t] > col[v]), so an edge that
            // leaves left must point to a lower column. Example: it leaves left, the source is at
            // column 3 and the target at column 5, so true != false holds and the candidate is
            // skipped.
            if (fixedNodes.Contains(t) || _run[t] != _run[v] || LaneOf(t) != LaneOf(v) || row[t] == row[v] || col[t] == col[v]
                || _sFrom[e] == Side.Right != (col[t] > col[v]) || grew.Contains((t, row[v])))
            {
                continue;
            }
            // The columns from lo to hi, both included, are the stretch of the source's row that
            // the target would join.
            var lo = Math.Min(col[v], col[t]);
            var hi = Math.Max(col[v], col[t]);
            var clear = true;
            for (var o = 0; o < _n && clear; o++)
            {
                // A box covers columns col..col+Span-1. A box at column 2 with span 2 covers 2..3,
                // so for lo=3 and hi=6 it overlaps and blocks the move.
                if (o != v && o != t && _run[o] == _run[t] && row[o] == row[v] && col[o] + Span(o) - 1 >= lo && col[o] <= hi)
                {
                    clear = false; // nothing may share the new row between the two
                }
            }
            for (var o = 0; o < _m && clear; o++)
            {
                // Another forward edge into the target from the same run blocks the move when its
                // source is ranked at or after v.
                if (o != e && !_ret[o] && _to[o] == t && _run[_from[o]] == _run[t] && _rank[_from[o]] >= _rank[v])
                {
                    clear = false;
                }
                // Any other edge that meets the target with a two-point path also blocks the move.
                if (o != e && (_from[o] == t || _to[o] == t) && _path[o] is { Count: 2 })
                {
                    clear = false;
                }
            }
            if (!clear)
            {
                continue;
            }
            // row and col are only read in this method, so the list holds each proposed (box, new
            // row) pair for the caller to apply.
            grew.Add((t, row[v]));
        }
        return grew;
    }

    /// <summary>
    /// Converts a size to grid units, rounding toward the inside of the range it bounds:
    /// up for a lower bound, down for an upper one.
    /// </summary>
    private static long UnitsInward(Dyadic d, bool lower)
    {
        // A value that cannot be scaled is rejected with the same Refusal used for overflow
        // further down.
        Dyadic scaled = default;
        if (!d.TryScaleByPowerOfTwo(12, out scaled))
        {
            throw new Refusal("FreeSizeOffGrid", "the value " + d.ToFractionString() + " is out of range");
        }
        // A nonnegative exponent means the scaled value is already a whole number, so no rounding
        // is needed and Units does the conversion.
        if (scaled.Exponent >= 0)
        {
            return Units(d);
        }
        // BigInteger.DivRem truncates toward zero, and the remainder takes the sign of the
        // mantissa. Example: mantissa 7 and exponent -1 give 3 rest 1, so a lower bound becomes 4
        // and an upper bound stays 3. Mantissa -7 gives -3 rest -1, so a lower bound stays -3 and
        // an upper bound becomes -4.
        var units = BigInteger.DivRem(scaled.Mantissa, BigInteger.One << -scaled.Exponent, out var rest);
        if (lower && rest.Sign > 0)
        {
            units += 1;
        }
        if (!lower && rest.Sign < 0)
        {
            units -= 1;
        }
        // Results must fit in [-2^61, 2^61-1], a narrower range than a long can hold.
        const long Limit = (1L << 61) - 1;
        if (units > Limit || units < -Limit - 1)
        {
            throw new Refusal("FreeSizeOffGrid", "the value " + d.ToFractionString() + " is out of range");
        }
        return (long)units;
    }

    /// <summary>
    /// Keeps the given order unless a transposed copy or a depth-first order from one of the entry
    /// orders crosses fewer edges between adjacent ranks.
    /// </summary>
    private List<int>[] Untangled(List<int>[] layers, List<int> entries, List<List<int>> up, List<List<int>> down, List<int> itemRank)
    {
        // The given order is counted without calling _b.Step. When it already has no crossings,
        // every other candidate is skipped.
        var best = Crossings(layers, down, itemRank, false);
        if (best == 0)
        {
            return layers;
        }
        var chosen = layers;
        // The transposed candidate is built from Copy's result and replaces the given order only
        // if it has strictly fewer crossings, so a tie keeps the given order.
        var transposed = Copy(layers);
        Transpose(transposed, up, down, itemRank.Count);
        var crossings = Crossings(transposed, down, itemRank, true);
        if (crossings < best)
        {
            best = crossings;
            chosen = transposed;
        }
        // Each entry order is rebuilt by a depth-first walk, then smoothed by Sweeps and Transpose
        // before it is counted. An earlier candidate keeps its place on a tie.
        foreach (var order in EntryOrders(entries))
        {
            if (best == 0)
            {
                break;
            }
            var trial = DepthFirstLayers(order, down, itemRank);
            Sweeps(trial, up, down, itemRank.Count);
            Transpose(trial, up, down, itemRank.Count);
            crossings = Crossings(trial, down, itemRank, true);
            if (crossings < best)
            {
                best = crossings;
                chosen = trial;
            }
        }
        // Dummy gap counts are recomputed only when a new order was chosen and there are no lanes.
        if (chosen != layers && _lanes == 0)
        {
            Gaps(chosen);
        }
        return chosen;
    }

    private void Sweeps(List<int>[] layers, List<List<int>> up, List<List<int>> down, int items)
    {
        // Each item starts at its index within its own rank.
        var position = new double[items];
        foreach (var layer in layers)
        {
            for (var i = 0; i < layer.Count; i++)
            {
                position[layer[i]] = i;
            }
        }
        // Each of the four rounds sweeps ranks 1 to last against their up lists, then ranks last-1
        // down to 0 against their down lists.
        for (var round = 0; round < 4; round++)
        {
            for (var r = 1; r < _ranks; r++)
            {
                Sweep(layers[r], up, position);
            }
            for (var r = _ranks - 2; r >= 0; r--)
            {
                Sweep(layers[r], down, position);
            }
        }
    }

    private long Crossings(List<int>[] layers, List<List<int>> down, List<int> itemRank, bool charged)
    {
        // at maps each item to its index within its rank. charged decides whether the counting
        // calls _b.Step.
        var at = new int[itemRank.Count];
        foreach (var layer in layers)
        {
            for (var i = 0; i < layer.Count; i++)
            {
                if (charged)
                {
                    _b.Step();
                }
                at[layer[i]] = i;
            }
        }
        long crossings = 0;
        var links = new List<(int, int)>();
        for (var r = 0; r + 1 < _ranks; r++)
        {
            links.Clear();
            foreach (var item in layers[r])
            {
                foreach (var next in down[item])
                {
                    if (charged)
                    {
                        _b.Step();
                    }
                    // Only links into the next rank are counted. A down neighbour on any other
                    // rank is ignored.
                    if (itemRank[next] == r + 1)
                    {
                        links.Add((at[item], at[next]));
                    }
                }
            }
            for (var i = 0; i < links.Count; i++)
            {
                for (var j = i + 1; j < links.Count; j++)
                {
                    if (charged)
                    {
                        _b.Step();
                    }
                    // Two links cross when their order on the upper rank disagrees with their
                    // order on the lower rank. Example: (0,2) and (1,1) give (-1)*(1) < 0, which
                    // counts one crossing. Links that share an end give 0 and are not counted.
                    if ((links[i].Item1 - links[j].Item1) * (links[i].Item2 - links[j].Item2) < 0)
                    {
                        crossings++;
                    }
                }
            }
        }
        return crossings;
    }

    private void Transpose(List<int>[] layers, List<List<int>> up, List<List<int>> down, int items)
    {
        var at = new int[items];
        // The widest rank sets the most rounds of adjacent swaps.
        var widest = 0;
        foreach (var layer in layers)
        {
            widest = Math.Max(widest, layer.Count);
            for (var i = 0; i < layer.Count; i++)
            {
                _b.Step();
                at[layer[i]] = i;
            }
        }
        for (var round = 0; round < widest; round++)
        {
            var swapped = false;
            foreach (var layer in layers)
            {
                for (var j = 0; j + 1 < layer.Count; j++)
                {
                    var left = layer[j];
                    var right = layer[j + 1];
                    // Pair(a, b) counts the neighbour pairs that cross while a's item stands left
                    // of b's. The left side of the test is the count after a swap, the right side
                    // the current count, and only a strict drop swaps. Example: left's up
                    // neighbour at 3 and right's at 1 give 0 < 1, so the two swap.
                    if (Pair(up[right], up[left], at) + Pair(down[right], down[left], at)
                        < Pair(up[left], up[right], at) + Pair(down[left], down[right], at))
                    {
                        layer[j] = right;
                        layer[j + 1] = left;
                        // at is updated at once, so later pairs in the same round are judged
                        // against the new positions.
                        at[left] = j + 1;
                        at[right] = j;
                        swapped = true;
                    }
                }
            }
            // The loop ends early after a round in which no swap happened.
            if (!swapped)
            {
                break;
            }
        }
    }

    private long Pair(List<int> left, List<int> right, int[] at)
    {
        long crossings = 0;
        foreach (var l in left)
        {
            foreach (var r in right)
            {
                // Each neighbour pair checked costs one _b.Step call, so a swap test on two items
                // with a and b neighbours costs about a*b calls per direction.
                _b.Step();
                if (at[l] > at[r])
                {
                    crossings++;
                }
            }
        }
        return crossings;
    }

    private static List<List<int>> EntryOrders(List<int> entries)
    {
        var orders = new List<List<int>>();
        // With more than four entries only the given order and its reverse are tried. With four or
        // fewer, every permutation is tried, which is at most 24. No entries at all yields a
        // single empty order.
        if (entries.Count > 4)
        {
            orders.Add(entries);
            var reversed = new List<int>(entries);
            reversed.Reverse();
            orders.Add(reversed);
            return orders;
        }
        Permute(entries, new bool[entries.Count], new List<int>(entries.Count), orders);
        return orders;
    }

    private static void Permute(List<int> entries, bool[] used, List<int> current, List<List<int>> orders)
    {
        // Backtracking: used and current are restored after each recursive call, so the same
        // buffers serve every branch.
        if (current.Count == entries.Count)
        {
            orders.Add(new List<int>(current));
            return;
        }
        for (var i = 0; i < entries.Count; i++)
        {
            if (used[i])
            {
                continue;
            }
            used[i] = true;
            current.Add(entries[i]);
            Permute(entries, used, current, orders);
            current.RemoveAt(current.Count - 1);
            used[i] = false;
        }
    }

    private List<int>[] DepthFirstLayers(List<int> entries, List<List<int>> down, List<int> itemRank)
    {
        var layers = new List<int>[_ranks];
        for (var r = 0; r < _ranks; r++)
        {
            layers[r] = [];
        }
        // met is shared across all walks, so each item lands in exactly one layer, in the order it
        // is first reached.
        var met = new bool[itemRank.Count];
        var stack = new Stack<int>();
        foreach (var entry in entries)
        {
            Walk(entry, met, stack, layers, down, itemRank);
        }
        // Items that no entry reaches are walked afterwards in index order, so no item is left out
        // of a layer.
        for (var item = 0; item < itemRank.Count; item++)
        {
            if (!met[item])
            {
                Walk(item, met, stack, layers, down, itemRank);
            }
        }
        return layers;
    }

    private void Walk(int root, bool[] met, Stack<int> stack, List<int>[] layers, List<List<int>> down, List<int> itemRank)
    {
        stack.Push(root);
        while (stack.Count > 0)
        {
            _b.Step();
            var item = stack.Pop();
            // An item can be pushed more than once before it is visited, so the visited test is
            // made when it is popped.
            if (met[item])
            {
                continue;
            }
            met[item] = true;
            layers[itemRank[item]].Add(item);
            // Children are pushed in reverse, so the first child in down is popped and placed
            // first.
            for (var i = down[item].Count - 1; i >= 0; i--)
            {
                if (!met[down[item][i]])
                {
                    stack.Push(down[item][i]);
                }
            }
        }
    }

    /// <summary>
    /// For every box, how many dummy items stand directly before and after it in its rank.
    /// </summary>
    private void Gaps(List<int>[] layers)
    {
        _gapBefore = new int[_n];
        _gapAfter = new int[_n];
        _gapRank = new int[_n];
        for (var r = 0; r < _ranks; r++)
        {
            var count = 0;
            // Items numbered _n or more are dummies. count holds the run of dummies since the last
            // box and is reset at each box. Example: in the rank [box0, d, d, box1, d], box1 gets
            // 2 before it and box0 gets 0.
            foreach (var item in layers[r])
            {
                _b.Step();
                if (item >= _n)
                {
                    count++;
                }
                else
                {
                    _gapBefore[item] = count;
                    _gapRank[item] = r;
                    count = 0;
                }
            }
            count = 0;
            // The backward scan does the same from the right: in the rank above, box1 gets 1 after
            // it and box0 gets 2.
            for (var i = layers[r].Count - 1; i >= 0; i--)
            {
                _b.Step();
                if (layers[r][i] >= _n)
                {
                    count++;
                }
                else
                {
                    _gapAfter[layers[r][i]] = count;
                    count = 0;
                }
            }
        }
    }

    private static bool Straight(ImmutableArray<(float X, float Y)> points)
    {
        // Fewer than two points never count as straight.
        if (points.Length < 2)
        {
            return false;
        }
        var vertical = true;
        var horizontal = true;
        foreach (var (x, y) in points)
        {
            // Every point must share the first point's X, or every point its Y, to within 0.01.
            vertical &= Math.Abs(x - points[0].X) < 0.01f;
            horizontal &= Math.Abs(y - points[0].Y) < 0.01f;
        }
        return vertical || horizontal;
    }

    /// <summary>
    /// Whether edge <paramref name="e"/> may cross another edge's straight segment at the grid
    /// point it steps onto, going straight on across it.
    /// </summary>
    private bool CrossesAt(int e, int i, int j, int ni, int nj, int k, int h)
    {
        // k must equal h, which the summary describes as going straight on.
        if (!_rules.Crossings || k != h)
        {
            return false;
        }
        var cell = V(ni, nj);
        // A cell owned by the edge itself, or one with a _gate value other than -1, cannot be
        // crossed.
        if (_owner[cell] == e || _gate[cell] != -1)
        {
            return false;
        }
        // The cell beyond the crossing, one more step the same way, must lie inside the grid.
        var (sx, sy) = Steps[k];
        var ti = ni + sx;
        var tj = nj + sy;
        if (ti < 0 || tj < 0 || ti >= _nx || tj >= _ny)
        {
            return false;
        }
        // The grid link from the crossing cell to the next cell is indexed at the lower coordinate
        // and must still be free on the step's axis.
        var edge = sx != 0 ? V(Math.Min(ni, ti), nj) : V(ni, Math.Min(nj, tj));
        if (!(sx != 0 ? _hFree[edge] : _vFree[edge]))
        {
            return false;
        }
        const long Guard = 38912;
        // Both the step into the crossing and the step out of it must span at least Guard in
        // Manhattan distance.
        if (Math.Abs(_xs[ni] - _xs[i]) + Math.Abs(_ys[nj] - _ys[j]) < Guard
            || Math.Abs(_xs[ti] - _xs[ni]) + Math.Abs(_ys[tj] - _ys[nj]) < Guard)
        {
            return false; // a geometry vertex's neighbor belongs to its own guard range
        }
        var crossed = _path[_owner[cell]];
        if (crossed is not null)
        {
            // A bend of the crossed edge near this grid point rules the crossing out.
            foreach (var (x, y) in crossed)
            {
                if (Math.Abs(x - _xs[ni]) < Guard && Math.Abs(y - _ys[nj]) < Guard)
                {
                    return false;
                }
            }
        }
        // The crossed edge must run across the step: a horizontal step needs the vertical links
        // both above and below the cell in use, so the cell must not sit on the grid's border.
        return sx != 0
            ? nj > 0 && nj < _ny - 1 && _vUsed[V(ni, nj - 1)] && _vUsed[V(ni, nj)]
            : ni > 0 && ni < _nx - 1 && _hUsed[V(ni - 1, nj)] && _hUsed[V(ni, nj)];
    }

    /// <summary>
    /// Whether gutter <paramref name="g"/> is open in the current pass.
    /// </summary>
    private bool RowGutter(int g)
    {
        // Outside a rows pass, and for an index past the array, every gutter counts as closed.
        return _rowsPass && g < _rowGutter!.Length && _rowGutter[g];
    }

    /// <summary>
    /// Whether the given side of a box faces an open gutter it must leave free.
    /// </summary>
    private bool FacesRowGutter(int v, Side side)
    {
        // Bit 1 of _rowBan marks the left face and bit 2 the right face, as RowGutters sets them.
        // Top and bottom faces are never banned.
        if (!_rowsPass || v >= _rowBan.Length)
        {
            return false;
        }
        return side switch
        {
            Side.Left => (_rowBan[v] & 1) != 0,
            Side.Right => (_rowBan[v] & 2) != 0,
            _ => false,
        };
    }

    private int RowsPass(int pass, int passes)
    {
        // When rows are off or are the only mode, every pass keeps its number and _rowsPass
        // follows the Rows rule.
        if (!_rules.Rows || _rules.RowsOnly)
        {
            _rowsPass = _rules.Rows;
            return pass;
        }
        // Otherwise the first half of the passes are rows passes and the rest are plain passes,
        // renumbered from 0. Example: with 5 passes, plain is 2, passes 0 and 1 are rows passes,
        // and passes 2, 3 and 4 become plain passes 0, 1 and 2.
        var plain = passes / 2;
        _rowsPass = pass < plain;
        return _rowsPass ? pass : pass - plain;
    }

    private bool RowGutters()
    {
        // Both arrays are rebuilt on every call, so nothing from an earlier pass remains open.
        // Outside a rows pass the method returns true with every gutter closed.
        _rowGutter = new bool[_cols + 1];
        _rowBan = new int[_n];
        if (!SideSplits)
        {
            _span = [];
        }
        if (!_rowsPass)
        {
            return true;
        }
        var any = false;
        // Each box is tried both as a shared target and as a shared source of sibling boxes.
        for (var x = 0; x < _n; x++)
        {
            any |= MarkRows(x, sources: true);
            any |= MarkRows(x, sources: false);
        }
        if (any && Tucked)
        {
            UntuckRows();
        }
        if (any && !SideSplits)
        {
            RowSpans();
        }
        // A box with both neighbouring gutters open has only two free faces. If it needs three,
        // both gutters are closed. The scan repeats until a full scan closes nothing.
        while (any)
        {
            any = false;
            for (var v = 0; v < _n; v++)
            {
                _b.Step();
                var before = RowGutter(_col[v]);
                var after = RowGutter(RightGutter(v));
                if ((before || after) && SidesNeeded(v) > 4 - (before ? 1 : 0) - (after ? 1 : 0))
                {
                    if (before)
                    {
                        _rowGutter[_col[v]] = false; // the box carries more edges than its free faces
                    }
                    if (after)
                    {
                        _rowGutter[RightGutter(v)] = false;
                    }
                    any = true;
                }
            }
        }
        any = false;
        // any is recomputed because closing gutters may have left none open, in which case no
        // faces are banned.
        for (var g = 0; g <= _cols; g++)
        {
            any |= _rowGutter[g];
        }
        for (var v = 0; v < _n && any; v++)
        {
            _b.Step();
            if (RowGutter(_col[v]))
            {
                _rowBan[v] |= 1;
            }
            if (RowGutter(RightGutter(v)))
            {
                _rowBan[v] |= 2;
            }
        }
        return any;
    }

    /// <summary>
    /// A box wider than everything else in its column, next to an open gutter, spans on across
    /// the following open gutters into the free columns of its row until it fits.
    /// </summary>
    private void RowSpans()
    {
        var at = new long[_cols];
        _span = new int[_n];
        Array.Fill(_span, 1);
        for (var v = 0; v < _n; v++)
        {
            var c = _col[v];
            // Only a box whose right-hand gutter (index column + 1) is open can spread into the
            // columns beyond.
            if (!RowGutter(c + 1))
            {
                continue;
            }
            Array.Clear(at);
            for (var u = 0; u < _n; u++)
            {
                _b.Step();
                if (u != v)
                {
                    // at[c] becomes the width of the widest other box in column c, because v is
                    // left out of the count.
                    at[_col[u]] = Math.Max(at[_col[u]], _w[u]);
                }
            }
            if (_w[v] <= at[c])
            {
                continue;
            }
            var slack = at[c];
            var span = 1;
            // Each further column adds RowGap plus that column's widest box. Example: with w=100
            // and at[c]=60, one step makes the slack 60+RowGap+at[c+1]. Spreading stops when the
            // box fits, the grid ends, the next gutter is closed, or that column is taken on the
            // row.
            while (slack < _w[v] && c + span < _cols && RowGutter(c + span) && FreeOnRow(v, c + span))
            {
                slack += RowGap + at[c + span];
                span++;
            }
            _span[v] = span;
        }
    }

    /// <summary>
    /// How many faces a box needs for its edges: all fork edges out of it share one, all bank
    /// edges into it share one, all join edges into it share one, every other edge is its own.
    /// </summary>
    private int SidesNeeded(int v)
    {
        var needed = 0;
        var fork = false;
        var join = false;
        var back = false;
        for (var e = 0; e < _m; e++)
        {
            // Example: a box with two fork edges out, one plain edge in and two join edges in
            // needs 1+1+1 = 3 faces.
            if (_from[e] == v)
            {
                if (_forkOf[e] >= 0)
                {
                    if (!fork)
                    {
                        needed++;
                    }
                    fork = true;
                }
                else
                {
                    needed++;
                }
            }
            if (_to[e] == v)
            {
                // The bank test comes first, so an edge that is both bank and join counts as bank.
                if (_bankOf[e] >= 0)
                {
                    if (!back)
                    {
                        needed++;
                    }
                    back = true;
                }
                else if (_joinOf[e] >= 0)
                {
                    if (!join)
                    {
                        needed++;
                    }
                    join = true;
                }
                else
                {
                    needed++;
                }
            }
        }
        return needed;
    }

    private bool FreeOnRow(int v, int c)
    {
        for (var u = 0; u < _n; u++)
        {
            // While tucking, a box of any run takes the column. Otherwise only a box of the same
            // run does.
            if (u != v && (_tucking || _run[u] == _run[v]) && _row[u] == _row[v] && _col[u] == c)
            {
                return false;
            }
        }
        return true;
    }

    private bool MarkRows(int x, bool sources)
    {
        var any = false;
        for (var e = 0; e < _m; e++)
        {
            _b.Step();
            // For box x, every pair of non-return edges that share x as their target (sources) or
            // as their source is examined.
            if (_ret[e] || (sources ? _to[e] : _from[e]) != x)
            {
                continue;
            }
            var f = sources ? _from[e] : _to[e];
            for (var e2 = e + 1; e2 < _m; e2++)
            {
                if (_ret[e2] || (sources ? _to[e2] : _from[e2]) != x)
                {
                    continue;
                }
                var keep = sources ? _from[e2] : _to[e2];
                // The far ends must be two distinct boxes of the same run, row and lane, each one
                // column wide, in adjacent columns.
                if (f == keep || _run[f] != _run[keep] || _row[f] != _row[keep] || LaneOf(f) != LaneOf(keep)
                    || Span(f) != 1 || Span(keep) != 1 || Math.Abs(_col[f] - _col[keep]) != 1)
                {
                    continue;
                }
                // The gutter between columns c and c+1 has index c+1, so ends at columns 3 and 4
                // open gutter 4, unless Border holds for it.
                var gutter = Math.Max(_col[f], _col[keep]);
                if (!Border(gutter) && !_rowGutter![gutter])
                {
                    _rowGutter![gutter] = true;
                    any = true;
                }
            }
        }
        return any;
    }

    /// <summary>
    /// Counts the places where a path runs four segments that step one way, turn across and
    /// step the same way again before returning to its first line.
    /// </summary>
    private int Snakes()
    {
        var snakes = 0;
        for (var e = 0; e < _m; e++)
        {
            var p = _path[e];
            // Each window of five points is tested. Example: (0,0) (2,0) (2,5) (4,5) (4,0) steps
            // right, up, right again and back down to y 0, which counts as one snake.
            for (var k = 0; k + 4 < p.Count; k++)
            {
                var (x0, y0) = p[k];
                var (x1, y1) = p[k + 1];
                var (x2, y2) = p[k + 2];
                var (x3, y3) = p[k + 3];
                var (x4, y4) = p[k + 4];
                var tuck =
                    y0 == y1 && x1 == x2 && y2 == y3 && x3 == x4 && y4 == y0 && y2 != y0
                    && Math.Sign(x1 - x0) == Math.Sign(x3 - x2) && x1 != x0 && x3 != x2;
                var vtuck =
                    x0 == x1 && y1 == y2 && x2 == x3 && y3 == y4 && x4 == x0 && x2 != x0
                    && Math.Sign(y1 - y0) == Math.Sign(y3 - y2) && y1 != y0 && y3 != y2;
                if (tuck || vtuck)
                {
                    snakes++;
                }
            }
        }
        return snakes;
    }

    /// <summary>
    /// A reading that ties the plain best is capped at the plain best's bend count plus one (and
    /// never more snakes); past that the plain best is taken instead, as long as the budget left
    /// still covers its reserve.
    /// </summary>
    private FreeOutcome WithinRoomCap(FreeOutcome best)
    {
        var plain = _plainHeld;
        var floor = _room.Plain;
        // The plain reference is whichever of _plainHeld and _room.Plain compares lower, on
        // CompareReading first and ComparePlain on a tie.
        if (floor is not null && (plain is null || floor.CompareReading(plain) < 0 || floor.CompareReading(plain) == 0 && floor.ComparePlain(plain) < 0))
        {
            plain = floor;
        }
        // Example: the plain outcome has 3 bends. A tying best with 5 bends yields to it, while
        // one with 4 bends and no more snakes is kept. The swap also needs _b.Units minus _b.Spent
        // to reach Reserve(plain).
        if (best is not null && plain is not null && !ReferenceEquals(best, plain)
            && best.CompareReading(plain) == 0 && (best.Bends > plain.Bends + 1 || best.Snakes > plain.Snakes)
            && _b.Units - _b.Spent >= Reserve(plain))
        {
            return plain;
        }
        return best;
    }

    /// <summary>
    /// Gives every run the same row heights and gutter widths, the widest any run asks for at each
    /// level. Fails when the shared rows do not fit the available height; with
    /// <paramref name="apply"/> the rows are written back.
    /// </summary>
    private bool CommonRows(bool apply)
    {
        var slots = 0;
        for (var r = 0; r < _runs; r++)
        {
            // slots is the row count of the run with the most rows. Each level q takes the tallest
            // row and the widest gutter any run has there.
            slots = Math.Max(slots, _way[r].Rows);
        }
        var height = new long[slots];
        var top = new long[slots + 1];
        for (var r = 0; r < _runs; r++)
        {
            for (var q = 0; q < _way[r].Rows; q++)
            {
                // Example: run A has rows of height 10 and 20 and run B one row of 15, so height
                // becomes [15, 20].
                height[q] = Math.Max(height[q], _rowH![Rr(r, q)]);
            }
            for (var q = 0; q <= _way[r].Rows; q++)
            {
                top[q] = Math.Max(top[q], GutterWidth(_th[Hg(r, q)], q == 0, q == _way[r].Rows, _padHi![0, Hg(r, q)], _padHi[1, Hg(r, q)]));
            }
        }
        long need = 0;
        // The height needed is every gutter plus every row, including the gutter below the last
        // row.
        for (var q = 0; q <= slots; q++)
        {
            need += top[q] + (q < slots ? height[q] : 0);
        }
        if (need > _iy1 - _iy0)
        {
            return false;
        }
        if (!apply)
        {
            return true;
        }
        long y = 0;
        for (var q = 0; q <= slots; q++)
        {
            _b.Step();
            // top[q] is added before row q, and the loop stops once the final gutter is added, so
            // y ends as the full height.
            y += top[q];
            if (q == slots)
            {
                break;
            }
            for (var r = 0; r < _runs; r++)
            {
                if (q < _way[r].Rows)
                {
                    _rowTop![Rr(r, q)] = y;
                    _rowH![Rr(r, q)] = height[q];
                }
            }
            y += height[q];
        }
        for (var r = 0; r < _runs; r++)
        {
            // Every run gets the same total height, even a run with fewer rows than slots.
            _runH![r] = y;
        }
        _layoutH = y;
        return true;
    }

    private bool Tuckable
    {
        get { return _lanes == 0 && !_ring && !_across && !_rowsPerLane && !SideSplits; }
    }

    private bool Tucked => _tucking && _runs > 1;

    /// <summary>
    /// A return edge between two boxes of the same column whose ends sit on different, non-sideways
    /// faces gets both ends onto one face, where that face is still free.
    /// </summary>
    private void LoopSides()
    {
        for (var e = 0; e < _m; e++)
        {
            var v = _from[e];
            var t = _to[e];
            // Only return edges within one column whose two ends sit on different faces, neither
            // of them left or right, are changed.
            if (_ret[e] && _col[v] == _col[t] && _sFrom[e] != _sTo[e] && _sFrom[e] is not (Side.Right or Side.Left)
                && _sTo[e] is not (Side.Right or Side.Left))
            {
                // Two edges never share a face: the source moves if it can, else the target.
                if (SideFree(v, _sTo[e], e))
                {
                    _sFrom[e] = _sTo[e];
                }
                else if (SideFree(t, _sFrom[e], e))
                {
                    _sTo[e] = _sFrom[e];
                }
            }
        }
    }

    /// <summary>
    /// Whether no open gutter and no other edge than <paramref name="except"/> uses the given side
    /// of the box.
    /// </summary>
    private bool SideFree(int v, Side side, int except)
    {
        if (FacesRowGutter(v, side))
        {
            return false;
        }
        for (var o = 0; o < _m; o++)
        {
            // An edge that starts at v is matched on its source face, an edge that ends at v on
            // its target face.
            if (o != except && ((_from[o] == v && _sFrom[o] == side) || (_to[o] == v && _sTo[o] == side)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// When a tucked layout failed for want of label room, widens the pad on the side the edge
    /// leaves by so its label fits, once per edge.
    /// </summary>
    private bool TuckLabelGrows(int e)
    {
        // Add returns false for an edge already in _labelGrown, which limits the change to once
        // per edge.
        if (!Tucked || _why != "no room for the label" || !_labelGrown.Add(e))
        {
            return false;
        }
        var v = _from[e];
        (long[,] Pad, int Face, int Band, long Gap) growth = _sFrom[e] switch
        {
            Side.Right => (_padLo, 0, RightGutter(v), _dE + _lw[e] + 19456L),
            Side.Left => (_padLo, 1, _col[v], _dE + _lw[e] + 19456L),
            Side.Bottom => (_padHi, 0, Hg(_run[v], _row[v] + 1), _dE + _lh[e] + 19456L),
            _ => (_padHi, 1, Hg(_run[v], _row[v]), _dE + _lh[e] + 19456L),
        };
        var (pad, face, band, gap) = growth;
        // The method returns true only when the pad actually grows. A pad already at least gap is
        // left unchanged.
        if (pad[face, band] >= gap)
        {
            return false;
        }
        pad[face, band] = gap;
        return true;
    }

    /// <summary>
    /// The records of run <paramref name="r"/>. When tucked and the run's wide row is its first or
    /// last row, that row's boxes get a record of their own, with the id suffixed "w".
    /// </summary>
    private IEnumerable<FreeRun> RecordRuns(int r, string direction)
    {
        var members = new List<(int Rank, int Col, int V)>();
        for (var v = 0; v < _n; v++)
        {
            if (_run[v] == r)
            {
                members.Add((_rank[v], _col[v], v));
            }
        }
        members.Sort(RankColumnOrder);
        // A wide row is used only while tucked and only if _wideRow has an entry for this run.
        var wide = Tucked && r < _wideRow.Length ? _wideRow[r] : -1;
        var first = int.MaxValue;
        var last = -1;
        foreach (var member in members)
        {
            first = Math.Min(first, _row[member.V]);
            last = Math.Max(last, _row[member.V]);
        }
        var id = "r" + r.ToString(CultureInfo.InvariantCulture);
        // One record holds the whole run when there is no wide row, when the run spans a single
        // row, or when the wide row lies between the first and last rows.
        if (wide < 0 || first == last || wide != first && wide != last)
        {
            yield return new(id, direction, Names(members, -1, true));
            yield break;
        }
        // The wide row's record comes first when it is the first row and the run's sign is
        // positive, or when it is the last row and the sign is not positive. In the other two
        // cases it comes after the rest.
        var inside = (wide == first) == (_way[r].Sign > 0);
        if (inside)
        {
            yield return new(id + "w", direction, Names(members, wide, true));
        }
        yield return new(id, direction, Names(members, wide, false));
        if (!inside)
        {
            yield return new(id + "w", direction, Names(members, wide, true));
        }
    }

    private ImmutableArray<string> Names(List<(int Rank, int Col, int V)> members, int row, bool inRow)
    {
        var names = ImmutableArray.CreateBuilder<string>(members.Count);
        foreach (var (_, _, v) in members)
        {
            // row < 0 keeps every member. Otherwise inRow keeps either the members on that row or
            // all the others.
            if (row < 0 || (_row[v] == row) == inRow)
            {
                names.Add(_id[v].Value);
            }
        }
        return names.ToImmutable();
    }

    private static int RankColumnOrder((int Rank, int Col, int V) p, (int Rank, int Col, int V) q)
    {
        if (p.Rank != q.Rank)
        {
            return p.Rank.CompareTo(q.Rank);
        }
        // The box index breaks the final tie, so the order is total and repeatable.
        return p.Col != q.Col ? p.Col.CompareTo(q.Col) : p.V.CompareTo(q.V);
    }

    /// <summary>
    /// Closes gutters whose neighbouring boxes belong to different runs, and the gutters crossed
    /// by a forward edge into the next run on the same row.
    /// </summary>
    private void UntuckRows()
    {
        for (var g = 1; g < _cols; g++)
        {
            if (!_rowGutter[g])
            {
                continue;
            }
            var run = -1;
            var shared = false;
            for (var v = 0; v < _n && !shared; v++)
            {
                _b.Step();
                // Boxes whose last column is g-1 or whose first column is g flank gutter g. Boxes
                // from two different runs close it.
                if (_col[v] + Span(v) - 1 == g - 1 || _col[v] == g)
                {
                    if (run < 0)
                    {
                        run = _run[v];
                    }
                    else if (_run[v] != run)
                    {
                        shared = true;
                    }
                }
            }
            if (shared)
            {
                _rowGutter[g] = false;
            }
        }
        for (var e = 0; e < _m; e++)
        {
            var v = _from[e];
            var t = _to[e];
            // A forward edge into the next run on the same row closes every gutter between its
            // ends. Example: columns 2 and 5 close gutters 3, 4 and 5.
            if (!_ret[e] && _run[t] == _run[v] + 1 && _row[v] == _row[t])
            {
                for (var g = Math.Min(_col[v], _col[t]) + 1; g <= Math.Max(_col[v], _col[t]); g++)
                {
                    _rowGutter[g] = false;
                }
            }
        }
    }
}
