using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

// The two-stage evaluator's route phase for a free board (plan-grid). One stage runs
// to completion on a budget (cancellation checked between runs, partial output
// discarded); a stage that runs out reports out of time with the remainder, never a
// failure and never a stage under another that outscores it. Each stage is the same
// routing in a different grid: the sparse grid routes a run along one row and does
// not certify its choice free of a better detour, so the fine grid - every lane a
// unit cell, edges at half pitch - is what Fine tries. Neither hull is granted.
internal sealed partial class FreeBuild
{
    // Tucks each run's rows under its widest row, brings the run's exit to the
    // right end of its last row, and then packs the runs leftward against the
    // columns the earlier runs already take in each row.
    private void Tuck()
    {
        _wideRow = new int[_runs];
        Array.Fill(_wideRow, -1);
        // Only runs before the last are tucked and given an exit swap, so the final run keeps its
        // columns until the leftward pack below.
        for (int r = 0; r + 1 < _runs; r++)
        {
            int[] left = new int[_rows];
            int[] right = new int[_rows];
            Array.Fill(left, int.MaxValue);
            Array.Fill(right, -1);
            for (int v = 0; v < _n; v++)
                if (_run[v] == r)
                {
                    // left starts at int.MaxValue and right at -1, so a row with no node in this
                    // run keeps right < 0 and is skipped by the scans that follow.
                    left[_row[v]] = Math.Min(left[_row[v]], _col[v]);
                    right[_row[v]] = Math.Max(right[_row[v]], _col[v] + Span(v) - 1);
                }
            int wide = -1;
            for (int i = 0; i < _rows; i++)
                if (right[i] >= 0 && (wide < 0 || right[i] - left[i] > right[wide] - left[wide]))
                    wide = i;
            _wideRow[r] = wide;
            int restMin = int.MaxValue, allMin = int.MaxValue;
            for (int i = 0; i < _rows; i++)
                if (right[i] >= 0)
                {
                    allMin = Math.Min(allMin, left[i]);
                    if (i != wide) restMin = Math.Min(restMin, left[i]);
                }
            // Shifts only the rows other than the widest, and only when their leftmost column sits
            // right of the run's overall minimum. For example, with the wide row at 2 and the
            // others at least 5, every other node moves left by 3.
            if (wide >= 0 && restMin != int.MaxValue && restMin > allMin)
                for (int v = 0; v < _n; v++)
                    if (_run[v] == r && _row[v] != wide) _col[v] -= restMin - allMin;
            int exit = -1;
            // The exit is the first non-return connection from this run's last row into the next
            // run. Its node swaps columns with the rightmost node of that row, so the exit ends up
            // at the row's right end.
            int lastRow = _way[r].Row(_way[r].Count - 1);
            for (int e = 0; e < _m && exit < 0; e++)
                if (!_ret[e] && _run[_from[e]] == r && _run[_to[e]] == r + 1 && _row[_from[e]] == lastRow)
                    exit = _from[e];
            int end = exit;
            // The loop is guarded by exit >= 0, so _col[end] is never read with end at -1.
            for (int v = 0; v < _n && exit >= 0; v++)
                if (_run[v] == r && _row[v] == lastRow && _col[v] > _col[end]) end = v;
            if (exit >= 0 && end != exit) (_col[exit], _col[end]) = (_col[end], _col[exit]);
        }
        int[] reach = new int[_rows];
        Array.Fill(reach, -1);
        for (int r = 0; r < _runs; r++)
        {
            int shift = int.MaxValue;
            for (int v = 0; v < _n; v++)
            {
                _b.Step();
                if (_run[v] == r)
                    shift = Math.Min(shift, _col[v] - reach[_row[v]] - (reach[_row[v]] < 0 ? 1 : 2));
            }
            if (shift == int.MaxValue) continue;
            // The first run is never shifted, so the whole layout keeps its left edge.
            if (r == 0) shift = 0;
            for (int v = 0; v < _n; v++)
                if (_run[v] == r)
                {
                    // A negative shift means the run already overlaps an earlier one in some row,
                    // and it is clamped to 0. Runs are only ever pulled left, never pushed right.
                    _col[v] -= Math.Max(0, shift);
                    reach[_row[v]] = Math.Max(reach[_row[v]], _col[v] + Span(v) - 1);
                }
        }
    }

