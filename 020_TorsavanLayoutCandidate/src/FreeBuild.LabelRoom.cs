using System;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Candidate;

internal sealed partial class FreeBuild
{
    /// <summary>Grows the row gutter that a label-bearing edge's longest in-lane run crosses, so its label holds.</summary>
    private bool? AcrossLabelGrows(int e, List<(long X, long Y)> p)
    {
        var v = _from[e]; var l = _laneOf[v]; var r = _run[v];

        // The run holding the label is the longest horizontal one reaching between the lane's strips.
        var worth = 0L; long y = 0;
        for (var i = 0; i + 1 < p.Count; i++)
            if (p[i].Y == p[i + 1].Y && Math.Min(p[i].X, p[i + 1].X) < _border[l + 1] && Math.Max(p[i].X, p[i + 1].X) > _border[l]
                && Math.Abs(p[i + 1].X - p[i].X) > worth)
            { var len = Math.Abs(p[i + 1].X - p[i].X); y = p[i].Y; worth = len; }

        // Vertical bends inside the lane as long as that run leave nothing to grow.
        var bent = 0L;
        for (var i = 0; i + 1 < p.Count; i++)
            if (p[i].X == p[i + 1].X && p[i].X > _border[l] && p[i].X < _border[l + 1]) bent = Math.Max(bent, Math.Abs(p[i + 1].Y - p[i].Y));
        // A vertical stretch at least as long as the label run already gives the label room. With
        // no run reaching between the strips, nothing grows.
        if (worth == 0 || bent >= worth) return null;
        for (var k = 1; k < _rows; k++)
        {
            var above = _rowTop[Rr(r, k - 1)] + _rowH[Rr(r, k - 1)];
            var below = _rowTop[Rr(r, k)];
            // The label's y must lie between the upper row's bottom and the next row's top. The
            // first gutter that fits wins.
            if (y < Math.Min(above, below) || y > Math.Max(above, below)) continue;
            var height = _dE + _lh[e] / 2;
            var grew = false;
            if (_padHi[0, Hg(r, k)] < height) { _padHi[0, Hg(r, k)] = height; grew = true; }
            if (_padHi[1, Hg(r, k)] < height) { _padHi[1, Hg(r, k)] = height; grew = true; }
            // A null return means nothing changed, so the caller can stop. True is returned only
            // when a pad actually rose.
            if (!grew) return null;
            return true;
        }
        return null;
    }

    /// <summary>Moves an edge ahead of any edge whose lane span holds its target lane strictly inside, until nothing moves.</summary>
    private void EnteringFirst(List<int> order)
    {
        for (var i = 0; i < order.Count; i++)
        {
            var moved = false;
            // One move per pass, then the scan starts over. The outer loop bounds this to
            // order.Count passes, even if the moves never settle.
            for (var j = 0; j < order.Count && !moved; j++)
                for (var k = j + 1; k < order.Count; k++)
                {
                    var d = order[j]; var e = order[k];
                    // e's target lane lies strictly inside d's lane span, and e changes lane.
                    var runLo = Math.Min(_laneOf[_from[d]], _laneOf[_to[d]]); var runHi = Math.Max(_laneOf[_from[d]], _laneOf[_to[d]]);
                    var crossed = _laneOf[_to[e]];
                    // Edges that stay in one lane, or that land on an edge of d's span, keep their
                    // place.
                    if (_laneOf[_from[e]] == crossed || crossed <= runLo || crossed >= runHi) continue;
                    order.RemoveAt(k); order.Insert(j, e); moved = true;
                    break;
                }
            if (!moved) return;
        }
    }

    /// <summary>Lanes flow with the nodes only where the primitive lets their band tile the corridor.</summary>
    private bool WithFlowLanes => _rules.StackedLanes && _rules.LanesWithFlow;

    /// <summary>Takes the parted joins' edges out of their joins, then holds the wide joins.</summary>
    private void PartJoins()
    {
        for (var j = 0; j < _joins.Count; j++)
            if (_joinParted[j])
                foreach (var e in _joins[j].Item2) _joinOf[e] = -1;
        // Wide joins are held only after the parted edges have left their joins.
        WideJoinsHold();
    }

    /// <summary>Puts the parted joins' edges back into their joins and clears the parting.</summary>
    private void PartedJoinsBack()
    {
        for (var j = 0; j < _joinParted.Length; j++)
            if (_joinParted[j])
            { _joinParted[j] = false; foreach (var e in _joins[j].Item2) _joinOf[e] = j; }
    }

    private int PartedJoins()
    {
        var n = 0;
        foreach (var p in _joinParted) if (p) n++;
        return n;
    }

