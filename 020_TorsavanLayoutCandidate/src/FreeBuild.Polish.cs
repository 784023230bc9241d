/*
 * Takes a routed layout and tries to shorten and straighten it while keeping the best outcome
 * found within a work budget. Routed records each round's plain and shortened results as a fold.
 * Polish later replays those folds through Relay, which rebuilds the live state and checks it
 * reproduces the recorded totals. It then lets Straighten try node moves and runs a side pass on
 * any improvement. Shorten and Compact reroute edges in place and roll back to a snapshot when
 * nothing improves. Keep and Hold choose the best outcome and set the budget reserve. Short tests
 * that budget. Every step mutates shared fields (_col, _row, _banned, _joinOrder, _path, track
 * counts), so a snapshot from KeptColumns must be restored with Lay before each new trial.
 */
namespace Torsavan.Layout.Candidate;

using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

internal sealed partial class FreeBuild
{
    // Neighbour cells still untouched. Not the board's edge, and not
    // a cell another NODE of the same run sits in.
    private System.Collections.Generic.List<(int Row, int Col)> FreeNeighbours(
        int v, int[] row, int[] col)
    {
        // Collects candidate cells from the 3×3 block around v, skipping the centre. For example,
        // a node at row 0, column 0 can yield at most (0,1), (1,0) and (1,1).
        var r = new System.Collections.Generic.List<(int, int)>();
        for (int dr = -1; dr <= 1; dr++)
        {
            for (int dc = -1; dc <= 1; dc++)
            {
                var nr = row[v] + dr;
                var nc = col[v] + dc;
                if (dr == 0 && dc == 0) continue;
                // The row bound comes from v's own run, while the column bound is the board-wide
                // column count.
                if (nr < 0 || nr >= _way[_run[v]].Rows || nc < 0 || nc >= _cols)
                {
                    continue;
                }
                // With lanes active, a neighbour must lie in a column of v's own lane.
                if (_lanes > 0 && _colLane[nc] != _laneOf[v]) continue;
                if (_ring)
                {
                    // Ring layouts use their own occupancy test and skip the linear scan below.
                    if (RingCellFree(v, nr, nc, row, col)) r.Add((nr, nc));
                    continue;
                }
                var claimed = false;
                // Linear scan over all nodes for each neighbour. A cell counts as taken only by a
                // node of the same run; nodes of other runs may share row and column numbers.
                for (int u = 0; u < _n; u++)
                {
                    if (_run[u] == _run[v] && row[u] == nr && col[u] == nc)
                    {
                        claimed = true;
                        break;
                    }
                }
                if (!claimed) r.Add((nr, nc));
            }
        }
        return r;
    }

    /// <summary>
    /// Snapshots everything a later replay needs into a RoutedFold: rows, the column and lane
    /// arrays, banned sides, join order and the two flags. It copies them so later mutation of the
    /// live fields leaves the fold unchanged.
    /// </summary>
    private RoutedFold Laying(int pass) =>
        new RoutedFold(_k, pass, (int[])_row.Clone(), KeptColumns(),
            new System.Collections.Generic.HashSet<(int, int, Side)>(_banned),
            (System.Collections.Generic.List<int>[])_joinOrder.Clone(), _claimsOff, _returnsLast);

    /// <summary>
    /// Records the plain result first, so an outcome survives even if the budget runs out before
    /// shortening. Returns false in that case, and otherwise returns whether budget remains after
    /// the fold is stored.
    /// </summary>
    private bool Routed(RoutedFold fold, int round, long laid, ref FreeOutcome? best)
    {
        var first = Output(round);
        Keep(ref best, first);
        if (Short()) return false;
        Shorten();
        Compact();
        var shortened = Output(round);
        Keep(ref best, shortened);
        // Work is the budget spent since the caller's mark `laid`. Polish uses it to decide
        // whether replaying this fold is affordable.
        fold.Work = _b.Spent - laid;
        fold.Totals = Totals();
        // When BendsBeforeCost is set and the bend counts differ, fewer bends wins. Otherwise
        // lower cost wins. Example: first has 4 bends at cost 100 and shortened has 3 at cost 110;
        // with the rule on, shortened stands.
        var better = _rules.BendsBeforeCost && shortened.Bends != first.Bends
            ? shortened.Bends < first.Bends
            : shortened.Cost < first.Cost;
        fold.Drawn = fold.Stands = better ? shortened : first;
        _routed.Add(fold);
        return !Short();
    }