    // The fork fold's failure, unless holding the banks clears it.
    private string HeldFold()
    {
        string why = ForkFold();
        // ForkFold runs a second time only after HoldBanks. Its earlier failure is returned
        // unchanged when holding does not clear it.
        if (why is null || (HoldBanks() && ForkFold() is null)) return null;
        return why;
    }

    // Whether every bank is drawn or held; otherwise the merges run once more
    // holding, and the banks count as held when any remain above.
    private bool HoldBanks()
    {
        // Rings, combs or no banks above mean there is nothing to hold, so the check passes
        // immediately.
        if (_ring || _combs || _aboveBanks == 0) return true;
        bool held = true;
        foreach (var (owner, members) in _banks)
            if (Bank(owner) == null && !BankHeld(owner, members)) held = false;
        if (held) return true;
        // _holding is reset in finally, so an exception out of Merges cannot leave later merges
        // running in holding mode.
        _holding = true;
        try { Merges(false); }
        finally { _holding = false; }
        // After the holding pass, success means at least one bank is still counted above.
        return _aboveBanks > 0;
    }

    // A bank is held when its run goes with the flow and every member leaves
    // from the owner's own run.
    private bool BankHeld(int w, List<int> members)
    {
        if (_across || !_way[_run[w]].WithFlow) return false;
        foreach (int e in members)
            if (_run[_from[e]] != _run[w]) return false;
        return true;
    }

    /// <summary>
    /// The arrays are cloned so that later routing cannot change the snapshot. The claim and
    /// edge-side fields are carried by reference as they stand.
    /// </summary>
    private MemoSides SidesNow() => new((Side[])_sFrom.Clone(), (Side[])_sTo.Clone(), (int[])_joinOf.Clone(),
        (bool[])_joinParted.Clone(), (Side[])_trunkTo.Clone(), _claims, _claimsBound, _edgeSides);

    private void SidesBack(MemoSides sides)
    {
        // The memo's arrays are cloned again on restore, so a replayed fold can be restored any
        // number of times without its stored copy being mutated.
        _sFrom = (Side[])sides.From.Clone();
        _sTo = (Side[])sides.To.Clone();
        _joinOf = (int[])sides.JoinOf.Clone();
        _joinParted = (bool[])sides.JoinParted.Clone();
        _trunkTo = (Side[])sides.TrunkTo.Clone();
        _claims = sides.Claims;
        _claimsBound = sides.ClaimsBound;
        _edgeSides = sides.EdgeSides;
    }

    private MemoFold MemoFind(string key)
    {
        // The memo is keyed first by _a, then by an ordinal string key. A missing entry for _a
        // returns null without taking a lock.
        if (!SweepMemo.TryGetValue(_a, out var per)) return null;
        // The per-_a dictionary is shared across builds, so every read and write locks on it.
        lock (per) return per.TryGetValue(key, out var fold) ? fold : null;
    }

    // The fold's full memory: the inputs the route mutates separately (the rise-
    // blocked side set, claims' residual off, the joins' detour-tried widths) and
    // the sides' declarations - read-modify-read-on, so a replayed tail must start
    // from the sides its grid ended on, not the fore-rule end the measured grid's
    // clone leaves - plus what this grid's readings added (the fold's remembered
    // route-ends for the below rules, and the failure it reported).
    private FreeBuild.MemoAttempt MemoInputs() => new(new(_banned), _claimsOff, (List<int>[])_joinOrder.Clone(), _returnsLast);

    private void MemoStore(string key, MemoAttempt grid, MemoAttempt last, int failed,
        string noFitBefore, string noFit, int failedBefore, int lastFailed, long chainWork)
    {
        // The two flags record whether this fold changed noFit or the failed index compared with
        // the values on entry. Replay uses them to overwrite the caller's values only when the
        // original run did.
        var fold = new MemoFold(grid, last, new(_banned), _claimsOff, (List<int>[])_joinOrder.Clone(),
            failed, !ReferenceEquals(noFit, noFitBefore), noFit, lastFailed != failedBefore, lastFailed,
            SidesNow(), chainWork);
        // GetValue creates the per-_a dictionary once. Ordinal comparison keeps key matching
        // independent of culture.
        var per = SweepMemo.GetValue(_a,
            _ => new Dictionary<string, MemoFold>(StringComparer.Ordinal));
        lock (per) per[key] = fold;
    }

