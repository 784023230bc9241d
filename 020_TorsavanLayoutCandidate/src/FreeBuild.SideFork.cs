/*
 * Part of the layout builder that shapes a candidate against a reference drawing and lays out one
 * particular fork shape. RingRows and the Ring* checks keep runs in step and test whether a node
 * may sit in, or slide to, a cell. SeedFold tries every rank level and pass, scores each candidate
 * against the reference's ordering and keeps the best. RoutesOff, Displacement, SeedMoves and
 * their helpers measure and reduce the gap to the reference. SideRows, SideOrder and SideColumn
 * detect and arrange a side row below a decision, and SideForkBuild lays its trunk and drops into
 * the routing grid.
 */
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Torsavan.Layout.Candidate;

internal sealed partial class FreeBuild
{
    /// Evens out the rows across runs: every run takes the tallest height of a row, and each
    /// gutter the most tracks and the biggest pads any run gives it.
    private void RingRows()
    {
        // Rr maps a (run, row) pair to a flat index, so each row's height is the maximum over all
        // runs. For example, heights 40 and 60 for row 2 in two runs both become 60.
        for (var r = 0; r < _rows; r++)
        {
            long tallest = 0;
            for (var run = 0; run < _runs; run++) tallest = Math.Max(tallest, _rowH[Rr(run, r)]);
            for (var run = 0; run < _runs; run++) _rowH[Rr(run, r)] = tallest;
        }
        // There are _rows + 1 gutters per run, one above each row plus one below the last, hence
        // the <=. Tracks and the two pad sides are maximised separately, so one gutter may end up
        // with values drawn from different runs.
        for (var g = 0; g <= _rows; g++)
        {
            var tracks = 0;
            long lo = 0, hi = 0;
            for (var run = 0; run < _runs; run++)
            {
                tracks = Math.Max(tracks, _th[Hg(run, g)]);
                lo = Math.Max(lo, _padHi[0, Hg(run, g)]);
                hi = Math.Max(hi, _padHi[1, Hg(run, g)]);
            }
            for (var run = 0; run < _runs; run++)
            {
                _th[Hg(run, g)] = tracks;
                _padHi[0, Hg(run, g)] = lo;
                _padHi[1, Hg(run, g)] = hi;
            }
        }
    }

    /// Whether no other node of the run stands beyond this one at the run's end (or start).
    private bool RingOnFlowEdge(int v, bool end)
    {
        var way = _way[_run[v]];
        // Searching towards the start simply reverses the run's sign.
        var sign = end ? way.Sign : -way.Sign;
        var at = way.Vertical ? _row[v] : _col[v];
        for (var u = 0; u < _n; u++)
            if (u != v && _run[u] == _run[v] && ((way.Vertical ? _row[u] : _col[u]) - at) * sign > 0) return false;
        return true;
    }

    /// <summary>
    /// Checks a proposed cell against the passed row and column arrays rather than the fields, so
    /// callers can test tentative placements.
    /// </summary>
    private bool RingCellFree(int v, int r, int c, int[] row, int[] col)
    {
        // A hi value of -1 marks that no node has been seen, since real indices are never
        // negative.
        int rowLo = int.MaxValue, rowHi = -1, colLo = int.MaxValue, colHi = -1, allLo = int.MaxValue, allHi = -1;
        for (var u = 0; u < _n; u++)
        {
            if (u == v) continue;
            // Only an exact row-and-column match counts as occupied; the spans of other nodes are
            // not looked at.
            if (row[u] == r && col[u] == c) return false;
            allLo = Math.Min(allLo, col[u]);
            allHi = Math.Max(allHi, col[u]);
            if (_run[u] == _run[v])
            {
                rowLo = Math.Min(rowLo, row[u]);
                rowHi = Math.Max(rowHi, row[u]);
                colLo = Math.Min(colLo, col[u]);
                colHi = Math.Max(colHi, col[u]);
            }
        }
        // When the run's way has Count 1 and v has no other run members, v may take any row except
        // the first and last, strictly between the outermost columns of all other nodes.
        if (_way[_run[v]].Count == 1 && rowHi < 0) return r >= 1 && r <= _rows - 2 && c > allLo && c < allHi;
        // Otherwise the cell must lie inside the inclusive bounding box of the other members of
        // v's run.
        return r >= rowLo && r <= rowHi && c >= colLo && c <= colHi;
    }