    private void Sides(FreeOutcome? held, RoutedFold fold, ref FreeOutcome? best)
    {
        // A ref parameter cannot be captured by a lambda, so the callback updates a local. The
        // finally block writes it back even if Run throws.
        var chosen = best;
        try
        {
            LineSides.Run(
                new FoldSides(this, _k, fold.Drawn, fold.Work, drawn => FoldSideDrawn(held, fold, ref chosen, drawn)),
                _b, _rules.StraightAgain);
        }
        finally
        {
            best = chosen;
        }
    }

    private void Polish(System.Collections.Generic.List<int>[] order, ref FreeOutcome? best)
    {
        // Visits recorded folds in a fixed order: best standing outcome by reading comparison,
        // then plain comparison, then original index as the tie-break.
        if (!_rules.CutBends) return;
        var folds = new System.Collections.Generic.List<int>();
        for (int i = 0; i < _routed.Count; i++) folds.Add(i);
        folds.Sort((x, y) =>
        {
            var reading = _routed[x].Stands.CompareReading(_routed[y].Stands);
            if (reading != 0) return reading;
            var plain = _routed[x].Stands.ComparePlain(_routed[y].Stands);
            return plain != 0 ? plain : x.CompareTo(y);
        });
        foreach (var index in folds)
        {
            _b.Step();
            var fold = _routed[index];
            // Skips a fold when the remaining budget cannot cover the work it took originally, or
            // when Relay cannot rebuild the same layout.
            if (Short(fold.Work) || !Relay(fold, order)) continue;
            var work = fold.Work;
            var held = best;
            var drawn = Straighten(held, fold.Drawn, ref work, ref best, out var laid);
            // Straighten may have changed the live state. Stopping here on a short budget leaves
            // best as Straighten set it.
            if (Short()) return;
            // Straighten returns the same object unless it accepted a move. Without a laid layout
            // there is no consistent state for the side pass to work from.
            if (ReferenceEquals(drawn, fold.Drawn) || !laid) continue;
            var chosen = best;
            try
            {
                LineSides.Run(
                    new FoldSides(this, _k, drawn, work, side => PolishSideDrawn(held, ref chosen, side)),
                    _b, _rules.StraightAgain);
            }
            finally
            {
                best = chosen;
            }
            if (Short()) return;
        }
    }

    /// <summary>
    /// Rebuilds the live state of a recorded fold and reruns routing. Returns true only when the
    /// resulting totals match the recorded ones, so Straighten starts from the same layout the fold
    /// describes.
    /// </summary>
    private bool Relay(RoutedFold fold, System.Collections.Generic.List<int>[] order)
    {
        if (_ring)
        {
            // When tails split there are two passes. Even passes route sideways, and passes from
            // the second onward enable merges. Example: with TailSplits, pass 0 is sideways
            // without merges and pass 2 is sideways with merges. Without it, sideways is always
            // off and merges start at pass 1.
            var passes = TailSplits(fold.K) ? 2 : 1;
            Sideways(fold.Pass % passes == 0 && TailSplits(fold.K));
            if (_bankable) Merges(fold.Pass >= passes);
            RingCut(fold.K);
        }
        else
        {
            var columns = Prepare(fold.Pass, fold.K, order);
            if (columns == null) return false;
            Cut(columns, fold.K);
        }
        if (HeldFold() != null) return false;
        // Rows and columns are restored after the cut step, which runs on the current state, and
        // before Attempt.
        System.Array.Copy(fold.Row, _row, _n);
        Lay(fold.Columns, fold.Banned, fold.JoinOrder);
        RowGutters();
        _claimsOff = fold.ClaimsOff;
        _returnsLast = fold.ReturnsLast;
        if (Attempt() < 0) return false;
        Shorten();
        Compact();
        var now = Totals();
        var then = fold.Totals;
        return now.Item1 == then.Item1 && now.Item2 == then.Item2;
    }