    // Reconstructs one fold's visit: FIRST the measured grid, then - only when the
    // measured grid's route did not end - the last grid the route read, so the
    // bookkeeping a route's reads add (the route-ended grids the below rules see)
    // is what the fold leaves. The tail is what FOLLOWS the read: the held reroute,
    // held fork detours, need-gated banks and declaration plans, which test their
    // own methods' preconditions and decline when met - the same call sequence the
    // fold's own runs used.
    private int MemoReplay(MemoFold fold, int k, ref string lastNoFit, ref int lastFailed)
    {
        MemoRoute(fold.Grid, k);
        // The second route runs only when the last grid is a different object from the measured
        // one. A fold that ended on its measured grid replays a single route.
        if (!ReferenceEquals(fold.Last, fold.Grid)) MemoRoute(fold.Last, k);
        // The fold's own mutated inputs and sides are restored after both routes, so they replace
        // whatever the replayed routes left.
        _banned.Clear();
        _banned.UnionWith(fold.Banned);
        _claimsOff = fold.ClaimsOff;
        _joinOrder = (List<int>[])fold.JoinOrder.Clone();
        SidesBack(fold.Sides);
        if (fold.NoFitSet) lastNoFit = fold.NoFit;
        if (fold.FailedSet) lastFailed = fold.LastFailed;
        return fold.Failed;
    }

    private void MemoRoute(MemoAttempt attempt, int k)
    {
        _banned.Clear();
        _banned.UnionWith(attempt.Banned);
        _claimsOff = attempt.ClaimsOff;
        _joinOrder = (List<int>[])attempt.JoinOrder.Clone();
        _returnsLast = attempt.ReturnsLast;
        // The route setup order matches a live run: ports, then loop sides when tucked, then
        // gutters and outer tracks, then the rounds.
        _first.Clear();
        AssignPorts();
        if (Tucked) LoopSides();
        InitialGutters();
        OuterTracks();
        string lastNoFit = null;
        int lastFailed = -1;
        _trunkTrials = true;
        // Trunk trials are switched on only for this replayed routing. The flag is reset in
        // finally even if Rounds throws.
        try { Rounds(k, ref lastNoFit, ref lastFailed, out _); }
        finally { _trunkTrials = false; }
        _trunkDrawn = null;
    }

    private bool SideLine(int e) => _sideSteps > 0 && _sideLine[e];

