using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The free build's measures and index arithmetic: its constants in units of 1/4096 point, how
/// rows, gutters and regions are numbered, the sides and headings of the grid, and the keep-out
/// tests the grid is laid with.
/// </summary>
internal sealed partial class FreeBuild
{
    /// <summary>One point in layout units.</summary>
    private const long U = 4096;

    /// <summary>Two branches of a junction stand at least two route pitches (19 pt) apart.</summary>
    private static readonly long JunctionGap = 2 * Pitch;

    /// <summary>A label keeps 13.5 pt clear of a junction.</summary>
    private const long LabelToJunction = 27 * U / 2;

    private static readonly long TerminalZone = Units(Convention.LabelTerminalZone);

    private static readonly long NodeLane = Units(Convention.NodeToLane);

    /// <summary>The first track of an outer gutter keeps a route's clearance from the boxes.</summary>
    private static readonly long OuterEdge = Units(Convention.RouteToBox);

    /// <summary>A row gutter carries no tracks; it is the in-layer gap.</summary>
    private static readonly long RowGap = Units(Convention.InLayerGap);

    /// <summary>A bend costs as much as a layer gap of length.</summary>
    private static readonly long BendCost = Units(Convention.InterLayerGap);

    /// <summary>A join's first pick stands at least the protected arrival from its port.</summary>
    private static readonly long JoinReach = Units(Convention.ProtectedArrival);

    /// <summary>Two stacked labels on one bus keep a label-to-route gap on either side of it.</summary>
    private static readonly long LabelGap = 2 * Units(Convention.LabelToRoute);

    /// <summary>A corridor label keeps a route's clearance from the jog's second turn.</summary>
    private static readonly long CorridorEnd = Units(Convention.RouteToBox);

    /// <summary>The least budget a held drawing keeps back for its comparison.</summary>
    private const long CompareReserve = 1000;

    /// <summary>Builds the free layout of the request.</summary>
    internal FreeOutcome Run() => Laid();

    /// <summary>
    /// Whether a cutting of the ranks fits the inner rectangle; with <paramref name="oneRun"/>,
    /// whether all ranks fit in one run.
    /// </summary>
    internal bool FoldFits(bool oneRun)
    {
        _mirror = _variant % 2 == 1;
        _across = _variant >= 2;
        _flip = Flips(false);
        _newspaper = _rules.SameDirectionPass;
        Read();
        Rank();
        ForkRanks();
        var order = Order();
        // Deepest leaves the state of the cutting it settled on: the one that fits, or one rank
        // per run when none does.
        int k = Deepest(order);
        return Fits() && (!oneRun || k >= _ranks);
    }

    /// <summary>Whether the layout's x axis is mirrored: by the variant, unless unmirrored or on a ring.</summary>
    private bool Flips(bool ring) => !ring && !Unmirrored && _mirror;

    // Horizontal gutters are numbered per run, _rows + 1 of them; rows per run, _rows of them.
    private int Hg(int run, int row) => run * (_rows + 1) + row;

    private int Rr(int run, int row) => run * _rows + row;

    // A region is one run within one lane.
    private int Reg(int run, int lane) => run * Math.Max(1, _lanes) + lane;

    private int LaneOf(int v) => _lanes > 0 ? _laneOf[v] : 0;

    /// <summary>Whether vertical gutter g lies between two lanes.</summary>
    private bool Border(int g) => _lanes > 0 && g > 0 && g < _cols && _colLane[g - 1] != _colLane[g];

    /// <summary>The number of a border gutter's tracks on its left lane's side.</summary>
    private int Split(int g) => (_tv[g] + 1) / 2;

    /// <summary>The unit step out of a side on the grid (y grows downward).</summary>
    private static (int, int) Out(Side s) => s switch
    {
        Side.Right => (1, 0),
        Side.Left => (-1, 0),
        Side.Bottom => (0, 1),
        _ => (0, -1),
    };

    /// <summary>The index in Steps of a unit step.</summary>
    private static int Heading(int dx, int dy) => Array.IndexOf(Steps, (dx, dy));

    // The coordinate along the flow (i) and across it (j) of a layout point.
    private long aii((long X, long Y) p) => _across ? p.X : p.Y;

