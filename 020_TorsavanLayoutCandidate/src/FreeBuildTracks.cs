/*
 * Lays out the ring drawing for lane-free requests and builds the single-trunk fan-out used for a
 * node's lane members. LaneTrunkBuild drops one trunk from a node's bottom gate to a bus row in
 * the gutter below, runs the bus sideways, and drops into each target's top gate; the grid is only
 * written once every check has passed. RingFolding refuses requests that have lanes, split trees
 * or banks. It then reuses or computes the main path, anchors and fitting folds, and tries folds
 * one by one: RingCut sets up the fold, RingFitsAtLeast checks a lower bound, and routing attempts
 * follow. RunRing wraps RingFolding and refuses any route with more than three bends.
 */
using System.Globalization;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

sealed partial class FreeBuild
{
    /// <summary>
    /// When set, RingFolding looks up frames keyed by (_across, _dE) and stores newly computed
    /// ones, so a repeat call with the same key skips the path, anchor and fold search.
    /// </summary>
    internal RingMemo Memo { get; init; }

    /// <summary>
    /// Returns null on success, otherwise a reason ending in "(lane trunk of n)". _forkOrder[t] and
    /// _forkPath are written before the final cell checks, but _owner, _gate, steps, label box and
    /// _trunkBus change only once all checks pass.
    /// </summary>
    string LaneTrunkBuild(int t, int v, List<int> members)
    {
        _rules.Seen?.SawTrunk();
        int run = _run[v];
        List<int> cells;
        List<(int, int)> steps;
        HashSet<int> cellSeen;
        HashSet<(int, int)> stepSeen;
        int n = members.Count;
        // The member count, in invariant culture, used as the suffix in every returned message.
        string tag = n.ToString(CultureInfo.InvariantCulture);
        int gutter = Hg(run, _row[v] + 1);
        long x = _cx[v];
        // BinarySearch gives a negative index unless the node centre is exactly a grid column
        // value, so the trunk must sit on an existing track.
        int trunkCol = Array.BinarySearch(_xs, x);
        if (trunkCol < 0)
        {
            return "its trunk has no track (lane trunk of " + tag + ")";
        }
        // Holds the one member whose target centre is straight below the trunk (dx 0); a second
        // such member fails, because both would need the same vertical.
        int under = -1;
        var left = new List<(long, int)>();
        var right = new List<(long, int)>();
        foreach (int y in members)
        {
            _b.Step();
            long dx = _cx[_to[y]] - x;
            if (dx == 0L)
            {
                if (under >= 0)
                {
                    return "two targets lie under the trunk (lane trunk of " + tag + ")";
                }
                under = y;
            }
            else
            {
                // Drops that leave the trunk must branch at least JunctionGap away sideways, so
                // the junctions stay apart.
                if (Math.Abs(dx) < JunctionGap)
                {
                    return "the target of " + _req.Edges[y].Id.Value + " lies " + Pt(Math.Abs(dx)) + " across from the trunk, nearer than 19 (lane trunk of " + tag + ")";
                }
                (dx < 0L ? left : right).Add((Math.Abs(dx), y));
            }
        }
        // Each side's drops are sorted by distance from the trunk, with edge index breaking ties.
        // The charge roughly matches an n log n sort: 5 entries give ceil(log2 5) = 3, so 15 is
        // charged, and an empty side still gets a log of 1. Neighbouring drops closer than
        // JunctionGap are refused.
        foreach (List<(long, int)> side in new[] { left, right })
        {
            _b.Charge((long)side.Count * (long)Math.Max(1, (int)Math.Ceiling(Math.Log2(Math.Max(2, side.Count)))));
            side.Sort((p, q) => p.Item1 != q.Item1 ? p.Item1.CompareTo(q.Item1) : p.Item2.CompareTo(q.Item2));
            for (int i = 1; i < side.Count; i++)
            {
                _b.Step();
                if (side[i].Item1 - side[i - 1].Item1 < JunctionGap)
                {
                    return "two drops lie nearer than 19 (lane trunk of " + tag + ")";
                }
            }
        }
        // The fork order is the under target first, then left drops nearest first, then right
        // drops nearest first; the label and the paths below follow this order.
        var order = new List<int>(n);
        if (under >= 0)
        {
            order.Add(under);
        }
        foreach (var (_, edge) in left)
        {
            order.Add(edge);
        }
        foreach (var (_, edge) in right)
        {
            order.Add(edge);
        }
        _forkOrder[t] = order;
        // Cell indices decode as column = index / _ny and row = index % _ny. The bottom gate must
        // lie in the trunk's own column.
        int gate = Gate(v, Side.Bottom, -1);
        if (gate < 0 || gate / _ny != trunkCol)
        {
            return "its trunk has no gate (lane trunk of " + tag + ")";
        }
        // For each member in fork order, this records the target's grid column and the row of its
        // top drop, and widens lo..hi so the bus spans the trunk and every drop column.
        int[] col = new int[n];
        int[] endRow = new int[n];
        int lo = trunkCol;
        int hi = trunkCol;
        for (int i = 0; i < n; i++)
        {
            _b.Step();
            int target = _to[order[i]];
            col[i] = Array.BinarySearch(_xs, _cx[target]);
            int drop = Gate(target, Side.Top, order[i]);
            if (col[i] < 0 || drop < 0 || drop / _ny != col[i])
            {
                return "the drop into " + _id[target].Value + " has no track (lane trunk of " + tag + ")";
            }
            endRow[i] = drop % _ny;
            lo = Math.Min(lo, col[i]);
            hi = Math.Max(hi, col[i]);
        }
        // Only the first member in fork order can carry a label, and it is placed on the trunk
        // itself.
        int first = order[0];
        bool labelled = _lab[first];
        // least is the highest bus y allowed. It must be past the row's bottom plus its gutter pad
        // and not above the gate row. With a label it must also leave the label height plus
        // labelGap on both sides: _y1 1000, _lh 200 and labelGap 100 need at least 1400.
        long labelGap = Math.Max(LabelToJunction, _dE);
        long rowEnd = _rowTop[Rr(run, _row[v])] + _rowH[Rr(run, _row[v])] + _padHi[0, gutter];
        long least = Math.Max(rowEnd, _ys[gate % _ny]);
        if (labelled)
        {
            least = Math.Max(least, _y1[v] + _lh[first] + 2L * labelGap);
        }
        // Keeps the first closed point seen by RowFree, for the failure message; ??= stops later
        // checks from overwriting it.
        string closed = null;
        bool Free(int cell)
        {
            return !_blocked[cell] && _owner[cell] < 0;
        }
        // Checks a candidate bus row in three parts: the trunk's vertical run from the gate row
        // down to it, the horizontal span lo..hi on it, and each drop from it down to that drop's
        // end row. Cells and unit stretches are checked together.
        bool RowFree(int row)
        {
            for (int j = gate % _ny; j < row; j++)
            {
                _b.Step();
                if (!Free(V(trunkCol, j + 1)) || !_vFree[V(trunkCol, j)])
                {
                    closed ??= "(" + Pt(_xs[trunkCol]) + ", " + Pt(_ys[j + 1]) + ")";
                    return false;
                }
            }
            for (int c = lo; c < hi; c++)
            {
                _b.Step();
                if (!Free(V(c, row)) || !Free(V(c + 1, row)) || !_hFree[V(c, row)])
                {
                    closed ??= "(" + Pt(_xs[c + 1]) + ", " + Pt(_ys[row]) + ")";
                    return false;
                }
            }
            for (int m = 0; m < n; m++)
            {
                for (int j = row; j < endRow[m]; j++)
                {
                    _b.Step();
                    if (!Free(V(col[m], j + 1)) || !_vFree[V(col[m], j)])
                    {
                        closed ??= "(" + Pt(_xs[col[m]]) + ", " + Pt(_ys[j + 1]) + ")";
                        return false;
                    }
                }
            }
            return true;
        }
        // Walks one unit at a time from (i0, j0) to (i1, j1). Every call here keeps either the
        // column or the row fixed, so the walk is a straight line. Steps are stored as (smaller,
        // larger) cell so that direction doesn't matter, and the sets stop shared trunk and bus
        // parts from being added twice.
        void Walk(int i0, int j0, int i1, int j1)
        {
            int di = Math.Sign(i1 - i0);
            int dj = Math.Sign(j1 - j0);
            int ci = i0;
            int cj = j0;
            _b.Step();
            if (cellSeen.Add(V(ci, cj)))
            {
                cells.Add(V(ci, cj));
            }
            while (ci != i1 || cj != j1)
            {
                _b.Step();
                int prev = V(ci, cj);
                ci += di;
                cj += dj;
                int next = V(ci, cj);
                var step = (Math.Min(prev, next), Math.Max(prev, next));
                if (stepSeen.Add(step))
                {
                    steps.Add(step);
                }
                if (cellSeen.Add(next))
                {
                    cells.Add(next);
                }
            }
        }
        // Tries up to _th[gutter] candidates at rowEnd + i*Pitch and takes the first that is at
        // least least, lies on a grid row at or below the gate row, is not below any drop's end
        // row, and passes RowFree.
        int bus = -1;
        long busY = 0L;
        for (int i = 0; i < _th[gutter] && bus < 0; i++)
        {
            _b.Step();
            long y = rowEnd + i * Pitch;
            if (y >= least)
            {
                int row = Array.BinarySearch(_ys, y);
                if (row >= 0 && row >= gate % _ny)
                {
                    bool above = true;
                    for (int m = 0; m < n & above; m++)
                    {
                        above = row <= endRow[m];
                    }
                    if (above && RowFree(row))
                    {
                        bus = row;
                        busY = y;
                    }
                }
            }
        }
        if (bus < 0)
        {
            // The tracks needed to reach least, rounded up, plus one: least - rowEnd = 250 with
            // Pitch 100 gives (250+99)/100 = 3, so need is 4. It is stored in _treeNeed together
            // with the gutter and the first member.
            int need = (int)((least - rowEnd + Pitch - 1L) / Pitch) + 1;
            _treeNeed = (false, gutter, need, members[0]);
            return "the gutter after " + _id[v].Value + "'s row holds " + _th[gutter].ToString(CultureInfo.InvariantCulture) + " track(s) and no free bus row at or after " + Pt(least - _y1[v]) + " from the decision" + (closed == null ? "" : ", the first closed at " + closed) + "; the trunk needs " + need.ToString(CultureInfo.InvariantCulture) + " (lane trunk of " + tag + ", G_out)";
        }
        // The lists are created only once a bus exists; Walk captures them and is only called
        // after this point.
        cells = new List<int>();
        steps = new List<(int, int)>();
        cellSeen = new HashSet<int>();
        stepSeen = new HashSet<(int, int)>();
        Walk(trunkCol, gate % _ny, trunkCol, bus);
        for (int i = 0; i < n; i++)
        {
            int edge = order[i];
            int target = _to[edge];
            // The under target needs no bus: the trunk just continues down, and its path is only
            // the two ports. The others go from the trunk across the bus at busY, then down into
            // their target.
            if (edge == under)
            {
                Walk(trunkCol, bus, trunkCol, endRow[i]);
                _forkPath[edge] = Merge([Port(v, Side.Bottom), Port(target, Side.Top)]);
            }
            else
            {
                Walk(trunkCol, bus, col[i], bus);
                Walk(col[i], bus, col[i], endRow[i]);
                _forkPath[edge] = Merge([Port(v, Side.Bottom), (x, busY), (_cx[target], busY), Port(target, Side.Top)]);
            }
        }
        // This pass also covers the starting gate cell, which RowFree's checks begin below. A
        // taken cell is reported as blocked or with the owning edge's id.
        foreach (int cell in cells)
        {
            _b.Step();
            if (_blocked[cell] || _owner[cell] >= 0)
            {
                return "a point of it at (" + Pt(_xs[cell / _ny]) + ", " + Pt(_ys[cell % _ny]) + ") is taken, " + (_blocked[cell] ? "blocked" : "held by " + _req.Edges[_owner[cell]].Id.Value) + " (lane trunk of " + tag + ")";
            }
        }
        foreach (var (lower, upper) in steps)
        {
            _b.Step();
            // A step whose two cells share a row is horizontal and is checked in _hFree; otherwise
            // it is checked in _vFree. Both are indexed by the lower cell.
            if (!(lower % _ny == upper % _ny ? _hFree[lower] : _vFree[lower]))
            {
                return "a stretch of it at (" + Pt(_xs[lower / _ny]) + ", " + Pt(_ys[lower % _ny]) + ") is closed (lane trunk of " + tag + ")";
            }
        }
        (long, long, long, long)? box = null;
        if (labelled)
        {
            _b.Step();
            // The label is centred on the trunk, midway between _y1[v] and the bus, so the sum and
            // both label sizes must be even for the halves to be exact. _y1 1000, busY 1600 and
            // _lh 200 give mid 1300 and a box from 1200 to 1400, leaving 200 above and below, each
            // compared with labelGap.
            if ((_y1[v] + busY) % 2L != 0L || _lh[first] % 2L != 0L || _lw[first] % 2L != 0L)
            {
                return "the one label has no exact centre on the trunk (lane trunk of " + tag + ")";
            }
            long mid = (_y1[v] + busY) / 2L;
            var place = (x - _lw[first] / 2L, mid - _lh[first] / 2L, x + _lw[first] / 2L, mid + _lh[first] / 2L);
            if (place.Item2 - _y1[v] < labelGap || busY - place.Item4 < labelGap)
            {
                return "the one label finds " + Pt(busY - _y1[v]) + " of trunk, " + Pt(_lh[first] + 2L * labelGap) + " needed (lane trunk of " + tag + ")";
            }
            if (!LabelFitsAlone(first, place))
            {
                return "the one label finds no room on the trunk (lane trunk of " + tag + ")";
            }
            box = place;
        }
        if (box.HasValue)
        {
            _labelBox[first] = box.Value;
        }
        // Every trunk cell is owned by the first member, and _gate -2 marks it as trunk rather
        // than a gate.
        foreach (int cell in cells)
        {
            _owner[cell] = members[0];
            _gate[cell] = -2;
        }
        foreach (var (lower, upper) in steps)
        {
            Occupy(lower, upper);
        }
        if (box.HasValue)
        {
            Reserve(box.Value);
        }
        // Records the bus y for this trunk and passes the depth used below the row's end to
        // Reaches for this gutter.
        _trunkBus[t] = busY;
        Reaches(gutter, busY - rowEnd);
        return null;
    }