    /// <summary>
    /// One full routing attempt on the current rows and columns. Returns the round index on success
    /// and -1 on failure.
    /// </summary>
    private int Attempt()
    {
        _first.Clear();
        try
        {
            AssignPorts();
        }
        catch (Refusal)
        {
            return -1;
        }
        InitialGutters();
        OuterTracks();
        if (_sweep == 1 && !FacingTracks())
        {
            // Retries recursively as long as SmallJoinGivenUp returns true.
            return SmallJoinGivenUp() ? Attempt() : -1;
        }
        string? detail = null;
        var stuck = -1;
        var round = Rounds(_k, ref detail, ref stuck, out var tried);
        Observe("again", _k, -1, -1, round, tried, detail);
        if (round >= 0 || !SmallJoinGivenUp()) return round;
        return Attempt();
    }

    /// <summary>
    /// Greedy improvement over node positions. Nodes at forks, targets of direct edges and nodes
    /// spanning several columns stay fixed. Each trial starts from the kept snapshot, applies one
    /// move and reruns routing. The first move that strictly lowers total length, and whose outcome
    /// is no worse than the current one, becomes the new snapshot, and candidates are regenerated.
    /// </summary>
    private FreeOutcome Straighten(
        FreeOutcome? held, FreeOutcome drawn, ref long tryWork, ref FreeOutcome? best, out bool laid)
    {
        var fixedNodes = new System.Collections.Generic.HashSet<int>();
        foreach (var fork in _forks)
        {
            fixedNodes.Add(fork.Item1);
            foreach (var arm in fork.Item2) fixedNodes.Add(_to[arm]);
        }
        for (int e = 0; e < _m; e++)
        {
            if (Direct(e)) fixedNodes.Add(_to[e]);
        }
        for (int v = 0; v < _n; v++)
        {
            if (Span(v) > 1) fixedNodes.Add(v);
        }
        var length = Totals().Item1;
        var kept = KeptColumns();
        var keptRow = (int[])_row.Clone();
        var keptBanned = new System.Collections.Generic.HashSet<(int, int, Side)>(_banned);
        var keptOrder = (System.Collections.Generic.List<int>[])_joinOrder.Clone();
        var dirty = false;
        var moved = true;
        // moved starts true so that at least one sweep runs. A zero total length leaves nothing to
        // shorten.
        while (moved && length > 0)
        {
            moved = false;
            var moves = new System.Collections.Generic.List<(int Node, int Col, int Row)>();
            // Column moves carry row -1 and row moves carry column -1. The sign decides which
            // coordinate is changed below.
            foreach (var (node, toCol) in Shifts(fixedNodes, kept.Item1)) moves.Add((node, toCol, -1));
            if (_rules.BranchRowShifts)
            {
                foreach (var (node, toRow) in RowShifts(fixedNodes, kept.Item1, keptRow)) moves.Add((node, -1, toRow));
            }
            foreach (var (node, toCol, toRow) in moves)
            {
                if (Short(tryWork)) break;
                var spent = _b.Spent;
                // Restores the snapshot before every trial so that each move is tried on its own
                // and not stacked on a failed one.
                Lay(kept, keptBanned, keptOrder);
                if (_rules.BranchRowShifts) System.Array.Copy(keptRow, _row, _n);
                if (toRow >= 0) _row[node] = toRow;
                else _col[node] = toCol;
                CloseColumns();
                var round = Attempt();
                // Once a trial has run, the live state differs from the snapshot until a move is
                // accepted.
                dirty = true;
                if (round >= 0)
                {
                    Shorten();
                    Compact();
                    var now = Totals().Item1;
                    var outcome = now < length ? Output(round) : null;
                    // Row moves must not rank worse than the current drawing. Column moves must
                    // not cost more.
                    if (outcome != null
                        && (toRow >= 0 ? outcome.CompareRank(drawn) <= 0 : outcome.Cost <= drawn.Cost))
                    {
                        length = now;
                        drawn = outcome;
                        // best becomes held when held ranks no worse than the new drawing.
                        // Otherwise it becomes the new drawing, and Hold updates the reserve for
                        // it.
                        Hold(best = held != null && held.CompareRank(drawn) <= 0 ? held : drawn);
                        kept = KeptColumns();
                        keptRow = (int[])_row.Clone();
                        keptBanned = new System.Collections.Generic.HashSet<(int, int, Side)>(_banned);
                        keptOrder = (System.Collections.Generic.List<int>[])_joinOrder.Clone();
                        dirty = false;
                        moved = true;
                    }
                }
                // tryWork becomes the costliest single trial so far. Short(tryWork) then lets a
                // trial start only if that much budget is still free.
                tryWork = System.Math.Max(tryWork, _b.Spent - spent);
                if (moved) break;
            }
        }
        // laid tells the caller whether the live state matches the returned drawing. A failed
        // final trial is undone by re-laying the snapshot and routing it once more.
        laid = !dirty;
        if (dirty && !Short(tryWork))
        {
            Lay(kept, keptBanned, keptOrder);
            if (_rules.BranchRowShifts) System.Array.Copy(keptRow, _row, _n);
            if (Attempt() >= 0)
            {
                Shorten();
                Compact();
                laid = true;
            }
        }
        return drawn;
    }