    private bool RingCanShift(int v, int c, int[] col)
    {
        // Staying in the same column is not a shift.
        if (c == col[v]) return false;
        int runLo = int.MaxValue, runHi = -1, allLo = int.MaxValue, allHi = -1;
        int lo = Math.Min(c, col[v]), hi = Math.Max(c, col[v]);
        for (var u = 0; u < _n; u++)
        {
            if (u == v) continue;
            // Rows come from the _row field but columns from the passed array. Any other node in
            // v's row whose column lies in the inclusive span between the old and new column
            // blocks the move.
            if (_row[u] == _row[v] && col[u] >= lo && col[u] <= hi) return false;
            allLo = Math.Min(allLo, col[u]);
            allHi = Math.Max(allHi, col[u]);
            if (_run[u] == _run[v])
            {
                runLo = Math.Min(runLo, col[u]);
                runHi = Math.Max(runHi, col[u]);
            }
        }
        // A node alone in its run must land strictly inside the column range of all other nodes:
        // with others spanning columns 1 to 5, only columns 2 to 4 pass.
        if (runHi < 0) return c > allLo && c < allHi;
        return c >= runLo && c <= runHi;
    }

    /// <summary>
    /// Yields null both when there is no reference and when it is stale.
    /// </summary>
    private Layout.Scoring.ReferenceGeometry Reference
        => _a.Reference is { Stale: false } r ? r : null;

    /// <summary>
    /// Returns null without a fresh reference or with fewer than two reference-placed nodes.
    /// Otherwise it returns whether the best candidate fits, its score, and its rank level and
    /// pass.
    /// </summary>
    internal (bool, long, int, int)? SeedFold()
    {
        var r = Reference;
        if (r is null) return null;
        // The low bit of _variant chooses mirroring and values of 2 and up choose across. _sweep
        // switches on rip-up, labels-after and repair at rising thresholds.
        _mirror = _variant % 2 == 1;
        _across = _variant >= 2;
        _flip = Flips(false);
        _ripUp = _sweep >= 2;
        _labelsAfter = _sweep >= 3;
        _repair = _sweep == 4;
        _newspaper = _rules.SameDirectionPass;
        Read();
        Rank();
        ForkRanks();
        if (SideSplits) SideRows();
        var order = Order();
        if (SideSplits) SideOrder(order);
        SidewaysTailOrder(order);
        // With side splits every rank is a starting level; otherwise the start comes from Deepest.
        var cut = SideSplits ? _ranks : Deepest(order);
        var at = ReferencePlaces(r);
        var placed = 0;
        foreach (var p in at) if (p is not null) placed++;
        if (placed < 2) return null;
        (bool nofold, long score, int rank, int pass)? best = null;
        // Levels are tried from cut down to 1, and each level runs every pass that Passes allows.
        for (var l = cut; l >= 1; l--)
            for (var s = 0; s < Passes(l); s++)
            {
                var el = Prepare(s, l, order);
                if (el is null) continue;
                // Cut may change _runH, so it is saved and put back when the candidate is skipped
                // by the same-ways or newspaper rule.
                var runH = _runH;
                Cut(el, l);
                if ((_wayVote && _sameWays) || (_newspaper && !SeveralRuns)) { _runH = runH; continue; }
                // A non-null HeldFold drops the candidate without scoring it.
                if (HeldFold() is not null) continue;
                // The score uses only column and row order, so it is taken before any coordinates
                // exist.
                var score = SeedScore(at);
                InitialGutters();
                // The pads are rebuilt at _arrive for every candidate, so no pad from an earlier
                // candidate carries over into Coordinates.
                _padLo = new long[2, _cols + 1];
                _padHi = new long[2, _runs * (_rows + 1)];
                for (var i = 0; i <= _cols; i++) _padLo[0, i] = _padLo[1, i] = _arrive;
                for (var i = 0; i < _runs * (_rows + 1); i++) _padHi[0, i] = _padHi[1, i] = _arrive;
                Coordinates();
                var ok = Fits();
                // A fitting candidate beats a non-fitting one, and among equal fit the lower score
                // wins. Ties keep the earlier candidate, meaning the higher level and then the
                // lower pass. The tuple field named nofold holds the fit result.
                if (best is null || (ok && !best.Value.nofold) || (ok == best.Value.nofold && score < best.Value.score))
                    best = (ok, score, l, s);
            }
        return best;
    }