    /// <summary>
    /// The bend count is the number of points minus the two ends: a route of 6 points bends 4 times
    /// and is refused.
    /// </summary>
    FreeOutcome RunRing()
    {
        FreeOutcome outcome = RingFolding();
        foreach (DrawnRoute32 route in outcome.Drawing.Routes)
        {
            if (route.Points.Length - 2 > 3)
            {
                throw new Refusal("FreeRingLoop", "line " + route.Id.Value + " bends " + (route.Points.Length - 2).ToString(CultureInfo.InvariantCulture) + " times in the ring's drawing (" + outcome.Detail + "); a ring line bends at most 3 times");
            }
        }
        return outcome;
    }

    FreeOutcome RingFolding()
    {
        // Preconditions checked in order: the ring rule is on, there are no lanes, Rank leaves no
        // forks, and Merges(true) leaves no banks. Each failure throws a Refusal.
        if (!_rules.Ring)
        {
            throw new Refusal("FreeRingOff", "the ring is off");
        }
        if (_req.Lanes.Length > 0)
        {
            throw new Refusal("FreeRingLaned", "the ring lays out lane-free requests; this one has " + _req.Lanes.Length.ToString(CultureInfo.InvariantCulture) + " lane(s)");
        }
        Read();
        Rank();
        if (_forks.Count > 0)
        {
            throw new Refusal("FreeRingSplit", "node " + _id[_forks[0].Item1].Value + " sends its branches as one split tree; the ring lays out lane-free requests whose merges are combs");
        }
        Merges(true);
        if (_banks.Count > 0)
        {
            throw new Refusal("FreeRingSplit", "node " + _id[_banks[0].Item1].Value + " collects its entries as one bank; the ring lays out lane-free requests whose merges are combs");
        }
        // Snapshots the rank arrays before any fold is laid out.
        _plainRank = (int[])_rank.Clone();
        _plainRanks = _ranks;
        // A memo hit restores the path, anchors, fold list and arrangements. On a miss they are
        // computed, and stored when a memo exists; without one, RingFolds alone creates the
        // arrangements array.
        if (Memo != null && Memo.Frames.TryGetValue((_across, _dE), out RingMemo.Frame frame))
        {
            _ringPath = frame.Path;
            _ringAnchor = frame.Anchor;
            _ringFolds.Clear();
            _ringFolds.AddRange(frame.Folds);
            _ringArranged = frame.Arranged;
        }
        else
        {
            string[] names = new string[_n];
            for (int i = 0; i < _n; i++)
            {
                names[i] = _id[i].Value;
            }
            _ringPath = RingPlacement.MainPath(_n, _from, _to, _ret, names, _b);
            // A path shorter than 3 nodes is refused before anchors or folds are computed.
            if (_ringPath.Length < 3)
            {
                throw new Refusal("FreeRingPath", "the main path has " + _ringPath.Length.ToString(CultureInfo.InvariantCulture) + " node(s); a ring turns at least once after a side of two");
            }
            _ringAnchor = RingPlacement.Anchors(_n, _from, _to, _ret, names, _ringPath, _b);
            RingFolds();
            if (Memo != null)
            {
                var made = new RingMemo.Frame(_ringPath, _ringAnchor, _ringFolds.ToList());
                _ringArranged = made.Arranged;
                Memo.Frames[(_across, _dE)] = made;
            }
        }
        if (_ringFolds.Count == 0)
        {
            throw new Refusal("FreeRingNoFit", "no split of the main path of " + _ringPath.Length.ToString(CultureInfo.InvariantCulture) + " node(s) round the ring fits the inner rectangle " + Pt(_ix1 - _ix0) + " x " + Pt(_iy1 - _iy0));
        }
        int failedEdge = -1;
        string shortfall = null;
        FreeOutcome outcome = null;
        double nearScale = double.MaxValue;
        double leastScale = double.MaxValue;
        string nearest = "";
        bool anyFits = false;
        try
        {
            // Stops after 3 folds are routed in this call, or once _ringLaid reaches 6. _ringLaid
            // is not reset here, so the second limit counts across calls on this instance.
            for (int laid = 0, k = 0; k < _ringFolds.Count && laid < 3 && _ringLaid < 6; k++)
            {
                RingCut(k);
                // A fold failing the least-gutter bound only updates shortfall, kept for the
                // smallest scale. Scale is the larger overflow ratio: a layout of 1200 x 800 in
                // 1000 x 1000 gives 1.2.
                if (!RingFitsAtLeast())
                {
                    double scale = Math.Max((double)_layoutW / (double)(_ix1 - _ix0), (double)_layoutH / (double)(_iy1 - _iy0));
                    if (scale < leastScale)
                    {
                        leastScale = scale;
                        shortfall = "the ring " + _ringFolds[k] + " needs at least " + Pt(_layoutW) + " x " + Pt(_layoutH) + " of " + Pt(_ix1 - _ix0) + " x " + Pt(_iy1 - _iy0);
                    }
                }
                else
                {
                    anyFits = true;
                    _banned.Clear();
                    _claimsOff = false;
                    Array.Clear(_joinOrder);
                    bool routed = false;
                    bool counted = false;
                    int lastBlocker = -1;
                    // Up to five attempts per fold. The claims toggle below can repeat an attempt
                    // number once more. An AssignPorts refusal is rethrown on the first attempt
                    // and only ends the attempts later.
                    for (int attempt = 0; attempt <= 4 && !routed; attempt++)
                    {
                        _first.Clear();
                        _ringGrown.Clear();
                        try
                        {
                            AssignPorts();
                        }
                        catch (Refusal)
                        {
                            if (attempt == 0)
                            {
                                throw;
                            }
                            break;
                        }
                        // The budget spent before laying is passed to Routed so that it can
                        // account for this fold's cost.
                        long spent = _b.Spent;
                        RoutedFold fold = Laying(0);
                        InitialGutters();
                        OuterTracks();
                        if (_sweep == 1 && !FacingTracks())
                        {
                            break;
                        }
                        int done = Rounds(k, ref shortfall, ref failedEdge, out int blocker);
                        // _ringLaid grows at most once per fold, and only when the first attempt
                        // either finished or named a blocker.
                        if (attempt == 0 && !counted && (done >= 0 || blocker >= 0))
                        {
                            _ringLaid++;
                            counted = true;
                        }
                        // On success, a false result from Routed returns the current outcome at
                        // once. Otherwise Sides runs, and a false from Short(0L) moves on to the
                        // next fold instead of returning.
                        if (done >= 0)
                        {
                            routed = true;
                            laid++;
                            FreeOutcome before = outcome;
                            if (!Routed(fold, done, spent, ref outcome))
                            {
                                return outcome;
                            }
                            Sides(before, _routed[_routed.Count - 1], ref outcome);
                            if (!Short(0L))
                            {
                                break;
                            }
                            return outcome;
                        }
                        if (!Fits())
                        {
                            double scale = Math.Max((double)_layoutW / (double)(_ix1 - _ix0), (double)_layoutH / (double)(_iy1 - _iy0));
                            if (scale < nearScale)
                            {
                                nearScale = scale;
                                nearest = "the ring " + _ringFolds[k] + " needs " + Pt(_layoutW) + " x " + Pt(_layoutH);
                            }
                        }
                        // The first failure with bound claims switches claims off and repeats the
                        // same attempt number. Later failures ban both end ports of the blocking
                        // edge. The non-short-circuit | makes sure both are added, and if neither
                        // was new the attempts stop.
                        if (_claimsBound && !_claimsOff)
                        {
                            _claimsOff = true;
                            attempt--;
                        }
                        else
                        {
                            if (blocker < 0)
                            {
                                break;
                            }
                            lastBlocker = blocker;
                            if (!(_banned.Add((_from[blocker], blocker, _sFrom[blocker])) | _banned.Add((_to[blocker], blocker, _sTo[blocker]))))
                            {
                                break;
                            }
                        }
                    }
                    // When routing never succeeded, Repair is tried once on the last blocker; a
                    // repaired fold counts as laid.
                    if (!routed && _repair && lastBlocker >= 0 && Repair(lastBlocker, 0, ref outcome))
                    {
                        laid++;
                        if (Short(0L))
                        {
                            return outcome;
                        }
                    }
                }
            }
            Polish(Array.Empty<List<int>>(), ref outcome);
        }
        catch (StageBudget.StopException stop) when (outcome != null)
        {
            StoppedShort(stop);
            return outcome;
        }
        finally
        {
            _b.Ceiling = Cap;
        }
        if (outcome != null)
        {
            return outcome;
        }
        // Refusal messages in order of priority: an edge that could not be routed, then no fold
        // passing even the least-gutter bound, then the nearest full layout or the shortfall.
        if (failedEdge >= 0)
        {
            throw new Refusal("FreeRouteNotFound", "line " + _req.Edges[failedEdge].Id.Value + " finds no clean route or label room in any ring that fits (last: " + _why + ")");
        }
        if (!anyFits)
        {
            throw new Refusal("FreeRingNoFit", "no split of the main path fits even with the least gutters; nearest: " + shortfall);
        }
        string reason = nearest.Length <= 0 ? (shortfall ?? "no ring fits") : "nearest: " + nearest + " of " + Pt(_ix1 - _ix0) + " x " + Pt(_iy1 - _iy0);
        throw new Refusal("FreeNoFit", reason + "; " + _ringFolds.Count.ToString(CultureInfo.InvariantCulture) + " ring(s) fit before their nodes off the main path were placed");
    }

