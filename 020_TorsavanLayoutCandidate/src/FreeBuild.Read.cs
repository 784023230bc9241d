using System;
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>The free build's reading of the request into its index arrays.</summary>
internal sealed partial class FreeBuild
{
    /// <summary>
    /// Reads the request: nodes and lines in request order, sizes in layout units (the axes
    /// swapped when the runs lie across), lanes, returns, labels, authored sides, each node's ends,
    /// and the split trees of decisions that send two or three forward lines and of fan-outs; then
    /// the clearances and the inner rectangle.
    /// </summary>
    private void Read()
    {
        var nodes = _req.Nodes;
        _n = nodes.Length;
        _lanes = _req.Lanes.Length;
        _id = new NodeId[_n];
        _kind = new ShapeKind[_n];
        _w = new long[_n];
        _h = new long[_n];
        _laneOf = new int[_n];
        var index = new Dictionary<NodeId, int>(_n);
        for (int v = 0; v < _n; v++)
        {
            _b.Step();
            var node = nodes[v];
            _id[v] = node.Id;
            _kind[v] = node.Kind;
            index[node.Id] = v;
            if (!_a.Sizes.Nodes.TryGetValue(node.Id, out var size))
                throw new Refusal("FreeNodeUnsized", "node " + node.Id.Value + " has no admitted size");
            var planned = _map.ToPlan(size);
            (_w[v], _h[v]) = Axes(Units(planned.Width), Units(planned.Height));
            _laneOf[v] = _lanes > 0 ? Math.Max(0, _req.LaneIndex(node.Lane)) : 0;
        }
        var edges = _req.Edges;
        _m = edges.Length;
        var returns = _req.Analysis?.Returns.Select(r => r.Edge).ToHashSet() ?? [];
        _from = new int[_m];
        _to = new int[_m];
        _ret = new bool[_m];
        _lab = new bool[_m];
        _lw = new long[_m];
        _lh = new long[_m];
        _authFrom = new Side?[_m];
        _authTo = new Side?[_m];
        _ends = new int[_n];
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            var edge = edges[e];
            _from[e] = index[edge.From];
            _to[e] = index[edge.To];
            _ret[e] = returns.Contains(edge.Id);
            if (edge.HasLabel && _a.Sizes.Labels.TryGetValue(edge.Id, out var label))
            {
                _lab[e] = true;
                var box = _map.ToPlan(label);
                (_lw[e], _lh[e]) = Axes(Units(box.Width), Units(box.Height));
            }
            if (edge.FromSide is { } fromSide) _authFrom[e] = PlanSide(fromSide, edge.Id);
            if (edge.ToSide is { } toSide) _authTo[e] = PlanSide(toSide, edge.Id);
            _ends[_from[e]]++;
            _ends[_to[e]]++;
        }
        _left = (int[])_ends.Clone();
        // A decision sending two or three forward lines with no authored exit sends them as one
        // split tree, which leaves it by one end (and which ForkRanks drops into the next rank), when
        // the first commit's Fork (three or more under Rows, else four) or RoomFork (more ends than
        // its sides take, under RoomSplits) collects them and it is a family decision of
        // multiway-split/1 as the validator reads one (two of them in its lane, or more ends than its
        // sides take, its entries counted as one); another node with more than four ends sends its
        // four or more as one (FanOut), as the validator anchors a tree at a decision or at such a node.
        _forks.Clear();
        _forkOf = new int[_m];
        Array.Fill(_forkOf, -1);
        for (int v = 0; _rules.MultiwaySplits && v < _n; v++)
        {
            var members = new List<int>();
            for (int e = 0; e < _m; e++)
                if (_from[e] == v && !_ret[e] && _authFrom[e] is null) members.Add(e);
            int exits = Enumerable.Range(0, _m).Count(e => _from[e] == v);
            if (members.Count is < 2 or > 3 || _kind[v] != ShapeKind.Decision || (Fork(v) ?? RoomFork(v, _ends[v] - exits, exits)) is null
                || members.Count(e => _laneOf[_to[e]] == _laneOf[v]) < 2 && Math.Min(_ends[v] - exits, 1) + exits <= 4)
            {
                if (FanOut(v, _ends[v]) is not { } fan) continue;
                members = fan;
            }
            foreach (int e in members) _forkOf[e] = _forks.Count;
            _forks.Add((v, members));
            _left[v] -= members.Count - 1;
        }
        _dE = Units(_d);
        // A route keeps D plus half a stroke from the boxes, as the validator holds a chart departing
        // with D (8 under clearance-eight/1): 8.75 at D 8, 14.75 at D 14.
        _clear = Units(Convention.NodeToSegmentR7(_rules.ClearanceEight ? Convention.DepartureTight : _d, false));
        // An end arrives the protected arrival from its box and no nearer than a tree's terminal reach,
        // D plus half a stroke rounded up (15 at D 14), as the validator holds a tree's terminal and the
        // first commit's producers keep it (LT, TrunkLength): a bank's stem and a join's nearest
        // junction stand in this pad.
        _arrive = Math.Max(Units(Convention.ProtectedArrival), (Units(Convention.NodeToSegmentR7(_d, false)) + U - 1) / U * U);
        var inner = _map.ToPlan(_a.Sizes.Inner);
        (_ix0, _iy0) = Axes(Units(inner.MinX), Units(inner.MinY));
        (_ix1, _iy1) = Axes(Units(inner.MaxX), Units(inner.MaxY));
        (_poolX0, _poolY0, _poolX1, _poolY1) = (_ix0, _iy0, _ix1, _iy1);
        _headerAtEnd = _req.HeadersAtFlowEnd;
        _header = 0;
        _headerMin = new long[_lanes];
        for (int l = 0; l < _lanes; l++)
        {
            var lane = _req.Lanes[l].Id;
            if (_a.Sizes.HeaderThickness.TryGetValue(lane, out var thickness)) _header = Math.Max(_header, Units(thickness));
            if (_a.Sizes.HeaderMinimumCross.TryGetValue(lane, out var least)) _headerMin[l] = Units(least);
        }
        _flipSum = _ix0 + _ix1;
        Merges(false);
        SideLines();
    }

    /// <summary>A plan width and height as layout (across, along) lengths.</summary>
    private (long, long) Axes(long x, long y) => _across ? (y, x) : (x, y);

    private static double ToDouble(Dyadic d) => (double)d.Mantissa * Math.Pow(2, d.Exponent);

    /// <summary>A slide point's coordinate along the flow.</summary>
    private double Along((Dyadic X, Dyadic Y) p) => ToDouble(_across ? p.X : p.Y);

    /// <summary>Each node's centre in the reference drawing, as (across, along); null where it is not drawn.</summary>
    private (double X, double Y)?[] ReferencePlaces(ReferenceGeometry r)
    {
        var at = new (double X, double Y)?[_n];
        var byId = new Dictionary<NodeId, ReferenceNode>();
        foreach (var node in r.Nodes) byId[node.Id] = node;
        for (int v = 0; v < _n; v++)
        {
            _b.Step();
            if (!byId.TryGetValue(_id[v], out var node)) continue;
            double cx = ToDouble(node.Box.X) + ToDouble(node.Box.Width) / 2, cy = ToDouble(node.Box.Y) + ToDouble(node.Box.Height) / 2;
            at[v] = _across ? (cy, cx) : (cx, cy);
        }
        return at;
    }

    /// <summary>The laned body as LaneRowsFit measures it.</summary>
    private LaneRowsInput LaneRowsRead(List<int>[] order) => new()
    {
        Nodes = _id.Select(x => x.Value).ToArray(),
        Edges = _req.Edges.Select(x => x.Id.Value).ToArray(),
        Lanes = _req.Lanes.Select(x => x.Id.Value).ToArray(),
        LaneOf = _laneOf,
        Width = _w,
        Height = _h,
        From = _from,
        To = _to,
        Return = _ret,
        Labelled = _lab,
        LabelWidth = _lw,
        LabelHeight = _lh,
        HeaderMinimum = _headerMin,
        HeaderAtEnd = _headerAtEnd,
        HasHeader = _header > 0,
        PoolX0 = _poolX0,
        PoolY0 = _poolY0,
        PoolX1 = _poolX1,
        PoolY1 = _poolY1,
        AlongStart = _iy0,
        AlongEnd = _iy1,
        Departure = _dE,
        Order = order,
        Direction = _across ? "across" : "down",
        Unit = U,
        Margin = _arrive,
        Pitch = Pitch,
        OuterEdge = OuterEdge,
        NodeLane = NodeLane,
        BendTrim = 19456,
    };

    /// <summary>
    /// Whether the last stretch into a port may run from <paramref name="p"/>: straight onto the
    /// port, at least the departure long.
    /// </summary>
    private bool MoveAllowed(int e, (long X, long Y) p, (long X, long Y) port)
        => (p.X == port.X || p.Y == port.Y) && Math.Abs(p.X - port.X) + Math.Abs(p.Y - port.Y) >= _dE;

    /// <summary>Whether the stub between a port and its grid point crosses no other node's keep-out.</summary>
    private bool StubFree(int e, (long X, long Y) p, (long X, long Y) port)
    {
        long lx = Math.Min(p.X, port.X), hx = Math.Max(p.X, port.X), ly = Math.Min(p.Y, port.Y), hy = Math.Max(p.Y, port.Y);
        for (int v = 0; v < _n; v++)
        {
            if (v == _from[e] || v == _to[e]) continue;
            if (hx > _x0[v] - _clear && lx < _x1[v] + _clear && hy > _y0[v] - _clear && ly < _y1[v] + _clear) return false;
        }
        return true;
    }
}