    /// <summary>
    /// Converts a dyadic number to double: mantissa 3 with exponent -1 gives 1.5.
    /// </summary>
    private static double Point(Dyadic d) => (double)d.Mantissa * Math.Pow(2, d.Exponent);

    /// How many of the reference's routes the drawn layout does not follow point for point.
    internal static int RoutesOff(Layout.Scoring.ReferenceGeometry reference, MaterializedDrawing drawing)
    {
        // Drawn routes are keyed by id, and a later route with the same id replaces an earlier
        // one.
        var made = new Dictionary<string, DrawnRoute32>(StringComparer.Ordinal);
        foreach (var r in drawing.Routes) made[r.Id.Value] = r;
        var n = 0;
        foreach (var e in reference.Routes)
        {
            // A missing route or one with a different point count counts as off.
            if (!made.TryGetValue(e.Id.Value, out var route) || route.Points.Length != e.Points.Length)
            {
                n++;
                continue;
            }
            // A point is off when its Manhattan distance from the reference exceeds 0.5. The break
            // counts each route at most once. Reference (10, 20) against drawn (10.3, 20.3) gives
            // 0.6, so that route is off.
            for (var i = 0; i < e.Points.Length; i++)
                if (Math.Abs(Point(e.Points[i].Item1) - route.Points[i].Item1)
                    + Math.Abs(Point(e.Points[i].Item2) - route.Points[i].Item2) > 0.5)
                    { n++; break; }
        }
        return n;
    }

    /// How far the scored layout's boxes stand from the ones the standard's own way reads with,
    /// by their centres alone.
    internal static double Displacement(Layout.Scoring.ReferenceGeometry reference, MaterializedDrawing drawing)
    {
        var at = new Dictionary<string, (double, double)>(StringComparer.Ordinal);
        // Box centres of the drawn nodes.
        foreach (var d in drawing.Nodes) at[d.Id.Value] = (d.Box.X + d.Box.Width / 2d, d.Box.Y + d.Box.Height / 2d);
        var total = 0.0;
        // Reference nodes missing from the drawing add nothing. The others add the Manhattan
        // distance between the two centres: a reference centre at (50, 50) and a drawn one at (53,
        // 46) add 7.
        foreach (var e in reference.Nodes)
            if (at.TryGetValue(e.Id.Value, out var p))
                total += Math.Abs(Point(e.Box.X) + Point(e.Box.Width) / 2 - p.Item1) + Math.Abs(Point(e.Box.Y) + Point(e.Box.Height) / 2 - p.Item2);
        return total;
    }

    /// How many node pairs a candidate layout orders otherwise than the reference does: by
    /// column, and within a run by row.
    private long SeedScore((double X, double Y)?[] at)
    {
        long score = 0;
        for (var i = 0; i < _n; i++)
        {
            // Nodes the reference does not place are left out of every pair.
            if (at[i] is not (var ix, var iy)) continue;
            // Each unordered pair is visited once, and it can add up to 2, once for columns and
            // once for rows.
            for (var j = i + 1; j < _n; j++)
            {
                _b.Step();
                if (at[j] is not (var jx, var jy)) continue;
                // Level counts reference gaps under 1 as equal, so columns 2 and 4 against
                // reference x values 100 and 100.5 give -1 versus 0, and the score rises by one.
                if (Math.Sign(_col[i] - _col[j]) != Level(ix - jx)) score++;
                if (_run[i] == _run[j] && Math.Sign(_row[i] - _row[j]) != Level(iy - jy)) score++;
            }
        }
        return score;
    }