    /// <summary>
    /// Assigns consecutive runs of the main path to the left, bottom, right and top sides, in that
    /// order. Each side's span is its summed sizes plus a gap between neighbours: heights 100, 200
    /// and 150 with a gap of 40 give 530. Prefix sums and range maxima let each split be measured
    /// in constant time.
    /// </summary>
    void RingFolds()
    {
        _ringFolds.Clear();
        long width = _ix1 - _ix0;
        long height = _iy1 - _iy0;
        long gap = 2L * _clear;
        var fitting = new List<(int, int, long, int, RingPlacement.Split)>();
        int count = _ringPath.Length;
        long[] sumH = new long[count + 1];
        long[] sumW = new long[count + 1];
        long[,] maxH = new long[count, count + 1];
        long[,] maxW = new long[count, count + 1];
        for (int i = 0; i < count; i++)
        {
            sumH[i + 1] = sumH[i] + _h[_ringPath[i]];
            sumW[i + 1] = sumW[i] + _w[_ringPath[i]];
            for (int j = i + 1; j <= count; j++)
            {
                _b.Step();
                maxH[i, j] = Math.Max(j > i + 1 ? maxH[i, j - 1] : 0L, _h[_ringPath[j - 1]]);
                maxW[i, j] = Math.Max(j > i + 1 ? maxW[i, j - 1] : 0L, _w[_ringPath[j - 1]]);
            }
        }
        List<RingPlacement.Split> splits = RingPlacement.Splits(count, _b);
        for (int m = 0; m < splits.Count; m++)
        {
            RingPlacement.Split split = splits[m];
            int[] sides = [split.Left, split.Bottom, split.Right, split.Top];
            long[] spanH = new long[4];
            long[] spanW = new long[4];
            long[] tallest = new long[4];
            long[] widest = new long[4];
            for (int s = 0, at = 0; s < 4; s++)
            {
                if (sides[s] != 0)
                {
                    int end = at + sides[s];
                    spanH[s] = sumH[end] - sumH[at] + (sides[s] - 1) * gap;
                    spanW[s] = sumW[end] - sumW[at] + (sides[s] - 1) * gap;
                    tallest[s] = maxH[at, end];
                    widest[s] = maxW[at, end];
                }
                at += sides[s];
            }
            long across = Math.Max(spanW[1], spanW[3]);
            // Width is the widest left node, a gap, the wider of the bottom and top spans, and the
            // widest right node plus a gap when a right side exists. Height is the larger of the
            // left and right spans, or the tallest bottom node plus the tallest top node and a
            // gap.
            long needW = widest[0] + gap + across + (split.Right > 0 ? gap + widest[2] : 0L);
            long needH = Math.Max(Math.Max(spanH[0], spanH[2]), tallest[1] + (split.Top > 0 ? gap + tallest[3] : 0L));
            if (needW <= width && needH <= height)
            {
                fitting.Add((split.Top, split.Right, Math.Max(needW * (height / U), needH * (width / U)), m, split));
            }
        }
        // Fitting splits are ordered by fewer top nodes, then fewer right nodes, then the smaller
        // scaled size, then the split index.
        fitting.Sort((p, q) => p.Item1 != q.Item1 ? p.Item1.CompareTo(q.Item1) : p.Item2 != q.Item2 ? p.Item2.CompareTo(q.Item2) : p.Item3 != q.Item3 ? p.Item3.CompareTo(q.Item3) : p.Item4.CompareTo(q.Item4));
        foreach (var entry in fitting)
        {
            _ringFolds.Add(entry.Item5);
        }
        // The arrangements start as all null and are filled lazily by RingCut.
        _ringArranged = new RingPlacement.Arrangement[_ringFolds.Count];
    }