    /// <summary>A sink whose only edge comes from the lane beside it, one row on, drops onto its source's row when that stretch of the row is clear.</summary>
    private void EndsBeside()
    {
        // Without lanes there is no lane beside a sink to drop from.
        if (_lanes == 0) return;
        for (var e = 0; e < _n; e++)
        {
            _b.Step();
            var edge = -1;
            var touches = 0;
            // A node with an edge leaving it is no sink and stays.
            for (var i = 0; i < _m; i++)
                if (_from[i] == e) { touches = -1; break; }
                else if (_to[i] == e) { edge = i; touches++; }
            // Returns, fork members, direct edges and edges with authored ends keep their rows.
            if (touches != 1 || _ret[edge] || _forkOf[edge] >= 0 || Direct(edge) || _authFrom[edge] is not null || _authTo[edge] is not null) continue;
            var from = _from[edge];
            var run = _run[e];
            // The sink must be one row further along its run's direction, and in an adjacent lane.
            if (_run[from] != run || Math.Abs(LaneOf(from) - LaneOf(e)) != 1 || _row[e] != _row[from] + _way[run].Sign) continue;
            var lo = Math.Min(_col[from], _col[e]); var hi = Math.Max(_col[from], _col[e]);
            var clear = true;
            for (var n = 0; n < _n && clear; n++)
                if (n != from && n != e && _run[n] == run && _row[n] == _row[from] && _col[n] + Span(n) - 1 >= lo && _col[n] <= hi) clear = false;
            if (clear) _row[e] = _row[from];
        }
    }

    /// <summary>Moves each fan-out fork and its targets to the end of their ranks' orders.</summary>
    private void FanOutOrder(List<int>[] order)
    {
        if (!_rules.FanOut) return;
        foreach (var (v, edges) in _forks)
        {
            _b.Step();
            if (!FanOutTree(v)) continue;
            var spine = order[_rank[v]];
            // The fork goes to the end only if it is present in its rank. Remove failing leaves
            // the order untouched.
            if (spine.Remove(v)) spine.Add(v);
            foreach (var e in edges)
            {
                _b.Step();
                var lane = order[_rank[_to[e]]];
                if (lane.Remove(_to[e])) lane.Add(_to[e]);
            }
        }
    }

    /// <summary>Whether a fork draws as a tree over its targets.</summary>
    private bool FanOutTree(int v) => _rules.FanOut && _kind[v] != ShapeKind.Decision;

    /// <summary>The fork's edges on <paramref name="v"/>, when more than four ends leave it and the fork holds at least four edges.</summary>
    private List<int>? FanOut(int v, int ends)
    {
        // Decisions never fan out. The fork needs at least four edges and more than four ends.
        if (_kind[v] == ShapeKind.Decision || ends <= 4 || Fork(v) is not { Count: >= 4 } edges) return null;
        return edges;
    }

    /// <summary>Whether the walk folds back — some turns go back, or a forward edge within a backward run changes rank.</summary>
    private bool FoldTurnsBack(int turnsBack) => !_ring && !_across && _lanes <= 0 && _runs >= 2 && (turnsBack > 0
        || Enumerable.Range(0, _m).Any(e => !_ret[e] && _run[_from[e]] == _run[_to[e]] && _way[_run[_from[e]]].Sign < 0 && _rank[_from[e]] != _rank[_to[e]]));

    private bool LabelRoomGrowth(int e)
    {
        // A label that does not fit its run grows the gutter needing the fewest pitches, as long as that gutter stays within eight.
        if (!_lab[e] || _labelBox[e] is not null) return false;
        var p = _path[e];
        // _ringGrown.Add makes each edge grow at most once. Any later call for the same edge
        // returns false before it measures.
        if (p is null || p.Count < 2 || !_ringGrown.Add(e)) return false;
        (int[] Pad, int At, int Pitch)? best = null;
        for (var i = 0; i + 1 < p.Count; i++)
        {
            _b.Step();
            // This skips a segment whose gutter would pass eight pitches. Among the rest, the
            // smallest step wins, and on a tie the earliest segment is kept.
            if (LabelShortfall(e, p, i) is not (var pad, var at, var pitch) || pad[at] + pitch > 8) continue;
            if (best is null || pitch < best.Value.Pitch) best = (pad, at, pitch);
        }
        if (best is not (var padAt, var k, var step)) return false;
        // The returned array is the gutter array itself, so this writes straight into it.
        padAt[k] += step;
        return true;
    }

