/*
 * Checks a finished drawing against ordering and layout rules for row bands, lanes and icons, and
 * collects a node's arriving edges. The checks read the shared node, route, label and lane maps
 * with the request and context. They report each violation through Bad with a rule and a message,
 * and carry on instead of stopping at the first one. Each loop step charges or reads _meter, and
 * working arrays come from InputSized with that meter, so the cost grows with the input. Geometry
 * uses Dyadic values through X, so sums and comparisons are exact, apart from the icon checks,
 * which compare shrunk floats.
 */
using System.Globalization;
using System.Text.Json;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{


    /// <summary>
    /// The row bands of each band of the order. A row's extent along the flow covers its nodes'
    /// boxes and the labels of forward, usable two-point routes that run along the cross axis between
    /// two nodes of the row in that band. Adjacent rows, taken in the band's flow direction, keep at
    /// least the node gap between them.
    /// </summary>
    private void RowBands(FinalDrawing d, string[] ids, Func<string, int> rowOf, Func<string, int> band)
    {
        var rows = ids.Length;
        // Without a fold there is one pass per laned sign, or a single pass when there are none;
        // with a fold there is one pass per fold band.
        var count = d.Fold == null ? (_lanedSigns == null ? 1 : _lanedSigns.Length) : d.Fold.Bands.Length;
        // These per-row arrays are reused for every band; held marks whether a row has gained any
        // extent in the current band.
        var low = InputSized.Array<Dyadic>(_meter, rows, "Run.rowBands.low");
        var high = InputSized.Array<Dyadic>(_meter, rows, "Run.rowBands.high");
        var held = InputSized.Array<bool>(_meter, rows, "Run.rowBands.held");
        // Extend merges an interval into a row's extent. The first call for a row in a band takes
        // the interval as given, and later calls keep the hull: a row at [10, 20] extended by [15,
        // 30] becomes [10, 30].
        void Extend(int cx, Dyadic lo, Dyadic hi)
        {
            if (held[cx] && low[cx] < lo)
            {
                lo = low[cx];
            }

            if (held[cx] && high[cx] > hi)
            {
                hi = high[cx];
            }

            (low[cx], high[cx], held[cx]) = (lo, hi, true);
        }

        for (var index = 0; index < count; index++)
        {
            // The band number matched against band(id) is the fold band's stated Index, not its
            // position, when a fold exists.
            var shipped = d.Fold != null ? (int)d.Fold.Bands[index].Index : index;
            string? first = null;
            var top = 0;
            // Rows are reset for each band, so extents from an earlier band do not leak into this
            // one.
            for (var row = 0; row < rows; row++)
            {
                held[row] = false;
            }

            foreach (var id in ids)
            {
                _meter.Charge();
                if (band(id) != shipped)
                {
                    continue;
                }

                // The first node of the band, in ids order, decides the band's flow sign and is
                // the subject of any report.
                first ??= id;
                var (_, _, flow1, flow2) = CrossFlow(_nodes[id].Box);
                Extend(rowOf(id), flow1, flow2);
                // top is the highest row index seen, so the gap loop below checks the pairs (0,1)
                // up to (top-1, top).
                if (rowOf(id) > top)
                {
                    top = rowOf(id);
                }
            }

            // A band with no nodes has nothing to check.
            if (first == null)
            {
                continue;
            }

            foreach (var (edge, route) in _routes)
            {
                _meter.Read();
                // Two shipped points along the cross axis are one straight segment inside the row.
                if (!route.Usable || !Forward(edge) || route.Points.Length != 2
                    || !AlongCross(route.Points[0], route.Points[1], out _)
                    || !_labels.TryGetValue(edge, out var label))
                {
                    continue;
                }

                var from = route.Request.From.Value;
                var to = route.Request.To.Value;
                // A label widens a row only when both ends are known nodes in this band and in the
                // same row, so labels of edges between rows never count.
                if (!_nodes.ContainsKey(from) || !_nodes.ContainsKey(to) || band(from) != shipped
                    || band(to) != shipped || rowOf(from) != rowOf(to))
                {
                    continue;
                }

                var (_, _, labelFlow1, labelFlow2) = CrossFlow(LabelBox(label));
                Extend(rowOf(from), labelFlow1, labelFlow2);
            }

            // The sign tells which of two adjacent rows comes later along the flow; the gap is
            // always the later row's start minus the earlier row's end.
            var sign = BandFlowSign(first);
            for (var row = 0; row < top; row++)
            {
                _meter.Charge();
                // A pair is skipped if either row is empty in this band, so rows separated only by
                // an empty row are not compared with each other.
                if (!held[row] || !held[row + 1])
                {
                    continue;
                }

                // With a positive sign, a row 0 ending at 40 and a row 1 starting at 52 give a gap
                // of 12; a negative gap means the rows overlap.
                var gap = sign > 0 ? X.Sub(low[row + 1], high[row]) : X.Sub(low[row], high[row + 1]);
                if (gap < NodeGap)
                {
                    Bad(ValidationRule.GridRowBandsOverlap, "rows " + row.ToString(CultureInfo.InvariantCulture) + " and "
                        + (row + 1).ToString(CultureInfo.InvariantCulture) + (d.Fold == null ? "" : " of band " + shipped.ToString(CultureInfo.InvariantCulture))
                        + " are " + X.S(gap) + " apart along the flow; row bands keep " + X.S(NodeGap),
                        first);
                }
            }
        }
    }

    /// <summary>
    /// Lane sizes and centring. Lanes are taken in authored order. A lane's need is the larger of its
    /// header room, its header's measured minimum cross extent and its content's reach (nodes with
    /// the node inset, labels and route segments with the label clearance), rounded up to the
    /// quarter grid; content of routes inside the lane must stay within it. Unless the layout runs
    /// free, every border lies at the inner extent's start plus the earlier lanes' needs plus even
    /// quarter shares of the spare, and each node group is centred in its lane; when the centred
    /// needs do not fit, the off-centre needs are used and each group lies as near its lane's centre
    /// as its content allows.
    /// </summary>
    private void LaneCentring()
    {
        var map = _request.Map;
        bool alongX;
        // For top-down and bottom-up flows, lane extents and the inner extent are read on x; for
        // every other direction they are read on y.
        switch (map.Direction)
        {
            case Torsavan.Layout.Model.Frames.FlowDirection.TopDown or Torsavan.Layout.Model.Frames.FlowDirection.BottomUp:
                alongX = false;
                break;
            default:
                alongX = true;
                break;
        }

        // The lanes are copied into an array so they can be sorted; lanes with equal orders share
        // the same key.
        var requestLanes = InputSized.Array<RequestLane>(_meter, _request.Lanes.Count, "Run.laneCentring.lanes");
        var laneCount = 0;
        foreach (var lane in _request.Lanes.Values)
        {
            _meter.Read();
            requestLanes[laneCount++] = lane;
        }

        // A lane without an authored order sorts after the authored ones.
        Sorting.Sort(_meter, requestLanes, Comparer<RequestLane>.Create((a, b) =>
            (a.AuthoredOrder ?? long.MaxValue).CompareTo(b.AuthoredOrder ?? long.MaxValue)));
        var count = requestLanes.Length;
        var lo = InputSized.Array<Dyadic>(_meter, count, "Run.laneCentring.lo");
        var hi = InputSized.Array<Dyadic>(_meter, count, "Run.laneCentring.hi");
        for (var z = 0; z < count; z++)
        {
            // If any sorted lane has no drawn lane, the whole check stops without a report.
            if (!_lanes.TryGetValue(requestLanes[z].Id.Value, out var dl))
            {
                return;
            }

            var bx = LaneBox(dl);
            if (alongX)
            {
                (lo[z], hi[z]) = (bx.Y1, bx.Y2);
            }
            else
            {
                (lo[z], hi[z]) = (bx.X1, bx.X2);
            }
        }

        // The inner rectangle is assumed to exist here; a null would throw.
        var inner = InnerRect()!.Value;
        Dyadic innerLo, innerHi;
        if (alongX)
        {
            (innerLo, innerHi) = (inner.Y1, inner.Y2);
        }
        else
        {
            (innerLo, innerHi) = (inner.X1, inner.X2);
        }

        var need = InputSized.Array<Dyadic>(_meter, count, "Run.laneCentring.need");
        var headerRooms = _context.HeaderRooms();
        var reachNeed = InputSized.Array<Dyadic>(_meter, count, "Run.laneCentring.reachNeed");
        var group = InputSized.Array<(bool Group, Dyadic Min, Dyadic Max, Dyadic RLo, Dyadic RHi)>(_meter, count, "Run.laneCentring.group");
        // Two running totals are kept: the centred needs, and the off-centre needs used when the
        // centred ones do not fit.
        var centredNeed = X.Zero;
        var freeNeed = X.Zero;
        for (var z = 0; z < count; z++)
        {
            _meter.Charge();
            var laneId = requestLanes[z].Id.Value;
            need[z] = X.Zero;
            // A lane with a header needs at least its header's room.
            if (requestLanes[z].HeaderSide != null && headerRooms.TryGetValue(laneId, out var headerRoom))
            {
                need[z] = headerRoom;
            }

            // It also needs at least its header's measured minimum cross extent.
            if (requestLanes[z].HeaderSide != null && _context.Headers.TryGetValue(laneId, out var headerMeasure)
                && headerMeasure.MinimumCrossExtent is { } headerMin && headerMin > need[z])
            {
                need[z] = headerMin;
            }

            // The content's reach spans its nodes, labels and route segments, each with its inset.
            Dyadic? reach1 = null, reach2 = null;
            Dyadic? reachLo = null, reachHi = null;
            // Reach widens the content reach by an interval grown by the inset on both sides: a =
            // 10, b = 30 with an inset of 4 adds [6, 34].
            void Reach(Dyadic a, Dyadic b, Dyadic inset)
            {
                var lo = X.Sub(a, inset);
                var hi = X.Add(b, inset);
                reachLo = reachLo is { } previous && previous <= lo ? previous : lo;
                reachHi = reachHi is { } previous2 && previous2 >= hi ? previous2 : hi;
            }

            foreach (var (nodeId, bound) in _nodes)
            {
                _meter.Charge();
                if (bound.Request.Lane?.Value != laneId)
                {
                    continue;
                }

                var b = CrossFlow(bound.Box);
                // reach1 and reach2 hold the bare node group, without insets; centring is judged
                // on this group and not on the wider reach.
                reach1 = reach1 is { } previous && previous <= b.Cross1 ? previous : b.Cross1;
                reach2 = reach2 is { } previous2 && previous2 >= b.Cross2 ? previous2 : b.Cross2;
                Reach(b.Cross1, b.Cross2, NodeLane);
            }

            // A lane with no nodes counts only its header need in both totals, and its group entry
            // stays default, so it gets no centring check.
            if (reach1 is not { } r1 || reach2 is not { } r2)
            {
                reachNeed[z] = need[z];
                centredNeed = X.Add(centredNeed, need[z]);
                freeNeed = X.Add(freeNeed, need[z]);
                continue;
            }

            foreach (var (labelEdge, mirror) in _labels)
            {
                _meter.Charge();
                var c = CrossFlow(LabelBox(mirror));
                // Labels of edges inside the lane always count and must fit within it. Labels of
                // other edges count only when they lie strictly inside the lane's extent.
                if (InLaneRoute(labelEdge, laneId))
                {
                    // A label of an edge inside the lane must keep its clearance within the lane.
                    Reach(c.Cross1, c.Cross2, LabelClearance);
                    if (X.Sub(c.Cross1, LabelClearance) < lo[z] || X.Add(c.Cross2, LabelClearance) > hi[z])
                    {
                        Bad(ValidationRule.LaneContentOutside, "the label of " + labelEdge
                            + ", an edge inside lane " + laneId + ", spans " + X.S(c.Cross1) + " to "
                            + X.S(c.Cross2) + " across; with its 4 pt inset it leaves the lane "
                            + X.S(lo[z]) + " to " + X.S(hi[z]), labelEdge, laneId);
                    }

                    continue;
                }

                // A label of another edge that touches or crosses a lane border is ignored for
                // this lane.
                if (c.Cross1 <= lo[z] || c.Cross2 >= hi[z])
                {
                    continue;
                }

                Reach(c.Cross1, c.Cross2, LabelClearance);
            }

            foreach (var (edge, route) in _routes)
            {
                if (!route.Usable)
                {
                    continue;
                }

                var inLane = InLaneRoute(edge, laneId);
                // Each segment is widened by half the stroke before it is measured, so a segment
                // from cross 20 to 50 occupies 20 - HalfStroke to 50 + HalfStroke.
                for (var s = 0; s + 1 < route.Points.Length; s++)
                {
                    _meter.Charge();
                    var c1 = CrossOf(route.Points[s]);
                    var c2 = CrossOf(route.Points[s + 1]);
                    var placedLo = X.Sub(X.Min(c1, c2), HalfStroke);
                    var placedHi = X.Add(X.Max(c1, c2), HalfStroke);
                    if (inLane)
                    {
                        Reach(placedLo, placedHi, LabelClearance);
                        if (X.Sub(placedLo, LabelClearance) < lo[z] || X.Add(placedHi, LabelClearance) > hi[z])
                        {
                            Bad(ValidationRule.LaneContentOutside, "segment " + s.ToString(CultureInfo.InvariantCulture) + " of " + edge
                                + ", an edge inside lane " + laneId + ", spans " + X.S(placedLo) + " to "
                                + X.S(placedHi) + " across with its half stroke; with its 4 pt inset it leaves the lane "
                                + X.S(lo[z]) + " to " + X.S(hi[z]), edge, laneId);
                        }
                    }
                    else if (placedLo > lo[z] && placedHi < hi[z])
                    {
                        Reach(placedLo, placedHi, LabelClearance);
                    }
                }
            }

            // Centred, the need covers the content's larger departure from the node group's middle;
            // off-centre, it covers the content's whole reach. Both round up to the quarter grid.
            var middles = X.Add(r1, r2);
            var centredNeed1 = X.Max(X.Sub(middles, X.Add(reachLo.Value, reachLo.Value)),
                X.Sub(X.Add(reachHi.Value, reachHi.Value), middles));
            // The off-centre need is the reach's full span rounded up; for the same example it is
            // 46, against a centred need of 60.
            reachNeed[z] = X.Max(need[z], RoundUpQuarter(X.Sub(reachHi.Value, reachLo.Value)));
            need[z] = X.Max(need[z], RoundUpQuarter(centredNeed1));
            centredNeed = X.Add(centredNeed, need[z]);
            freeNeed = X.Add(freeNeed, reachNeed[z]);
            group[z] = (true, r1, r2, reachLo.Value, reachHi.Value);
        }

        // In a free layout the in-lane content checks above still apply, but borders and centring
        // are not checked.
        if (_layout == DeclaredLayout.FreeRuns)
        {
            return;
        }

        // When the centred needs do not fit the inner extent, the off-centre needs are used instead.
        var pool = X.Sub(innerHi, innerLo);
        var spare = X.Sub(pool, centredNeed);
        var offCentre = spare.Sign < 0;
        if (offCentre)
        {
            need = reachNeed;
            spare = X.Sub(pool, freeNeed);
            // If even the off-centre needs do not fit, one report is made and the border checks
            // are skipped.
            if (spare.Sign < 0)
            {
                Bad(ValidationRule.LaneSpareNotEqual, "the lanes' needs sum to " + X.S(centredNeed) + " centred and " + X.S(freeNeed)
                    + " off-centre, above the pool's " + X.S(pool));
                return;
            }

            // From here on centredNeed holds whichever total is in use, for the margin and the
            // messages.
            centredNeed = freeNeed;
        }

        for (var z = 0; z < count; z++)
        {
            _meter.Charge();
            if (!group[z].Group)
            {
                continue;
            }

            var (_, reachMin, reachMax, wrapLo, wrapHi) = group[z];
            var laneId = requestLanes[z].Id.Value;
            if (!offCentre)
            {
                // Centring is tested on doubled middles, with exact equality: a lane from 0 to 100
                // and a group from 40 to 60 both give 100.
                if (X.Add(reachMin, reachMax) != X.Add(lo[z], hi[z]))
                {
                    Bad(ValidationRule.LaneNodesNotCentred, "the node group of lane " + laneId + " spans " + X.S(reachMin) + " to "
                        + X.S(reachMax) + " across, and the lane " + X.S(lo[z]) + " to " + X.S(hi[z])
                        + "; its outer edges are not symmetric in it", laneId);
                }

                continue;
            }

            // Off-centre, the group sits as near the lane's centre as its content allows.
            var wanted = X.Zero;
            // The wanted shift is half the distance from the group's middle to the lane's middle,
            // clamped so the reach stays inside the lane. It is at least lo - wrapLo and at most
            // hi - wrapHi, and a correct group needs zero. Lane 0 to 100, group 70 to 90 and reach
            // 66 to 94 give min(max(-30, -66), 6) = -30, which is reported.
            var shift = X.Min(X.Max(X.Half(X.Sub(X.Add(lo[z], hi[z]), X.Add(reachMin, reachMax))),
                X.Sub(lo[z], wrapLo)), X.Sub(hi[z], wrapHi));
            if (shift != wanted)
            {
                Bad(ValidationRule.LaneNodesNotCentred, "the node group of lane " + laneId + " spans " + X.S(reachMin) + " to "
                    + X.S(reachMax) + " across, its content " + X.S(wrapLo) + " to " + X.S(wrapHi) + ", and the lane "
                    + X.S(lo[z]) + " to " + X.S(hi[z]) + "; off-centre it lies " + X.S(shift)
                    + " from as near the lane's centre as its content allows", laneId);
            }
        }

        // Once the needs fit, the margin is the spare left after them and is never negative here.
        var margin = X.Sub(pool, centredNeed);
        var prevHi = innerLo;
        // The walk covers count + 1 borders. Border i is innerLo plus the needs of lanes before i
        // plus QuarterShare(margin, i, count), and it is matched to lane i's low side; the last
        // border must be innerHi and is matched to the last lane's high side. With an inner extent
        // of 0 to 100 and needs 30 and 40 (margin 30), the borders are 0, 45 and 100.
        for (var index = 0; index <= count; index++)
        {
            _meter.Charge();
            var border = index == count ? innerHi : X.Add(prevHi, QuarterShare(margin, index, count));
            var shipped = index == count ? hi[count - 1] : lo[index];
            if (shipped != border)
            {
                Bad(ValidationRule.LaneSpareNotEqual, "border " + index.ToString(CultureInfo.InvariantCulture) + " lies at " + X.S(shipped)
                    + "; the " + (offCentre ? "off-centre " : "") + "needs " + X.S(centredNeed) + " and the spare "
                    + X.S(margin) + " over " + count.ToString(CultureInfo.InvariantCulture) + " lanes put it at " + X.S(border),
                    index < count ? requestLanes[index].Id.Value : requestLanes[count - 1].Id.Value);
            }

            if (index < count)
            {
                // Only needs build up in prevHi, because QuarterShare already returns the
                // cumulative share for border index.
                prevHi = X.Add(prevHi, need[index]);
            }
        }
    }

    /// <summary>
    /// True only when the edge has a route and both of its ends are known nodes whose lane is the
    /// given one.
    /// </summary>
    private bool InLaneRoute(string edge, string lane)
    {
        return _routes.TryGetValue(edge, out var route)
            && _nodes.TryGetValue(route.Request.From.Value, out var from) && _nodes.TryGetValue(route.Request.To.Value, out var to)
            && from.Request.Lane != null && to.Request.Lane != null
            && from.Request.Lane.Value == lane && to.Request.Lane.Value == lane;
    }


    /// <summary>Rounds a value up to the quarter grid.</summary>
    private static Dyadic RoundUpQuarter(Dyadic v)
    {
        // A value whose exponent is -2 or more is already a multiple of a quarter.
        if (v.Exponent >= -2)
        {
            return v;
        }

        // unit is the number of mantissa steps in one quarter. For 13/8 (mantissa 13, exponent -3)
        // the unit is 2, and DivRem gives 6 remainder 1, so the result is 7/4. For negatives
        // DivRem truncates toward zero with a negative remainder, which is left alone, so -13/8
        // becomes -6/4, still rounding up.
        var unit = System.Numerics.BigInteger.One << (-2 - v.Exponent);
        var q = System.Numerics.BigInteger.DivRem(v.Mantissa, unit, out var r);
        if (r.Sign > 0)
        {
            q += 1;
        }

        return Dyadic.Create(q, -2);
    }

    /// <summary>
    /// The share of <paramref name="i"/> of <paramref name="n"/> even parts of the spare,
    /// <c>i·spare/n</c> truncated to the quarter grid.
    /// </summary>
    private static Dyadic QuarterShare(Dyadic spare, int i, int n)
    {
        // The product i·spare is rescaled to quarters: a non-negative shift multiplies by 2^shift,
        // and a negative one moves 2^-shift into the divisor. Divide truncates toward zero, so
        // spare 15/2 with i = 1 and n = 2 gives 15 quarters, 3.75.
        var numerator = spare.Mantissa * i;
        var shift = spare.Exponent + 2;
        var over = shift >= 0 ? numerator << shift : numerator;
        var divisor = shift >= 0 ? n : (System.Numerics.BigInteger)n << -shift;
        return Dyadic.Create(System.Numerics.BigInteger.Divide(over, divisor), -2);
    }

    /// <summary>
    /// The icon rules: a node states an icon exactly when it has one; the stated icon's size and
    /// position are the policy's for the drawn font and box; the icon box lies inside the text area
    /// of the drawn box; and an icon node states the policy's text margins.
    /// </summary>
    private void IconRules()
    {
        // R turns a float into an exact rational, so the text-area containment test does not
        // depend on float rounding.
        static Rat R(float v) => Rat.Of(Dyadic.FromBinary32(v));

        // Without icons in the context, any node that states an icon is a mismatch, whatever its
        // request says.
        if (!_context.HasIcons)
        {
            foreach (var (id, bound) in _nodes)
            {
                if (bound.Drawn.Icon.HasValue)
                {
                    _meter.Charge();
                    Bad(ValidationRule.IconMemberMismatch, "node " + id + " is a text node and states an icon", id);
                }
            }

            return;
        }

        var rung = _context.Rung;
        // Drawn applies the rung's shrink when there is a rung and otherwise returns the value
        // unchanged; every stated and drawn value is compared after it.
        float Drawn(float v) => rung?.Shrink(v) ?? v;
        foreach (var (id, bound) in _nodes)
        {
            _meter.Charge();
            var icon = bound.Request.Icon;
            var shipped = bound.Drawn.Icon;
            if (icon == null)
            {
                if (shipped.HasValue)
                {
                    Bad(ValidationRule.IconMemberMismatch, "node " + id + " is a text node and states an icon", id);
                }

                continue;
            }

            if (shipped == null)
            {
                Bad(ValidationRule.IconMemberMismatch, "node " + id + " has an icon (" + icon.Mode + ") and states none", id);
                continue;
            }

            // These names hold the drawn node box, shrunk, and not the icon; the icon's stated
            // values are unpacked below.
            var box = bound.Drawn;
            var iconX = Drawn(box.X);
            var iconY = Drawn(box.Y);
            var iconWidth = Drawn(box.Width);
            var iconHeight = Drawn(box.Height);
            var (textWidth, textHeight) = NodeIcons.LabelExtent(_context, id, icon, bound.Drawn.LineCount);
            var (shipX, shipY, shipWidth, shipHeight, shipSize) = shipped.Value;
            var expected = NodeIcons.Expected(icon, bound.Request.Kind, Drawn(bound.Drawn.FontPt), iconX, iconY,
                iconWidth, iconHeight, Drawn(textWidth), Drawn(textHeight));
            shipSize = Drawn(shipSize);
            shipX = Drawn(shipX);
            shipY = Drawn(shipY);
            shipWidth = Drawn(shipWidth);
            shipHeight = Drawn(shipHeight);
            // The stated size must equal the policy's size, and the stated box must be square at
            // that size; all comparisons are exact float equality.
            if (shipSize != expected.Size || shipWidth != shipSize || shipHeight != shipSize)
            {
                Bad(ValidationRule.IconSizeMismatch, "node " + id + " states an icon of " + shipSize + " (box " + shipWidth + " x "
                    + shipHeight + "); the policy gives " + expected.Size + " at the drawn font " + Drawn(bound.Drawn.FontPt)
                    + " on the drawn box " + iconWidth + " x " + iconHeight, id);
            }

            if (shipX != expected.X || shipY != expected.Y)
            {
                Bad(ValidationRule.IconGapViolated, "node " + id + "'s icon lies at (" + shipX + ", " + shipY
                    + "); the product's group centring puts it at (" + expected.X + ", " + expected.Y
                    + "), one gap from the label", id);
            }

            // The text area is the fraction fx by fy of the drawn box, centred in it. For x = 0,
            // width 100 and fx = 0.8 the area spans 10 to 90, and the icon box must lie within it.
            var (fx, fy) = NodeIcons.TextAreaFraction(bound.Request.Kind);
            var half = new Rat(1, 2);
            var reserveWidth = R(iconWidth) * R(fx);
            var reserveHeight = R(iconHeight) * R(fy);
            var originX = R(iconX) + (R(iconWidth) - reserveWidth) * half;
            var originY = R(iconY) + (R(iconHeight) - reserveHeight) * half;
            if (R(shipX) < originX || R(shipY) < originY || R(shipX) + R(shipWidth) > originX + reserveWidth
                || R(shipY) + R(shipHeight) > originY + reserveHeight)
            {
                Bad(ValidationRule.IconOutsideContent, "node " + id + "'s icon box (" + shipX + ", " + shipY + ", "
                    + shipWidth + " x " + shipHeight + ") is not inside its text area on the drawn box (" + originX + ", "
                    + originY + ", " + reserveWidth + " x " + reserveHeight + ")", id);
            }

            // An icon node must state all four margins, and each must equal the policy's value
            // after shrinking.
            if (bound.Drawn.Margins is not (var marginLeft, var marginRight, var marginTop, var marginBottom))
            {
                Bad(ValidationRule.IconMarginMissing, "node " + id + " has an icon and states no margins; the product sets an icon node's text margins", id);
                continue;
            }

            if (Drawn(marginLeft) != expected.MarginLeft || Drawn(marginRight) != expected.MarginRight
                || Drawn(marginTop) != expected.MarginTop || Drawn(marginBottom) != expected.MarginBottom)
            {
                Bad(ValidationRule.IconMarginMissing, "node " + id + " states margins (" + Drawn(marginLeft) + ", "
                    + Drawn(marginRight) + ", " + Drawn(marginTop) + ", " + Drawn(marginBottom) + "); the product sets ("
                    + expected.MarginLeft + ", " + expected.MarginRight + ", " + expected.MarginTop + ", "
                    + expected.MarginBottom + ")", id);
            }
        }
    }


    /// <summary>
    /// The edges arriving at a node that are not among the natural edges.
    /// </summary>
    private HashSet<string> ForwardArrivals(string target, string what)
    {
        // The set holds the ids of request edges whose target matches ordinally and that are not
        // natural edges; when there is no natural set, every arriving edge is included. what only
        // names the allocation.
        var natural = InputSized.Set(_meter, _reqEdges.Count, what);
        foreach (var edge in _request.Edges.Values)
        {
            _meter.Read();
            if (string.Equals(edge.To.Value, target, StringComparison.Ordinal))
            {
                if (_natural == null || !_natural.Contains(edge.Id.Value))
                {
                    InputSized.Add(natural, edge.Id.Value);
                }
            }
        }

        return natural;
    }
}