    /// <summary>
    /// Proposes column moves from edges that bend, most bends first and then lowest edge index.
    /// Each edge suggests moving its target into its source's column and its source into its
    /// target's column. Example: a path of 5 points has 3 bends.
    /// </summary>
    private System.Collections.Generic.List<(int Node, int Col)> Shifts(
        System.Collections.Generic.HashSet<int> fixedNodes, int[] col)
    {
        var bent = new System.Collections.Generic.List<(int Bends, int Edge)>();
        for (int e = 0; e < _m; e++)
        {
            var path = _path[e];
            if (path != null && path.Count > 2) bent.Add((path.Count - 2, e));
        }
        bent.Sort((a, b) => a.Bends != b.Bends ? b.Bends.CompareTo(a.Bends) : a.Edge.CompareTo(b.Edge));
        var shifts = new System.Collections.Generic.List<(int Node, int Col)>();
        foreach (var (_, e) in bent)
        {
            _b.Step();
            foreach (var (v, c) in new[] { (_to[e], col[_from[e]]), (_from[e], col[_to[e]]) })
            {
                if (!fixedNodes.Contains(v) && CanShift(v, c, col) && !shifts.Contains((v, c)))
                {
                    shifts.Add((v, c));
                }
            }
        }
        return shifts;
    }

    /// <summary>
    /// A column move is allowed when the node would land between the lowest and highest columns
    /// used by the other nodes of its run and lane, and no such node in the same row sits in the
    /// inclusive span it crosses. Example: a node moving from column 2 to 5 is blocked by a
    /// same-row neighbour at column 4. With no other such nodes, lo stays int.MaxValue and the move
    /// is refused.
    /// </summary>
    private bool CanShift(int v, int c, int[] col)
    {
        if (_ring) return RingCanShift(v, c, col);
        if (c == col[v]) return false;
        var lo = int.MaxValue;
        var hi = -1;
        var from = System.Math.Min(c, col[v]);
        var to = System.Math.Max(c, col[v]);
        for (int u = 0; u < _n; u++)
        {
            if (u == v || _run[u] != _run[v] || LaneOf(u) != LaneOf(v)) continue;
            if (_row[u] == _row[v] && col[u] >= from && col[u] <= to) return false;
            lo = System.Math.Min(lo, col[u]);
            hi = System.Math.Max(hi, col[u]);
        }
        return c >= lo && c <= hi;
    }

    // Columns, column count, each column's lane, each lane's first and last column
    private System.ValueTuple<int[], int, int[], int[], int[]> KeptColumns() =>
        ((int[])_col.Clone(), _cols, (int[])_colLane.Clone(),
            (int[])_laneLo.Clone(), (int[])_laneHi.Clone());

    /// <summary>
    /// Restores a snapshot from KeptColumns. Lane arrays are cloned again so later edits to the
    /// live arrays cannot reach the snapshot. _col is copied into the existing array, so it must
    /// hold at least _n entries.
    /// </summary>
    private void Lay(
        System.ValueTuple<int[], int, int[], int[], int[]> kept,
        System.Collections.Generic.HashSet<(int, int, Side)> banned,
        System.Collections.Generic.List<int>[] joinOrder)
    {
        System.Array.Copy(kept.Item1, _col, _n);
        _cols = kept.Item2;
        _colLane = (int[])kept.Item3.Clone();
        _laneLo = (int[])kept.Item4.Clone();
        _laneHi = (int[])kept.Item5.Clone();
        _banned.Clear();
        _banned.UnionWith(banned);
        _joinOrder = (System.Collections.Generic.List<int>[])joinOrder.Clone();
    }