    private long aij((long X, long Y) p) => _across ? p.Y : p.X;

    /// <summary>A plan vector on the slide, as FrameMap.ToSlide maps it: the plan's flow runs down.</summary>
    private (long, long) SlideVector(long x, long y) => _map.Direction switch
    {
        FlowDirection.LeftRight => (y, x),
        FlowDirection.BottomUp => (x, -y),
        FlowDirection.RightLeft => (-y, x),
        _ => (x, y),
    };

    /// <summary>Whether a step runs against the flow.</summary>
    private bool AgainstFlow((long X, long Y) from, (long X, long Y) to) => aii(to) < aii(from);

    /// <summary>For each coordinate, the indices of the other coordinates less than a pitch away.</summary>
    private static int[][] Near(long[] c)
    {
        var near = new int[c.Length][];
        for (int i = 0; i < c.Length; i++)
        {
            var list = new List<int>();
            for (int k = i - 1; k >= 0 && c[i] - c[k] < Pitch; k--) list.Add(k);
            for (int k = i + 1; k < c.Length && c[k] - c[i] < Pitch; k++) list.Add(k);
            near[i] = list.ToArray();
        }
        return near;
    }

    /// <summary>Takes the stretch between two neighbouring cells for a route.</summary>
    private void Occupy(int a, int b)
    {
        int lo = Math.Min(a, b);
        if (a % _ny == b % _ny) { _hUsed[lo] = true; _hFree[lo] = false; }
        else { _vUsed[lo] = true; _vFree[lo] = false; }
    }

    private bool InsideInner(long x, long y) => x >= _ix0 && x <= _ix1 && y >= _iy0 && y <= _iy1;

    /// <summary>Whether a point lies inside a node's box grown by the route-to-box clearance.</summary>
    private bool InsideKeepOut(long x, long y)
    {
        for (int v = 0; v < _n; v++)
            if (x > _x0[v] - _clear && x < _x1[v] + _clear && y > _y0[v] - _clear && y < _y1[v] + _clear) return true;
        return false;
    }

    /// <summary>Whether an axis-parallel stretch passes through a node's keep-out.</summary>
    private bool SegmentHitsKeepOut(long xa, long ya, long xb, long yb)
    {
        long lx = Math.Min(xa, xb), hx = Math.Max(xa, xb), ly = Math.Min(ya, yb), hy = Math.Max(ya, yb);
        for (int v = 0; v < _n; v++)
            if (hx > _x0[v] - _clear && lx < _x1[v] + _clear && hy > _y0[v] - _clear && ly < _y1[v] + _clear) return true;
        return false;
    }

    /// <summary>Whether a box overlaps the stretch between two path points.</summary>
    private static bool InCorridor((long, long, long, long) box, (long X, long Y) p, (long X, long Y) q)
        => box.Item1 < Math.Max(p.X, q.X) && box.Item3 > Math.Min(p.X, q.X)
        && box.Item2 < Math.Max(p.Y, q.Y) && box.Item4 > Math.Min(p.Y, q.Y)
        || (p.X == q.X && box.Item1 <= p.X && box.Item3 >= p.X && box.Item2 < Math.Max(p.Y, q.Y) && box.Item4 > Math.Min(p.Y, q.Y))
        || (p.Y == q.Y && box.Item2 <= p.Y && box.Item4 >= p.Y && box.Item1 < Math.Max(p.X, q.X) && box.Item3 > Math.Min(p.X, q.X));

    /// <summary>Whether a label box stays inside the lane of its line's source.</summary>
    private bool InSourceLane(int e, (long, long, long, long) box)
    {
        if (_lanes == 0) return true;
        int l = _laneOf[_from[e]];
        return box.Item1 >= _border[l] && box.Item3 <= _border[l + 1];
    }

    /// <summary>The across-flow extent of a node's lane, or of the inner rectangle without lanes.</summary>
    private (long, long) LaneRange(int e)
    {
        if (_lanes == 0) return (_ix0, _ix1);
        int l = _laneOf[_from[e]];
        return (_border[l], _border[l + 1]);
    }

