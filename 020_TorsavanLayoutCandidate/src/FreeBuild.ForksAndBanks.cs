/*
 * Builds the routing grid from column, row and gutter track lines, then claims cells for shared
 * structures before single edges are routed. Grid collects x and y lines, marks each cell blocked
 * or free, marks each step to the next x or y line open or closed, and records which edge may
 * enter each cell as its gate. It then places join spines, reserves pre-placed labels, and builds
 * split trees in Forks and then banks in Banks, whose cells pass to their first member and close
 * to other gates. Each builder returns null on success or a reason, and only the first failure
 * across forks and banks is kept in _forkFail and _forkWhy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Candidate;

internal sealed partial class FreeBuild
{
    /// <summary>
    /// The call order matters: gates must exist before Spines, Forks and Banks look them up,
    /// pre-labels are reserved before fork labels so LabelFitsAlone sees them, and Banks runs last
    /// because it reads _trunkBus and relies on the _forkFail that Forks resets.
    /// </summary>
    private void Grid()
    {
        // Sorted sets both order the lines and merge coincident ones, so a column centre that
        // equals a track x yields a single grid line.
        var xs = new SortedSet<long>(LongOrder);
        var ys = new SortedSet<long>(LongOrder);
        // Integer halving: a column with left 100 and width 51 gives the centre 125.
        for (int c = 0; c < _cols; c++) xs.Add(_colLeft[c] + _colW[c] / 2);
        // A node spanning more than one column adds its own centre, which may lie between column
        // centres.
        for (int i = 0; i < _n; i++) if (Span(i) > 1) xs.Add(_cx[i]);
        for (int r = 0; r < _runs; r++) for (int f = 0; f < _rows; f++) if (_rowH[Rr(r, f)] > 0) ys.Add(_rowTop[Rr(r, f)] + _rowH[Rr(r, f)] / 2);
        for (int v = 0; v <= _cols; v++)
            for (int i = 0; i < (RowGutter(v) ? 0 : _tv[v]); i++) { _b.Step(); xs.Add(TrackX(v, i)); }
        for (int r = 0; r < _runs; r++) for (int v = 0; v <= _rows; v++) for (int i = 0; i < _th[Hg(r, v)]; i++)
        {
            _b.Step();
            // Gutter 0 of a run starts OuterEdge below the run top; later gutters start under the
            // previous row plus its padding, and track i lies i*Pitch below that start.
            long y = v == 0 ? _runTop[r] + OuterEdge + i * Pitch : _rowTop[Rr(r, v - 1)] + _rowH[Rr(r, v - 1)] + _padHi[0, Hg(r, v)] + i * Pitch;
            ys.Add(y);
        }
        foreach (long y in EvenLines()) ys.Add(y);
        _xs = xs.ToArray(); _ys = ys.ToArray(); _nx = _xs.Length; _ny = _ys.Length;
        // Computed as long so that nx*ny cannot overflow int before the budget is charged.
        long cells = (long)_nx * _ny;
        _b.Charge(cells);
        _blocked = new bool[cells]; _owner = new int[cells]; _gate = new int[cells];
        Array.Fill(_gate, -1);
        _hFree = new bool[cells]; _vFree = new bool[cells]; _hUsed = new bool[cells]; _vUsed = new bool[cells];
        _nearX = Near(_xs); _nearY = Near(_ys);
        Array.Fill(_owner, -1);
        for (int i = 0; i < _nx; i++) for (int j = 0; j < _ny; j++)
        {
            _b.Step();
            int v = V(i, j);
            _blocked[v] = InsideKeepOut(_xs[i], _ys[j]) || !InsideInner(_xs[i], _ys[j]);
            // _hFree[v] and _vFree[v] describe the step from this cell to its next x or next y
            // line; they are false at the last column or row, and every step is read at its
            // smaller cell index.
            _hFree[v] = i + 1 < _nx && !SegmentHitsKeepOut(_xs[i], _ys[j], _xs[i + 1], _ys[j]);
            _vFree[v] = j + 1 < _ny && !SegmentHitsKeepOut(_xs[i], _ys[j], _xs[i], _ys[j + 1]);
        }
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            // An edge with a trunk lead gets no source gate; its -1 entry is skipped below.
            int[] entriesOf = { _trunkLead[e] >= 0 ? -1 : Gate(_from[e], _sFrom[e], e), Gate(_to[e], _sTo[e], e) };
            // Gate values: -1 for none, an edge index when only that edge enters the cell, -2 once
            // two edges compete. If edges 3 and 5 share a cell, it holds 3, then -2.
            foreach (int g in entriesOf) if (g >= 0) _gate[g] = _gate[g] == -1 || _gate[g] == e ? e : -2;
        }
        if (_keepStubs) KeepStubs();
        Spines();
        // Allocated before Forks, since ForkBuild writes label boxes and LabelFitsAlone compares
        // against them; _labelFail keeps only the first pre-label that fails.
        _labelBox = new (long, long, long, long)?[_m]; _labelFail = -1;
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            if (!PreLabelled(e)) continue;
            var box = PreLabel(e);
            // A pre-label that does not fit stays unreserved and the loop carries on.
            if (!LabelFitsAlone(e, box)) { if (_labelFail < 0) _labelFail = e; continue; }
            _labelBox[e] = box; Reserve(box);
        }
        Forks();
        Banks();
    }

    /// <summary>
    /// _forkFail is not reset here, so a failure recorded by Forks takes precedence over any bank
    /// failure.
    /// </summary>
    private void Banks()
    {
        _bankPath = new List<(long, long)>[_m];
        _bankOrder = new List<int>[_banks.Count];
        for (int k = 0; k < _banks.Count; k++)
        {
            _b.Step();
            var (target, members) = _banks[k];
            // Cleared per bank so that a failure passes on only the need this bank set.
            _treeNeed = null;
            string why = BankBuild(k, target, members);
            if (why != null && _forkFail < 0)
            {
                _forkFail = members[0];
                _forkWhy = "the bank of " + _id[target].Value + ": " + why;
                _laneBusNeed = _treeNeed;
            }
        }
    }

    private string BankBuild(int t, int w, List<int> members)
    {
        int run = _run[w];
        int gutter = Hg(run, _row[w]);
        // The bus is the last track of the gutter above w's row, (tracks − 1)*Pitch below the
        // gutter top, or the top itself when the gutter has no tracks. With 3 tracks it lies two
        // Pitches down.
        long busY = _rowTop[Rr(run, _row[w] - 1)] + _rowH[Rr(run, _row[w] - 1)] + _padHi[0, gutter] + (Math.Max(1, _th[gutter]) - 1) * Pitch;
        if (_rules.LaneBus && _lanes > 0)
        {
            int tree = EvenTree(w, members);
            if (tree >= 0)
            {
                if (_trunkBus[tree] <= 0) return "its lane trunk is not built";
                long sourceY = _cy[_from[members[0]]];
                // Mirrors the trunk bus about the source centre: a source at 1000 and a trunk bus
                // at 1200 give 800.
                long evenY = 2 * sourceY - _trunkBus[tree];
                if (_rules.LastResort == LaneTrunkLastResort.UnevenColumn)
                {
                    // Under the UnevenColumn last resort the bus keeps its track and the tree is
                    // only flagged.
                    if (evenY != busY) _unevenOf[tree] = true;
                }
                else
                {
                    if (evenY > busY)
                    {
                        _rules.Seen?.SawEvenColumn();
                        long gutterTop = _rowTop[Rr(run, _row[w] - 1)] + _rowH[Rr(run, _row[w] - 1)] + _padHi[0, gutter];
                        // Ceiling of the distance from the gutter top over Pitch, plus one for the
                        // track at offset zero. With 25 below the top and Pitch 10: 3 + 1 = 4
                        // tracks, at 0, 10, 20 and 30.
                        int need = (int)((evenY - gutterTop + Pitch - 1) / Pitch) + 1;
                        _treeNeed = (false, gutter, need, members[0]);
                        return "the gutter before " + _id[w].Value + "'s row holds " + _th[gutter].ToString(CultureInfo.InvariantCulture) + " track(s); its even column's arrival bus stands " + Pt(evenY - _y1[_from[members[0]]]) + " after its sources and needs " + need.ToString(CultureInfo.InvariantCulture) + " (lane trunk, even column)";
                    }
                    _rules.Seen?.SawEvenColumn();
                    // Only an evenY at or above the last track gets here; it must still match a y
                    // line or the search below fails.
                    busY = evenY;
                }
            }
        }
        long stemX = _cx[w];
        // Exact BinarySearch: a negative result means the coordinate is not a grid line.
        int row = Array.BinarySearch(_ys, busY);
        int col = Array.BinarySearch(_xs, stemX);
        if (row < 0 || col < 0) return "its bus has no track";
        var over = new List<int>();
        var left = new List<(long, int)>();
        var right = new List<(long, int)>();
        foreach (int e in members)
        {
            long dx = _cx[_from[e]] - stemX;
            if (dx == 0) over.Add(e);
            else (dx < 0 ? left : right).Add((Math.Abs(dx), e));
        }
        if (over.Count > 1) return "two sources lie over the stem";
        // Nearest first, with the edge index breaking ties so that the order is fixed.
        left.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
        right.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
        var order = new List<int>(over);
        foreach (var (_, e) in left) order.Add(e);
        foreach (var (_, e) in right) order.Add(e);
        _bankOrder[t] = order;
        int stemGate = Gate(w, Side.Top, -1);
        // The stem gate must sit in the stem's column and not above the bus row.
        if (stemGate < 0 || stemGate / _ny != col || stemGate % _ny < row) return "its stem has no gate";
        var cells = new List<int>();
        var steps = new List<(int, int)>();
        // Records each cell and unit step of a straight run; steps are stored as (smaller, larger)
        // so either direction matches, and Contains keeps stretches shared by several drops listed
        // once.
        void Walk(int i0, int j0, int i1, int j1)
        {
            int di = Math.Sign(i1 - i0), dj = Math.Sign(j1 - j0);
            int i = i0, j = j0;
            if (!cells.Contains(V(i, j))) cells.Add(V(i, j));
            while (i != i1 || j != j1)
            {
                int prev = V(i, j);
                i += di; j += dj;
                int next = V(i, j);
                var step = (Math.Min(prev, next), Math.Max(prev, next));
                if (!steps.Contains(step)) steps.Add(step);
                if (!cells.Contains(next)) cells.Add(next);
            }
        }
        Walk(col, row, col, stemGate % _ny);
        foreach (int e in members)
        {
            int source = _from[e];
            int sx = Array.BinarySearch(_xs, _cx[source]);
            int drop = Gate(source, Side.Bottom, e);
            // The drop gate must be in the source's column and not below the bus row.
            if (sx < 0 || drop < 0 || drop / _ny != sx || drop % _ny > row) return "the drop from " + _id[source].Value + " has no track";
            Walk(sx, drop % _ny, sx, row);
            Walk(sx, row, col, row);
            // Corners: the source's bottom port, down to the bus, along to the stem, then to w's
            // top port.
            _bankPath[e] = Merge([Port(source, Side.Bottom), (_cx[source], busY), (stemX, busY), Port(w, Side.Top)]);
        }
        // Every check runs before anything is written, so a failing bank leaves owners, gates and
        // used steps as they were.
        foreach (int c in cells)
            if (_blocked[c] || _owner[c] >= 0) return "a point of it at (" + Pt(_xs[c / _ny]) + ", " + Pt(_ys[c % _ny]) + ") is taken";
        // Same y index means a horizontal step, read from _hFree of the left cell; otherwise
        // _vFree of the upper cell.
        foreach (var (a, b) in steps)
            if (!(a % _ny == b % _ny ? _hFree[a] : _vFree[a])) return "a stretch of it at (" + Pt(_xs[a / _ny]) + ", " + Pt(_ys[a % _ny]) + ") is closed";
        // Gates become -2 so that no single edge can enter a claimed cell.
        foreach (int c in cells) { _owner[c] = members[0]; _gate[c] = -2; }
        foreach (var (a, b) in steps) Occupy(a, b);
        return null;
    }

    private void Forks()
    {
        _forkPath = new List<(long, long)>[_m];
        _forkOrder = new List<int>[_forks.Count];
        _forkFail = -1;
        _laneBusNeed = null;
        _trunkBus = new long[_forks.Count];
        _unevenOf = new bool[_forks.Count];
        _treeReach = new int[_th.Length];
        for (int k = 0; k < _forks.Count; k++)
        {
            _b.Step();
            var (source, members) = _forks[k];
            _treeNeed = null;
            // Side splits take priority over everything, then lane trunks, then lane buses, else a
            // plain fork.
            string why = SideSplits ? SideForkBuild(k, source, members)
                : LaneTrunkOf(source, members) ? LaneTrunkBuild(k, source, members)
                : LaneBusOf(source, members) ? LaneBusBuild(k, source, members)
                : ForkBuild(k, source, members);
            if (why != null && _forkFail < 0)
            {
                _forkFail = members[0];
                _forkWhy = "the split tree of " + _id[source].Value + ": " + why;
                _laneBusNeed = _treeNeed;
            }
        }
    }

    private string ForkBuild(int t, int v, List<int> members)
    {
        int run = _run[v];
        // The bus is the first track of the gutter below v's row: the row's bottom plus that
        // gutter's padding.
        long busY = _rowTop[Rr(run, _row[v])] + _rowH[Rr(run, _row[v])] + _padHi[0, Hg(run, _row[v] + 1)];
        long trunkX = _cx[v];
        int row = Array.BinarySearch(_ys, busY);
        int col = Array.BinarySearch(_xs, trunkX);
        if (row < 0 || col < 0) return "its bus has no track";
        var under = new List<int>();
        var left = new List<(long, int)>();
        var right = new List<(long, int)>();
        foreach (int e in members)
        {
            long dx = _cx[_to[e]] - trunkX;
            if (dx == 0) under.Add(e);
            else
            {
                if (Math.Abs(dx) < JunctionGap) return "the target of " + _req.Edges[e].Id.Value + " lies " + Pt(Math.Abs(dx)) + " across from the trunk, nearer than 19";
                (dx < 0 ? left : right).Add((Math.Abs(dx), e));
            }
        }
        if (under.Count > 1) return "two targets lie under the trunk";
        left.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
        right.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
        // Distances are sorted, so comparing neighbours checks every pair on a side: 40 and 50
        // differ by 10, which must reach JunctionGap.
        for (int k = 1; k < left.Count; k++) if (left[k].Item1 - left[k - 1].Item1 < JunctionGap) return "two drops lie nearer than 19";
        for (int k = 1; k < right.Count; k++) if (right[k].Item1 - right[k - 1].Item1 < JunctionGap) return "two drops lie nearer than 19";
        var order = new List<int>(under);
        foreach (var (_, e) in left) order.Add(e);
        foreach (var (_, e) in right) order.Add(e);
        _forkOrder[t] = order;
        int trunkGate = Gate(v, Side.Bottom, -1);
        // The trunk gate must be in the trunk's column and not below the bus row.
        if (trunkGate < 0 || trunkGate / _ny != col || trunkGate % _ny > row) return "its trunk has no gate";
        var cells = new List<int>();
        var steps = new List<(int, int)>();
        void Walk(int i0, int j0, int i1, int j1)
        {
            int di = Math.Sign(i1 - i0), dj = Math.Sign(j1 - j0);
            int i = i0, j = j0;
            if (!cells.Contains(V(i, j))) cells.Add(V(i, j));
            while (i != i1 || j != j1)
            {
                int prev = V(i, j);
                i += di; j += dj;
                int next = V(i, j);
                var step = (Math.Min(prev, next), Math.Max(prev, next));
                if (!steps.Contains(step)) steps.Add(step);
                if (!cells.Contains(next)) cells.Add(next);
            }
        }
        // The trunk runs from its gate down to the bus; each member then runs along the bus and
        // down to its drop gate.
        Walk(col, trunkGate % _ny, col, row);
        foreach (int e in members)
        {
            int target = _to[e];
            int tx = Array.BinarySearch(_xs, _cx[target]);
            int drop = Gate(target, Side.Top, e);
            if (tx < 0 || drop < 0 || drop / _ny != tx || drop % _ny < row) return "the drop into " + _id[target].Value + " has no track";
            Walk(col, row, tx, row);
            Walk(tx, row, tx, drop % _ny);
            _forkPath[e] = Merge([Port(v, Side.Bottom), (trunkX, busY), (_cx[target], busY), Port(target, Side.Top)]);
        }
        foreach (int c in cells)
            if (_blocked[c] || _owner[c] >= 0) return "a point of it at (" + Pt(_xs[c / _ny]) + ", " + Pt(_ys[c % _ny]) + ") is taken";
        foreach (var (a, b) in steps)
            if (!(a % _ny == b % _ny ? _hFree[a] : _vFree[a])) return "a stretch of it at (" + Pt(_xs[a / _ny]) + ", " + Pt(_ys[a % _ny]) + ") is closed";
        var labels = new List<(int, (long, long, long, long))>();
        foreach (var side in new[] { left, right })
            for (int k = 0; k < side.Count; k++)
            {
                int e = side[k].Item2;
                if (!_lab[e]) continue;
                // Inner drops on a side, or every drop when _rules.Rows is set, carry their label
                // on the vertical drop; otherwise the outermost drop puts it on the bus.
                if (k + 1 < side.Count || _rules.Rows)
                {
                    var box = DropLabel(e, busY);
                    if (box == null) return "the drop of " + _req.Edges[e].Id.Value + " holds no label";
                    labels.Add((e, box.Value));
                }
                else
                {
                    // The bus stretch runs from the previous target on this side, or the trunk, to
                    // this target. With near 0, far 100 and label width 40: mid 50, and 50 − 20 =
                    // 30 must reach LabelToJunction; an odd sum is refused so the midpoint is
                    // whole.
                    long near = k > 0 ? _cx[_to[side[k - 1].Item2]] : trunkX;
                    long far = _cx[_to[e]];
                    long gap = Math.Abs(far - near);
                    if ((near + far) % 2 != 0 || gap / 2 - _lw[e] / 2 < LabelToJunction) return "the bus of " + _req.Edges[e].Id.Value + " holds no label";
                    long mid = (near + far) / 2;
                    labels.Add((e, (mid - _lw[e] / 2, busY - _lh[e] / 2, mid + _lw[e] / 2, busY + _lh[e] / 2)));
                }
            }
        foreach (int e in under)
        {
            if (!_lab[e]) continue;
            var box = DropLabel(e, busY);
            if (box == null) return "the drop of " + _req.Edges[e].Id.Value + " holds no label";
            labels.Add((e, box.Value));
        }
        // Labels are checked and stored one at a time, so later labels of this fork are tested
        // against earlier ones; cells are claimed only after every label fits.
        foreach (var (e, box) in labels)
        {
            if (!LabelFitsAlone(e, box)) return "the label of " + _req.Edges[e].Id.Value + " finds no room";
            _labelBox[e] = box;
        }
        foreach (int c in cells) { _owner[c] = members[0]; _gate[c] = -2; }
        foreach (var (a, b) in steps) Occupy(a, b);
        foreach (var (_, box) in labels) Reserve(box);
        return null;
    }

    /// <summary>
    /// Centres the box on the target's x, halfway between a fixed offset below the bus and
    /// TerminalZone above the target's top; null when that span has an odd sum, is shorter than the
    /// label, or puts the label top too near the bus.
    /// </summary>
    private (long, long, long, long)? DropLabel(int e, long busY)
    {
        int target = _to[e];
        long top = busY + 19456;
        long bottom = _y0[target] - TerminalZone;
        if ((top + bottom) % 2 != 0 || bottom - top < _lh[e]) return null;
        long mid = (top + bottom) / 2;
        if (mid - _lh[e] / 2 - busY < LabelToJunction) return null;
        return (_cx[target] - _lw[e] / 2, mid - _lh[e] / 2, _cx[target] + _lw[e] / 2, mid + _lh[e] / 2);
    }

    private void Spines()
    {
        _spineAt = new int[_m];
        Array.Fill(_spineAt, -1);
        _joinFail = -1;
        _smallFailed = -1;
        for (int c = 0; c < _joins.Count; c++)
        {
            _b.Step();
            if (_joinParted[c]) continue;
            var (target, members) = _joins[c];
            Side side = _sTo[members[0]];
            var (px, py) = Port(target, side);
            var (stepX, stepY) = Out(side);
            int gate = Gate(target, side, -1);
            var line = new List<int>();
            // Walks outward from the target's gate and stops at a blocked cell, the grid edge or a
            // closed step; a negative gate yields an empty line.
            for (int cell = gate; cell >= 0 && !_blocked[cell];)
            {
                line.Add(cell);
                int ci = cell / _ny, cj = cell % _ny;
                int ni = ci + stepX, nj = cj + stepY;
                if (ni < 0 || nj < 0 || ni >= _nx || nj >= _ny) break;
                cell = (stepX != 0 ? _hFree[V(Math.Min(ci, ni), cj)] : _vFree[V(ci, Math.Min(cj, nj))]) ? V(ni, nj) : -1;
            }
            var picks = new List<int>();
            long last = -1;
            foreach (int cell in line)
            {
                long dist = Math.Abs(_xs[cell / _ny] - px) + Math.Abs(_ys[cell % _ny] - py);
                // The first pick must be at least JoinReach from the port in Manhattan distance,
                // each later one at least JunctionGap past the previous pick.
                if (picks.Count == 0 ? dist < JoinReach : dist < last + JunctionGap) continue;
                picks.Add(cell);
                last = dist;
                if (picks.Count == members.Count) break;
            }
            if (picks.Count < members.Count)
            {
                if (_joinFail < 0) _joinFail = members[0];
                if (_smallJoin[c]) SmallJoinRefused(c);
                continue;
            }
            var sources = new List<(long, long, int)>();
            foreach (int e in members)
            {
                long offX = _cx[_from[e]] - px;
                long offY = _cy[_from[e]] - py;
                // With outward unit step (stepX, stepY), Item1 is the sideways distance from the
                // port and Item2 the signed outward distance. Step (1, 0) and offset (300, −40)
                // give 40 and 300.
                sources.Add((Math.Abs(offX * stepY) + Math.Abs(offY * stepX), offX * stepX + offY * stepY, e));
            }
            // Nearest sideways first, then the farthest outward, then the edge index.
            sources.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2 != b.Item2 ? b.Item2.CompareTo(a.Item2) : a.Item3.CompareTo(b.Item3));
            int origin = stepX != 0 ? gate / _ny : gate % _ny;
            int reach = -1;
            // Aligned placement is tried only when the join has no fixed order; otherwise the
            // fallback below is used.
            bool fits = _joinOrder[c] == null;
            for (int k = 0; fits && k < sources.Count; k++)
            {
                _b.Step();
                int e = sources[k].Item3;
                int source = _from[e];
                int at = stepX != 0 ? Array.BinarySearch(_xs, _cx[source]) : Array.BinarySearch(_ys, _cy[source]);
                // The cell count from the gate to the source's grid line, signed by direction;
                // negative when behind the gate or when the source is not on a grid line.
                int pos = at < 0 ? -1 : (at - origin) * (stepX + stepY);
                // Sideways room left beside the source's half extent, which for a labelled edge
                // must fit the gap, the label and the junction clearance.
                long clear = sources[k].Item1 - (stepX != 0 ? _h[source] : _w[source]) / 2;
                long needs = _dE + (stepX != 0 ? _lh[e] : _lw[e]) + LabelToJunction;
                fits = pos >= 0 && pos < line.Count && sources[k].Item2 >= JoinReach && (!_lab[e] || clear >= needs);
                if (_smallJoin[c] && sources[k].Item1 == 0)
                {
                    long farthest = 0;
                    for (int l = k + 1; l < sources.Count; l++) { _b.Step(); farthest = Math.Max(farthest, sources[l].Item2); }
                    pos = SmallOnLine(e, line, sources[k].Item2, farthest, stepX != 0);
                    fits = pos >= 0;
                }
                if (!fits) break;
                _spineAt[e] = line[pos];
                reach = Math.Max(reach, pos);
                // Against each earlier source: outward distances must differ by JunctionGap, and
                // on the same side of the port axis the sideways distances must be equal or this
                // source must lie nearer outward.
                for (int l = 0; fits && l < k; l++)
                {
                    _b.Step();
                    int other = _from[sources[l].Item3];
                    bool sameSide = stepX != 0 ? (_cy[source] > py) == (_cy[other] > py) : (_cx[source] > px) == (_cx[other] > px);
                    fits = Math.Abs(sources[k].Item2 - sources[l].Item2) >= JunctionGap && (!sameSide || sources[k].Item1 == sources[l].Item1 || sources[k].Item2 < sources[l].Item2);
                }
            }
            var order = _joinOrder[c] ?? sources.Select(x => x.Item3).ToList();
            _joinAssigned[c] = order;
            if (!fits)
            {
                if (_smallJoin[c]) { SmallJoinRefused(c); continue; }
                // The fallback gives the first in order the farthest pick: with picks p0, p1, p2,
                // order[0] gets p2.
                for (int k = 0; k < order.Count; k++) _spineAt[order[k]] = picks[order.Count - 1 - k];
                reach = line.IndexOf(picks[picks.Count - 1]);
            }
            // The line up to its farthest used cell closes to single edges, then each member's
            // spine cell reopens as that edge's gate.
            for (int k = 0; k <= reach; k++) _gate[line[k]] = -2;
            foreach (int e in members) _gate[_spineAt[e]] = e;
        }
    }

    /// <summary>
    /// Requires the box inside the inner bounds and the source lane, at least _dE from every node
    /// and a fixed margin from every other placed label; squared distances are compared, so no root
    /// is taken.
    /// </summary>
    private bool LabelFitsAlone(int e, (long, long, long, long) box)
    {
        if (box.Item1 < _ix0 || box.Item2 < _iy0 || box.Item3 > _ix1 || box.Item4 > _iy1 || !InSourceLane(e, box)) return false;
        for (int i = 0; i < _n; i++)
            if (RectRectDistanceSq(box, (_x0[i], _y0[i], _x1[i], _y1[i])) < _dE * _dE) return false;
        for (int k = 0; k < _m; k++)
            if (k != e && _labelBox[k] is { } other && RectRectDistanceSq(box, other) < 268435456) return false;
        return true;
    }

    /// <summary>
    /// Column-major: x index times _ny plus y index, so c / _ny and c % _ny recover them; with _ny
    /// 5, V(2, 3) is 13.
    /// </summary>
    private int V(int i, int j) => i * _ny + j;
}