    /// <summary>
    /// The reserve is held back from the remaining units, and the short flag stays set once raised.
    /// Example: 1000 units, 700 spent and reserve 200 leave 100 free, so a need of 150 counts as
    /// short.
    /// </summary>
    private bool Short(long need = 0L)
    {
        if (_b.Units - _b.Spent - _reserve >= need) return false;
        _short = true;
        return true;
    }

    private void StoppedShort(StageBudget.StopException stop)
    {
        // Only a stop carrying the default Stop value marks the build as short.
        if (stop.Stop == default) _short = true;
    }

    /// <summary>
    /// Describes how each arm of join t approaches its port. Turn is the sign of the second-to-last
    /// segment across the port's outward axis, or 0 when there is no such segment or it lies along
    /// that axis. Reach is how far that corner sits from the port. Bent means the segment before it
    /// runs along the outward axis. Last is the length of the final segment.
    /// </summary>
    private System.Collections.Generic.List<(int Arm, int Turn, long Reach, bool Bent, long Last)> JoinArms(int t)
    {
        var node = _joins[t].Item1;
        var arms = _joins[t].Item2;
        var side = _sTo[arms[0]];
        var (px, py) = Port(node, side);
        var across = Out(side).Item1;
        var result = new System.Collections.Generic.List<(int Arm, int Turn, long Reach, bool Bent, long Last)>();
        foreach (var arm in arms)
        {
            var path = _path[arm];
            var n = path.Count;
            var last = System.Math.Abs(path[n - 1].Item1 - path[n - 2].Item1)
                + System.Math.Abs(path[n - 1].Item2 - path[n - 2].Item2);
            if (n < 3)
            {
                result.Add((arm, 0, 0L, false, last));
                continue;
            }
            // The penultimate segment is read from point n-2 back to n-3, so the sign gives the
            // direction away from the final corner.
            long dx = System.Math.Sign(path[n - 3].Item1 - path[n - 2].Item1);
            long dy = System.Math.Sign(path[n - 3].Item2 - path[n - 2].Item2);
            if ((dx != 0L) == (across != 0))
            {
                result.Add((arm, 0, 0L, false, last));
                continue;
            }
            var turn = (int)(across != 0 ? dy : dx);
            var reach = across != 0
                ? System.Math.Abs(path[n - 3].Item2 - py)
                : System.Math.Abs(path[n - 3].Item1 - px);
            var bent = n >= 4 && (path[n - 4].Item1 != path[n - 3].Item1) == (across != 0);
            result.Add((arm, turn, reach, bent, last));
        }
        return result;
    }

    /// <summary>
    /// Flags a join whose arms turning the same way cross near the port. Equal reach is a fault
    /// only when both arms are bent. With unequal reach, the nearer arm must be bent, and the flag
    /// depends on how the final lengths compare. Example: reach 3 with last 5 against reach 1 with
    /// last 2, the nearer arm bent, is flagged. Returns the join's first arm, not the offending
    /// one.
    /// </summary>
    private int? JoinOutOfOrder()
    {
        for (int t = 0; t < _joins.Count; t++)
        {
            if (_joinParted[t]) continue;
            var arms = JoinArms(t);
            for (int i = 0; i < arms.Count; i++)
            {
                for (int j = i + 1; j < arms.Count; j++)
                {
                    var a = arms[i];
                    var b = arms[j];
                    if (a.Turn == 0 || a.Turn != b.Turn) continue;
                    if (a.Reach == b.Reach)
                    {
                        if (a.Bent && b.Bent) return _joins[t].Item2[0];
                    }
                    else if ((a.Reach > b.Reach ? b.Bent : a.Bent) && (a.Reach > b.Reach) != (a.Last < b.Last))
                    {
                        return _joins[t].Item2[0];
                    }
                }
            }
        }
        return null;
    }

