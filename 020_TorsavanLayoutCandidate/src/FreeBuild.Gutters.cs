/*
 * Sizes the layout's gutters and turns grid positions into coordinates. Pads and track counts set
 * each gutter's clearance and number of tracks. Columns and the row stacking in Coordinates add
 * these gutter widths to column widths and row heights, giving positions relative to the layout
 * and its overall width and height. LaneSpare shares a pool's leftover width among the lanes and
 * reruns Columns. Centre then moves everything into the body frame and sets node, region and
 * lane-border boxes, which TrackX, BorderAt and LaneEndsClear read. EndCost and JoinSideCost score
 * which side of a node an end should use.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

internal sealed partial class FreeBuild
{
    // The label pads: each gutter's clearance on either side, raised where ends arrive or labels sit.
    private void Pads()
    {
        // Both arrays are indexed [side, gutter]. For vertical gutters, side 0 is the clearance
        // after the column on the left and side 1 the clearance before the column on the right,
        // matching GutterWidth's padAfter and padBefore. _padHi does the same for each run's
        // horizontal gutters, from the row above and the row below.
        _padLo = new long[2, _cols + 1];
        _padHi = new long[2, _runs * (_rows + 1)];
        for (int g = 0; g <= _cols; g++)
        {
            _padLo[0, g] = _clear;
            _padLo[1, g] = _clear;
        }
        for (int g = 0; g < _runs * (_rows + 1); g++)
        {
            _padHi[0, g] = _clear;
            _padHi[1, g] = _clear;
        }
        // An end's arrival side lifts the matching pad to _arrive, unrounded. Right and Left map
        // to the node's right or own-column gutter. Bottom maps to the gutter below its row, and
        // any other side to the gutter above.
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            int t = _to[e];
            switch (_sTo[e])
            {
                case Side.Right:
                    _padLo[0, RightGutter(t)] = System.Math.Max(_padLo[0, RightGutter(t)], _arrive);
                    break;
                case Side.Left:
                    _padLo[1, _col[t]] = System.Math.Max(_padLo[1, _col[t]], _arrive);
                    break;
                case Side.Bottom:
                    _padHi[0, Hg(_run[t], _row[t] + 1)] = System.Math.Max(_padHi[0, Hg(_run[t], _row[t] + 1)], _arrive);
                    break;
                default:
                    _padHi[1, Hg(_run[t], _row[t])] = System.Math.Max(_padHi[1, Hg(_run[t], _row[t])], _arrive);
                    break;
            }
            // A stacked side label needs half its width past _dE in the gutter on the source's
            // side. Any source side other than Right is taken as the left gutter.
            if (StackedSideLabel(e))
            {
                Raise(_padLo, _sFrom[e] == Side.Right ? 0 : 1,
                    _sFrom[e] == Side.Right ? RightGutter(_from[e]) : _col[_from[e]],
                    _dE + _lw[e] / 2);
            }
            // A pre-placed label needs its full width for left/right, or its height for
            // top/bottom, past _dE, plus a fixed 19456.
            if (PreLabelled(e))
            {
                int u = _from[e];
                switch (_sFrom[e])
                {
                    case Side.Right:
                        Raise(_padLo, 0, RightGutter(u), _dE + _lw[e] + 19456);
                        break;
                    case Side.Left:
                        Raise(_padLo, 1, _col[u], _dE + _lw[e] + 19456);
                        break;
                    case Side.Bottom:
                        Raise(_padHi, 0, Hg(_run[u], _row[u] + 1), _dE + _lh[e] + 19456);
                        break;
                    default:
                        Raise(_padHi, 1, Hg(_run[u], _row[u]), _dE + _lh[e] + 19456);
                        break;
                }
            }
        }
        // A fork's members leave through the gutter below its atom. Without side splits, the pad
        // above starts at _clear and the pad below at _arrive. A labelled member raises them to
        // half its label height past _dE, and to its full height plus TerminalZone.
        foreach (var (atom, members) in _forks)
        {
            _b.Step();
            int g = Hg(_run[atom], _row[atom] + 1);
            if (SideSplits)
            {
                SidePads(atom, members, g);
            }
            else
            {
                long above = _clear;
                long below = _arrive;
                foreach (int e in members)
                {
                    if (_lab[e])
                    {
                        above = System.Math.Max(above, _dE + _lh[e] / 2);
                        below = System.Math.Max(below, 110592 + _lh[e] + TerminalZone - 19456);
                    }
                }
                Raise(_padHi, 0, g, above);
                Raise(_padHi, 1, g, below);
            }
        }
        // A labelled bank member raises the upper-side pad of the gutter above the atom by its
        // label height plus LabelToJunction.
        foreach (var (atom, members) in _banks)
        {
            _b.Step();
            foreach (int e in members)
            {
                if (_lab[e])
                    Raise(_padHi, 0, Hg(_run[atom], _row[atom]), _dE + _lh[e] + LabelToJunction);
            }
        }
    }

    // Raises a pad to at least `need`, rounded up to whole units.
    private static void Raise(long[,] pads, int which, int g, long need)
    {
        // For a non-negative need this is a ceiling to a multiple of U: 2.3 units becomes 3. Pads
        // only grow, so the largest requirement wins whatever the call order.
        long rounded = (need + U - 1) / U * U;
        if (rounded > pads[which, g]) pads[which, g] = rounded;
    }

    // Where two different lines face each other across a gutter, the gutter gets a second track.
    private bool FacingTracks()
    {
        // Returns the first edge with an end on v at that side, or -1. Any later edges on that
        // side are never compared.
        int LineAt(int v, Side side)
        {
            for (int k = 0; k < _m; k++)
            {
                if (_from[k] == v && _sFrom[k] == side) return k;
                if (_to[k] == v && _sTo[k] == side) return k;
            }
            return -1;
        }

        bool widened = false;
        // If two nodes share a cell, the higher index wins.
        var at = new Dictionary<(int Run, int Row, int Col), int>();
        for (int v = 0; v < _n; v++)
            at[(_run[v], _row[v], _col[v])] = v;
        for (int v = 0; v < _n; v++)
        {
            _b.Step();
            // Only the node directly below in the same run and column counts. One edge running
            // straight between the two faces is a single line and needs no second track.
            if (at.TryGetValue((_run[v], _row[v] + 1, _col[v]), out int below))
            {
                int down = LineAt(v, Side.Bottom);
                int up = LineAt(below, Side.Top);
                if (down >= 0 && up >= 0 && down != up && _th[Hg(_run[v], _row[v] + 1)] < 2)
                {
                    _th[Hg(_run[v], _row[v] + 1)] = 2;
                    widened = true;
                }
            }
            // RightGutter(v) serves as a column index here, the column just past v's right gutter,
            // which finds v's right-hand neighbour.
            if (at.TryGetValue((_run[v], _row[v], RightGutter(v)), out int right))
            {
                int outward = LineAt(v, Side.Right);
                int inward = LineAt(right, Side.Left);
                if (outward >= 0 && inward >= 0 && outward != inward && _tv[RightGutter(v)] < 2)
                {
                    _tv[RightGutter(v)] = 2;
                    widened = true;
                }
            }
        }
        return widened;
    }

    // An end on the outer side of the outermost column or row opens that outer gutter.
    private void OuterTracks()
    {
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            // Both ends are checked, and an outer gutter is only raised to one track, so a wider
            // one keeps its count.
            foreach (var (v, side) in new[] { (_from[e], _sFrom[e]), (_to[e], _sTo[e]) })
            {
                if (side == Side.Left && _col[v] == 0)
                    _tv[0] = System.Math.Max(_tv[0], 1);
                if (side == Side.Right && _col[v] == _cols - 1)
                    _tv[_cols] = System.Math.Max(_tv[_cols], 1);
                if (side == Side.Top && _row[v] == 0)
                    _th[Hg(_run[v], 0)] = System.Math.Max(_th[Hg(_run[v], 0)], 1);
                if (side == Side.Bottom && _row[v] == _way[_run[v]].Rows - 1)
                {
                    int g = Hg(_run[v], _way[_run[v]].Rows);
                    _th[g] = System.Math.Max(_th[g], 1);
                }
            }
        }
    }

    private void InitialGutters()
    {
        // Fresh arrays hold zero tracks, so outer gutters stay closed until OuterTracks opens
        // them. Interior vertical gutters get one track, or two on a lane border unless thin
        // borders are ruled.
        _tv = new int[_cols + 1];
        _th = new int[_runs * (_rows + 1)];
        for (int g = 1; g < _cols; g++)
            _tv[g] = Border(g) && !_rules.ThinLaneBorders ? 2 : 1;
        for (int r = 0; r < _runs; r++)
        {
            for (int k = 1; k < _way[r].Rows; k++)
                _th[Hg(r, k)] = 1;
        }
    }

    // A gutter's width from its track count and pads; an outer gutter with no tracks takes none.
    private static long GutterWidth(int t, bool first, bool last, long padAfter, long padBefore)
    {
        // The open side of an outer gutter takes OuterEdge instead of a pad, and zero tracks give
        // zero width. For example, an interior gutter with t = 3 is padAfter + 2 Pitch +
        // padBefore, while t of 0 or 1 leaves just the two pads.
        if (first) return t != 0 ? OuterEdge + (t - 1) * Pitch + padBefore : 0;
        if (last) return t != 0 ? padAfter + (t - 1) * Pitch + OuterEdge : 0;
        return padAfter + (System.Math.Max(1, t) - 1) * Pitch + padBefore;
    }

    private void Coordinates()
    {
        _colW = new long[_cols];
        _rowH = new long[_runs * _rows];
        // Only single-column nodes set column widths; SpanWidths fits spanning nodes afterwards. A
        // row's height is its tallest node.
        for (int v = 0; v < _n; v++)
        {
            if (Span(v) == 1)
                _colW[_col[v]] = System.Math.Max(_colW[_col[v]], _w[v]);
            int r = Rr(_run[v], _row[v]);
            _rowH[r] = System.Math.Max(_rowH[r], _h[v]);
        }
        if (_span.Length != 0) SpanWidths();
        if (_ring) RingRows();
        // Extra reads these arrays, so they must exist before Columns. Being zero, they make the
        // first pass spare-free, and LaneSpare then fills them and reruns Columns.
        if (_lanes > 0)
        {
            _extraLo = new long[_lanes];
            _extraHi = new long[_lanes];
        }
        Columns();
        if (_lanes > 0) LaneSpare();
        _rowTop = new long[_runs * _rows];
        _runTop = new long[_runs];
        _runH = new long[_runs];
        _layoutH = 0;
        _common = false;
        _tuckOff = false;
        // A failed tucked layout marks the candidate unfit through _tuckOff. Under
        // WithoutCommonRows, _commonFits only records whether common rows would fit, never for
        // newspaper. In that case _common stays false and the runs are stacked separately.
        if (Tucked)
        {
            _common = CommonRows(true);
            _tuckOff = !_common;
        }
        else if (SharedRows())
        {
            if (_rules.WithoutCommonRows)
                _commonFits |= !_newspaper && CommonRows(false);
            else
                _common = CommonRows(true);
        }
        if (_common) return;
        for (int r = 0; r < _runs; r++)
        {
            int rows = _way[r].Rows;
            long y = 0;
            // Each run stacks from zero, so _rowTop stays run-relative until Centre. For example,
            // two rows give y = G0 + H0 + G1 + H1 + G2, and G0 and G2 are zero when those outer
            // gutters have no tracks.
            for (int k = 0; k <= rows; k++)
            {
                int g = Hg(r, k);
                y += GutterWidth(_th[g], k == 0, k == rows, _padHi[0, g], _padHi[1, g]);
                if (k < rows)
                {
                    _rowTop[Rr(r, k)] = y;
                    y += _rowH[Rr(r, k)];
                }
            }
            _runH[r] = y;
            _layoutH = System.Math.Max(_layoutH, y);
        }
    }

    private bool Fits() =>
        _layoutW <= _ix1 - _ix0 && _layoutH <= _iy1 - _iy0 && _laneFits && !_tuckOff;

    // Every node stays inside the lanes' node band (below a header at the start, above one at the end).
    private bool LaneEndsClear()
    {
        // This reads the node boxes, so Centre must run first. A header at the start lets nodes
        // reach the interior's top; otherwise they keep NodeLane inside the pool. The same applies
        // at the bottom for a header at the end.
        if (_lanes == 0) return true;
        long top = _header > 0 && !_headerAtEnd ? _iy0 : _poolY0 + NodeLane;
        long bottom = _header > 0 && _headerAtEnd ? _iy1 : _poolY1 - NodeLane;
        for (int v = 0; v < _n; v++)
        {
            if (_y0[v] < top || _y1[v] > bottom) return false;
        }
        return true;
    }

    private void Columns()
    {
        _colLeft = new long[_cols];
        long x = 0;
        for (int g = 0; g <= _cols; g++)
        {
            // A RowGutter takes the fixed RowGap whatever its tracks. Every gutter adds its lane
            // spare, and positions stay relative to the layout's left edge.
            x += (RowGutter(g) ? RowGap : GutterWidth(_tv[g], g == 0, g == _cols, _padLo[0, g], _padLo[1, g])) + Extra(g);
            if (g < _cols)
            {
                _colLeft[g] = x;
                x += _colW[g];
            }
        }
        _layoutW = x;
    }

    // The lanes' spare width that falls in gutter g.
    private long Extra(int g)
    {
        if (_lanes == 0) return 0;
        long extra = 0;
        if (g == 0) extra += _extraLo[0];
        if (g == _cols) extra += _extraHi[_lanes - 1];
        // A border gutter holds the left lane's high spare and the right lane's low spare.
        if (Border(g)) extra += _extraHi[_colLane[g - 1]] + _extraLo[_colLane[g]];
        return extra;
    }

    private long TrackX(int g, int t)
    {
        // Gutter 0 is measured from _ox, which Centre sets. It lies past the first lane's low
        // spare and OuterEdge, as in GutterWidth.
        if (g == 0)
            return _ox + (_lanes > 0 ? _extraLo[0] : 0) + OuterEdge + t * Pitch;
        long x = _colLeft[g - 1] + _colW[g - 1] + _padLo[0, g] + t * Pitch;
        // On a lane border, tracks from Split(g) onwards sit beyond both lanes' spare. With Split
        // 1, track 0 is at the base and track 1 at base + Pitch + the two spares.
        if (Border(g) && t >= Split(g))
            x += _extraHi[_colLane[g - 1]] + _extraLo[_colLane[g]];
        return x;
    }

    // Shares the pool's spare width among the lanes, after each lane's header has what it needs.
    private void LaneSpare()
    {
        long[] width = new long[_lanes];
        for (int l = 0; l < _lanes; l++)
        {
            // The spare arrays are still zero here, so the widths are spare-free. The outer lanes
            // reach NodeLane beyond the layout.
            long left = l == 0 ? -NodeLane : BorderAt(_laneLo[l]);
            long right = l == _lanes - 1 ? _layoutW + NodeLane : BorderAt(_laneHi[l] + 1);
            width[l] = right - left;
        }
        long spare = _poolX1 - _poolX0;
        long[] need = new long[_lanes];
        for (int l = 0; l < _lanes; l++)
        {
            // Each lane first gets what its header lacks. A negative remainder clears _laneFits
            // and leaves the spare at zero.
            need[l] = System.Math.Max(0, _headerMin[l] - width[l]);
            spare -= width[l] + need[l];
        }
        _laneFits = spare >= 0;
        if (!_laneFits) return;
        // Each lane's share is truncated to a multiple of 1024. The low side then takes half of
        // the lane's extra, rounded down to 1024, and the high side the rest. For example, 5000
        // gives 2048 and 2952.
        long share = spare / _lanes / 1024 * 1024;
        for (int l = 0; l < _lanes; l++)
        {
            long extra = need[l] + share;
            _extraLo[l] = extra / 2048 * 1024;
            _extraHi[l] = extra - _extraLo[l];
        }
        Columns();
    }

    /// <summary>
    /// Midway between tracks Split(g) - 1 and Split(g), after the left lane's high spare, so the
    /// right lane's low spare lies past the border. The result is absolute only after Centre shifts
    /// _colLeft.
    /// </summary>
    private long BorderAt(int g) =>
        _colLeft[g - 1] + _colW[g - 1] + _padLo[0, g] + (Split(g) - 1) * Pitch + Pitch / 2 + _extraHi[_colLane[g - 1]];

    // Centres the layout in the body frame and sets the node and region boxes.
    private void Centre()
    {
        // When the layout is wider than the interior, this offset falls left of _ix0. It is added
        // to _colLeft, so Centre must run once, on Columns' relative positions.
        long left = _ix0 + (_ix1 - _ix0 - _layoutW) / 2;
        for (int c = 0; c < _cols; c++)
            _colLeft[c] += left;
        for (int r = 0; r < _runs; r++)
        {
            // Each run is centred vertically unless rows are levelled per lane.
            _runTop[r] = _rowsPerLane ? LevelledTop(r) : _iy0 + (_iy1 - _iy0 - _runH[r]) / 2;
            for (int k = 0; k < _rows; k++)
                _rowTop[Rr(r, k)] += _runTop[r];
        }
        _ox = left;
        _cx = new long[_n];
        _cy = new long[_n];
        _x0 = new long[_n];
        _y0 = new long[_n];
        _x1 = new long[_n];
        _y1 = new long[_n];
        for (int v = 0; v < _n; v++)
        {
            _cx[v] = Span(v) == 1 ? _colLeft[_col[v]] + _colW[_col[v]] / 2 : SpanCentre(v);
            _cy[v] = _rowTop[Rr(_run[v], _row[v])] + _rowH[Rr(_run[v], _row[v])] / 2;
            // Integer halving makes an odd width or height one unit short overall.
            _x0[v] = _cx[v] - _w[v] / 2;
            _x1[v] = _cx[v] + _w[v] / 2;
            _y0[v] = _cy[v] - _h[v] / 2;
            _y1[v] = _cy[v] + _h[v] / 2;
        }
        int regions = _runs * System.Math.Max(1, _lanes);
        _rx0 = new long[regions];
        _ry0 = new long[regions];
        _rx1 = new long[regions];
        _ry1 = new long[regions];
        for (int g = 0; g < regions; g++)
        {
            // Bounds start inverted so the first node sets them, and an empty region keeps
            // MaxValue/MinValue. There is one region per run and lane.
            _rx0[g] = _ry0[g] = long.MaxValue;
            _rx1[g] = _ry1[g] = long.MinValue;
        }
        for (int v = 0; v < _n; v++)
        {
            int g = Reg(_run[v], LaneOf(v));
            _rx0[g] = System.Math.Min(_rx0[g], _x0[v]);
            _ry0[g] = System.Math.Min(_ry0[g], _y0[v]);
            _rx1[g] = System.Math.Max(_rx1[g], _x1[v]);
            _ry1[g] = System.Math.Max(_ry1[g], _y1[v]);
        }
        if (_lanes == 0) return;
        _border = new long[_lanes + 1];
        _border[0] = _poolX0;
        _border[_lanes] = _poolX1;
        for (int l = 1; l < _lanes; l++)
            _border[l] = BorderAt(_laneLo[l]);
    }

    private bool OnFlowEdge(int v, bool end)
    {
        if (_ring) return RingOnFlowEdge(v, end);   // no end row on a ring
        var fr = _way[_run[v]];
        return _row[v] == fr.Row(end ? fr.Count - 1 : 0);
    }

    // What a join's members cost on side `side`, or null where one of them cannot take it.
    private System.Nullable<double> JoinSideCost(int v, List<int> members, Side side, Side flowStart, Side flowEnd)
    {
        // A side is ruled out if a member's authored side differs, the (node, edge, side) is
        // banned, or a cross-lane return does not use its facing side. A forward member may take
        // the flow's end side only if authored there, or if edge sides are on and v sits on the
        // last flow row. With no members the cost is 0.
        double cost = 0;
        foreach (var e in members)
        {
            System.Nullable<Side> au = _authTo[e];
            if (au.HasValue && au.GetValueOrDefault() != side) return null;
            if (_banned.Contains((v, e, side))) return null;
            if (CrossLaneReturn(e) && side != Facing(e)) return null;
            if (!_ret[e] && side == flowEnd)
            {
                System.Nullable<Side> a2 = _authTo[e];
                if (!a2.HasValue && !(_edgeSides && OnFlowEdge(v, true))) return null;
            }
            cost += EndCost(v, e, isOut: false, side, flowStart, flowEnd);
        }
        return cost;
    }

    // One end's cost on a side: how far the side points away from the other node, less 2 on a
    // side an arm, turn or stack asks for, else adjusted by the flow's start and end sides.
    private double EndCost(int v, int e, bool isOut, Side side, Side flowStart, Side flowEnd)
    {
        int u = isOut ? _to[e] : _from[e];   // the end's node
        double dx = _col[u] - _col[v], dy = _row[u] - _row[v];
        double dist = System.Math.Abs(dx) + System.Math.Abs(dy);
        (double fx, double fy) = side switch
        {
            Side.Left => (-1.0, 0.0),
            Side.Right => (1.0, 0.0),
            Side.Top => (0.0, -1.0),
            _ => (0.0, 1.0),
        };
        // The cost runs from 0 for pointing straight at the other node, through 1 sideways or in
        // the same cell, to 2 for pointing away. For example, a node two columns right and one row
        // down gives Right 1/3, Bottom 2/3, Top 4/3 and Left 5/3.
        double cost = dist == 0 ? 1 : (dist - (fx * dx + fy * dy)) / dist;
        // The first arm, turn or stack rule that names a side decides the result. That side gets 2
        // off and the other sides keep their plain cost, skipping the flow adjustments.
        if (SmallArm(e, isOut) is Side sa)
        {
            return side == sa ? cost - 2 : cost;
        }
        if (TurnSide(e, isOut) is Side ts)
        {
            return side == ts ? cost - 2 : cost;
        }
        if (StackedSide(e) is Side ss)
        {
            return side == ss ? cost - 2 : cost;
        }
        if (StackedOtherEnd(v, e, isOut) is Side so)
        {
            return side == so ? cost - 2 : cost;
        }
        if (StackedFacing(e, isOut) is Side sff)
        {
            return side == sff ? cost - 2 : cost;
        }
        // With returns last, a return's direction counts for nothing. A forward end gains 0.5 for
        // leaving by the flow's end side or arriving by its start side. A return pays 0.25 on
        // either flow side.
        if (_returnsLast && _ret[e]) cost = 0;
        if (!_ret[e] && isOut && side == flowEnd) cost -= 0.5;
        if (!_ret[e] && !isOut && side == flowStart) cost -= 0.5;
        if (_ret[e] && (side == flowEnd || side == flowStart)) cost += 0.25;
        return cost;
    }
}
