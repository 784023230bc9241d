using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    // ----- the serpentine column layout (lane-serpentine/1) ------

    // The rule over the layout of the lanes into lane-columns: member order, column axes
    // and each edge's construction, with the crossings an edge makes computed from its
    // segments and the record checked against the request rather than trusted. A drawing
    // that carries no layout records nothing here.
    private void LaneColumnsRules(FinalDrawing d)
    {
        // The layout rules run only once the column map and the per-column signs are bound.
        // Without them nothing here is checked. Note that _lanedSigns is indexed by column
        // position in this method, not by band.
        if (d.LaneColumns is not { } layout || _columnOf is null || _lanedSigns is null)
        {
            return;
        }
        string[] canon = CanonicalOrder();
        Dictionary<string, int> rank = InputSized.Map<int>(_meter, canon.Length, $"{nameof(Run)}.laneColumns.rank");
        for (int n = 0; n < canon.Length; n++)
        {
            // A null entry in the canonical order is skipped, so no null key ever enters rank.
            if (canon[n] is { } member) InputSized.Put(rank, member, n);
        }
        for (int c = 0; c < layout.Columns.Length; c++)
        {
            ImmutableArray<string> members = layout.Columns[c].Members;
            for (int m = 1; m < members.Length; m++)
            {
                _meter.Charge(1);
                // A member that has no rank counts as out of order, as does a pair listed in the
                // wrong order. The test before >= after also catches the same member listed twice
                // in a row.
                if (!rank.TryGetValue(members[m - 1], out int before) || !rank.TryGetValue(members[m], out int after) || before >= after)
                {
                    Bad(ValidationRule.LaneColumnsPartition,
                        $"column {c} lists {members[m - 1]} before {members[m]} against the canonical forward order", members[m]);
                }
            }
        }
        Dyadic[] axis = InputSized.Array<Dyadic>(_meter, layout.Columns.Length, $"{nameof(Run)}.laneColumns.axis");
        for (int c = 0; c < layout.Columns.Length; c++)
        {
            DrawnLaneColumn column = layout.Columns[c];
            // The column's axis is every member's across centre, exactly; the members
            // succeed along the column's direction in the order the column lists them.
            Dyadic? axisAcross = null;
            Dyadic? previousAlong = null;
            foreach (string id in column.Members)
            {
                _meter.Charge(1);
                // A member with no node info adds nothing to the checks below. It does not set the
                // axis, and it does not become the previous member for the step test.
                if (!_nodes.TryGetValue(id, out NodeInfo? info)) continue;
                Box box = ToPlan(info.Box);
                Dyadic across = X.Half(X.Add(box.X1, box.X2));
                Dyadic along = X.Half(X.Add(box.Y1, box.Y2));
                if (axisAcross is { } shared && shared != across)
                {
                    Bad(ValidationRule.LaneColumnsOrder,
                        $"column {c}'s member {id} is centred at {X.S(across)} across, off the column's axis at {X.S(shared)}", id);
                }
                // The first placed member fixes the column's axis, and every later member must
                // match it exactly.
                axisAcross ??= across;
                if (previousAlong is { } earlier)
                {
                    Dyadic step = X.Sub(along, earlier);
                    // Two members centred at the same along position give a step of sign 0. That
                    // never equals a column sign of +1 or -1, so it is always reported.
                    if (step.Sign != _lanedSigns[c])
                    {
                        Bad(ValidationRule.LaneColumnsOrder,
                            $"column {c}'s member {id} is centred at {X.S(along)} along the flow and does not follow " +
                            $"the member before it at {X.S(earlier)} in the column's direction {(_lanedSigns[c] > 0 ? "+" : "-")}", id);
                    }
                }
                previousAlong = along;
            }
            // A column with no placed member gets the axis zero. This keeps the array full for the
            // crossing test.
            axis[c] = axisAcross ?? X.Zero;
            // Only neighbouring columns of the same lane are compared, and the axes must strictly
            // increase. Equal axes are reported.
            if (c > 0 && string.Equals(layout.Columns[c - 1].Lane, column.Lane, StringComparison.Ordinal) && !(axis[c - 1] < axis[c]))
            {
                Bad(ValidationRule.LaneColumnsOrder,
                    $"column {c} of lane {column.Lane} has its axis at {X.S(axis[c])} across, not after column {c - 1}'s at {X.S(axis[c - 1])}", column.Lane);
            }
        }
        // One construction per route edge: the record's names are the request's edges.
        Dictionary<string, DrawnLaneEdge> edges = InputSized.Map<DrawnLaneEdge>(_meter, layout.Edges.Length, $"{nameof(Run)}.laneColumns.edges");
        foreach (DrawnLaneEdge record in layout.Edges)
        {
            _meter.Read();
            // An edge the request does not know is reported and left out of the map. The loop
            // below therefore never judges it.
            if (!_reqEdges.ContainsKey(record.EdgeId))
            {
                Bad(ValidationRule.LaneColumnsRecord,
                    $"the record names edge {record.EdgeId}, which is not an edge of the request", record.EdgeId);
            }
            else if (!InputSized.PutNew(edges, record.EdgeId, record))
            {
                Bad(ValidationRule.LaneColumnsRecord, $"edge {record.EdgeId} is recorded twice", record.EdgeId);
            }
        }
        // Every request edge has a construction in the record, judged against its drawn route.
        foreach (RequestEdge edge in _reqEdges.Values)
        {
            _meter.Read();
            string id = edge.Id.Value;
            // A request edge with no record is reported once, and its shape is not judged.
            if (!edges.TryGetValue(id, out DrawnLaneEdge? record))
            {
                Bad(ValidationRule.LaneColumnsRecord, $"edge {id} has no construction in the record", id);
                continue;
            }
            // An unusable or undrawn route skips the construction check. Its record was still
            // required above.
            if (_routes.TryGetValue(id, out RouteInfo? route) && route.Usable)
            {
                LaneColumnsEdge(layout, record, route, _columnOf, _lanedSigns, axis);
            }
        }
    }

    // One edge's construction, read off its drawn route: an edge inside one column is one
    // segment between consecutive members, with the column's direction for a forward edge
    // and against it for a natural return; an edge between columns is a hand-off, one
    // level segment across the flow, or an h-v-h edge from a non-decision source through
    // its recorded corridor. Every across segment is counted the way it cuts the record:
    // each column axis it crosses, with the gap of members below it in that column.
    private void LaneColumnsEdge(DrawnLaneColumns lc, DrawnLaneEdge rec, RouteInfo route, Dictionary<string, int> columnOf, int[] signs, Dyadic[] axis)
    {
        string id = rec.EdgeId;
        string from = route.Request.From.Value;
        string to = route.Request.To.Value;
        // Both ends must be in the column map; the indexer throws otherwise.
        int colA = columnOf[from];
        int colB = columnOf[to];
        bool natural = _natural is not null && _natural.Contains(id);
        P[] poly = route.Points;
        P[] plan = InputSized.Array<P>(_meter, poly.Length, $"{nameof(Run)}.laneColumns.plan");
        for (int i = 0; i < poly.Length; i++) plan[i] = ToPlan(poly[i]);
        string exitSide = PlanSide(route.Drawn.FromSide);
        string entrySide = PlanSide(route.Drawn.ToSide);
        string shape;
        if (colA == colB)
        {
            // The two members are consecutive in the column: in the column's order for a
            // forward edge, against it for a natural return.
            ImmutableArray<string> members = lc.Columns[colA].Members;
            int a = members.IndexOf(from);
            int b = members.IndexOf(to);
            // A forward edge needs b == a + 1 and a natural return needs b == a - 1. For example,
            // a return from member 3 must reach member 2.
            if (natural ? b != a - 1 : b != a + 1)
            {
                Bad(ValidationRule.LaneColumnsEdge,
                    $"{(natural ? "natural return " : "forward edge ")}{id} joins members {a} and {b} of column {colA}; " +
                    "inside one column an edge joins consecutive members", id);
                return;
            }
            // A forward edge runs with the column's direction, a natural return against it,
            // one segment from the source's head side to the target's tail side.
            shape = natural ? "return" : "column";
            // Worked example: in a column of sign -1, a forward edge has sense -1. It leaves from
            // the Top and enters at the Bottom, and its one segment must step -1 times FlowSign().
            int sense = (natural ? -1 : 1) * signs[colA];
            string head = sense > 0 ? "Bottom" : "Top";
            string tail = sense > 0 ? "Top" : "Bottom";
            // The along-flow step is read off the unconverted points, while the segment count
            // comes from the plan.
            if (plan.Length != 2 || !AlongFlow(poly[0], poly[1], out int step) || step != sense * FlowSign()
                || !string.Equals(exitSide, head, StringComparison.Ordinal)
                || !string.Equals(entrySide, tail, StringComparison.Ordinal))
            {
                Bad(ValidationRule.LaneColumnsEdge,
                    $"edge {id} is a {shape} edge of column {colA} and is not one segment " +
                    $"{(natural ? "against" : "with")} the column's direction from its {head} to its {tail}", id);
            }
        }
        else if (natural)
        {
            Bad(ValidationRule.LaneColumnsEdge,
                $"natural return {id} runs from column {colA} to column {colB}; lane-serpentine/1 draws returns inside one column", id);
            return;
        }
        else if (plan.Length == 2)
        {
            shape = "handoff";
            // The across sense picks the sides. A step to the right must leave from Right and
            // enter at Left, and a step to the left the reverse.
            int step = X.Sub(plan[1].X, plan[0].X).Sign;
            if (plan[0].Y != plan[1].Y || step == 0 ||
                !string.Equals(exitSide, step > 0 ? "Right" : "Left", StringComparison.Ordinal) ||
                !string.Equals(entrySide, step > 0 ? "Left" : "Right", StringComparison.Ordinal))
            {
                Bad(ValidationRule.LaneColumnsEdge,
                    $"hand-off {id} is not one level segment across the flow from the side facing its target to the target's side facing it", id);
            }
        }
        else if (plan.Length == 4)
        {
            shape = "h-v-h";
            // Across, along the flow in the corridor, and across again; the along leg lies
            // in the recorded corridor.
            int a0 = X.Sub(plan[1].X, plan[0].X).Sign;
            int a1 = X.Sub(plan[3].X, plan[2].X).Sign;
            // The four points must form level, along, then level legs, and each level leg must
            // actually move across. A decision source is never allowed this shape.
            if (!(plan[0].Y == plan[1].Y && plan[1].X == plan[2].X && plan[1].Y != plan[2].Y && plan[2].Y == plan[3].Y)
                || a0 == 0 || a1 == 0 || IsDecision(from)
                || !string.Equals(exitSide, a0 > 0 ? "Right" : "Left", StringComparison.Ordinal)
                || !string.Equals(entrySide, a1 > 0 ? "Left" : "Right", StringComparison.Ordinal))
            {
                Bad(ValidationRule.LaneColumnsEdge,
                    $"h-v-h edge {id} is not a non-decision forward edge drawn across from its source's side, " +
                    "along the flow and across into the target's side facing the corridor", id);
            }
            else
            {
                DrawnLaneCorridor? corridor = rec.Corridor;
                if (corridor is null)
                {
                    Bad(ValidationRule.LaneColumnsEdge, $"h-v-h edge {id} records no corridor", id);
                }
                else
                {
                    // plan[1].X is the across position of the along leg, which the corridor is
                    // checked against.
                    LaneCorridor(lc, id, corridor, plan[1].X);
                }
            }
        }
        else
        {
            Bad(ValidationRule.LaneColumnsEdge,
                $"edge {id} between columns {colA} and {colB} has {plan.Length - 1} segments; it is a hand-off or an h-v-h edge", id);
            return;
        }
        // The record names the construction the columns and route make.
        if (!string.Equals(rec.Construction, shape, StringComparison.Ordinal))
        {
            Bad(ValidationRule.LaneColumnsEdge, $"edge {id} records the construction {rec.Construction}; its columns and route make it {shape}", id);
        }
        // A corridor recorded on any shape other than h-v-h is reported, even when the
        // construction name matches.
        if (shape != "h-v-h" && rec.Corridor is not null)
        {
            Bad(ValidationRule.LaneColumnsEdge, $"edge {id} records a corridor; only an h-v-h edge has one", id);
        }
        // Every level segment crosses the column axes strictly between its ends, in travel
        // order, each against the next record entry's lane, column and gap, and the record
        // holds no more.
        int read = 0;
        bool aligned = true;
        for (int i = 0; i + 1 < plan.Length; i++)
        {
            // Only level segments that move across are counted. Along segments and zero-length
            // segments cross no axis.
            if (plan[i].Y != plan[i + 1].Y || plan[i].X == plan[i + 1].X) continue;
            int acrossSense = X.Sub(plan[i + 1].X, plan[i].X).Sign;
            Dyadic low = X.Min(plan[i].X, plan[i + 1].X);
            Dyadic high = X.Max(plan[i].X, plan[i + 1].X);
            for (int j = 0; j < lc.Columns.Length; j++)
            {
                // Columns are visited right to left when the segment runs leftwards, so crossings
                // are matched in travel order.
                int c = acrossSense > 0 ? j : lc.Columns.Length - 1 - j;
                _meter.Charge(1);
                // The test is strict: an axis lying exactly at a segment end is not a crossing.
                if (!(low < axis[c] && axis[c] < high)) continue;
                int gap = 0;
                foreach (string member in lc.Columns[c].Members)
                {
                    _meter.Charge(1);
                    // The gap counts the members of the crossed column whose centre has a smaller
                    // plan Y than the segment. Members with no node info are not counted.
                    if (_nodes.TryGetValue(member, out NodeInfo? info) &&
                        X.Half(X.Add(ToPlan(info.Box).Y1, ToPlan(info.Box).Y2)) < plan[i].Y)
                    {
                        gap++;
                    }
                }
                // One mismatch anywhere marks the whole record as misaligned. Only one violation
                // is reported per edge.
                if (read >= rec.Crossings.Length || !string.Equals(rec.Crossings[read].Lane, lc.Columns[c].Lane, StringComparison.Ordinal)
                    || rec.Crossings[read].Column != lc.Columns[c].Index || rec.Crossings[read].Gap != gap)
                {
                    aligned = false;
                }
                // read keeps counting past the end of the record, so the message gives the true
                // number of crossings.
                read++;
            }
        }
        if (!aligned || read != rec.Crossings.Length)
        {
            Bad(ValidationRule.LaneColumnsEdge,
                $"edge {id}'s recorded crossings differ from the {read} its across segments make in travel order", id);
        }
    }

    // An h-v-h edge's corridor: its along leg lies inside the recorded lane, beside the
    // recorded column on the recorded side, outside the across extent of that column's members.
    private void LaneCorridor(DrawnLaneColumns lc, string id, DrawnLaneCorridor k, Dyadic leg)
    {
        int beside = -1;
        for (int i = 0; i < lc.Columns.Length && beside < 0; i++)
        {
            _meter.Charge(1);
            // The corridor names a column by lane and index, not by position in the record. The
            // first match is used.
            if (string.Equals(lc.Columns[i].Lane, k.Lane, StringComparison.Ordinal) && lc.Columns[i].Index == k.Column) beside = i;
        }
        // The side must be exactly "before" or "after".
        if (beside < 0 || k.Side is not ("before" or "after"))
        {
            Bad(ValidationRule.LaneColumnsEdge, $"h-v-h edge {id} records a corridor beside no column of the record", id);
            return;
        }
        // The across extent of the column's members, in the plan.
        Dyadic? minOut = null;
        Dyadic? maxOut = null;
        foreach (string member in lc.Columns[beside].Members)
        {
            _meter.Charge(1);
            if (!_nodes.TryGetValue(member, out NodeInfo? info)) continue;
            Box box = ToPlan(info.Box);
            if (minOut is not { } keptMin || box.X1 < keptMin) minOut = box.X1;
            if (maxOut is not { } keptMax || box.X2 > keptMax) maxOut = box.X2;
        }
        // "before" means the leg lies left of every member's X1, and "after" means right of every
        // X2. If no member is placed, the leg never counts as outside.
        bool outside = minOut is { } lo && maxOut is { } hi
            && (string.Equals(k.Side, "before", StringComparison.Ordinal) ? leg < lo : leg > hi);
        // The leg must lie strictly inside the lane's across extent. An unknown lane fails.
        bool inLane = _lanes.TryGetValue(k.Lane, out DrawnLane? data)
            && ToPlan(LaneBox(data)) is { X1: var across, X2: var down } && across < leg && leg < down;
        if (!outside || !inLane)
        {
            Bad(ValidationRule.LaneColumnsEdge,
                $"h-v-h edge {id}'s along leg at {X.S(leg)} across does not lie {k.Side} column {k.Column} of lane {k.Lane} inside that lane", id);
        }
    }

    // The band a node lies in: fold/2's when the drawing records one, else laned-fold/1's,
    // else band 0.
    private int FrameOf(FinalDrawing d, string node)
    {
        if (d.Fold is not null)
        {
            // A drawing carrying a fold/2 record always takes the band from it, even if laned-fold
            // bands are also bound.
            return BandIndexOf(d.Fold, node);
        }
        // A node missing from the laned bands, or a drawing with neither record, falls back to
        // band 0.
        return _lanedBand is not null && _lanedBand.TryGetValue(node, out int band) ? band : 0;
    }

    // The laned-fold/1 record: its family, one fold per drawing, two or more bands, each
    // band's index, form and sign, and the bands a partition of the request's nodes. Once
    // it holds, the bands and their signs are bound for the rules that follow.
    private void LanedFoldFrames(FinalDrawing d)
    {
        DrawnLanedFold? folded = d.LanedFold;
        if (folded is null) return;
        // The count taken before the checks lets the method tell whether it added any violation of
        // its own.
        int before = Violations.Count;
        if (!string.Equals(folded.Family, LanedFoldName, StringComparison.Ordinal))
        {
            Bad(ValidationRule.LanedFoldRecord, $"the lanedFold record names family {folded.Family}, not {LanedFoldName}", "lanedFold");
        }
        if (_reqLanes.Count == 0)
        {
            Bad(ValidationRule.LanedFoldRecord, "a lanedFold record in a request without lanes; laned-fold/1 folds continuous lanes", "lanedFold");
        }
        if (d.Fold is not null)
        {
            Bad(ValidationRule.LanedFoldRecord, "the drawing carries both a lanedFold and a fold/2 record; a drawing declares one fold", "lanedFold");
        }
        if (d.LaneColumns is not null)
        {
            Bad(ValidationRule.LanedFoldRecord, "the drawing carries both a lanedFold and a laneColumns record; a drawing declares one fold", "lanedFold");
        }
        int count = folded.Bands.Length;
        if (count < 2)
        {
            Bad(ValidationRule.LanedFoldRecord, $"the lanedFold record holds {count} band(s); a fold has two or more", "lanedFold");
            // With fewer than two bands the method returns before any binding, so the rules that
            // depend on the bands stay off.
            return;
        }
        // Band 0 has no form; each later band is serpentine, reversing the sign of the band
        // before, or newspaper, keeping it. Band 0's sign is +1, and each recorded sign must
        // be the one rebuilt this way.
        int[] signs = InputSized.Array<int>(_meter, count, $"{nameof(Run)}.lanedFold.signs");
        for (int h = 0; h < count; h++)
        {
            _meter.Read();
            DrawnLanedBand item = folded.Bands[h];
            // A wrong index is reported but does not stop the sign rebuild. That rebuild uses the
            // position h, not the recorded index.
            if (item.Index != h) Bad(ValidationRule.LanedFoldRecord, $"the band at position {h} records index {item.Index}", "lanedFold");
            bool formOk = h == 0 ? string.Equals(item.Form, "none", StringComparison.Ordinal)
                : item.Form is "serpentine" or "newspaper";
            if (!formOk)
            {
                Bad(ValidationRule.LanedFoldRecord, $"band {h} records the form {item.Form}" + (h == 0 ? "; band 0 has none" : "; laned-fold/1 knows serpentine and newspaper"), "lanedFold");
            }
            // Worked example: forms none, serpentine, newspaper, serpentine give signs +1, -1, -1,
            // +1. An unknown form keeps the previous sign.
            int sign = h == 0
                ? 1
                : string.Equals(item.Form, "serpentine", StringComparison.Ordinal) ? -signs[h - 1] : signs[h - 1];
            signs[h] = sign;
            if (item.Sign != sign)
            {
                Bad(ValidationRule.LanedFoldRecord, $"band {h} records sign {item.Sign}; rebuilt from the request's direction and the forms it is {sign}", "lanedFold");
            }
        }
        // The bands partition the request's nodes.
        Dictionary<string, int> bandOfLaned = InputSized.Map<int>(_meter, _reqNodes.Count, $"{nameof(Run)}.lanedFold.bandOf");
        for (int h = 0; h < count; h++)
        {
            foreach (string name in folded.Bands[h].Nodes)
            {
                _meter.Read();
                // A name the request does not know is reported and not stored. A node listed twice
                // keeps its first band.
                if (!_reqNodes.ContainsKey(name))
                {
                    Bad(ValidationRule.LanedFoldPartition, $"band {h} lists {name}, which is not a node of the request", name);
                }
                else if (!InputSized.PutNew(bandOfLaned, name, h))
                {
                    Bad(ValidationRule.LanedFoldPartition, $"node {name} is listed in two bands", name);
                }
            }
        }
        foreach (string name in _reqNodes.Keys)
        {
            _meter.Charge(1);
            if (!bandOfLaned.ContainsKey(name))
            {
                Bad(ValidationRule.LanedFoldPartition, $"node {name} is in no band", name);
            }
        }
        // Any violation found here leaves the bands, signs and per-node signs unbound, so
        // LanedFoldRules and the lane-column rules skip.
        if (Violations.Count > before) return;
        _lanedBand = bandOfLaned;
        _lanedSigns = signs;
        _lanedFoldBound = true;
        // Each node's sign is its band's.
        _foldSign = InputSized.Map<int>(_meter, bandOfLaned.Count, $"{nameof(Run)}.lanedFold.sign");
        foreach ((string id, int band) in bandOfLaned) { _meter.Charge(1); InputSized.Put(_foldSign, id, signs[band]); }
    }

    private void LanedFoldRules(FinalDrawing d)
    {
        DrawnLanedFold? drawn = d.LanedFold;
        // Every laned-fold rule needs the bound bands and signs, and the departure data as well.
        if (drawn is null || _lanedBand is null || _lanedSigns is null || _departure is null) return;
        int count = drawn.Bands.Length;
        string[] canon = CanonicalOrder();
        int next = 0;
        for (int h = 0; h < count; h++)
        {
            DrawnLanedBand item = drawn.Bands[h];
            for (int j = 0; j < item.Nodes.Length; j++)
            {
                _meter.Charge(1);
                // Reading the bands in order must reproduce the canonical forward order node by
                // node. The first mismatch ends the whole rule, because band lookups after it
                // could rest on a wrong partition.
                if (next >= canon.Length || !string.Equals(canon[next], item.Nodes[j], StringComparison.Ordinal))
                {
                    Bad(ValidationRule.LanedFoldPartition,
                        $"band {h} lists {item.Nodes[j]} at its position {j}; the canonical forward order puts " +
                        $"{(next < canon.Length ? canon[next] : "no node")} there, and every band is the next consecutive segment of it", item.Nodes[j]);
                    return;
                }
                next++;
            }
        }
        // The turns: a forward edge to the next band is recorded as a turn as it is, and no
        // other edge is; a natural return stays in one band.
        Dictionary<string, DrawnLanedTurn> turns = InputSized.Map<DrawnLanedTurn>(_meter, drawn.Turns.Length, $"{nameof(Run)}.lanedFold.turns");
        foreach (DrawnLanedTurn record in drawn.Turns)
        {
            _meter.Read();
            // A duplicate is reported before request membership is checked. The first record for
            // an edge is kept.
            if (!InputSized.PutNew(turns, record.EdgeId, record)) Bad(ValidationRule.LanedFoldPartition, $"turn edge {record.EdgeId} is recorded twice", record.EdgeId);
            else if (!_reqEdges.ContainsKey(record.EdgeId))
            {
                Bad(ValidationRule.LanedFoldPartition, $"the recorded turn {record.EdgeId} names no edge of the request", record.EdgeId);
            }
        }
        foreach (RequestEdge edge in _reqEdges.Values)
        {
            _meter.Read();
            string id = edge.Id.Value;
            // The indexers rely on the partition bound above, which covers every request node.
            int bandFrom = _lanedBand[edge.From.Value];
            int bandTo = _lanedBand[edge.To.Value];
            turns.TryGetValue(id, out DrawnLanedTurn? rec);
            // A natural return must stay in one band and must not be recorded as a turn.
            if (_natural is not null && _natural.Contains(id))
            {
                if (bandFrom != bandTo)
                {
                    Bad(ValidationRule.LanedFoldPartition, $"natural return {id} runs from band {bandFrom} to band {bandTo}; a return stays in one band", id);
                }
                if (rec is not null) Bad(ValidationRule.LanedFoldPartition, $"natural return {id} is recorded as a turn edge", id);
            }
            else if (bandTo != bandFrom && bandTo != bandFrom + 1)
            {
                // A forward edge may only stay in its band or step to the next one. A step back or
                // a skip is reported, and no turn check is made for it.
                Bad(ValidationRule.LanedFoldPartition, $"forward edge {id} runs from band {bandFrom} to band {bandTo}; it goes to the same or the next band", id);
            }
            else if (bandTo == bandFrom)
            {
                if (rec is not null) Bad(ValidationRule.LanedFoldPartition, $"edge {id} is recorded as a turn edge but lies in band {bandFrom}", id);
            }
            else if (rec is null || rec.FromBand != bandFrom || rec.ToBand != bandTo)
            {
                Bad(ValidationRule.LanedFoldPartition, $"turn edge {id} from band {bandFrom} to band {bandTo} is not recorded as it is", id);
            }
        }
        ThreeWayBlocksInOneBand(_lanedBand, ValidationRule.LanedFoldPartition);
        LanedRegions(drawn, _lanedBand);
        LanedRows(drawn, _lanedBand);
        // Monotonicity: every along-flow segment of a forward edge inside one band runs in
        // that band's direction.
        foreach ((string id, RouteInfo route) in _routes)
        {
            _meter.Read();
            // The relaxation turns off the whole monotone check, not just one edge.
            if (Relaxations.LinesAgainstFlow) break;
            if (!route.Usable || !Forward(id)) continue;
            int band = _lanedBand[route.Request.From.Value];
            // Only forward edges within one band are checked here. Turn edges are judged by
            // LanedTurn below.
            if (band != _lanedBand[route.Request.To.Value]) continue;
            // An excused sink arrival is skipped whole, including its other segments.
            if (IndependentSinkArrival(d, id, FlowSign() * _lanedSigns[band])) continue;
            P[] poly = route.Points;
            for (int i = 0; i + 1 < poly.Length; i++)
            {
                _meter.Charge(1);
                // Across segments have no along step, so only along-flow segments can be reported.
                if (AlongFlow(poly[i], poly[i + 1], out int step) && step != FlowSign() * _lanedSigns[band])
                {
                    Bad(ValidationRule.LanedFoldMonotone, $"forward edge {id} segment {i} travels against band {band}'s direction {(_lanedSigns[band] > 0 ? "+" : "-")}", id);
                }
            }
        }
        foreach (DrawnLanedTurn rec in drawn.Turns)
        {
            _meter.Read();
            if (!_routes.TryGetValue(rec.EdgeId, out RouteInfo? route) || !route.Usable) continue;
            LanedTurn(drawn, rec, route, _lanedBand);
        }
        SharedStructuresInOneBand(d, _lanedBand);
    }

    // A sink arrival the laned-roles/2 placement lists, into an anchor with no exit, drawn
    // as one along-flow segment or an across then along segment arriving against the band's
    // direction, is excused when the anchor's geometry side is a backward step.
    private bool IndependentSinkArrival(FinalDrawing d, string id, int bandSign)
    {
        // Only a sink arrival listed by a laned-roles/2 placement can be excused. Any other
        // placement rule gives no excuse.
        if (!SinkArrivalRoute(id) || d.Placement is not { Rule: LanedRolesTwoRule } placement) return false;
        bool ours = false;
        foreach (string file in placement.SinkArrivals) { _meter.Charge(1); if (string.Equals(file, id, StringComparison.Ordinal)) ours = true; }
        RouteInfo route = _routes[id];
        string anchor = route.Request.To.Value;
        // An anchor that has an exit is never excused.
        if (!ours || HasExit(anchor)) return false;
        P[] poly = route.Points;
        // Two shapes qualify. One is a single along segment against the band. The other is an
        // across segment followed by an along segment against the band. Any other point count is
        // not excused.
        bool arrivesUpstream = poly.Length == 2 && AlongFlow(poly[0], poly[1], out int arrival)
            ? arrival != bandSign
            : poly.Length == 3 && AlongCross(poly[0], poly[1], out _) && AlongFlow(poly[1], poly[2], out int cornerArrival) && cornerArrival != bandSign;
        if (!arrivesUpstream) return false;
        (Torsavan.Layout.Model.Frames.Side? side, string _) = GeometrySide(anchor, route, false);
        // Only the geometry side StepBackward excuses the arrival.
        return side == Torsavan.Layout.Model.Frames.Side.Top;
    }

    // Every tree's member edges have their ends in the band of the tree's anchor node.
    private void SharedStructuresInOneBand(FinalDrawing d, Dictionary<string, int> bandOf)
    {
        foreach (DrawnTree tree in d.Trees)
        {
            _meter.Read();
            // A tree anchored at a node with no band is skipped, and so are members that are not
            // request edges.
            if (!bandOf.TryGetValue(tree.NodeId, out int band)) continue;
            foreach (string member in tree.Members)
            {
                _meter.Charge(1);
                if (!_reqEdges.TryGetValue(member, out RequestEdge? edge)) continue;
                // Each end is checked on its own, so a member with both ends outside the band is
                // reported twice.
                if (bandOf.TryGetValue(edge.From.Value, out int fromBand) && fromBand != band)
                    Bad(ValidationRule.LanedFoldSharedStructure, $"tree {tree.TreeId} is anchored at {tree.NodeId} in band {band}, and its member {member} leaves {edge.From.Value} in band {fromBand}", tree.TreeId, member);
                if (bandOf.TryGetValue(edge.To.Value, out int toBand) && toBand != band)
                    Bad(ValidationRule.LanedFoldSharedStructure, $"tree {tree.TreeId} is anchored at {tree.NodeId} in band {band}, and its member {member} enters {edge.To.Value} in band {toBand}", tree.TreeId, member);
            }
        }
    }
}