    private bool ReorderJoins()
    {
        var changed = false;
        for (int t = 0; t < _joins.Count; t++)
        {
            if (_joinParted[t]) continue;
            var arms = JoinArms(t);
            // The wanted order puts nearer arms first, with arm index breaking ties.
            arms.Sort((a, b) => a.Reach != b.Reach ? a.Reach.CompareTo(b.Reach) : a.Arm.CompareTo(b.Arm));
            var order = arms.Select(a => a.Arm).ToList();
            if (order.SequenceEqual(_joinAssigned[t])) continue;
            // When no join anywhere is out of order, this returns false at the first differing
            // join and leaves orders already set earlier in this loop in place.
            if (!JoinOutOfOrder().HasValue) return false;
            _joinOrder[t] = order;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Tracks the plain best only when ReadingFirst is set. That plain best overrides the ranked
    /// choice when it reads better. It also wins on a reading tie when the choice has more than one
    /// extra bend or more snakes. Example: plain best with 3 bends beats a same-reading choice with
    /// 5. Hold runs only when best actually changes.
    /// </summary>
    private void Keep(ref FreeOutcome? best, FreeOutcome drawn)
    {
        if (_rules.ReadingFirst && (_plainBest == null || drawn.ComparePlain(_plainBest) < 0))
        {
            _plainBest = drawn;
        }
        var chosen = best == null || drawn.CompareRank(best) < 0 ? drawn : best;
        if (_plainBest != null && _plainBest.CompareReading(chosen) < 0)
        {
            chosen = _plainBest;
        }
        if (_plainBest != null && !ReferenceEquals(chosen, _plainBest)
            && chosen.CompareReading(_plainBest) == 0
            && (chosen.Bends > _plainBest.Bends + 1 || chosen.Snakes > _plainBest.Snakes))
        {
            chosen = _plainBest;
        }
        if (ReferenceEquals(chosen, best)) return;
        best = chosen;
        Hold(chosen);
    }

    private void Hold(FreeOutcome drawn)
    {
        // The ceiling leaves room for the reserve, so later work cannot use the budget needed to
        // emit this drawing.
        _reserve = Reserve(drawn);
        _b.Ceiling = System.Math.Min(Cap, _b.Units - _reserve);
        if (_plainHeld != null)
        {
            var reading = drawn.CompareReading(_plainHeld);
            // _plainHeld is replaced only by a drawing that reads strictly better, or reads
            // equally and is strictly better plain.
            if (reading > 0 || (reading == 0 && drawn.ComparePlain(_plainHeld) >= 0)) return;
        }
        _plainHeld = drawn;
    }

    private long Reserve(FreeOutcome drawn)
    {
        var declared = _rules.DeclaredInset ? NodeInset.Declared(drawn.Drawing, Declaring()) : drawn.Drawing;
        var scaled = _rung is { } rung ? UniformScaleDrawing.Scale(declared, rung) : declared;
        // Sizes the reserve from the emitted geometry. Example: a 2000-character geometry gives
        // 10000 unless CompareReserve is larger.
        return System.Math.Max(CompareReserve, 5L * scaled.GeometryJson.Length);
    }

    private System.Collections.Generic.HashSet<string> Declaring()
    {
        // Built once and cached. Ids are quoted with ordinal comparison so they can be matched
        // against the quoted form.
        if (_declaring != null) return _declaring;
        var ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var node in _a.SizedNodes)
        {
            if (NodeInset.Declares(node.Kind)) ids.Add(CodeUnitText.Quote(node.Id.Value));
        }
        return _declaring = ids;
    }

    /// <summary>
    /// Cost is the Manhattan length of every path plus BendCost per bend (points minus 2) plus
    /// BendCost per label off its first segment. Example: (0,0)→(0,4)→(3,4) costs 7 + BendCost.
    /// </summary>
    private long Cost()
    {
        long cost = 0;
        for (int e = 0; e < _m; e++)
        {
            var path = _path[e];
            if (path == null) continue;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                cost += System.Math.Abs(path[i + 1].Item1 - path[i].Item1)
                    + System.Math.Abs(path[i + 1].Item2 - path[i].Item2);
            }
            cost += (path.Count - 2) * BendCost;
        }
        return cost + OffFirst() * BendCost;
    }