    /// <summary>
    /// Loads fold k: its arrangement is computed once and cached, then its rows and columns are
    /// copied so that mirroring doesn't alter the cached arrays.
    /// </summary>
    void RingCut(int k)
    {
        RingPlacement.Arrangement arranged = _ringArranged[k];
        if (arranged == null)
        {
            string[] names = new string[_n];
            for (int i = 0; i < _n; i++)
            {
                names[i] = _id[i].Value;
            }
            arranged = RingPlacement.Arrange(_n, _from, _to, _ret, names, _ringPath, _ringAnchor, _ringFolds[k], _w, _h, 2L * _arrive, _ix1 - _ix0, _iy1 - _iy0, _b);
            _ringArranged[k] = arranged;
        }
        _k = k;
        _rows = arranged.Rows;
        _cols = arranged.Cols;
        _row = (int[])arranged.Row.Clone();
        _col = (int[])arranged.Col.Clone();
        if (_mirror)
        {
            for (int v = 0; v < _n; v++)
            {
                _col[v] = _cols - 1 - _col[v];
            }
        }
        // Runs 0 to 3 are the ring's sides, and each non-empty one gets a shared way. Nodes off
        // those runs each get a one-node way built from their anchor's run.
        int[] wayOf = new int[4];
        Array.Fill(wayOf, -1);
        int[] perRun = new int[4];
        for (int v = 0; v < _n; v++)
        {
            if (arranged.Run[v] < 4)
            {
                perRun[arranged.Run[v]]++;
            }
        }
        var ways = new List<FreeRunWay>();
        for (int r = 0; r < 4; r++)
        {
            if (perRun[r] != 0)
            {
                wayOf[r] = ways.Count;
                ways.Add(RingWay(r, perRun[r]));
            }
        }
        _run = new int[_n];
        for (int v = 0; v < _n; v++)
        {
            if (arranged.Run[v] < 4)
            {
                _run[v] = wayOf[arranged.Run[v]];
            }
            else
            {
                FreeRunWay own = RingWay(arranged.Run[_ringAnchor[v]], 1);
                _run[v] = ways.Count;
                own.Count = 1;
                ways.Add(own);
            }
        }
        // Empty rows and columns are closed before every way receives the final row count.
        CloseRows();
        CloseColumns();
        for (int i = 0; i < ways.Count; i++)
        {
            FreeRunWay way = ways[i];
            way.Rows = _rows;
            ways[i] = way;
        }
        _way = ways.ToArray();
        _runs = _way.Length;
    }