    /// <summary>
    /// Folds differences within one unit to zero: 0.7 gives 0, while -3 gives -1.
    /// </summary>
    private static int Level(double d) => Math.Abs(d) < 1 ? 0 : Math.Sign(d);

    /// Walks nodes one at a time towards the row of their run whose nodes the standard's own
    /// picture places at the same height.
    private void SeedMoves()
    {
        var r = Reference;
        if (r is null) return;
        var at = ReferencePlaces(r);
        var sensitive = new HashSet<int>();
        // Endpoints of fork or bank edges and targets of direct side edges are marked sensitive
        // and never moved.
        for (var t = 0; t < _m; t++) { _b.Step(); if (_forkOf[t] >= 0|| _bankOf[t] >= 0) { sensitive.Add(_from[t]); sensitive.Add(_to[t]); } if (Direct(t)) sensitive.Add(_to[t]); }
        for (var v = 0; v < _n; v++)
        {
            // Only single-column, non-sensitive nodes with a reference place are candidates to
            // move.
            if (at[v] is not (var ox, var oy) || sensitive.Contains(v) || Span(v) > 1) continue;
            var tally = new Dictionary<int, (double Y, int N)>();
            // For each row of v's run, this sums the reference Y values of the other placed nodes
            // and counts them, so the row's mean reference height can be taken.
            for (var u = 0; u < _n; u++) { _b.Step(); if (u == v || _run[u] != _run[v] || at[u] is not (var _, var uy)) continue; tally[_row[u]] = ((tally.TryGetValue(_row[u], out var p) ? p.Y : 0) + uy, (tally.TryGetValue(_row[u], out p) ? p.N : 0) + 1); }
            // A node whose current row already matches its height within one unit stays put.
            if (tally.TryGetValue(_row[v], out var own) && Level(own.Y / own.N - oy) == 0) continue;
            var row = -1;
            // Rows are tried in IntOrder's order, and the first row whose mean height matches is
            // taken.
            foreach (var u in tally.Select(t => t.Key).Order(IntOrder))
                if (Level(tally[u].Y / tally[u].N - oy) == 0) { row = u; break; }
            if (row < 0 || !SeedMoveAdmitted(v, row) || StraightToRow(v, row, at, r)) continue;
            var taken = -1;
            // The last run mate in the target row whose column span covers v's column ends up as
            // the node v collides with.
            for (var u = 0; u < _n; u++) { _b.Step(); if (u != v && _run[u] == _run[v] && _row[u] == row && _col[u] <= _col[v] && _col[u] + Span(u) - 1 >= _col[v]) taken = u; }
            _row[v] = row;
            // v goes before the occupant when its reference x is smaller; otherwise it goes after
            // the occupant.
            if (taken >= 0) SeedColumn(v, taken, at[taken] is (var tx, _) && ox < tx);
        }
    }

    /// Whether a way between this node and one in the target row at the same reference height
    /// is drawn in the reference as a straight two-point route.
    private bool StraightToRow(int v, int row, (double X, double Y)?[] at, Layout.Scoring.ReferenceGeometry reference)
    {
        // Without a reference place for v, no way can count as straight.
        if (at[v] is not (_, var oy)) return false;
        HashSet<string> vertical = null;
        for (var t = 0; t < _m; t++)
        {
            _b.Step();
            var u = _from[t] == v ? _to[t] : _to[t] == v ? _from[t] : -1;
            if (u < 0 || _run[u] != _run[v] || _row[u] != row || at[u] is not (_, var uy)) continue;
            if (Level(uy - oy) != 0) continue;
            // The set of two-point routes whose ends agree in Along within one unit is built once,
            // on the first edge that qualifies.
            if (vertical is null)
            {
                vertical = new HashSet<string>(StringComparer.Ordinal);
                foreach (var e in reference.Routes) { _b.Step(); if (e.Points.Length == 2 && Level(Along(e.Points[0]) - Along(e.Points[1])) == 0) vertical.Add(e.Id.Value); }
            }
            // Edge index t matches _req.Edges[t], so the edge's id is looked up in the reference's
            // route set.
            if (vertical.Contains(_req.Edges[t].Id.Value)) return true;
        }
        return false;
    }

