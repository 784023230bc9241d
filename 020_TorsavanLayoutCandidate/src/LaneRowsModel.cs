/*
 * Arranges each lane's nodes into rows by rank, then folds those rows into runs placed side by
 * side across the lane, choosing for each lane the run length that fits the available height with
 * the least width. The constructor builds the rows once. Fold calls Lay for every candidate run
 * length, adds up the lane widths, and computes node centres. From those centres it classifies
 * edges that cross lanes, then passes per-node row flags to Sides. Sides uses Assign to check
 * whether every edge end at a node can get a distinct side.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace Torsavan.Layout.Candidate;

/// <summary> The every-lane-in-runs layout: each lane is laid as runs of its rows. </summary>
internal sealed class LaneRowsModel
{
    private const int Top = 0;
    private const int Bottom = 1;
    private const int Left = 2;
    private const int Right = 3;
    /// <summary>
    /// Bits 0–3 each stand for one side index in the masks built by Lay and Sides, so 15 allows any
    /// side.
    /// </summary>
    private const int AllSides = 15;
    private readonly LaneRowsInput _a;
    private readonly int _n;
    private readonly int _m;
    private readonly int _lanes;
    private readonly int[] _rank;
    /// <summary>
    /// _rows[l] lists lane l's rows in rank order; each row holds the lane's nodes of one rank.
    /// </summary>
    private readonly List<List<int>>[] _rows;

    public LaneRowsModel(LaneRowsInput a)
    {
        _a = a;
        _n = a.Nodes.Length;
        _m = a.Edges.Length;
        _lanes = a.Lanes.Length;
        // When Ranks yields null, every node gets rank 0, so each lane collapses into a single
        // row.
        _rank = LaneRows.Ranks(_n, a.From, a.To, a.Return, a.LaneOf, null) ?? new int[_n];
        var place = new int[_n];
        var placeRank = new int[_n];
        // Order[c][d] gives each node a position d and a list index c; both serve only as
        // tie-breaks in the sort below.
        for (var c = 0; c < a.Order.Length; c++)
        {
            for (var d = 0; d < a.Order[c].Count; d++)
            {
                place[a.Order[c][d]] = d;
                placeRank[a.Order[c][d]] = c;
            }
        }
        _rows = new List<List<int>>[_lanes];
        for (var l = 0; l < _lanes; l++)
        {
            var members = new List<int>();
            for (var i = 0; i < _n; i++)
            {
                if (a.LaneOf[i] == l)
                {
                    members.Add(i);
                }
            }
            // Sorts by rank, then position, then list index, then node index, so the order is
            // total and repeatable.
            members.Sort((p, q) =>
                _rank[p] != _rank[q] ? _rank[p].CompareTo(_rank[q])
                : place[p] != place[q] ? place[p].CompareTo(place[q])
                : placeRank[p] != placeRank[q] ? placeRank[p].CompareTo(placeRank[q])
                : p.CompareTo(q));
            var rows = new List<List<int>>();
            foreach (var i in members)
            {
                // Members arrive sorted by rank, so a new row starts exactly where the rank
                // changes; ranks 0,0,1,3 give rows [a,b], [c], [d].
                if (rows.Count == 0 || _rank[rows[^1][0]] != _rank[i])
                {
                    rows.Add(new List<int>());
                }
                rows[^1].Add(i);
            }
            _rows[l] = rows;
        }
    }
    /// <summary>
    /// For example, with Unit 10, 25 units become 2.5 points.
    /// </summary>
    public double Points(long units) => (double)units / _a.Unit;
    /// <summary> Fold everyone under one run arrangement, the forms, and the rules it breaks. </summary>
    public LaneRowsFold Fold(bool sameWay, bool labelsAfter)
    {
        // Lays out each lane, sums their widths, then derives node centres, hand-off directions
        // and side diagnostics from the chosen layouts.
        var laid = new Laid[_lanes];
        var lanes = ImmutableArray.CreateBuilder<LaneRowsLane>(_lanes);
        long width = 0;
        var fits = true;
        for (var l = 0; l < _lanes; l++)
        {
            var n = _rows[l].Count;
            Laid? mine = null;
            // Tries every run length from the row count down to 1 and keeps the narrowest layout
            // that fits the height; the strict comparison keeps the longer runs on a tie.
            for (var k = Math.Max(1, n); k >= 1; k--)
            {
                var cand = Lay(l, k, sameWay, labelsAfter);
                if (cand.HeightFits && (mine is null || cand.Own < mine.Own))
                {
                    mine = cand;
                }
            }
            // If no run length fits, one row per run is used and the lane is reported as not
            // fitting.
            mine ??= Lay(l, 1, sameWay, labelsAfter);
            laid[l] = mine;
            var own = Math.Max(mine.Own, _a.HeaderMinimum[l]);
            width += own;
            fits &= mine.HeightFits;
            // rowCount sums the nodes in all rows, while n is the number of rows.
            var rowCount = 0;
            foreach (var r in _rows[l])
            {
                rowCount += r.Count;
            }
            lanes.Add(new LaneRowsLane(
                _a.Lanes[l],
                rowCount,
                n,
                mine.Runs,
                Points(mine.RunHeight.Length == 0 ? 0 : mine.RunHeight.Max()),
                mine.HeightFits,
                Points(mine.Own),
                Points(_a.HeaderMinimum[l])));
        }
        fits &= width <= _a.PoolX1 - _a.PoolX0;

        var top = new long[_n];
        var atLowerRow = new bool[_n];

        var across = new bool[_n];
        var towards = new bool[_n];
        var alongSpan = _a.AlongEnd - _a.AlongStart;
        for (var l = 0; l < _lanes; l++)
        {
            foreach (var (i, where) in laid[l].Cell)
            {
                var (run, row, _) = where;
                var m = laid[l];
                // Centres the run in the span as Lay does for its fit check, then adds the row's
                // top and half its height to get the node's centre.
                var alongStart = _a.AlongStart + (alongSpan - m.RunHeight[run]) / 2;
                top[i] = alongStart + m.RowTop[run][row] + m.RowHeight[run][row] / 2;
                atLowerRow[i] = m.Down[run];
                var last = m.RowTop[run].Length - 1;
                // across marks the row where the run starts in its own direction and towards marks
                // the row where it ends; Sides receives them as startRow and endRow.
                across[i] = m.Down[run] ? row == 0 : row == last;
                towards[i] = m.Down[run] ? row == last : row == 0;
            }
        }

        var offStraight = ImmutableArray.CreateBuilder<LaneRowsHandOff>();
        for (var e = 0; e < _m; e++)
        {
            var from = _a.From[e];
            var to = _a.To[e];
            if (_a.Return[e] || _a.LaneOf[from] == _a.LaneOf[to]) { continue; }
            var delta = top[to] - top[from];
            // Centres closer than half the two heights combined count as Level.
            var reach = (_a.Height[from] + _a.Height[to]) / 2;
            offStraight.Add(new LaneRowsHandOff(
                _a.Edges[e], _a.Nodes[from], _a.Nodes[to],
                Along(delta, atLowerRow[from], reach),
                Along(delta, atLowerRow[to], reach)));
        }
        return new LaneRowsFold(
            sameWay ? "same direction" : "serpentine",
            labelsAfter, fits, Points(width), lanes.ToImmutable(), offStraight.ToImmutable(),
            Sides(atLowerRow, across, towards));
    }
    private static string Along(long dy, bool down, long half)
        => Math.Abs(dy) <= half ? "Level" : dy > 0 != down ? "Against" : "With";
    /// <summary> Lays lane <paramref name="l"/> out with up to <paramref name="k"/> rows to a run. </summary>
    private Laid Lay(int l, int k, bool sameWay, bool labelsAfter)
    {
        var rows = _rows[l];
        var n = rows.Count;
        // Runs is the ceiling of rows over k; 5 rows with k 2 give 3 runs of 2, 2 and 1 rows.
        var m = new Laid { Runs = n == 0 ? 0 : (n + k - 1) / k };
        var runCount = m.Runs;
        m.Down = new bool[runCount];
        var byGlobal = new Dictionary<int, int>();
        var runOf = new Dictionary<int, int>();
        var posOf = new Dictionary<int, int>();
        var rowsIn = new int[runCount];
        var perRun = new int[runCount];
        for (var r = 0; r < runCount; r++)
        {
            // Unless sameWay is set, odd runs go the other way, giving a serpentine.
            m.Down[r] = sameWay || r % 2 == 0;
            var first = r * k;
            var last = Math.Min(n, first + k);
            perRun[r] = last - first;
            for (var j = first; j < last; j++)
            {
                var p = j - first;
                var order = new List<int>(rows[j]);
                // A reversed run walks each row's nodes backwards so that columns grow in the
                // run's direction.
                if (!m.Down[r]) { order.Reverse(); }
                var prev = -1;
                foreach (var x in order)
                {
                    var behind = new List<int>();
                    // Collects the columns of forward predecessors from this lane that were
                    // already placed in this run; predecessors placed later are not seen.
                    for (var e = 0; e < _m; e++)
                    {
                        if (!_a.Return[e] && _a.To[e] == x && runOf.TryGetValue(_a.From[e], out var rr)
                            && rr == r && _a.LaneOf[_a.From[e]] == l)
                        {
                            behind.Add(byGlobal[_a.From[e]]);
                        }
                    }
                    var want = prev + 1;
                    // A node takes the next free column in its row, or the lower median of its
                    // predecessors' columns if that is further on; columns 1, 4 and 6 give 4.
                    if (behind.Count > 0) { behind.Sort(); want = Math.Max(want, behind[(behind.Count - 1) / 2]); }
                    byGlobal[x] = want;
                    runOf[x] = r;
                    // In reversed runs the position is mirrored, so position 0 is always the top
                    // of the run.
                    posOf[x] = m.Down[r] ? p : perRun[r] - 1 - p;
                    prev = want;
                    rowsIn[r] = Math.Max(rowsIn[r], want + 1);
                }
            }
        }
        // Gives each run its own block of columns, one after another, so runs sit side by side
        // across the lane.
        var rowIn = new int[runCount];
        var at = 0;
        for (var r = 0; r < runCount; r++)
        {
            rowIn[r] = at;
            at += rowsIn[r];
        }
        var taken = new bool[at];
        foreach (var (i, want) in byGlobal)
        {
            taken[rowIn[runOf[i]] + want] = true;
        }
        // Drops unused columns: slot[c] counts the taken columns before c, so taken, free, taken
        // gives slots 0, 1, 1 and a total of 2.
        var slot = new int[at];
        var total = 0;
        for (var r = 0; r < at; r++)
        {
            slot[r] = total;
            if (taken[r]) { total++; }
        }
        var slots = total;
        var along = new long[slots];
        m.RowHeight = new long[runCount][];
        for (var r = 0; r < runCount; r++)
        {
            m.RowHeight[r] = new long[perRun[r]];
        }
        foreach (var (i, want) in byGlobal)
        {
            var row = slot[rowIn[runOf[i]] + want];
            // Cell holds (run, position, slot); the field named Row carries the run index.
            m.Cell[i] = (runOf[i], posOf[i], row);
            along[row] = Math.Max(along[row], _a.Width[i]);
            m.RowHeight[runOf[i]][posOf[i]] = Math.Max(m.RowHeight[runOf[i]][posOf[i]], _a.Height[i]);
        }
        // space is the gap after a slot and trim the gap before it; both start at Margin, as do
        // the row gaps.
        var space = new long[slots];
        var trim = new long[slots];
        Array.Fill(space, _a.Margin);
        Array.Fill(trim, _a.Margin);
        var gapAbove = new long[runCount][];
        var gapBelow = new long[runCount][];
        var cutSideAbove = new bool[runCount];
        var cutSideBelow = new bool[runCount];
        var carriedOut = false;
        var carriedIn = false;
        for (var r = 0; r < runCount; r++)
        {
            gapAbove[r] = new long[perRun[r]];
            gapBelow[r] = new long[perRun[r]];
            Array.Fill(gapAbove[r], _a.Margin);
            Array.Fill(gapBelow[r], _a.Margin);
            // At each serpentine turn, both runs meeting there get an outer band at the end where
            // they join.
            if (!sameWay && r + 1 < runCount)
            {
                if (m.Down[r]) { cutSideBelow[r + 1] = cutSideBelow[r] = true; } else { cutSideAbove[r + 1] = cutSideAbove[r] = true; }
            }
        }
        // Reserves room beside each labelled forward edge's source, on a side chosen per edge;
        // sides already taken at that node are skipped.
        if (!labelsAfter)
        {
            foreach (var (i, where) in m.Cell)
            {
                var (r, p, slot0) = where;
            var bit = 0;
            var aboveSide = m.Down[r] ? 1 : 0;
            for (var e = 0; e < _m; e++)
            {
                if (_a.From[e] != i || _a.Return[e] || !_a.Labelled[e]) { continue; }
                var to = _a.To[e];
                int want;
                int alsoWant;
                if (_a.LaneOf[to] != l)
                {
                    // A target in another lane is reached through side 3 if its lane index is
                    // higher, otherwise through side 2.
                    want = _a.LaneOf[to] > l ? 3 : 2; alsoWant = want;
                }
                else
                {
                    var destRun = m.Cell[to].Row;
                    // A target in the same lane uses side 3 if its slot is at or after the
                    // source's slot; a jump to another run with sameWay prefers side 3 first.
                    want = m.Cell[to].Slot >= slot0 ? 3 : 2;
                    alsoWant = destRun != r && sameWay ? 3 : aboveSide;
                }
                var chosen = -1;
                // Tries the preferred side, then the other candidate, then the horizontal side
                // opposite want; if all three are taken, the edge's label gets no room.
                foreach (var opt in new[] { alsoWant, alsoWant == aboveSide ? want : aboveSide, want == 3 ? 2 : 3 })
                {
                    if ((bit & (1 << opt)) == 0) { chosen = opt; break; }
                }
                if (chosen < 0) { continue; }
                bit |= 1 << chosen;
                // Vertical sides 0 and 1 need the label's height, horizontal sides 2 and 3 its
                // width, plus departure and bend allowances.
                var length = _a.Departure + (chosen <= 1 ? _a.LabelHeight[e] : _a.LabelWidth[e]) + _a.BendTrim;
                var need = Whole(length);
                switch (chosen)
                {
                    case 1:
                        gapAbove[r][p] = Math.Max(gapAbove[r][p], need);
                        if (p == perRun[r] - 1) { cutSideBelow[r] = true; }
                        break;
                    case 0:
                        gapBelow[r][p] = Math.Max(gapBelow[r][p], need);
                        if (p == 0) { cutSideAbove[r] = true; }
                        break;
                    case 3:
                        space[slot0] = Math.Max(space[slot0], need);
                        // Label room past the pool's outer slots is recorded so the width sum adds
                        // an outer band there.
                        if (slot0 == slots - 1 && l == _lanes - 1) { carriedOut = true; }
                        break;
                    default:
                        trim[slot0] = Math.Max(trim[slot0], need);
                        if (slot0 == 0 && l == 0) { carriedIn = true; }
                        break;
                }
            }
        }
        }
        var alongSpan = _a.AlongEnd - _a.AlongStart;
        // Without a header at that end, rows must stay NodeLane clear of the pool edge.
        var headerTop = _a.HasHeader && !_a.HeaderAtEnd ? _a.AlongStart : _a.PoolY0 + _a.NodeLane;
        var headerBottom = _a.HasHeader && _a.HeaderAtEnd ? _a.AlongEnd : _a.PoolY1 - _a.NodeLane;
        m.RunHeight = new long[runCount];
        m.RowTop = new long[runCount][];
        for (var r = 0; r < runCount; r++)
        {
            var count = perRun[r];
            m.RowTop[r] = new long[count];
            // Stacks rows top-down with the gaps between them; a band at either end adds OuterEdge
            // plus the end row's gap.
            var cursor = cutSideAbove[r] ? _a.OuterEdge + gapBelow[r][0] : 0;
            for (var p = 0; p < count; p++)
            {
                m.RowTop[r][p] = cursor;
                cursor += m.RowHeight[r][p];
                if (p + 1 < count) { cursor += gapAbove[r][p] + gapBelow[r][p + 1]; }
            }
            if (cutSideBelow[r]) { cursor += gapAbove[r][count - 1] + _a.OuterEdge; }
            m.RunHeight[r] = cursor;
            var runTop = _a.AlongStart + (alongSpan - cursor) / 2;
            // The run fails if it is taller than the span or if, once centred, its first row
            // starts above headerTop or its last row ends below headerBottom.
            if (cursor > alongSpan || runTop + m.RowTop[r][0] < headerTop ||
                runTop + m.RowTop[r][count - 1] + m.RowHeight[r][count - 1] > headerBottom)
            {
                m.HeightFits = false;
            }
        }
        // The lane's width is the widest node per slot plus the gaps between slots.
        long width = 0;
        for (var s = 0; s < slots; s++)
        {
            width += along[s];
            if (s + 1 < slots) { width += space[s] + trim[s + 1]; }
        }
        var leadIn = slots == 0 ? _a.Margin : trim[0];
        var leadOut = slots == 0 ? _a.Margin : space[slots - 1];
        // Outer lanes add NodeLane and, when a label was carried out, an outer band; inner lanes
        // add half the pitch plus the lead gap.
        width += l == 0 ? _a.NodeLane + (carriedIn ? _a.OuterEdge + leadIn : 0)
            : _a.Pitch / 2 + leadIn;
        width += l == _lanes - 1 ? _a.NodeLane + (carriedOut ? leadOut + _a.OuterEdge : 0)
            : leadOut + _a.Pitch / 2;
        m.Own = width;
        return m;
    }
    /// <summary>
    /// Rounds up to a whole multiple of Unit; 23 with Unit 10 becomes 30.
    /// </summary>
    private long Whole(long need) => (need + _a.Unit - 1) / _a.Unit * _a.Unit;
    /// <summary> Lists each node whose ends cannot each get a side of their own, and, where that
    /// only works with lines between lanes running against their run's flow, names those lines. </summary>
    private ImmutableArray<string> Sides(bool[] down, bool[] startRow, bool[] endRow)
    {
        // For each node, builds one side mask per edge end, then tries a strict assignment and,
        // failing that, a looser one that frees cross-lane ends.
        var diagnostics = ImmutableArray.CreateBuilder<string>();
        for (var i = 0; i < _n; i++)
        {
            var above = down[i] ? 0 : 1;
            var below = down[i] ? 1 : 0;
            var masks = new List<int>();
            var range = new List<int>();
            var roundabout = new List<string>();
            var into = 0;
            for (var e = 0; e < _m; e++) { if (_a.To[e] == i) { into++; } }
            var ends = into;
            for (var e = 0; e < _m; e++) { if (_a.From[e] == i) { ends++; } }
            // With more than four ends, all incoming ends share one side, so their masks are
            // intersected into a single entry.
            var steep = ends > 4;
            var steepMask = AllSides;
            var steepRange = AllSides;
            for (var e = 0; e < _m; e++)
            {
                var out0 = _a.From[e] == i;
                var in0 = _a.To[e] == i;
                if (!out0 && !in0) { continue; }
                var charged = _a.LaneOf[_a.From[e]] != _a.LaneOf[_a.To[e]];
                int exec;
                int range0;
                // An incoming return edge from another lane is pinned to side 2 or 3 by lane
                // order; other return ends may use any side.
                if (_a.Return[e])
                {
                    exec = in0 && charged
                        ? 1 << (_a.LaneOf[_a.From[e]] < _a.LaneOf[_a.To[e]] ? 2 : 3) : AllSides;
                    range0 = exec;
                }
                else if (out0)
                {
                    // Outside the run's start row, an outgoing end may not use side above;
                    // incoming ends outside the end row may not use below.
                    exec = startRow[i] ? AllSides : AllSides & ~(1 << above);
                    range0 = charged ? AllSides : exec;
                }
                else
                {
                    exec = endRow[i] ? AllSides : AllSides & ~(1 << below);
                    range0 = charged ? AllSides : exec;
                }
                // Names cross-lane forward edges whose strict mask is narrower than the looser
                // range.
                if (charged && !_a.Return[e] && range0 != exec) { roundabout.Add(_a.Edges[e]); }
                if (in0 && steep) { steepMask &= exec; steepRange &= range0; }
                else { masks.Add(exec); range.Add(range0); }
            }
            if (steep) { masks.Add(steepMask); range.Add(steepRange); }
            if (Assign(masks, 0, 0)) { continue; }
            diagnostics.Add(_a.Nodes[i] + ": " +
                (Assign(range, 0, 0)
                    ? "a side for each end only with a line between lanes against its run's flow (" + string.Join(", ", roundabout) + ")"
                    : "no side for each of its " + masks.Count.ToString(CultureInfo.InvariantCulture) + " ends"));
        }
        return diagnostics.ToImmutable();
    }
    /// <summary>
    /// Depth-first search giving mask k a side not yet in used; masks {1,2} and {1} succeed only
    /// after backtracking, and more than four masks always fail.
    /// </summary>
    private static bool Assign(List<int> masks, int k, int used)
    {
        if (k == masks.Count) { return true; }
        for (var b = 0; b < 4; b++)
        {
            if ((masks[k] & (1 << b)) != 0 && (used & (1 << b)) == 0 && Assign(masks, k + 1, used | (1 << b)))
            {
                return true;
            }
        }
        return false;
    }
    private sealed class Laid
    {
        /// <summary>
        /// Runs, Own and HeightFits are the run count, the lane's total width and whether every run
        /// fits the height.
        /// </summary>
        public int Runs;
        public long Own;
        public bool[] Down = Array.Empty<bool>();
        /// <summary> Along each run, the space its rows take, gaps between them included. </summary>
        public long[] RunHeight = Array.Empty<long>();
        /// <summary> Down each run, the top of each of its rows. </summary>
        public long[][] RowTop = Array.Empty<long[]>();
        /// <summary> Down each run, each row's height: the tallest node in it. </summary>
        public long[][] RowHeight = Array.Empty<long[]>();
        public bool HeightFits = true;
        public readonly Dictionary<int, (int Row, int Pos, int Slot)> Cell = new();
    }
}
