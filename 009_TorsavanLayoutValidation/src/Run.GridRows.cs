/*
 * Checks that a drawing's nodes sit on consistent rows, both across the bands of a fold and within
 * the drawing as a whole. FoldTracks ranks each band's distinct node centres into tracks. It links
 * consecutive bands whose turns all imply one track offset, then reports any row whose centre
 * differs from an earlier linked band's row at the same position. GridRows gathers same-row
 * relations into union-find sets in `parent` and later-row relations into `later`, then gives
 * every set its longest-chain row, repeating while ReturningLaneRows asks. It then fixes rows for
 * sinks entered only by sink-arrival routes and checks that nodes sharing a row share a centre.
 * Both methods charge work to `_meter`, read `_nodes` and `_routes`, and report through Bad.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    /// <summary>
    /// Rebuilds each band's tracks from node centres and checks that bands joined by turns put a
    /// shared track's rows at one centre. If any band names a node missing from `_nodes`, the whole
    /// check ends with no report.
    /// </summary>
    private void FoldTracks(DrawnFold fold)
    {
        int n = fold.Bands.Length;
        DrawnBand[] bands = InputSized.Array<DrawnBand>(_meter, n, "Run.foldTracks.bands");
        for (int i = 0; i < n; i++)
            bands[i] = fold.Bands[i];
        // Sorting by Index lets a band's position in `bands` and the turns' FromBand values be
        // related as consecutive bands.
        Sorting.Sort<DrawnBand>(_meter, bands, Comparer<DrawnBand>.Create(static (a, b) => a.Index.CompareTo(b.Index)));
        // Every node's column track, and every band's centres along the
        // flow, ascending when the flow is and descending when it is rewound.
        Dictionary<string, int> trackOf = InputSized.Map<int>(_meter, _nodes.Count, "Run.foldTracks.rowOf");
        Dyadic[][] centres = InputSized.Array<Dyadic[]>(_meter, n, "Run.foldTracks.centres");
        for (int i = 0; i < n; i++)
        {
            // The band's own Sign times the drawing's flow sign decides whether this band's tracks
            // count up or down along the flow.
            int sign = FlowSign() * (int)bands[i].Sign;
            Dyadic[] all = InputSized.Array<Dyadic>(
                _meter,
                bands[i].Nodes.Length,
                "Run.foldTracks.all"
            );
            int count = 0;
            foreach (string id in bands[i].Nodes)
            {
                if (!_nodes.TryGetValue(id, out NodeInfo info))
                    return;
                var (_, _, entry, exit) = CrossFlow(info.Box);
                // The sum of the two along-flow ends is twice the centre, so comparisons stay
                // exact; X.Half is applied only when a value is printed.
                Dyadic along = X.Add(entry, exit);
                bool dup = false;
                // Linear de-duplication: nodes whose doubled centres are equal collapse into one
                // entry and so will share one track.
                for (int a = 0; a < count && !dup; a++)
                {
                    _meter.Charge(1);
                    dup = all[a] == along;
                }
                if (!dup)
                    all[count++] = along;
            }
            Dyadic[] sorted = InputSized.Array<Dyadic>(_meter, count, "Run.foldTracks.sorted");
            for (int i2 = 0; i2 < count; i2++)
                sorted[i2] = all[i2];
            // Ascending order for a positive sign, descending otherwise, so track 0 is always the
            // first centre met in the band's own direction.
            Sorting.Sort<Dyadic>(_meter, sorted, Comparer<Dyadic>.Create(
                (a, b) => sign > 0 ? a.CompareTo(b) : b.CompareTo(a)
            ));
            centres[i] = sorted;
            foreach (string id in bands[i].Nodes)
            {
                var (_, _, entry, exit) = CrossFlow(_nodes[id].Box);
                // A node's track is the index of its doubled centre in the de-duplicated sorted
                // list. For example, centres 4, 4 and 10 give tracks 0, 0 and 1.
                InputSized.Put<int>(trackOf, id, Array.IndexOf(sorted, X.Add(entry, exit)));
            }
        }
        // Consecutive bands share a track group while every turn out of the earlier band
        // is a straight join or an end-around whose two ends imply one common track offset.
        int[] group = InputSized.Array<int>(_meter, n, "Run.foldTracks.group");
        // `group[0]` and `bases[0]` stay 0. Each band's track k then sits at position `bases[i] +
        // Sign * k` on a line common to its group.
        int[] bases = InputSized.Array<int>(_meter, n, "Run.foldTracks.bases");
        for (int i = 0; i + 1 < n; i++)
        {
            bool shared = true;
            bool any = false;
            int? corridor = null;
            foreach (DrawnTurn turn in fold.Turns)
            {
                _meter.Charge(1);
                // Only turns leaving band i decide whether band i+1 joins its group. Any turn of
                // another shape, or with an unknown edge or an end without a track, breaks the
                // link.
                if (turn.FromBand != bands[i].Index) continue;
                any = true;
                if (
                    !(string.Equals(turn.Shape, "straight-join", StringComparison.Ordinal)
                        || string.Equals(turn.Shape, "end-around", StringComparison.Ordinal))
                    || !_routes.TryGetValue(turn.EdgeId, out RouteInfo edge)
                    || !trackOf.TryGetValue(edge.Request.From.Value, out int inTrack)
                    || !trackOf.TryGetValue(edge.Request.To.Value, out int outTrack)
                )
                {
                    shared = false;
                    break;
                }
                // Setting the entry track's position in band i equal to the exit track's position
                // in band i+1 gives band i+1's base. For example, base 0, Sign +1, inTrack 2, next
                // Sign -1 and outTrack 0 give 2, so the next band's track 0 sits at position 2.
                int implied = bases[i] + (int)bands[i].Sign * inTrack - (int)bands[i + 1].Sign * outTrack;
                if (corridor is int having && having != implied)
                {
                    shared = false;
                    break;
                }
                corridor = implied;
            }
            // A band with no outgoing turns cannot share its group, so the next band starts a new
            // one.
            shared &= any;
            group[i + 1] = shared ? group[i] : group[i] + 1;
            // A new group restarts positions at 0, so only bands within one group are ever
            // compared.
            bases[i + 1] = shared ? corridor!.Value : 0;
        }
        for (int i = 1; i < n; i++)
        {
            for (int k = 0; k < centres[i].Length; k++)
            {
                // Position of row k on the group's common line, using the same formula as the base
                // computation.
                int pos = bases[i] + (int)bands[i].Sign * k;
                // the row every earlier-group band shares with it.
                Dyadic? onTrack = null;
                // The first earlier band in the group that has a row at this position supplies the
                // centre to match. Later matches are not examined.
                for (int j = 0; j < i && onTrack is null; j++)
                {
                    if (group[j] != group[i])
                        continue;
                    for (int q = 0; q < centres[j].Length && onTrack is null; q++)
                    {
                        _meter.Charge(1);
                        if (bases[j] + (int)bands[j].Sign * q == pos)
                            onTrack = centres[j][q];
                    }
                }
                // Equal positions with different doubled centres mean the turns join rows that are
                // not drawn in line.
                if (onTrack is Dyadic have && have != centres[i][k])
                    Bad(ValidationRule.FoldTrackNotShared,
                        "row " + k.ToString(CultureInfo.InvariantCulture) + " of band "
                        + bands[i].Index.ToString(CultureInfo.InvariantCulture)
                        + " lies on a shared column track with its centre at "
                        + X.S(X.Half(centres[i][k]))
                        + " along the flow; an earlier band's row on that track is at "
                        + X.S(X.Half(have)));
            }
        }
    }

    // The rows the drawing's nodes sit on: same-row relations join nodes into one set,
    // later-row relations order the sets, and each set takes the least row the order allows.
    private void GridRows(FinalDrawing d)
    {
        int count = _nodes.Count;
        string[] ids = InputSized.Array<string>(_meter, count, "Run.gridRows.nodes");
        int rank = 0;
        foreach (string id in _nodes.Keys)
            ids[rank++] = id;
        // Ordinal sorting fixes the order of every later scan: which node anchors a row, queue
        // order, and which pair is reported.
        Sorting.Sort<string>(_meter, ids, StringComparer.Ordinal);
        // Union-find: each node starts as its own root, and Union merges sets that must share a
        // row.
        Dictionary<string, string> parent = InputSized.Map<string>(_meter, count, "Run.gridRows.parent");
        foreach (string id in ids)
            InputSized.Put<string>(parent, id, id);

        int columnSteps = 0;
        if (_columnOf != null && d.LaneColumns is not null)
            foreach (DrawnLaneColumn column in d.LaneColumns.Columns)
                columnSteps += Math.Max(0, column.Members.Length - 1);
        int multiwayRows = MultiwayRowCapacity();
        int returningRows = ReturningLaneRowCapacity(d, count);
        // Capacity counts one possible relation per route, valid tree, lane-column step, multiway
        // row, returning-lane row and ordering entry. Fork trees, licences and around-only nodes
        // only unite sets and add no relations.
        var later = InputSized.List<(string Prev, string Next, string Why)>(
            _meter,
            _routes.Count + (_validTrees?.Count ?? 0) + columnSteps + multiwayRows + returningRows + _context.Request.Ordering.Length,
            "Run.gridRows.later");
        // A forward route drawn straight across the flow puts its two ends on one row; any
        // other forward route puts its target on a later row than its source.
        foreach (var (edgeId, r) in _routes)
        {
            _meter.Read();
            if (
                !r.Usable
                || !Forward(edgeId)
                || SinkArrivalRoute(edgeId)
                || AroundRoute(edgeId)
            )
                continue;
            string s = r.Request.From.Value;
            string t = r.Request.To.Value;
            // Relations are kept only between known nodes in the same frame, since rows are
            // compared per frame.
            if (!_nodes.ContainsKey(s) || !_nodes.ContainsKey(t) || FrameOf(d, s) != FrameOf(d, t))
                continue;
            // A two-point route running across the flow means both ends sit on one row. Any other
            // eligible route only requires its target to be later.
            if (r.Points.Length == 2 && AlongCross(r.Points[0], r.Points[1], out _))
                Union(parent, s, t);
            else
                InputSized.Append<(string Prev, string Next, string Why)>(later, (s, t, edgeId));
        }

        if (_columnOf != null && d.LaneColumns is not null)
        {
            foreach (DrawnLaneColumn column in d.LaneColumns.Columns)
            {
                for (int i = 1; i < column.Members.Length; i++)
                {
                    _meter.Charge(1);
                    // Each member of a lane column must be on a later row than the member before
                    // it. Pairs with an unknown node are skipped.
                    if (
                        _nodes.ContainsKey(column.Members[i - 1])
                        && _nodes.ContainsKey(column.Members[i])
                    )
                        InputSized.Append<(string Prev, string Next, string Why)>(later, (
                            column.Members[i - 1],
                            column.Members[i],
                            "column of lane " + column.Lane));
                }
            }
        }

        foreach (DrawnTree t in d.Trees)
        {
            _meter.Read();
            // In a Fork tree, every member whose route target is a node and is not in `_natural`
            // joins the first such target's row.
            if (!string.Equals(t.Kind, "Fork", StringComparison.Ordinal))
                continue;
            string anchor = null;
            foreach (string eid in t.Members)
            {
                _meter.Charge(1);
                if (
                    _routes.TryGetValue(eid, out var fe)
                    && _nodes.ContainsKey(fe.Request.To.Value)
                )
                {
                    if (_natural is null || !_natural.Contains(eid))
                    {
                        if (anchor is null)
                            anchor = fe.Request.To.Value;
                        else
                            Union(parent, anchor, fe.Request.To.Value);
                    }
                }
            }
        }

        // A multiway placed on its plan's side puts its branch sinks on one row, a split's
        // straight sink on a later row than theirs and a join's on an earlier one.
        if (_validTrees is not null)
        {
            for (int treeIndex = 0; treeIndex < _validTrees.Count; treeIndex++)
            {
                var multiway = _validTrees[treeIndex];
                _meter.Charge(1);
                if (multiway.Family is null)
                    continue;
                bool split = !multiway.Join;
                // Splits count only when placed on the Right and joins only on the Bottom. Other
                // placements add no row rules.
                Side? have = PlanPlace(multiway.Node, multiway.Place!.Value);
                if ((split ? have != Side.Right : have != Side.Bottom))
                    continue;
                string last = null;
                // All non-straight members' free ends are chained into one set. `last` keeps the
                // first one found as the set's anchor.
                for (int i = 0; i < multiway.Members.Length; i++)
                    if (i != multiway.Straight)
                    {
                        if (last is null)
                            last = FreeEnd(multiway, i);
                        else
                            Union(parent, last, FreeEnd(multiway, i));
                    }
                // The straight member goes after the branch row for a split and before it for a
                // join. Nothing is added when every member is straight.
                if (multiway.Straight >= 0 && last != null)
                    InputSized.Append<(string Prev, string Next, string Why)>(
                        later,
                        split
                            ? (last, FreeEnd(multiway, multiway.Straight), multiway.Declared.TreeId)
                            : (FreeEnd(multiway, multiway.Straight), last, multiway.Declared.TreeId));
            }
        }

        if (ValidationCapabilities.Structural(Capability))
            MultiwayRows(later, (first, second) => Union(parent, first, second));
        foreach (var lc in d.Licences)
        {
            _meter.Read();
            // For a usable SpaceOverflow bent route, any other usable forward route from the same
            // source that runs straight along the flow in two points gets its target on the bent
            // route's target row.
            if (
                !string.Equals(lc.Kind, "SpaceOverflow", StringComparison.Ordinal)
                || !_routes.TryGetValue(lc.Bent, out var owned)
                || !owned.Usable
            )
                continue;
            string fromId = owned.Request.From.Value;
            foreach (var (edgeId, route) in _routes)
            {
                _meter.Charge(1);
                if (
                    !route.Usable
                    || !Forward(edgeId)
                    || string.Equals(edgeId, lc.Bent, StringComparison.Ordinal)
                    || !string.Equals(route.Request.From.Value, fromId, StringComparison.Ordinal)
                    || route.Points.Length != 2
                    || !AlongFlow(route.Points[0], route.Points[1], out _)
                    || !_nodes.ContainsKey(route.Request.To.Value)
                    || !_nodes.ContainsKey(owned.Request.To.Value)
                )
                    continue;
                Union(parent, route.Request.To.Value, owned.Request.To.Value);
            }
        }

        foreach (var ordering in _context.Request.Ordering)
        {
            _meter.Charge(1);
            // Only the same-row kinds fix a row.
            if (
                ordering.Reason != null
                || (
                    ordering.Kind != OrderingKind.AlongFlowOrder
                    && ordering.Kind != OrderingKind.SameLevel
                )
            )
                continue;
            string pi = ordering.Target.Value;
            string pj = ordering.Anchor.Value;
            // Both nodes must be known, share a frame and already meet the relation as drawn.
            // SameLevel then unites them. AlongFlowOrder puts the anchor first when Sense is
            // positive and the target first otherwise.
            if (
                _nodes.TryGetValue(pi, out NodeInfo pinfo)
                && _nodes.TryGetValue(pj, out NodeInfo panchor)
                && FrameOf(d, pi) == FrameOf(d, pj)
                && OrderingCheck.Met(
                    ordering.Relation,
                    pinfo.Drawn,
                    panchor.Drawn
                )
            )
                if (ordering.Kind == OrderingKind.SameLevel)
                    Union(parent, pi, pj);
                else
                    InputSized.Append<(string Prev, string Next, string Why)>(
                        later,
                        ordering.Sense > 0
                            ? (pj, pi, "an ordering entry the drawing meets")
                            : (pi, pj, "an ordering entry the drawing meets")
                    );
        }

        // A node entered only by around routes joins the row of a node whose centre lies
        // on the same line along the flow.
        if (_around is { Count: > 0 })
        {
            // A target maps to true when it has an around route into it and no plain forward
            // route. A plain forward route always writes false, and an around route writes true
            // only when the node has no entry yet.
            var around = InputSized.Map<bool>(_meter, count, "Run.gridRows.aroundOnly");
            foreach (var (edgeId, r) in _routes)
            {
                _meter.Read();
                string target = r.Request.To.Value;
                if (!r.Usable || !_nodes.ContainsKey(target))
                    continue;
                if (Forward(edgeId) && !SinkArrivalRoute(edgeId) && !AroundRoute(edgeId))
                    InputSized.Put<bool>(around, target, false);
                else if (AroundRoute(edgeId) && !around.ContainsKey(target))
                    InputSized.Put<bool>(around, target, true);
            }
            foreach (string id in ids)
            {
                _meter.Charge(1);
                if (!around.TryGetValue(id, out bool aroundOnly) || !aroundOnly)
                    continue;
                var (_, _, porig, eorig) = CrossFlow(_nodes[id].Box);
                string rival = null;
                // The first other node in ids order that is in the same frame, is not around-only
                // and has the same doubled centre becomes the rival whose row this node joins.
                foreach (string o in ids)
                {
                    _meter.Charge(1);
                    if (
                        string.Equals(o, id, StringComparison.Ordinal)
                        || FrameOf(d, o) != FrameOf(d, id)
                        || (around.TryGetValue(o, out bool otherOnly) && otherOnly)
                    )
                        continue;
                    var (_, _, obegin, oend) = CrossFlow(_nodes[o].Box);
                    if (X.Add(obegin, oend) == X.Add(porig, eorig))
                    {
                        rival = o;
                        break;
                    }
                }
                if (rival != null)
                    Union(parent, id, rival);
                else
                    Bad(
                            ValidationRule.GridRowNotShared,
                            "node "
                                + id
                                + ", entered only by around routes, lies on no row's centre line along the flow (its centre is at "
                                + X.S(X.Half(X.Add(porig, eorig)))
                                + ")",
                            id
                        );
            }
        }

        // Each set's row is its longest chain of later-row relations; the returning lanes
        // may add relations, and the rows are then laid again.
        var row = InputSized.Map<int>(_meter, count, "Run.gridRows.row");
        // `seenDist` holds each set's count of unprocessed incoming later-row relations, i.e. its
        // in-degree, keyed by root.
        var seenDist = InputSized.Map<int>(_meter, count, "Run.gridRows.before");
        int pass = 0;
        while (true)
        {
            // Each pass resets rows and in-degrees on the roots, because ReturningLaneRows may
            // have changed the relations since the last pass.
            foreach (string id in ids)
            {
                InputSized.Put<int>(row, Find(parent, id), 0);
                InputSized.Put<int>(seenDist, Find(parent, id), 0);
            }
            foreach (var (prev, next, why) in later)
            {
                _meter.Charge(1);
                string pRoot = Find(parent, prev);
                string nRoot = Find(parent, next);
                // A later-row relation inside one set cannot be met, so the run stops with a
                // conflict and no rows are stored.
                if (pRoot.Equals(nRoot, StringComparison.Ordinal))
                {
                    Bad(
                        ValidationRule.GridRowConflict,
                        "forward route "
                            + why
                            + " puts "
                            + next
                            + " on a later row than "
                            + prev
                            + ", and the same-row relations put them on one row",
                        why,
                        prev,
                        next
                    );
                    return;
                }
                // Duplicate relations raise the in-degree twice, but they are also decremented
                // twice, so the counts still balance.
                InputSized.Put<int>(seenDist, nRoot, seenDist[nRoot] + 1);
            }
            var queue = InputSized.Array<string>(_meter, count, "Run.gridRows.queue");
            int head = 0,
                tail = 0,
                took = 0;
            // Kahn's topological order: only roots with no incoming relations start the queue.
            // Each root enters at most once, so `count` slots are enough.
            foreach (string id in ids)
                if (Find(parent, id).Equals(id, StringComparison.Ordinal) && seenDist[id] == 0)
                    queue[tail++] = id;
            while (head < tail)
            {
                string node = queue[head++];
                took++;
                // Every relation out of the dequeued set raises its successor's row to at least
                // one more than this set's row. For example, a→b, b→c and a→c give rows 0, 1 and
                // 2, which is the longest chain.
                foreach (var (prev, next, _) in later)
                {
                    _meter.Charge(1);
                    if (Find(parent, prev).Equals(node, StringComparison.Ordinal))
                    {
                        string nRoot = Find(parent, next);
                        if (row[node] + 1 > row[nRoot])
                            InputSized.Put<int>(row, nRoot, row[node] + 1);
                        InputSized.Put<int>(seenDist, nRoot, seenDist[nRoot] - 1);
                        if (seenDist[nRoot] == 0)
                            queue[tail++] = nRoot;
                    }
                }
            }
            int reps = 0;
            foreach (string id in ids)
                if (Find(parent, id).Equals(id, StringComparison.Ordinal))
                    reps++;
            // Roots never reached had in-degree left over, which means the relations form a cycle.
            if (took != reps)
            {
                Bad(
                    ValidationRule.GridRowConflict,
                    "the later-row relations of the drawn arrangement form a cycle"
                );
                return;
            }
            // Relaying stops when ReturningLaneRows returns false or after `count` extra passes,
            // so the loop runs at most count+1 times.
            if (
                pass >= count
                || !ReturningLaneRows(d, ids, later, row, parent)
            )
                break;
            pass++;
        }

        // A sink entered only by sink-arrival routes takes the row of a node whose centre
        // lies on the same line along the flow.
        if (_sinkArrival is { Count: > 0 })
        {
            var touched = InputSized.Map<bool>(_meter, count, "Run.gridRows.sinkArrivalOnly");
            // A node is open when every usable route touching it enters it as a sink-arrival
            // route. Being the source of any route marks it false.
            bool Open(string node) => touched.TryGetValue(node, out bool known) && known;
            foreach (var (edgeId, route) in _routes)
            {
                _meter.Read();
                if (!route.Usable)
                    continue;
                string source = route.Request.From.Value;
                string target = route.Request.To.Value;
                if (_nodes.ContainsKey(source))
                    InputSized.Put<bool>(touched, source, false);
                // Once a node is marked false, the `(!present | known)` term keeps it false. A
                // sink-arrival route marks true only a node that is unmarked or already true.
                if (_nodes.ContainsKey(target))
                    InputSized.Put<bool>(
                        touched,
                        target,
                        SinkArrivalRoute(edgeId) && (!touched.TryGetValue(target, out bool known) | known)
                    );
            }
            foreach (string id in ids)
            {
                _meter.Charge(1);
                if (!Open(id))
                    continue;
                var (_, _, begin, end) = CrossFlow(_nodes[id].Box);
                int? onRow = null;
                foreach (string other in ids)
                {
                    _meter.Charge(1);
                    if (
                        string.Equals(other, id, StringComparison.Ordinal)
                        || FrameOf(d, other) != FrameOf(d, id)
                        || Open(other)
                    )
                        continue;
                    var (_, _, obegin, oend) = CrossFlow(_nodes[other].Box);
                    if (X.Add(obegin, oend) == X.Add(begin, end))
                    {
                        // The row is copied onto the sink's whole set after layering, so this
                        // placement adds no relation and is not rechecked for cycles.
                        onRow = row[Find(parent, other)];
                        break;
                    }
                }
                if (onRow is int got)
                    InputSized.Put<int>(row, Find(parent, id), got);
                else
                    Bad(
                        ValidationRule.GridRowNotShared,
                        "sink "
                            + id
                            + ", entered only by SinkArrival routes, lies on no row's centre line along the flow (its centre is at "
                            + X.S(X.Half(X.Add(begin, end)))
                            + ")",
                        id
                    );
            }
        }

        // Nodes of one band on one row must have their centres on one line along the flow.
        for (int i = 0; i < ids.Length; i++)
        {
            string ni = ids[i];
            string share = null;
            // Each node is compared with the first earlier node of its frame and row, which is
            // that row's earliest node, so all of a row's nodes are checked against one centre.
            for (int j = 0; j < i && share is null; j++)
            {
                _meter.Charge(1);
                if (
                    FrameOf(d, ids[j]) == FrameOf(d, ni)
                    && row[Find(parent, ids[j])] == row[Find(parent, ni)]
                )
                    share = ids[j];
            }
            if (share is not null)
            {
                var (_, _, pb, pe) = CrossFlow(_nodes[share].Box);
                var (_, _, ob, oe) = CrossFlow(_nodes[ni].Box);
                if (X.Add(pb, pe) != X.Add(ob, oe))
                    Bad(
                        ValidationRule.GridRowNotShared,
                        "nodes "
                            + share
                            + " and "
                            + ni
                            + " are on row "
                            + row[Find(parent, ni)].ToString(CultureInfo.InvariantCulture)
                            + (d.Fold is not null ? " of band " + FrameOf(d, ni).ToString(CultureInfo.InvariantCulture) : "")
                            + ", and their centres lie at "
                            + X.S(X.Half(X.Add(pb, pe))) + " and " + X.S(X.Half(X.Add(ob, oe)))
                            + " along the flow", share, ni);
            }
        }
        // Unfolded, unlaned drawings keep per-node rows in `_gridRow`, while laned ones use
        // `_lanedRow`. A fold without a laned band stores neither, and RowBands still gets the row
        // and frame lookups.
        if (d.Fold is null && _lanedBand is null)
        {
            _gridRow = InputSized.Map<int>(_meter, ids.Length, "Run.gridRows.kept");
            foreach (string id in ids)
                InputSized.Put<int>(_gridRow, id, row[Find(parent, id)]);
        }
        else if (_lanedBand is not null)
        {
            _lanedRow = InputSized.Map<int>(_meter, ids.Length, "Run.gridRows.lanedRows");
            foreach (string id in ids)
                InputSized.Put<int>(_lanedRow, id, row[Find(parent, id)]);
        }
        RowBands(d, ids, id => row[Find(parent, id)], id => FrameOf(d, id));
    }
}