    /// Whether carrying a node across to a different row of its run would turn a forward way
    /// within the run against the run's own direction.
    private bool SeedMoveAdmitted(int v, int row)
    {
        var sign = _way[_run[v]].Sign;
        for (var t = 0; t < _m; t++)
        {
            _b.Step();
            // Return edges are ignored, and so are edges not touching v.
            if (_ret[t] || (_from[t] != v && _to[t] != v)) continue;
            var other = _from[t] == v ? _to[t] : _from[t];
            if (other == v || _run[other] != _run[v]) continue;
            // This is the target row minus the source row once v is taken to sit in the new row.
            // With sign 1, v as target, the other end in row 4 and a move to row 2, the result is
            // -2, so the move is refused.
            var expected = (_to[t] == v ? row : _row[other]) - (_from[t] == v ? row : _row[other]);
            if (expected * sign < 0) return false;
        }
        return true;
    }

    /// A node moved into a row another node already holds is given a column of its own,
    /// shifting everything at or after the cell it takes over along one.
    private void SeedColumn(int v, int taken, bool before)
    {
        // Before means the taken node's own column; after means the first column past its span.
        var cut = before ? _col[taken] : _col[taken] + Span(taken);
        // Every other node at or past the cut moves right by one, which includes the taken node
        // when v goes before it.
        for (var u = 0; u < _n; u++) { _b.Step(); if (u != v && _col[u] >= cut) _col[u]++; }
        // A label lane boundary at or after the cut moves past the insert.
        if (_lanes > 0) for (var i = 0; i < _lanes; i++) if (_laneLo[i] >= cut) _laneLo[i]++;
        _cols++;
        _col[v] = cut;
        CloseColumns();
    }