    private (int[], int, int)? LabelShortfall(int e, List<(long X, long Y)> p, int i)
    {
        var (x0, y0) = p[i]; var (x1, y1) = p[i + 1];
        var horizontal = y0 == y1;
        var run = horizontal ? _lw[e] : _lh[e];
        var half = (horizontal ? _lh[e] : _lw[e]) / 2;
        var lam = horizontal ? y0 : x0;
        var runLo = horizontal ? Math.Min(x0, x1) : Math.Min(y0, y1);
        var runHi = horizontal ? Math.Max(x0, x1) : Math.Max(y0, y1);
        var l = LaneOf(_from[e]);
        // With lanes, a horizontal run is clipped to its lane's strips less a margin, and a vertical run's label must fit between them.
        var pinLo = _lanes > 0 ? _border[l] + 19456 : long.MinValue;
        var pinHi = _lanes > 0 ? _border[l + 1] - 19456 : long.MaxValue;
        var clippedLo = false; var clippedHi = false;
        if (horizontal)
        {
            clippedLo = runLo < pinLo; clippedHi = runHi > pinHi;
            runLo = Math.Max(runLo, pinLo); runHi = Math.Min(runHi, pinHi);
            // A run clipped to nothing has no room inside its lane, so it asks for no gutter.
            if (runHi <= runLo) return null;
        }
        else if (lam - half < pinLo || lam + half > pinHi) return null;
        // Each end of the run takes a trim: none where clipped, the edge gap at the first point, the terminal zone at the last, a bend's room between.
        var last = p.Count - 1;
        // A clipped end already sits a margin inside the strip, so it takes no trim.
        long Trim(int point, bool clipped) => clipped ? 0 : point == 0 ? _dE : point == last ? TerminalZone : 19456;
        var from = horizontal ? x0 <= x1 : y0 <= y1;
        // The shortfall is the label's length along the run plus both end trims, minus the usable
        // run. The from flag makes the trims follow the run's direction, not just its low and high
        // ends.
        var shortfall = run + Trim(from ? i : i + 1, clippedLo) + Trim(from ? i + 1 : i, clippedHi) - (runHi - runLo);
        var nearLo = long.MaxValue; var nearHi = long.MaxValue;
        for (var n = 0; n < _n; n++)
        {
            var (alo, ahi) = horizontal ? (_x0[n], _x1[n]) : (_y0[n], _y1[n]);
            if (ahi <= runLo || alo >= runHi) continue;
            var (blo, bhi) = horizontal ? (_y0[n], _y1[n]) : (_x0[n], _x1[n]);
            if (bhi <= lam) nearLo = Math.Min(nearLo, lam - bhi);
            else if (blo >= lam) nearHi = Math.Min(nearHi, blo - lam);
        }
        // Both short-of-nothing or both short-of-the-node below need no gutter, and a run with neither needs none either.
        var below = Math.Max(0, half + _dE - nearLo) + Math.Max(0, half + _dE - nearHi);
        // Exactly one of the two needs must be positive. When both are short, or neither is, no
        // single gutter serves and the segment is skipped.
        if (shortfall > 0 == below > 0) return null;
        var at = shortfall > 0 ? (runLo + runHi) / 2 : lam;
        // A horizontal run short of its length needs a column gutter, and one crowded across needs
        // a row gutter. A vertical run is the reverse.
        var rows = horizontal == below > 0;
        var k = rows ? RowGutterAt(at, _run[_from[e]]) : ColumnGutterAt(at);
        if (k < 0) return null;
        var pitch = Math.Max(shortfall, below);
        // Shortfall and clearance are in layout units, so they are rounded up to whole pitches;
        // with a pitch of 10, a shortfall of 25 gives 3. The gutter array is picked by the same
        // horizontal-versus-below choice as the gutter index.
        return ((rows ? _th : _tv), k, (int)((pitch + Pitch - 1) / Pitch));
    }

    private int RowGutterAt(long y, int first)
    {
        for (var q = 0; q < _runs; q++)
        {
            // The search begins at the edge's own run and wraps through the others in order.
            var r = (first + q) % _runs;
            for (var k = 1; k < _rows; k++)
            {
                var above = _rowTop[Rr(r, k - 1)] + _rowH[Rr(r, k - 1)];
                var below = _rowTop[Rr(r, k)];
                // Both rows must be occupied, with a height above zero, for the gap between them
                // to count as a gutter.
                if (_rowH[Rr(r, k - 1)] > 0 && _rowH[Rr(r, k)] > 0 && y >= above && y <= below) return Hg(r, k);
            }
        }
        return -1;
    }

    private int ColumnGutterAt(long x)
    {
        for (var c = 1; c < _cols; c++)
            if (x >= _colLeft[c - 1] + _colW[c - 1] && x <= _colLeft[c]) return c;
        return -1;
    }

    /// <summary>Raises a column tree's reach so it clears the given depth below it, in pitches.</summary>
    private void Reaches(int g, long below) => _treeReach[g] = Math.Max(_treeReach[g], (int)(below / Pitch) + 1);

    /// <summary>Whether <paramref name="v"/>'s downgoing edges form a lane bus — all land one row down on its run, at least one in another lane.</summary>
    private bool LaneBusOf(int v, List<int> members)
    {
        if (!_rules.LaneBus || _lanes == 0 || _across || _ring || SideSplits) return false;
        var cross = false;
        foreach (var e in members)
        {
            _b.Step();
            var t = _to[e];
            // Every member must land exactly one row down in v's run. Any that do not cancel the
            // bus.
            if (_run[t] != _run[v] || _row[t] != _row[v] + 1) return false;
            if (_laneOf[t] != _laneOf[v]) cross = true;
        }
        return cross;
    }

    /// <summary>A bus row's clear gap: at least the junction gap, the two labels' mean height plus the label gap, and either half label plus a pitch.</summary>
    private static long BusRowGap(long ha, long hb) => Math.Max(JunctionGap, Math.Max((ha + hb) / 2 + LabelGap, Math.Max(ha / 2 + Pitch, hb / 2 + Pitch)));
}