    // Which connections ride a trunk's own line, on a grid whose lane already
    // carries the trunk: the canvas's step shape, measured rather than assembled
    // from separate rules. A connection's own port is the only port of its node on
    // its side, its node's only connection, it leaves and enters along an edge, and
    // the lane it rides is the one its node's other ports stand against - so it is
    // the step the canvas draws: identical runs, one contact between them until
    // the turn, a turn, an edge. The node's other ports are untouched, so the
    // assigner sees the same connections on the same rules. A connection with a
    // declared side is one the author rejected as a shape; a self-join's two ends
    // are that same connection.
    private void SideLines()
    {
        _sideLine = [];
        _stepOf = [];
        _sideSteps = 0;
        // Side steps are disabled entirely when the rule is off, on a ring, or when lanes exist.
        // In that case _sideLine stays empty, and SideLine and SideNode are guarded by _sideSteps.
        if (!_rules.SideSteps || _ring || _lanes > 0) return;
        bool[] on = new bool[_m];
        int[] of = new int[_n];
        Array.Fill(of, -1);
        int n = 0;
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            if (!SideEligible(e)) continue;
            on[e] = true;
            // Each target node maps to its step's source. If several eligible steps shared a
            // target, the last one in connection order would win.
            of[_to[e]] = _from[e];
            n++;
        }
        _sideLine = on;
        _stepOf = of;
        _sideSteps = n;
    }

    private bool SideEligible(int e)
    {
        // Returns, fork members and connections with a declared side at either end are never
        // steps.
        if (_ret[e] || _forkOf[e] >= 0 || _authFrom[e] != null || _authTo[e] != null) return false;
        int u = _from[e], v = _to[e];
        if (u == v || _kind[u] != ShapeKind.Decision) return false;
        // The step's node carries exactly one connection above it, one below, and
        // no return at either end. An end the port assigner has not yet given a
        // side does not leave the node on its only port.
        int up = -1, down = 0, ups = 0;
        bool inbound = false;
        for (int j = 0; j < _m; j++)
        {
            _b.Step();
            if (_to[j] == v && !_ret[j]) down++;
            if (_from[j] == v) { ups++; up = _to[j]; inbound = _ret[j]; }
        }
        // The target needs exactly one non-return inbound connection and exactly one outgoing
        // connection, and that connection must not loop back onto the target itself.
        if (down != 1 || ups != 1 || up == v) return false;
        // When the target's only outgoing connection is a return, it qualifies only if it returns
        // to the step's source.
        if (inbound) return up == u;
        if (up == u) return false;
        // A line reads as a line only when its bend sits between its ends: an
        // off-axis connection opposing the step's own arrow on the node above
        // leaves that node at a port the line can reach, but the probe has
        // already failed on it - the assigner must bend there, or a route-ending
        // return meets the turn from an edge it cannot come from, and a fan's
        // terminal, whose lane is the fan's own line, lands a channel away.
        for (int j = 0; j < _m; j++)
        {
            _b.Step();
            // Otherwise the step qualifies only when the source also reaches the target's
            // successor directly by a non-return connection.
            if (!_ret[j] && _from[j] == u && _to[j] == up) return true;
        }
        return false;
    }

    // Whether this node's port lies on its connection's own line: the node is the
    // step's target and that connection is one of the steps.
    private bool SideNode(int v) => _sideSteps > 0 && _stepOf[v] >= 0;

    // Whether `step`'s port is its source's omitted port, so the lane that carries
    // it is `next`'s own bent lane: the source's appended port (strictly rightward,
    // ascending) puts every port left of it through the post cells this lane runs
    // under, and `step` then lands in `next`'s run - the port channel claims that
    // run and the positions hold it from the plot's floor, the out-of-frame run the
    // bounds gate rejects.
    private bool StepBefore(int step, int next) => _sideSteps > 0 && _stepOf[step] == next;

    internal int SideStepCount => _sideSteps;

    internal long ReserveOf(FreeOutcome drawn) => Reserve(drawn);

    internal WorkBank RunBank { get; init; }

    // One derivative of the grid a stage will route on, valid from this moment's
    // state and returning exactly what the build would lay on its own: the grid's
    // lines (each the (child, parent) pair and its reach, which fully determines
    // the bent detour's exit cells and so its order), the naive route end's sides,
    // and the join bundles' spines. Anything the shared tapes CAN replay is a pure
    // function of (derivative, pairing) - so computed at the first pairing, the
    // rest of the family's identical and disjoint stages install it instead of
    // recomputing: a drawing per sweep pairing per stage, and a fold failure still
    // reconstructs its own sides, so nothing printed changes.
    // A copy of what the naive route end left on the sides, enough to re-put them.
    private FreeBuild.LaidGrid Laid(ChargeTapes tapes)
    {
        var tape = tapes.Start();
        // Tape recording is stopped in finally, so a throwing Grid call never leaves the tape
        // open.
        try { Grid(); }
        finally { tapes.Stop(tape); }
        // Every array is copied with a spread, so later routing on this build cannot change the
        // laid snapshot.
        return new FreeBuild.LaidGrid(tape, [.. _sFrom], [.. _sTo], [.. _trunkLead],
            [.. _joinOrder], _xs, _ys, _nearX, _nearY, [.. _blocked], [.. _owner], [.. _gate],
            [.. _hFree], [.. _vFree], [.. _hUsed], [.. _vUsed],
            [.. _labelBox], _labelFail, [.. _spineAt], _joinFail, [.. _joinAssigned],
            [.. _forkPath], [.. _forkOrder], _forkFail, _forkWhy,
            [.. _bankPath], [.. _bankOrder], _laneBusNeed, [.. _treeReach]);
    }

    private void Regrid(FreeBuild.LaidGrid laid)
    {
        // The laid grid is reused only when its sides, trunk leads and join orders equal the
        // current ones. Otherwise the grid is rebuilt from scratch.
        if (laid is not null && LaidFromThis(laid))
        {
            // The recorded tape's work is charged to this build's budget, so reusing a grid costs
            // the same as building it.
            RunBank.Bank(_b, CollectionsMarshal.AsSpan(laid.Tape));
            (_xs, _ys, _nearX, _nearY) = (laid.Xs, laid.Ys, laid.NearX, laid.NearY);
            _nx = _xs.Length;
            _ny = _ys.Length;
            // Arrays are copied again on install, so this build's routing cannot corrupt the
            // shared laid grid for other stages.
            _blocked = [.. laid.Blocked];
            _owner = [.. laid.Owner];
            _gate = [.. laid.Gate];
            _hFree = [.. laid.HFree];
            _vFree = [.. laid.VFree];
            _hUsed = [.. laid.HUsed];
            _vUsed = [.. laid.VUsed];
            (_labelBox, _labelFail, _spineAt, _joinFail, _joinAssigned) =
                ([.. laid.LabelBox], laid.LabelFail, [.. laid.SpineAt], laid.JoinFail,
                [.. laid.JoinAssigned]);
            (_forkPath, _forkOrder, _forkFail, _forkWhy) =
                ([.. laid.ForkPath], [.. laid.ForkOrder], laid.ForkFail, laid.ForkWhy);
            (_bankPath, _bankOrder, _laneBusNeed, _treeReach) =
                ([.. laid.BankPath], [.. laid.BankOrder], laid.LaneBusNeed, [.. laid.TreeReach]);
        }
        else Grid();
    }

    // The same naive end the fore rules' probe deposits: a copy of the trunks and
    // their order, and of what the route end left on the sides those rules clone.
    private bool LaidFromThis(FreeBuild.LaidGrid laid)
    {
        if (!_sFrom.AsSpan().SequenceEqual(laid.From) || !_sTo.AsSpan().SequenceEqual(laid.To)
            || !_trunkLead.AsSpan().SequenceEqual(laid.TrunkLead)
            || laid.JoinOrder.Length != _joinOrder.Length)
            return false;
        for (int j = 0; j < _joinOrder.Length; j++)
        {
            List<int> theirs = laid.JoinOrder[j], ours = _joinOrder[j];
            // A null join order matches only another null. Non-null orders must be equal element
            // by element.
            if (theirs is null ? ours is not null
                : ours is null || !CollectionsMarshal.AsSpan(theirs).SequenceEqual(CollectionsMarshal.AsSpan(ours)))
                return false;
        }
        return true;
    }

    // The first channel cycle between two states - the merge buffer's suffix match
    // - or -1 when the new state is new: a cycle held again would loop forever.
    private static int Repeated(List<Ripped> ripped, FreeBuild.RipState state)
    {
        // This is a linear scan over the whole rip list and returns the first equal state.
        for (int j = 0; j < ripped.Count; j++)
            if (ripped[j].State.Same(state)) return j;
        return -1;
    }

    // The state a channel cycle leads to, replayed by routing - every routing in
    // the cycle, at its own step in it. The channel melt settles a state only after
    // the buffered depth of equal states before it, and the merge buffer may hold
    // unequal states between two equal ones - one can sit in the cycle at the
    // offset, so the whole cycle is worked: at settle distance all members of the
    // cycle, and at deeper distances likewise, one lap ahead of the equal pair the
    // buffer holds. Each member's shared-stage draw is banked by its own version
    // (one tile hit); the deposit is the successor's blockers at the settle step
    // (the grid routes against what its sides carry, so the deposit - the input of
    // the drawing tape - matches them at that step only).
    private FreeBuild.RipState BankCycle(List<Ripped> ripped, int at, int rip,
        List<(long X, long Y)> blockers)
    {
        // len is the cycle length from the first repeated index to the list's end.
        int len = ripped.Count - at;
        RunBank.Bank(_b, CollectionsMarshal.AsSpan(ripped[at].Routes));
        // Steps past rip, up to 5, are charged. Each step maps onto a cycle member by offset
        // modulo len. For example, with at = 1 and len = 2, steps 2, 3, 4 and 5 map to members 1,
        // 2, 1 and 2.
        for (int rest = rip + 1; rest < 6; rest++)
        {
            int mem = at + (rest - at) % len;
            // The cycle's start member charges the supplied blockers instead of its own recorded
            // ones.
            RunBank.Bank(_b, CollectionsMarshal.AsSpan(mem == at ? blockers : ripped[mem].Blockers));
            // Step 5 charges blockers but no routes, because it is the settled end state.
            if (rest < 5) RunBank.Bank(_b, CollectionsMarshal.AsSpan(ripped[mem].Routes));
        }
        // The returned state is the member that lands on step 5 under the same modulo mapping.
        var end = ripped[at + (5 - at) % len].State;
        _first.Clear();
        _first.AddRange(end.First);
        _freed.Clear();
        _freed.UnionWith(end.Freed);
        // The state's side arrays are cloned, so later routing cannot mutate the stored cycle
        // state.
        var (from, to) = ((Side[])end.From.Clone(), (Side[])end.To.Clone());
        (_sFrom, _sTo) = (from, to);
        return end;
    }

    // Held out - an anchor's corner (the grid walks the turnaround there) or a
    // bent anchor (its stub still reaches the gate) - onto a line reachable from
    // the port: a gate carrying one sided run, before any cell is blocked. The
    // leave gets a whole line like a routed passage, so whatever meets it along
    // the run routes around it - as the retraced forward line does - and a bent
    // anchor's long stub meets nothing at all. An anchor with no line left runs
    // as its stub rides: the leave the grid walked.
    private void KeepStubs()
    {
        for (int e = 0; e < _m; e++)
        {
            // A trunk follower's source end is skipped, and only its target end gets a stub.
            if (_trunkLead[e] < 0) KeepStub(e, _from[e], _sFrom[e]);
            KeepStub(e, _to[e], _sTo[e]);
        }
    }

    private void KeepStub(int e, int v, Side side)
    {
        int g = Gate(v, side, e);
        if (g < 0) return;
        var (rx, ry) = Port(v, side);
        var (sx, sy) = Out(side);
        // The gate index packs column and row as i * _ny + j. The walk starts one cell back from
        // the gate, against the outward direction.
        int i = g / _ny - sx, j = g % _ny - sy;
        while (i >= 0 && j >= 0 && i < _nx && j < _ny)
        {
            // The walk stops once it passes the port's coordinate along the outward axis, at a
            // blocked cell, or at the grid's border.
            if (sx > 0 ? _xs[i] <= rx : sx < 0 ? _xs[i] >= rx : sy > 0 ? _ys[j] <= ry : _ys[j] >= ry) break;
            int s = V(i, j);
            if (_blocked[s]) break;
            // A cell already gated by a different connection becomes -2, shared, so that neither
            // connection owns it.
            _gate[s] = _gate[s] == -1 || _gate[s] == e ? e : -2;
            i -= sx;
            j -= sy;
        }
    }

    // A trial's routing order for one connection: its own trunk first, bends
    // after - the shape the deadline runs take (a deadline run re-routes from
    // ownership). With the straight-on rule on, an eligible three-run trunk is
    // flattened to the canvas's shape (StraightOn) when its room admits it - a
    // deferred extension never sets the rule's reported trace.
    private int[] TrialGroup(int e)
    {
        _straightOn = -1;
        int[] rest = TrunkGroup(e);
        // Only trunks of exactly three connections are candidates for flattening.
        if (!_rules.StraightOnTrunks || rest is not { Length: 3 }) return rest;
        int port = _from[e];
        int far = -1;
        foreach (int j in rest)
            if (_run[_to[j]] == _run[port] && _col[_to[j]] == _col[port]
                && _row[_to[j]] == _row[port] + 1)
            {
                // More than one member landing directly below the port in the same column makes
                // the choice ambiguous, and the trunk is left unchanged.
                if (far >= 0) return rest;
                far = j;
            }
        // The trunk stays unchanged when no member is found, when it is e itself, or when
        // StraightRoom returns true.
        if (far < 0 || far == e || StraightRoom(port, far)) return rest;
        _straightOn = far;
        _ruleUsed = true;
        int[] two = new int[2];
        int k = 0;
        // The deferred connection is removed and the other two keep their order.
        foreach (int j in rest) if (j != far) two[k++] = j;
        return two;
    }

    // Whether `far` (the deferred trunk's last run) can route straight at run u,
    // facing the port above: its arrival gate exists and the leg from u's port up
    // to it is long enough for the run's parts (the r4 leg bound by the part
    // count). A false trial route ends cost nothing else - the trial is proposed
    // either way.
    private bool StraightRoom(int u, int d)
    {
        int g = ArrivalGate(d, Side.Top);
        if (g < 0) return false;
        // The gate index divides back into column and row by _ny. The row gives the gate's y
        // coordinate.
        long above = _ys[g % _ny];
        long py = Port(u, Side.Bottom).Item2;
        return PartsBeforeGate(above, py, TrunkLength(_dE));
    }

    // The arrival trunk's length (separation's reference tract, the two-run
    // descent's first stub): at least the terminal zone, and the separation plus
    // three quarters of a grid unit, rounded up to the unit so the end and the gate
    // lie along the lane's nodes of the half-unit grid; never longer than what the
    // geometry measures.
    internal static long TrunkLength(long dE)
        => Math.Max(TerminalZone, (dE + 3 * U / 4 + U - 1) / U * U);

    // Three parts before the arrival gate of its line: one above the port's
    // corner (whose gate is above the port), one for the line the terminal
    // stands on, and two the drawn bends' radii eat down to 3/4-unit legs a bend
    // away from the terminal's half-unit stub (the two-part version was room on
    // a sparse grid and not on the fine one).
    internal static bool PartsBeforeGate(long gateY, long portY, long reach)
        => gateY > portY + reach;

    // The canvas shape: every connection rides the arrival's own line down. With
    // the single-drop rule the lead trunk leaves its own downward port, so every
    // LATER run of the group extends the lead's line instead - the lead's port
    // and run carry over from the claims (the rules run in the canvas's order:
    // single-drop first, then the straight-on, on the single-drop's draft) - the
    // lead's OWN connection bends onto the reserved line like any bend; a bend
    // bound for the lead's now-appended port (or to the lead's run) arrives that
    // line. Applied only on the trial (StraightOnTrunk) drawings, when the
    // extension's room admits it.
    private void StraightOn(int[] trunk)
    {
        int far = _straightOn;
        if (far < 0) return;
        int u = _from[far], d = _to[far];
        for (int j = 0; j < _m; j++)
        {
            // Any other connection using the source's south side or the target's north side
            // cancels the flattening, and the sides stay as the assigner gave them.
            if (j == far || Array.IndexOf(trunk, j) >= 0) continue;
            // Any other route attaching to either end - whatever side it takes -
            // stays past the lead's own line: a merged lead's plain ride above
            // reads its port as the run's own canvas (its up line).
            if ((_from[j] == u && _sFrom[j] == Side.Bottom)
                || (_to[j] == u && _sTo[j] == Side.Bottom)
                || (_from[j] == d && _sFrom[j] == Side.Top)
                || (_to[j] == d && _sTo[j] == Side.Top)) return;
        }
        _sFrom[far] = Side.Bottom;
        _sTo[far] = Side.Top;
    }

    // One trial route with the rules' side extensions on, until the drawing no
    // longer changes: StraightOn may declare a lead's own port for the deferred
    // connection, and that port's eligibility (the single-drop rule's own) rests on
    // the next routing's merge judge finding the lead's own departure as the
    // candidate run's line - a grid built before the declaration leaves the other
    // side's detour as the candidates' line, and the flattening declines. `_keepStubs`
    // goes on at each round so that round's leftover grid keeps the same stub
    // gating the trial's draw ran under. An unstable chain (the port's declaration
    // meeting another trunk's departure at the lead's port) keeps the last grid;
    // the next round declares nothing when the pair no longer draws free.
    private int TrialRouteAll()
    {
        int f = RouteAll(null);
        // Rerouting is capped at four extra passes, and stops as soon as routing succeeds (f < 0)
        // or MoreTrunk declares nothing.
        for (int passes = 0; _rules.StraightOnTrunks && f >= 0 && passes < 4 && MoreTrunk(f); passes++)
        {
            // The grid is rebuilt with trial stubs in force only for this Grid call, and the flag
            // is reset in finally.
            _keepStubs = _rules.TrialStubs;
            try { Grid(); }
            finally { _keepStubs = false; }
            f = RouteAll(null);
        }
        return f;
    }

    // One more trunk on the same lead, as the canvas draws it: the departure's own
    // port joins the lead's line below (a return beside it, a second old trunk
    // beside that), or - for the deferred window connection - a three-run trunk
    // declares its own downward port and joins as the lead's last run. Declares
    // the new departure's sides and keeps the rules on; false when the group is
    // not the shape joins answer to.
    private bool MoreTrunk(int f)
    {
        int lead = -1;
        for (int j = 0; j < _m && lead < 0; j++)
            if (_from[j] == _from[f] && !_ret[j] && InTrunk(j)) lead = j;
        if (lead >= 0)
        {
            int head = _trunkLead[lead] >= 0 ? _trunkLead[lead] : lead;
            int[] old = Members(head);
            // Only a lead whose existing trunk has exactly two members, and whose new group has
            // three, is extended.
            if (old.Length != 2) return false;
            int[] g = TrunkGroup(f);
            if (g is not { Length: 3 }) return false;
            // Back to the fore-rule replies, the lead's line the only trunk: the
            // past declarations belonged to other grids, and the final routing
            // ends with its sides declared and its rules measured once.
            TrunkUndone(old[1]);
            foreach (int j in g)
                if (Array.IndexOf(old, j) < 0) (_sFrom[j], _sTo[j]) = (_trialSides.From[j], _trialSides.To[j]);
            // The lead of the declaration is the first group member that is not f.
            TrunkDeclare(g, g[0] != f ? g[0] : g[1]);
            _ruleUsed = true;
            return true;
        }
        // A merged lead's plain ride keeps the default whole within the group, so
        // the departure makes its own declaration (an old trunk meeting the bare
        // window connection forms a new trunk over the old one as the canvas
        // draws it).
        if (f == _unrouted)
        {
            int[] g = TrialGroup(f);
            // A group containing any connection already in a trunk is not redeclared.
            if (g is null || g.Any(InTrunk)) return false;
            TrunkDeclare(g, g[0] != f ? g[0] : g[1]);
            StraightOn(g);
            _ruleUsed = true;
            return true;
        }
        return false;
    }

    private void TrialKeep()
    {
        // All four trunk arrays and both side arrays are cloned, so TrialBack restores the state
        // as it stood here.
        _trialKept = ((int[])_trunkLead.Clone(), (int[])_trunkFollow.Clone(), (Side[])_trunkFrom.Clone(), (Side[])_trunkTo.Clone());
        _trialSides = ((Side[])_sFrom.Clone(), (Side[])_sTo.Clone());
        _ruleUsed = false;
    }

    private FreeOutcome RuleMarked(FreeOutcome drawn)
    {
        if (drawn is not null && _rules.StraightOnTrunks && _ruleUsed)
            drawn.StraightOnTrunk = true;
        return drawn;
    }

    // Whether the trunks ride: a drawing the straight-on rule moved connections
    // onto their trunk's own line, measured past the plain drawing by more than a
    // fifth (the movement's own length cost stands on this - the longer lead
    // line is what the link still beats 5/4 of). The proposer already applies
    // the rules' improvement reading (the alternative minimum/rule-off gate), so
    // ties and regressions never reach this comparator.
    private static bool OverLengthCap(FreeOutcome trunk, FreeOutcome own)
        => trunk.StraightOnTrunk && own?.Drawing is not null && LongerThanCap(trunk.RouteLength, own.RouteLength);

    /// <summary>
    /// Integer-free ratio test: the trunk drawing is over the cap only when it is more than 5/4 of
    /// the plain length. For example, 125 against 100 passes, and 126 does not.
    /// </summary>
    internal static bool LongerThanCap(double trunk, double own) => 4 * trunk > 5 * own;

    private void TrialBack()
    {
        // This restores the kept arrays by reference. A second TrialBack without a new TrialKeep
        // would share them with the working state.
        var (l, f, fr, tr) = _trialKept;
        (_trunkLead, _trunkFollow, _trunkFrom, _trunkTo) = (l, f, fr, tr);
    }
}