    public bool SideSplits { get; init; }
    /// <summary>
    /// Side splitting is offered only when the rules allow it, it is not already on, neither ring
    /// nor across is set, and forks exist.
    /// </summary>
    public bool SideSplittable => _rules.SideSplits && !SideSplits && !_ring && !_across && _forks.Count > 0;
    private bool Direct(int e) => _sideDirect.Length > 0 && _sideDirect[e];
    /// <summary>
    /// An empty _span array means every node covers one column.
    /// </summary>
    private int Span(int v) => _span.Length == 0 ? 1 : _span[v];
    /// The first gutter right of the columns a node covers.
    private int RightGutter(int v) => Math.Min(_col[v] + Span(v), _cols);
    private List<int> SideFork(List<int> fork)
    {
        // The array is reallocated only when its size does not match the edge count, so existing
        // marks survive.
        if (_sideDirect.Length != _m) _sideDirect = new bool[_m];
        _sideDirect[fork[0]] = true;
        // Only the fork's first arm is marked direct, and the remaining arms are returned.
        return fork.GetRange(1, fork.Count - 1);
    }
    private List<int> ForwardOut(int v) { var list = new List<int>(); for (var t = 0; t < _m; t++) if (_from[t] == v && !_ret[t]) list.Add(t); return list; }
    private int ForwardIn(int v) { var n = 0; for (var t = 0; t < _m; t++) if (_to[t] == v && !_ret[t]) n++; return n; }
    /// <summary>
    /// Matches one chain: head, then a single forward edge to first, then a single forward edge to
    /// a decision with one forward input and exactly two forward outputs, of which exactly one
    /// continues. Any mismatch returns with all spans set to one.
    /// </summary>
    private void SideRows()
    {
        _span = new int[_n];
        Array.Fill(_span, 1);
        int head = -1;
        // With several direct edges, the last one decides the head.
        for (var p = 0; p < _m; p++) if (Direct(p)) head = _to[p];
        var t0 = head < 0 ? null : ForwardOut(head);
        if (t0 is null || t0.Count != 1) return;
        var lead = t0[0];
        var first = _to[lead];
        var t1 = ForwardOut(first);
        if (t1 is null || t1.Count != 1) return;
        var link = t1[0]; var decision = _to[link];
        if (_kind[decision] != ShapeKind.Decision || ForwardIn(decision) != 1) return;
        var t2 = ForwardOut(decision);
        if (t2 is null || t2.Count != 2) return;
        var split = t2[0]; var bare = t2[1];
        var split0 = ForwardOut(_to[split]).Count > 0; var bare0 = ForwardOut(_to[bare]).Count > 0;
        // If both branches continue or neither does, the shape is not recognised.
        if (split0 == bare0) return;
        var row = split0 ? split : bare;
        var target = _to[split0 ? bare : split];
        var members = new List<int> { first, decision };
        var u = _to[row];
        // Walks the continuing branch. Each node needs exactly one forward input and must not
        // repeat or be the other branch's target. The walk ends at a node with no forward outputs
        // and aborts on any branching.
        for (;;)
        {
            _b.Step();
            if (ForwardIn(u) != 1 || members.Contains(u) || u == target) return;
            members.Add(u);
            var next = ForwardOut(u);
            if (next.Count == 0) break;
            if (next.Count != 1) return;
            u = _to[next[0]];
        }
        if (ForwardIn(target) != 1) return;
        var rank = _rank[first];
        // Every node ranked at or after first must be a member or the target; otherwise nothing is
        // changed.
        for (var t = 0; t < _n; t++) if (_rank[t] >= rank && !members.Contains(t) && t != target) return;
        // Members share first's rank, and the target goes one rank below, which makes the rank
        // count rank + 2.
        foreach (var v in members) _rank[v] = rank;
        _rank[target] = rank + 1;
        _ranks = rank + 2;
        _sideRow = members; _sideBelow = target;
        long narrowest = long.MaxValue;
        var count = 0;
        foreach (var (_, arms) in _forks) foreach (var t in arms) { narrowest = Math.Min(narrowest, _w[_to[t]]); count++; }
        // Spans grow until the arms' total count is reached or the spanned width covers the node.
        // With narrowest 100, _clear 10 and width 250: span 1 gives 100, span 2 gives 220 and span
        // 3 gives 340, so the span stops at 3.
        foreach (var v in members) if (v != first) while (_span[v] < count && _span[v] * narrowest + (_span[v] - 1) * 2 * _clear < _w[v]) _span[v]++;
        // The target copies the decision's span unless it is wider than the decision.
        _span[target] = _w[target] <= _w[decision] ? _span[decision] : 1;
    }
    private void SideOrder(List<int>[] order)
    {
        // Targets of direct edges are moved to the front of their rank.
        for (var t = 0; t < _m; t++) if (Direct(t)) { order[_rank[_to[t]]].Remove(_to[t]); order[_rank[_to[t]]].Insert(0, _to[t]); }
        if (_sideRow.Count > 0)
        {
            // The side row takes the chain's order, and the node below stands alone in its rank.
            order[_rank[_sideRow[0]]] = [.. _sideRow];
            order[_rank[_sideBelow]] = [_sideBelow];
        }
    }
    private int SideColumn(int v, int run, int[] local, int want, int least)
    {
        // _sideRow[1] is the decision, so the node below sits no further left than the decision.
        if (v == _sideBelow) return Math.Max(least, local[_sideRow[1]]);
        for (var t = 0; t < _m; t++)
            if (_to[t] == v && !_ret[t])
            {
                var u = _from[t];
                if (_run[u] == run && _rank[u] < _rank[v])
                {
                    // A same-run predecessor that a direct edge reaches passes its own column on,
                    // raised to least.
                    for (var s = 0; s < _m; s++)
                        if (Direct(s) && _to[s] == u) return Math.Max(least, local[u]);
                }
                // A labelled edge from a side-row node in the same rank pushes v one column past
                // that node's span.
                if (_lab[t] && _rank[u] == _rank[v] && _sideRow.Contains(u)) want = Math.Max(want, local[u] + Span(u) + 1);
                // A fork's arm target goes at least one column right of the fork node in the same
                // run.
                if (_forkOf[t] >= 0) { var tree = _forks[_forkOf[t]].Item1; if (_run[tree] == run && _rank[tree] < _rank[v]) want = Math.Max(want, local[tree] + 1); }
            }
        return want;
    }
    /// A span node whose columns, with the gutters between them, fall short of its own width
    /// grows the last column it covers until its width is met.
    private void SpanWidths()
    {
        for (var v = 0; v < _n; v++)
        {
            var col = _col[v];
            // The span is clipped at the grid's right edge.
            var last = Math.Min(Span(v), _cols - col);
            if (last <= 1) continue;
            long reached = 0;
            // Two columns of width 100 with a 2 * _clear gutter of 20 reach 220, so a node 250
            // wide adds 30 to the second column.
            for (var c = col; c < col + last; c++) reached += _colW[c] + (c > col ? (RowGutter(c) ? RowGap : 2 * _clear) : 0);
            if (reached < _w[v]) _colW[col + last - 1] += _w[v] - reached;
        }
    }
    /// A span node's own middle: across the columns it covers together, not under its first one.
    private long SpanCentre(int v)
    {
        var c0 = _col[v]; var c1 = Math.Min(c0 + Span(v), _cols) - 1;
        // The midpoint is rounded to a multiple of 1024 by integer division. Left 0, last column
        // left 2048 and width 3000 give 2524, which becomes 2048.
        return (_colLeft[c0] + _colLeft[c1] + _colW[c1]) / 2 / 1024 * 1024;
    }
    /// The side a trunk leaves the decision by: the side its first drop's target stands on.
    private Layout.Model.Frames.Side SideSite(int tree)
    {
        var (node, arms) = _forks[tree];
        // A first drop target in the same column as the node counts as Left.
        return _col[_to[arms[0]]] > _col[node] ? Layout.Model.Frames.Side.Right : Layout.Model.Frames.Side.Left;
    }
    private void SidePads(int v, List<int> members, int g)
    {
        long reach = _arrive;
        // Reach starts at _arrive and grows with the label height of each labelled member.
        foreach (var t in members) if (_lab[t]) reach = Math.Max(reach, 110592 + _lh[t] + TerminalZone - 19456);
        // The amount passed to Raise is the reach less half the node's height and less the
        // gutter's current lower pad.
        Raise(_padHi, 1, g, reach - _h[v] / 2 - _padHi[0, g]);
    }
    private string SideForkBuild(int t, int v, List<int> members)
    {
        // Distances are measured outward from the side the trunk leaves by, so for a left trunk
        // larger x means nearer.
        var after = _sFrom[members[0]] == Layout.Model.Frames.Side.Right ? 1L : -1;
        var y = _cy[v];
        var x = Port(v, _sFrom[members[0]]).Item1;
        // The trunk must run on an exact grid row at the decision's centre height.
        var yi = Array.BinarySearch(_ys, y);
        if (yi < 0) return "its trunk has no track";
        var drops = new List<(long Beyond, int T)>();
        foreach (var e in members)
        {
            var beyond = (_cx[_to[e]] - x) * after;
            // A target on the wrong side gives a negative distance and fails this test too.
            if (beyond < JunctionGap) return "the target of " + _req.Edges[e].Id.Value + " lies " + Pt(beyond) + " beyond the decision's side, nearer than 19";
            drops.Add((beyond, e));
        }
        // Drops are sorted outward, with the edge index breaking ties.
        drops.Sort((a, b) => a.Beyond != b.Beyond ? a.Beyond.CompareTo(b.Beyond) : a.T.CompareTo(b.T));
        for (var i = 1; i < drops.Count; i++)
            if (drops[i].Beyond - drops[i - 1].Beyond < JunctionGap) return "two drops lie nearer than 19";
        var order = new List<int>();
        foreach (var (_, e) in drops) order.Add(e);
        _forkOrder[t] = order;
        var gate = Gate(v, _sFrom[members[0]], -1);
        // A gate index encodes column * _ny + row, so this requires the gate to sit on the trunk's
        // row.
        if (gate < 0 || gate % _ny != yi) return "its trunk has no gate";
        var g0 = gate / _ny;
        var cells = new List<int>();
        var steps = new List<(int I, int J)>();
        // Each call here keeps one index fixed and steps cell by cell. It records every cell and
        // each undirected step once, keyed by its smaller cell.
        void Walk(int i0, int j0, int i1, int j1)
        {
            int si = Math.Sign(i1 - i0), sj = Math.Sign(j1 - j0);
            int i = i0, j = j0;
            if (!cells.Contains(V(i, j))) cells.Add(V(i, j));
            while (i != i1 || j != j1)
            {
                var step = V(i, j);
                i += si; j += sj;
                var far = V(i, j);
                var key = (Math.Min(step, far), Math.Max(step, far));
                if (!steps.Contains(key)) steps.Add(key);
                if (!cells.Contains(far)) cells.Add(far);
            }
        }
        foreach (var e in members)
        {
            var u = _to[e];
            var i1 = Array.BinarySearch(_xs, _cx[u]);
            var j1 = Gate(u, Layout.Model.Frames.Side.Top, e);
            // The drop's top gate must sit in the target's column and at a greater row index than
            // the trunk.
            if (i1 < 0 || j1 < 0 || j1 / _ny != i1 || j1 % _ny <= yi) return "the drop into " + _id[u].Value + " has no track";
            // Each drop is laid along the trunk to the target's column and then down to its gate,
            // so steps shared by several drops are kept once.
            Walk(g0, yi, i1, yi);
            Walk(i1, yi, i1, j1 % _ny);
            _forkPath[e] = Merge([Port(v, _sFrom[members[0]]), new(_cx[u], y), Port(u, Layout.Model.Frames.Side.Top)]);
        }
        // Grid cells are claimed only at the end, after every check has passed.
        foreach (var at in cells)
            if (_blocked[at] || _owner[at] >= 0) return "a point of it at (" + Pt(_xs[at / _ny]) + ", " + Pt(_ys[at % _ny]) + ") is taken";
        // A step within one row index uses the horizontal free flags, and any other step uses the
        // vertical ones, both indexed by the lower cell.
        foreach (var (i, j) in steps)
            if (!(i % _ny == j % _ny ? _hFree[i] : _vFree[i])) return "a stretch of it at (" + Pt(_xs[i / _ny]) + ", " + Pt(_ys[i % _ny]) + ") is closed";
        var labelled = new List<(int T, (long, long, long, long) Box)>();
        for (var i = 0; i < drops.Count; i++)
        {
            var tt = drops[i].T;
            if (!_lab[tt]) continue;
            // Every drop except the outermost carries its label on the drop itself.
            if (i + 1 < drops.Count)
            {
                if (DropLabel(tt, y) is not { } b) return "the drop of " + _req.Edges[tt].Id.Value + " holds no label";
                labelled.Add((tt, b));
                continue;
            }
            var left = i > 0 ? _cx[_to[drops[i - 1].T]] : x;
            var tp = _cx[_to[tt]];
            var gap = Math.Abs(tp - left);
            // The outermost label sits on the trunk midway between the previous drop, or the port,
            // and its target. The sum must be even so the middle is whole. With left 0, target 400
            // and a label 100 wide, the slack is 150, which must reach LabelToJunction.
            if ((left + tp) % 2 != 0 || gap / 2 - _lw[tt] / 2 < LabelToJunction) return "the trunk of " + _req.Edges[tt].Id.Value + " holds no label";
            var at = (left + tp) / 2;
            labelled.Add((tt, (at - _lw[tt] / 2, y - _lh[tt] / 2, at + _lw[tt] / 2, y + _lh[tt] / 2)));
        }
        // Every label is checked before any is stored or reserved.
        foreach (var (tt, box) in labelled)
            if (!LabelFitsAlone(tt, box)) return "the label of " + _req.Edges[tt].Id.Value + " finds no room";
            else _labelBox[tt] = box;
        // Claimed cells are owned by the first member and get gate -2. A null return means the
        // fork was built; any string is the reason it was not.
        foreach (var at in cells) { _owner[at] = members[0]; _gate[at] = -2; }
        foreach (var (i, j) in steps) Occupy(i, j);
        foreach (var (_, box) in labelled) Reserve(box);
        return null;
    }
}