    /// <summary>
    /// Lower-bound test: all column and gutter pads are set to _clear, then coordinates are
    /// computed and checked with Fits.
    /// </summary>
    bool RingFitsAtLeast()
    {
        InitialGutters();
        _padLo = new long[2, _cols + 1];
        _padHi = new long[2, _runs * (_rows + 1)];
        for (int c = 0; c <= _cols; c++)
        {
            _padLo[0, c] = _clear;
            _padLo[1, c] = _clear;
        }
        for (int g = 0; g < _runs * (_rows + 1); g++)
        {
            _padHi[0, g] = _clear;
            _padHi[1, g] = _clear;
        }
        Coordinates();
        return Fits();
    }

    /// <summary>
    /// Grows, at most once per edge per attempt (_ringGrown is cleared each attempt), the gutter
    /// that a labelled edge's first segment leaves through, so the label can fit. need - reach =
    /// 400 with Pitch 100 grows it by 4 tracks. Tracks are capped at 8, and a gutter already at 8
    /// returns false.
    /// </summary>
    bool RingGrowsLabel(int e)
    {
        if (!_lab[e])
        {
            return false;
        }
        List<(long, long)> path = _path[e];
        if (path == null || path.Count < 2 || _labelBox[e].HasValue || !_ringGrown.Add(e))
        {
            return false;
        }
        int from = _from[e];
        bool sideways = _sFrom[e] is Side.Left or Side.Right;
        long reach = sideways ? Math.Abs(path[1].Item1 - path[0].Item1) : Math.Abs(path[1].Item2 - path[0].Item2);
        long need = _dE + (sideways ? _lw[e] : _lh[e]) + (path.Count == 2 ? Math.Max(TerminalZone, _dE) : 19456L) + (Direct(e) ? _dE : 0L);
        int grow = (int)Math.Max(1L, (need - reach + Pitch - 1L) / Pitch);
        (int[] tracks, int at) = _sFrom[e] switch
        {
            Side.Right => (_tv, RightGutter(from)),
            Side.Left => (_tv, _col[from]),
            Side.Bottom => (_th, Hg(_run[from], _row[from] + 1)),
            _ => (_th, Hg(_run[from], _row[from])),
        };
        if (tracks[at] >= 8)
        {
            return false;
        }
        tracks[at] = Math.Min(8, tracks[at] + grow);
        return true;
    }