    /// <summary>A return that goes back into another lane.</summary>
    private bool CrossLaneReturn(int e) => _ret[e] && _lanes > 0 && _laneOf[_from[e]] != _laneOf[_to[e]];

    /// <summary>The side of a line's target that faces its source's lane.</summary>
    private Side Facing(int e) => _laneOf[_from[e]] > _laneOf[_to[e]] ? Side.Right : Side.Left;

    /// <summary>The point at the middle of a node's side.</summary>
    private (long X, long Y) Port(int v, Side s) => s switch
    {
        Side.Right => (_x1[v], _cy[v]),
        Side.Left => (_x0[v], _cy[v]),
        Side.Bottom => (_cx[v], _y1[v]),
        _ => (_cx[v], _y0[v]),
    };

    /// <summary>
    /// The grid cell a line leaves a node's side by: on the port's own grid line, at the first grid
    /// point beyond the box's clearance, which blocks the cells between it and the port (StubClosed),
    /// or beyond line e's label where it is set beside this side before routing, as the gutter's pad
    /// holds it (D, the label and 19456); -1 when there is none.
    /// </summary>
    private int Gate(int v, Side s, int e)
    {
        var (px, py) = Port(v, s);
        var (ox, oy) = Out(s);
        long clear = e >= 0 && _from[e] == v && _sFrom[e] == s && PreLabelled(e) ? Math.Max(_clear, _dE + (ox != 0 ? _lw[e] : _lh[e]) + 19456) : _clear;
        int i = Array.BinarySearch(_xs, px), j = Array.BinarySearch(_ys, py);
        if (ox != 0)
        {
            if (j < 0) return -1;
            i = i < 0 ? ~i : i;
            if (ox < 0) i--;
            while (i >= 0 && i < _nx && (ox > 0 ? _xs[i] < px + clear : _xs[i] > px - clear)) i += ox;
            return i >= 0 && i < _nx ? V(i, j) : -1;
        }
        if (i < 0) return -1;
        j = j < 0 ? ~j : j;
        if (oy < 0) j--;
        while (j >= 0 && j < _ny && (oy > 0 ? _ys[j] < py + clear : _ys[j] > py - clear)) j += oy;
        return j >= 0 && j < _ny ? V(i, j) : -1;
    }

    /// <summary>Whether a line's label is set beside its source before routing.</summary>
    private bool PreLabelled(int e) => _lab[e] && !_labelsAfter && !_ret[e] && _forkOf[e] < 0 && _bankOf[e] < 0 && _joinOf[e] < 0;

    /// <summary>The label box beside the source, _dE out along the side the line leaves by, centred on it.</summary>
    private (long, long, long, long) PreLabel(int e)
    {
        var (px, py) = Port(_from[e], _sFrom[e]);
        long w = _lw[e], h = _lh[e];
        return _sFrom[e] switch
        {
            Side.Right => (px + _dE, py - h / 2, px + _dE + w, py + h / 2),
            Side.Left => (px - _dE - w, py - h / 2, px - _dE, py + h / 2),
            Side.Bottom => (px - w / 2, py + _dE, px + w / 2, py + _dE + h),
            _ => (px - w / 2, py - _dE - h, px + w / 2, py - _dE),
        };
    }

    private static int EdgeIdOrder(EdgeId a, EdgeId b) => string.CompareOrdinal(a.Value, b.Value);

    private static int PhysicalPlaceOrder(PhysicalPlace a, PhysicalPlace b) => ((int)a).CompareTo((int)b);

    private static MultiwayBranchChoice PlacedBranch((EdgeId, PhysicalPlace) b) => new(b.Item1, b.Item2);

    /// <summary>The memo key of one fold: its rank count, pass and the switches that shape it.</summary>
    private string MemoKey(int ranks, int fold)
        => string.Join(":", _variant.ToString(CultureInfo.InvariantCulture), _sweep.ToString(CultureInfo.InvariantCulture),
            ranks.ToString(CultureInfo.InvariantCulture), fold.ToString(CultureInfo.InvariantCulture),
            _rowsPerLane ? "1" : "0", SideSplits ? "1" : "0", _d.ToFractionString());

    /// <summary>Whether several runs stand side by side, so their rows can share heights.</summary>
    private bool SharedRows() => _runs > 1;
}