    // Arms whose label does not lie along their first segment.
    private int OffFirst()
    {
        // Returns, fork arms, trunk edges, unlabelled edges and straight paths are not counted.
        if (!_labelsAfter) return 0;
        var off = 0;
        for (int e = 0; e < _m; e++)
        {
            if (_ret[e] || _forkOf[e] >= 0 || InTrunk(e)) continue;
            if (_labelBox[e] is not { } box) continue;
            var path = _path[e];
            if (path == null || path.Count < 3) continue;
            var start = path[0];
            var next = path[1];
            // The label box must straddle the first segment's line and lie within that segment's
            // extent along it.
            var onFirst = start.Item2 == next.Item2
                ? box.Item2 <= start.Item2 && start.Item2 <= box.Item4
                    && box.Item1 >= System.Math.Min(start.Item1, next.Item1)
                    && box.Item3 <= System.Math.Max(start.Item1, next.Item1)
                : box.Item1 <= start.Item1 && start.Item1 <= box.Item3
                    && box.Item2 >= System.Math.Min(start.Item2, next.Item2)
                    && box.Item4 <= System.Math.Max(start.Item2, next.Item2);
            if (!onFirst) off++;
        }
        return off;
    }

    /// <summary>
    /// Reroutes the edges with the most excess over a straight connection: the top one in pass 0
    /// and the top two in pass 1, counting only positive excess. A reroute is kept only if routing
    /// succeeds, no join is out of order and total cost drops. The best snapshot is always
    /// installed at the end.
    /// </summary>
    private void Shorten()
    {
        var paths = (System.Collections.Generic.List<(long, long)>[])_path.Clone();
        var boxes = ((long, long, long, long)?[])_labelBox.Clone();
        var sFrom = (Side[])_sFrom.Clone();
        var sTo = (Side[])_sTo.Clone();
        var cost = Cost();
        for (int pass = 0; pass < 2; pass++)
        {
            _b.Step();
            var excess = new System.Collections.Generic.List<(long Excess, int Edge)>();
            for (int e = 0; e < _m; e++)
            {
                if (_forkOf[e] >= 0 || _bankOf[e] >= 0) continue;
                var path = paths[e];
                long length = 0;
                for (int i = 0; i + 1 < path.Count; i++)
                {
                    length += System.Math.Abs(path[i + 1].Item1 - path[i].Item1)
                        + System.Math.Abs(path[i + 1].Item2 - path[i].Item2);
                }
                var direct = System.Math.Abs(path[path.Count - 1].Item1 - path[0].Item1)
                    + System.Math.Abs(path[path.Count - 1].Item2 - path[0].Item2);
                // Example: length 10 with 2 bends and direct distance 6 gives an excess of 4 +
                // 2×BendCost.
                excess.Add((length + (path.Count - 2) * BendCost - direct, e));
            }
            excess.Sort((a, b) => a.Excess != b.Excess ? b.Excess.CompareTo(a.Excess) : a.Edge.CompareTo(b.Edge));
            var reroute = new System.Collections.Generic.List<int>();
            for (int p = 0; p < excess.Count && p <= pass; p++)
            {
                if (excess[p].Excess > 0L) reroute.Add(excess[p].Edge);
            }
            if (reroute.Count == 0) break;
            // Each reroute starts from the best sides found so far, not from a rejected attempt.
            _sFrom = (Side[])sFrom.Clone();
            _sTo = (Side[])sTo.Clone();
            Grid();
            if (RouteAll(reroute) < 0 && !JoinOutOfOrder().HasValue)
            {
                var now = Cost();
                if (now < cost)
                {
                    cost = now;
                    paths = (System.Collections.Generic.List<(long, long)>[])_path.Clone();
                    boxes = ((long, long, long, long)?[])_labelBox.Clone();
                    sFrom = (Side[])_sFrom.Clone();
                    sTo = (Side[])_sTo.Clone();
                }
            }
        }
        _path = paths;
        _labelBox = boxes;
        _sFrom = sFrom;
        _sTo = sTo;
    }