    /// <summary>
    /// Runs 0 and 2 take true with opposite directions +1 and -1. Run 1 and any other run take
    /// false, and their directions swap when mirrored.
    /// </summary>
    FreeRunWay RingWay(int run, int count)
    {
        return run switch
        {
            0 => new FreeRunWay(true, 1, 0, count, 0),
            2 => new FreeRunWay(true, -1, 0, count, 0),
            1 => new FreeRunWay(false, _mirror ? -1 : 1, 0, count, 0),
            _ => new FreeRunWay(false, _mirror ? 1 : -1, 0, count, 0),
        };
    }

    /// <summary>
    /// Renumbers the rows so that empty ones are removed and order is kept: with used rows 0, 2 and
    /// 3 of 4, they become 0, 1 and 2, and _rows becomes 3.
    /// </summary>
    void CloseRows()
    {
        bool[] used = new bool[_rows];
        for (int v = 0; v < _n; v++)
        {
            used[_row[v]] = true;
        }
        int[] moved = new int[_rows];
        int kept = 0;
        for (int r = 0; r < _rows; r++)
        {
            moved[r] = kept;
            if (used[r])
            {
                kept++;
            }
        }
        for (int v = 0; v < _n; v++)
        {
            _row[v] = moved[_row[v]];
        }
        _rows = kept;
    }
}
