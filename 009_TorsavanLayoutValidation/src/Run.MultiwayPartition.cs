using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    /// <summary>
    /// Checks one partition record against what the request and the drawn routes rebuild, and
    /// reports every disagreement. It returns null only when the decision is not a drawn family
    /// decision, so a caller must not treat null as an empty branch list. Otherwise it returns the
    /// decision's forward branches in ordinal order.
    /// </summary>
    private string[] MultiwayPartition(DrawnMultiwayPartition p, HashSet<string> decisions,
        HashSet<string> named)
    {
        string dec = p.DecisionId;
        string @where = $"the multiway partition record of {dec}";
        if (!string.Equals(p.Family, MultiwayPartitionFamily, StringComparison.Ordinal))
            Bad(ValidationRule.MultiwayPartition,
                $"{@where} names the family {p.Family}; a partition record is {MultiwayPartitionFamily}", dec);
        // A second record for the same decision is reported, but it is still checked in full, so
        // its own faults are reported as well.
        if (!InputSized.Add(decisions, dec))
            Bad(ValidationRule.MultiwayPartition,
                $"{@where} is the second one of that decision; a family decision has one", dec);
        // Every later step looks up this decision in the request and in the drawn nodes, so a
        // missing entry ends the check here rather than failing further on.
        if (!_reqNodes.ContainsKey(dec) || !SplitAnchor(dec) || !_nodes.ContainsKey(dec))
        {
            Bad(ValidationRule.MultiwayPartition, $"{@where} names {dec}, which is not a drawn decision of the request", dec);
            return null;
        }
        string[] branches = MultiwayBranches(dec);
        if (!MultiwayFamilyDecision(dec, branches.Length))
        {
            Bad(ValidationRule.MultiwayPartition, $"{@where}: {dec} is not a family decision of multiway-split/1 (four or more forward branches, or three in its lane with a natural return ending at it or passing its row, or two or more when its sides cannot take its ends)", dec);
            return null;
        }
        // Its branches, in ordinal edge order: every forward branch is stated exactly once,
        // together with the site it leaves from and the label the request names it by.
        var stated = InputSized.Set(_meter, p.Branches.Length, "Run.multiway.partition.branches");
        // Null means no branch has been seen yet. A duplicate is skipped before this is updated,
        // so the order check always compares each new edge with the last distinct one.
        string last = null;
        foreach (DrawnMultiwayBranch b in p.Branches)
        {
            _meter.Charge(1);
            string edge = b.EdgeId;
            if (!InputSized.Add(stated, edge))
            {
                Bad(ValidationRule.MultiwayPartition, $"{@where} lists the branch {edge} twice", dec, edge);
                continue;
            }
            // The comparison is ">= 0", so any edge that is not strictly greater than the previous
            // one is reported. Exact repeats are already caught by the set above.
            if (last != null && string.CompareOrdinal(last, edge) >= 0)
                Bad(ValidationRule.MultiwayPartition, $"{@where} lists {last} before {edge}; the branches are in ordinal edge order", dec, edge);
            last = edge;
            if (!MultiwayHolds(branches, edge)) { Bad(ValidationRule.MultiwayPartition, $"{@where} lists {edge}, which is no forward branch of {dec}", dec, edge); continue; }
            if (!_routes.TryGetValue(edge, out RouteInfo route)) { Bad(ValidationRule.MultiwayPartition, $"{@where} lists no branch drawn as {edge}", dec, edge); continue; }
            if (!route.Usable) { Bad(ValidationRule.MultiwayPartition, $"{@where}: the branch {edge} departs from no side midpoint of {dec}", dec, edge); continue; }
            string site = route.From.ToString();
            string target = route.Request.To.Value;
            // A label of the edge's own id takes precedence over a caption. When neither exists
            // the expected label is null, so the record must also leave its label null.
            string label = _labels.ContainsKey(edge) ? edge
                : _captionOf != null && _captionOf.TryGetValue(edge, out string cap) ? cap : null;
            if (!string.Equals(b.NodeId, target, StringComparison.Ordinal) || !string.Equals(b.Site, site, StringComparison.Ordinal) || !string.Equals(b.Label, label, StringComparison.Ordinal))
                Bad(ValidationRule.MultiwayPartition, $"{@where} records {edge} to {b.NodeId} at {b.Site} with label {b.Label ?? "none"}; rebuilt it goes to {target} at {site} with label {label ?? "none"}", dec, edge);
            // A forward branch left the decision on its flow-end, right, or left arm.
            Side? plan = PlanPlace(dec, route.From);
            // A null plan side means no arm could be found for the departure. It is treated the
            // same as the flow-start side, because neither may carry a forward branch.
            if (plan is null or Side.Top)
                Bad(ValidationRule.MultiwayPartition, $"{@where}: the branch {edge} leaves the flow-start side of {dec}, which never carries a forward departure", dec, edge);
        }
        foreach (string e in branches)
        {
            _meter.Charge(1);
            if (!stated.Contains(e))
                Bad(ValidationRule.MultiwayPartition, $"{@where} omits the branch {e}; the record states every forward branch", dec, e);
        }
        // Its sites: one state apiece for each side that carries branches — flow-end, right,
        // left, in that order — and each site's branches, the order tree/1 gives the tree's
        // connectors and taps.
        int carried = 0;
        foreach (DrawnMultiwaySite s in p.Sites)
        {
            _meter.Charge(1);
            carried += s.Members.Length;
        }
        // The set holds site keys with a "site " prefix alongside bare edge ids, so a site and an
        // edge that share a name cannot collide. Its size is the number of members plus the number
        // of sites.
        var sited = InputSized.Set(_meter, carried + p.Sites.Length, "Run.multiway.partition.sited");
        foreach (DrawnMultiwaySite s in p.Sites)
        {
            _meter.Charge(1);
            if (!InputSized.Add(sited, "site " + s.Site))
                Bad(ValidationRule.MultiwayPartition, $"{@where} states the site {s.Site} twice", dec);
            // Only tree sites add their tree id to the caller's named set. A direct site adds
            // nothing, even if it states a tree id, which is reported elsewhere.
            if (s.TreeId != null && string.Equals(s.Kind, "tree", StringComparison.Ordinal)) InputSized.Add(named, s.TreeId);
            foreach (string edge in s.Members)
            {
                _meter.Charge(1);
                if (!InputSized.Add(sited, edge)) { Bad(ValidationRule.MultiwayPartition, $"{@where} states the branch {edge} at two sites or twice", dec, edge); continue; }
                DrawnMultiwayBranch drawn = null;
                foreach (DrawnMultiwayBranch b in p.Branches)
                {
                    _meter.Charge(1);
                    // Only the first listed branch with this id is kept. Later duplicates were
                    // already reported during the branch pass.
                    if (string.Equals(b.EdgeId, edge, StringComparison.Ordinal) && drawn is null) drawn = b;
                }
                if (drawn is null)
                    Bad(ValidationRule.MultiwayPartition, $"{@where} states {edge} at {s.Site} and lists no such branch", dec, edge);
                else if (!string.Equals(drawn.Site, s.Site, StringComparison.Ordinal) || !string.Equals(drawn.TreeId, s.TreeId, StringComparison.Ordinal))
                    Bad(ValidationRule.MultiwayPartition, $"{@where} states {edge} at {drawn.Site} (tree {drawn.TreeId ?? "none"}) in its branches and at {s.Site} (tree {s.TreeId ?? "none"}) in its sites; the two statements disagree", dec, edge);
            }
        }
        foreach (DrawnMultiwayBranch b in p.Branches)
        {
            _meter.Charge(1);
            if (!sited.Contains(b.EdgeId))
                Bad(ValidationRule.MultiwayPartition, $"{@where} lists the branch {b.EdgeId} at no site", dec, b.EdgeId);
        }
        // The sites in the order tree/1 gives them: the flow-end side first, then the right,
        // then the left — each naming its departure site and its branches in ordinal order.
        int drawnAt = 0;
        // Sites are compared one by one in this fixed order. A side with no usable departure uses
        // no slot, so with departures only at the bottom and left, the record's second site must
        // be the left one.
        foreach (Side localAt in new[] { Side.Bottom, Side.Right, Side.Left })
        {
            _meter.Charge(1);
            PlaceName? physicalAt = PhysicalOf(dec, localAt);
            // A side with no physical place on this decision is skipped entirely and uses no slot.
            if (physicalAt is not { } place) continue;
            int count = 0;
            foreach (string edge in branches)
            {
                _meter.Charge(1);
                // The routes are counted first and then filled in a second pass, so the array can
                // be allocated at its exact size. Because `branches` is already sorted, each
                // site's members come out in ordinal order.
                if (_routes.TryGetValue(edge, out RouteInfo route) && route.Usable && route.From == place) count++;
            }
            if (count == 0) continue;
            string[] site = InputSized.Array<string>(_meter, count, "Run.multiway.partition.site");
            int slot = 0;
            foreach (string edge in branches)
            {
                _meter.Charge(1);
                if (_routes.TryGetValue(edge, out RouteInfo route) && route.Usable && route.From == place) site[slot++] = edge;
            }
            if (drawnAt >= p.Sites.Length)
            {
                Bad(ValidationRule.MultiwayPartition, $"{@where} has no site at {place}, where its routes put {string.Join(",", site)}; every used side is one site", dec);
                // The index still advances, so the final count below reflects the sites the routes
                // require, not the number the record states.
                drawnAt++;
                continue;
            }
            DrawnMultiwaySite s = p.Sites[drawnAt++];
            bool rebuilt = string.Equals(s.Site, place.ToString(), StringComparison.Ordinal) && s.Members.Length == count;
            for (int i = 0; rebuilt && i < count; i++)
            {
                _meter.Charge(1);
                rebuilt = string.Equals(s.Members[i], site[i], StringComparison.Ordinal);
            }
            if (!rebuilt)
                Bad(ValidationRule.MultiwayPartition, $"{@where} states site {drawnAt} at {s.Site} with {string.Join(",", (IEnumerable<string>)s.Members)}; rebuilt from the routes' departure sites it is at {place} with {string.Join(",", site)}, one site per used side in the order flow-end, right, left, its branches in ordinal order", dec);
            else
                MultiwaySite(dec, s, place, site, where);
        }
        // Extra sites are reported once, by count. Their contents are never examined.
        if (drawnAt < p.Sites.Length)
            Bad(ValidationRule.MultiwayPartition, $"{@where} states {p.Sites.Length} sites; the routes' departure sites make {drawnAt}", dec);
        return branches;
    }

    // A site's grouping and tree support following multiway-treebuild/1: one branch is an
    // ordinary direct connector and in no tree; two or more are the whole decision's split
    // tree, and only the mapping that rebuilt those valid trees may place them there.
    private void MultiwaySite(string dec, DrawnMultiwaySite ds, PlaceName place, string[] members, string where)
    {
        // A site with one branch stays direct. It is recorded as a multiway direct edge so that
        // later checks can tell it apart.
        if (members.Length == 1)
        {
            string edge = members[0];
            if (!string.Equals(ds.Kind, "direct", StringComparison.Ordinal) || ds.TreeId != null)
                Bad(ValidationRule.MultiwayPartition, $"{where} states its one branch {edge} at {place} as {ds.Kind} (tree {ds.TreeId ?? "none"}); a site of one branch is direct, in no tree", dec, edge);
            if (_treeOf != null && _treeOf.TryGetValue(edge, out TreeInfo tree))
                Bad(ValidationRule.MultiwayPartition, $"{where}: its direct branch {edge} is a member of the tree {tree.Declared.TreeId}", dec, edge);
            InputSized.Add(_multiwayDirect, edge);
            return;
        }
        // The expected tree id is built from the decision and the place. For decision D at place P
        // it is "MultiwaySplit:D:P".
        string named = $"MultiwaySplit:{dec}:{place}";
        if (!string.Equals(ds.Kind, "tree", StringComparison.Ordinal) || !string.Equals(ds.TreeId, named, StringComparison.Ordinal))
            Bad(ValidationRule.MultiwayPartition, $"{where} states its branches at {place} as {ds.Kind} (tree {ds.TreeId ?? "none"}); two or more branches at one site are the split tree {named}", dec);
        TreeInfo rebuilt = null;
        for (int i = 0; _validTrees != null && i < _validTrees.Count; i++)
        {
            _meter.Charge(1);
            // If several valid multiway trees share the name, the last one wins.
            if (_validTrees[i].Multiway && string.Equals(_validTrees[i].Declared.TreeId, named, StringComparison.Ordinal)) rebuilt = _validTrees[i];
        }
        bool match = rebuilt is not null && rebuilt.Members.Length == members.Length;
        for (int i = 0; match && i < members.Length; i++)
        {
            _meter.Charge(1);
            // Membership is checked with equal lengths plus containment, so order does not matter.
            // If members were duplicated, the check could still pass against a different set.
            match = IndexOf(rebuilt, members[i]) >= 0;
        }
        if (!match)
            Bad(ValidationRule.MultiwayPartition, $"{where}: its branches at {place} are {string.Join(",", members)}, and they are not exactly the members of a valid split tree {named}", dec);
    }

    // The forward branches the request gives the decision — every edge from it not a natural
    // return — in ordinal edge order, which this validator sorts itself rather than trusting.
    private string[] MultiwayBranches(string dec)
    {
        int count = 0;
        foreach (RequestEdge e in _request.Edges.Values)
        {
            _meter.Read();
            // The filter counts edges leaving the decision that are not natural returns. When
            // there is no natural set, every edge leaving the decision counts.
            if (string.Equals(e.From.Value, dec, StringComparison.Ordinal) && (_natural is null || !_natural.Contains(e.Id.Value))) count++;
        }
        string[] edges = InputSized.Array<string>(_meter, count, "Run.multiway.partition.forward");
        count = 0;
        foreach (RequestEdge e in _request.Edges.Values)
        {
            _meter.Read();
            if (string.Equals(e.From.Value, dec, StringComparison.Ordinal) && (_natural is null || !_natural.Contains(e.Id.Value))) edges[count++] = e.Id.Value;
        }
        // The order of the request's dictionary is not relied on. Sorting here fixes ordinal order
        // for the comparisons made by callers.
        Sorting.Sort(_meter, edges, StringComparer.Ordinal);
        return edges;
    }

    private bool MultiwayHolds(string[] edges, string e)
    {
        foreach (string x in edges)
        {
            _meter.Charge(1);
            if (string.Equals(x, e, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    // Both nodes the request names in one declared lane, or whichever the request has none.
    private bool MultiwaySameLane(string a, string b)
    {
        // When the request declares no lanes, every pair counts as sharing a lane. A node missing
        // from the request, or one with no lane, never shares a lane.
        if (_request.Lanes.Count == 0) return true;
        LaneId la = _reqNodes.TryGetValue(a, out RequestNode rn) ? rn.Lane : null;
        LaneId lb = _reqNodes.TryGetValue(b, out RequestNode rm) ? rm.Lane : null;
        return la is not null && lb is not null && string.Equals(la.Value, lb.Value, StringComparison.Ordinal);
    }

    // multiway-split/1's family decisions, decided from the request alone: four or more
    // forward branches dividing by the arm grammar; three in its lane with a natural return
    // ending at it, or passing its row; or two or more when its sides cannot take its two ends
    // as given.
    private bool MultiwayFamilyDecision(string dec, int branches)
    {
        // The lane count is exactly three, not three or more. Two or fewer in-lane branches fall
        // through to the last two tests.
        if (branches >= 4) return true;
        int lane = 0;
        foreach (RequestEdge e in _request.Edges.Values)
        {
            _meter.Read();
            if (string.Equals(e.From.Value, dec, StringComparison.Ordinal) && (_natural is null || !_natural.Contains(e.Id.Value)) && MultiwaySameLane(dec, e.To.Value)) lane++;
        }
        if (lane == 3 && _natural is not null)
        {
            // A return must end at the decision or pass its lane row, in either lane choice.
            foreach (RequestEdge n in _request.Edges.Values)
            {
                _meter.Read();
                if (!_natural.Contains(n.Id.Value)) continue;
                string from = n.From.Value;
                string to = n.To.Value;
                if (string.Equals(from, dec, StringComparison.Ordinal) || string.Equals(to, dec, StringComparison.Ordinal)) return true;
                // A return passes the decision's row when it stays in the decision's lane and the
                // decision lies on a forward path from the return's end back to its start.
                if (MultiwaySameLane(from, to) && MultiwaySameLane(from, dec) && Reaches(to, dec) && Reaches(dec, from)) return true;
            }
        }
        return SharedStretchDecision(lane) || RoomSplitDecision(dec, branches);
    }

    // Whether one can get from one node to another over edges that are not natural returns.
    private bool Reaches(string from, string to)
    {
        // Both the set and the stack are sized to the node count. Each node is pushed at most
        // once, because a push happens only on a first insertion, so the stack cannot overflow.
        var seen = InputSized.Set(_meter, _request.Nodes.Count, "Run.multiway.reach.seen");
        var stack = InputSized.Array<string>(_meter, _request.Nodes.Count, "Run.multiway.reach.stack");
        int depth = 0;
        stack[depth++] = from;
        InputSized.Add(seen, from);
        while (depth > 0)
        {
            string c = stack[--depth];
            // A node always reaches itself, even with no edges at all.
            if (string.Equals(c, to, StringComparison.Ordinal)) return true;
            foreach (RequestEdge e in _request.Edges.Values)
            {
                _meter.Charge(1);
                if (!string.Equals(e.From.Value, c, StringComparison.Ordinal)) continue;
                if (_natural is not null && _natural.Contains(e.Id.Value)) continue;
                if (InputSized.Add(seen, e.To.Value)) stack[depth++] = e.To.Value;
            }
        }
        return false;
    }

    // Every turn window the mapping stated where the branch is the tree that leaves it: every
    // whole-segment bend of a multiway tree, of a tree incoming on the flow-start arm a
    // partition targets, and every connector and tap step the mapping wrote on the flow-end
    // arm a partition places at.
    private void MultiwayTransitions()
    {
        // When nothing was declared and there are no targets, AuthorizedTransitions keeps whatever
        // value it had before. It is not reset to an empty list.
        if (!_multiwayDeclared && (_multiwayTargets is null || _multiwayTargets.Count <= 0)) return;
        AuthorizedTransitions = new GrowthList<AuthorizedTransition>(_meter, "Run.multiway.transitions");
        for (int i = 0; _validTrees != null && i < _validTrees.Count; i++)
        {
            _meter.Charge(1);
            TreeInfo t = _validTrees[i];
            if (t.Multiway || (t.Incoming && ComposedWithPartition(t))) ExportTransitions(t);
        }
    }

    // Whether a tree incoming on a flow-start arm leaves at a site a family decision splits —
    // so the transitions where it leaves are the mapping's to state while the rest of the
    // tree's are the solver's.
    private bool ComposedWithPartition(TreeInfo t)
    {
        if (_multiwayTargets is null) return false;
        foreach (string edge in t.Members)
        {
            _meter.Charge(1);
            // This indexer assumes every member has a route. A member without a route would throw
            // here.
            if (_multiwayTargets.Contains(_routes[edge].Request.From.Value)) return true;
        }
        return false;
    }

    private void ExportTransitions(TreeInfo t)
    {
        GrowthList<AuthorizedTransition> list = AuthorizedTransitions;
        // The duplicate search starts at `start`, so repeated bends are merged only within this
        // tree. The same bend point in two trees produces two entries.
        int start = list.Count;
        for (int m = 0; m < t.Members.Length; m++)
        {
            RouteInfo route = _routes[t.Members[m]];
            P[] points = route.Points;
            for (int j = 1; j + 1 < points.Length; j++)
            {
                _meter.Charge(1);
                var (ix, iy) = Direction(points[j - 1], points[j]);
                var (ox, oy) = Direction(points[j], points[j + 1]);
                // A point where the incoming and outgoing directions share an axis is a straight
                // run, not a bend. Only changes from horizontal to vertical, or back, are
                // exported.
                if (ix != 0 == (ox != 0)) continue;
                // The coordinates come from the drawn float points, while the directions come from
                // `points`. The two arrays are assumed to be aligned by index.
                float x = route.Drawn.Points[j].X;
                float y = route.Drawn.Points[j].Y;
                bool already = false;
                for (int k = start; k < list.Count && !already; k++)
                {
                    _meter.Charge(1);
                    AuthorizedTransition existing = list[k];
                    already = Bits(existing.X, x) && Bits(existing.Y, y)
                        && existing.InX == ix && existing.InY == iy && existing.OutX == ox && existing.OutY == oy;
                }
                if (already) continue;
                _meter.Charge(1);
                var (first, last, own) = LeavingOwners(t, points[j], ox, oy);
                string edgeId = t.Declared.TreeId;
                // If no owning segment leaves from the bend, the transition is charged to this
                // member alone, using its one-based position in the tree.
                list.Add(own
                    ? new AuthorizedTransition(edgeId, null, first, last, x, y, ix, iy, ox, oy)
                    : new AuthorizedTransition(edgeId, t.Members[m], m + 1, m + 1, x, y, ix, iy, ox, oy));
            }
        }
    }

    // The segments of a tree whose body leaves from this point in that direction: for a
    // multiway tree a shared piece starting there, otherwise a declared segment starting
    // there — which is what carries the bend.
    private (int First, int Last, bool Any) LeavingOwners(TreeInfo t, P at, int dx, int dy)
    {
        if (t.Multiway)
        {
            foreach (MultiwayPiece piece in t.Shared)
            {
                _meter.Charge(1);
                if (piece.Start == at
                    && Direction(piece.Start, piece.End) is var (sx, sy) && sx == dx && sy == dy)
                    return (piece.First, piece.Last, true);
            }
            return (0, 0, false);
        }
        foreach (DrawnTreeSegment s in t.Declared.Segments)
        {
            _meter.Charge(1);
            P start = Pt(s.StartX, s.StartY);
            if (start == at && Direction(start, Pt(s.EndX, s.EndY)) is var (sx, sy) && sx == dx && sy == dy)
                return ((int)s.First, (int)s.Last, true);
        }
        return (0, 0, false);
    }

    private bool Bound => _context.Pool is not null && _context.SlideObstacles != null;

    private static Box PoolOf(UsableRectangle pool)
        => new(UsableRectangle.Up(pool.MinX), UsableRectangle.Up(pool.MinY), UsableRectangle.Down(pool.MaxX), UsableRectangle.Down(pool.MaxY));

    // The scoring phase's admitted pool, recomputed here: it must be a maximal free rectangle
    // inside the request's inner rectangle, which is to say no keep-out lies strictly inside it
    // and no single side of it can grow. The inner rectangle is the canvas's, or else the
    // intent canvas's.
    private Box? RequestInner()
    {
        // The canvas's inner rectangle takes precedence, and the intent canvas's is used only when
        // the canvas has none.
        SlideBox? slides = _request.Canvas?.InnerRect ?? _request.IntentCanvas?.InnerRect;
        return slides is { } b ? Box.FromXywh(b.X, b.Y, b.Width, b.Height) : null;
    }

    // Every keep-out of the request: its foreground obstacles grown by their recorded clearance
    // — the request's Minkowski sum with the clearance square, which is what the scoring
    // phase's slide obstacles are — restricted to where a free rectangle inside it can lie.
    internal static Keepout[] Keepouts(ScoringRequest request, Box? within, ValidationMeter meter)
    {
        var all = request.Obstacles;
        if (all is null || all.Count == 0) return Array.Empty<Keepout>();
        var held = InputSized.Array<ObstacleEntry>(meter, all.Count, "Run.keepouts.entries");
        int n = 0;
        foreach (var (id, o) in all) { meter.Read(); held[n++] = new(id.Value, o); }
        // The obstacles are sorted so that the keep-out order does not depend on the order of the
        // request's dictionary. Both passes then see the same sequence.
        Sorting.Sort(meter, held, EntryOrder.Instance);
        int count = 0;
        foreach (ObstacleEntry kv in held)
        {
            meter.Charge(1);
            if (IsForeground(kv.Obstacle) && Meets(Grow(kv.Obstacle), within)) count++;
        }
        Keepout[] keepouts = InputSized.Array<Keepout>(meter, count, "Run.keepouts");
        int at = 0;
        foreach (ObstacleEntry kv in held)
        {
            meter.Poll();
            RequestObstacle o = kv.Obstacle;
            if (!IsForeground(o)) continue;
            Box grown = Grow(o);
            if (!Meets(grown, within)) continue;
            // Each grown box is clipped to the inner rectangle. A keep-out that only touches the
            // edge of the inner rectangle has already been dropped by Meets.
            Box r = within is { } w
                ? new(X.Max(grown.X1, w.X1), X.Max(grown.Y1, w.Y1), X.Min(grown.X2, w.X2), X.Min(grown.Y2, w.Y2))
                : grown;
            keepouts[at++] = new(kv.Id, o.ClearancePt ?? SlideObstacles.DefaultClearancePt, r);
        }
        return keepouts;
    }

    // A text-bearing or ordinary foreground obstacle keeps work off its box; an explicit
    // background one, or a placeholder without text, is no constraint.
    private static bool IsForeground(RequestObstacle o)
        => o.IsBackground is not true && o.Placeholder?.HasText != false;

    // The request's Minkowski sum of the obstacle with the clearance square: the bounds grown
    // by the obstacle's recorded clearance on every side.
    private static Box Grow(RequestObstacle o)
    {
        var cpt = o.ClearancePt ?? SlideObstacles.DefaultClearancePt;
        Box b = Box.FromXywh(o.Bounds.X, o.Bounds.Y, o.Bounds.Width, o.Bounds.Height);
        // For example, bounds of (10,10,20,20) with a clearance of 2 grow to the box (8,8,22,22).
        return new(X.Sub(b.X1, cpt), X.Sub(b.Y1, cpt), X.Add(b.X2, cpt), X.Add(b.Y2, cpt));
    }

    // Edge-sharing does not count as overlap.
    private static bool Meets(Box b, Box? within)
        => within is not { } w || (b.X1 < w.X2 && b.X2 > w.X1 && b.Y1 < w.Y2 && b.Y2 > w.Y1);

    private static bool InteriorsMeet(Box a, Box b)
        => a.X1 < b.X2 && b.X1 < a.X2 && a.Y1 < b.Y2 && b.Y1 < a.Y2;

    private void UsableRectangleDomain(GrowthList<Violation> found)
    {
        var pool = _context.Pool;
        Box? inner = RequestInner();
        if (inner is not { } i)
        {
            found.Add(new Violation(ValidationRule.MissingInnerRectangle, ImmutableArray.Create("inner"), "the request has no inner rectangle"));
            return;
        }
        Box e = new(pool.MinX, pool.MinY, pool.MaxX, pool.MaxY);
        // This containment test is made before any keep-out is built, so a rectangle that is
        // degenerate or reaches outside is reported once and stops the check.
        if (!(e.X1 < e.X2) || !(e.Y1 < e.Y2) || !i.Contains(e))
        {
            found.Add(new Violation(ValidationRule.UsableRectangleNotRecomputed, ImmutableArray.Create("rectangle"), "the bound rectangle " + e + " has no area or is not inside the inner rectangle " + i));
            return;
        }
        Keepout[] keepouts = Keepouts(_request, i, _meter);
        foreach (Keepout k in keepouts)
        {
            _meter.Charge(1);
            // Only overlapping interiors count. A rectangle may sit flush against a keep-out,
            // which is what a maximal rectangle normally does.
            if (InteriorsMeet(e, k.Grown))
            {
                found.Add(new Violation(ValidationRule.UsableRectangleNotRecomputed, ImmutableArray.Create("rectangle", k.Id), "the bound rectangle " + e + " meets the keep-out of obstacle " + k.Id + " " + k.Grown));
                // The check stops at the first overlapping keep-out, so at most one overlap is
                // reported.
                return;
            }
        }
        string? side = CanGrow(e, i, keepouts);
        if (side is not null)
            found.Add(new Violation(ValidationRule.UsableRectangleNotRecomputed, ImmutableArray.Create("rectangle"), "the bound rectangle " + e + " can grow on its " + side + " side, so it is not a maximal free rectangle"));
    }

    // Whether some single side stretches the rectangle and stays inside the inner and outside
    // every keep-out; if so it is not one of the free-space phase's maximal rectangles, since
    // every maximal one of those is free on every side.
    private string? CanGrow(Box e, Box inner, Keepout[] keepouts)
    {
        // Left can grow unless a keep-out spans the left edge of e, from below up to at least
        // e.X1, and overlaps e's vertical range. One touching exactly at e.X1 still blocks, since
        // growing would enter it. The other three sides mirror this test.
        if (e.X1 > inner.X1 && !Blocked(keepouts, k => k.X1 < e.X1 && k.X2 >= e.X1 && k.Y1 < e.Y2 && k.Y2 > e.Y1))
            return "left";
        if (e.X2 < inner.X2 && !Blocked(keepouts, k => k.X2 > e.X2 && k.X1 <= e.X2 && k.Y1 < e.Y2 && k.Y2 > e.Y1))
            return "right";
        if (e.Y1 > inner.Y1 && !Blocked(keepouts, k => k.Y1 < e.Y1 && k.Y2 >= e.Y1 && k.X1 < e.X2 && k.X2 > e.X1))
            return "top";
        if (e.Y2 < inner.Y2 && !Blocked(keepouts, k => k.Y2 > e.Y2 && k.Y1 <= e.Y2 && k.X1 < e.X2 && k.X2 > e.X1))
            return "bottom";
        return null;
    }

    private bool Blocked(Keepout[] keepouts, Func<Box, bool> blocks)
    {
        foreach (Keepout k in keepouts)
        {
            _meter.Charge(1);
            if (blocks(k.Grown)) return true;
        }
        return false;
    }
}