    // Drops tracks no arm runs along, then reroutes; keeps the old tracks if that fails.
    private void Compact()
    {
        // Track counts are only ever lowered, to the number of tracks in use but not below the
        // minimum. Outer gutters may drop to 0, border gutters keep 2 and other gutters keep 1.
        // Horizontal gaps also keep their tree reach, and inner gaps keep 1.
        var tv = (int[])_tv.Clone();
        var th = (int[])_th.Clone();
        var paths = (System.Collections.Generic.List<(long, long)>[])_path.Clone();
        var boxes = ((long, long, long, long)?[])_labelBox.Clone();
        var sFrom = (Side[])_sFrom.Clone();
        var sTo = (Side[])_sTo.Clone();
        var changed = false;
        for (int g = 0; g <= _cols; g++)
        {
            var used = 0;
            for (int j = 0; j < _tv[g]; j++)
            {
                if (RunsAlong(TrackX(g, j), true)) used++;
            }
            var need = System.Math.Max(used, g == 0 || g == _cols ? 0 : Border(g) ? 2 : 1);
            if (need < _tv[g])
            {
                _tv[g] = need;
                changed = true;
            }
        }
        for (int k = 0; k < _runs; k++)
        {
            for (int l = 0; l <= _way[k].Rows; l++)
            {
                var gap = Hg(k, l);
                var used = 0;
                for (int p = 0; p < _th[gap]; p++)
                {
                    // The top gap's tracks start below the run top by OuterEdge. Other gaps start
                    // below the previous row's bottom plus its padding, spaced by Pitch.
                    var y = l == 0
                        ? _runTop[k] + OuterEdge + p * Pitch
                        : _rowTop[Rr(k, l - 1)] + _rowH[Rr(k, l - 1)] + _padHi[0, gap] + p * Pitch;
                    if (RunsAlong(y, false)) used++;
                }
                var reach = gap < _treeReach.Length ? _treeReach[gap] : 0;
                var need = System.Math.Max(System.Math.Max(used, reach), l == 0 || l == _way[k].Rows ? 0 : 1);
                if (need < _th[gap])
                {
                    _th[gap] = need;
                    changed = true;
                }
            }
        }
        // After dropping tracks, coordinates are recomputed and all edges rerouted. Any failed
        // check restores the saved counts, sides, coordinates, paths and label boxes.
        if (!changed) return;
        OuterTracks();
        Coordinates();
        if (Fits())
        {
            Centre();
            if (LaneEndsClear())
            {
                Grid();
                if (RouteAll(null) < 0 && !JoinOutOfOrder().HasValue) return;
            }
        }
        _tv = tv;
        _th = th;
        _sFrom = sFrom;
        _sTo = sTo;
        Coordinates();
        Centre();
        Grid();
        _path = paths;
        _labelBox = boxes;
    }

    /// <summary>
    /// A zero-length segment does not count as running along a track.
    /// </summary>
    private bool RunsAlong(long at, bool vertical)
    {
        for (int e = 0; e < _m; e++)
        {
            var path = _path[e];
            if (path == null) continue;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                var a = path[i];
                var b = path[i + 1];
                var along = vertical
                    ? a.Item1 == at && b.Item1 == at && a.Item2 != b.Item2
                    : a.Item2 == at && b.Item2 == at && a.Item1 != b.Item1;
                if (along) return true;
            }
        }
        return false;
    }

    private (long X0, long Y0, long X1, long Y1) Box(int v) => (_x0[v], _y0[v], _x1[v], _y1[v]);

    /// <summary>
    /// -1 requests the default behaviour of the three-argument overload.
    /// </summary>
    private System.Collections.Generic.List<Side> SideChoices(int e, bool isOut) => SideChoices(e, isOut, -1);

    /// <summary>
    /// Reports whether another edge, other than e or the released one, already uses this side of v
    /// at either end. Costs one budget step per edge scanned.
    /// </summary>
    private bool Taken(int v, Side side, int e, int released = -1)
    {
        for (int a = 0; a < _m; a++)
        {
            _b.Step();
            if (a == e || a == released) continue;
            if ((_from[a] == v && _sFrom[a] == side) || (_to[a] == v && _sTo[a] == side)) return true;
        }
        return false;
    }

    /// <summary>
    /// Flow sides come from the way of v's run, so all nodes in a run share them.
    /// </summary>
    private (Side Start, Side End) FlowSides(int v) => (_way[_run[v]].FlowStart, _way[_run[v]].FlowEnd);
}
