using System;
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{

    sealed partial class Run
    {
        // Which order the columns sit, left to right, by the feeders: a feeder raised at a column sits
        // just right of that column, a lowered feeder just left, and the main column has none; a spanning edge
        // orders nothing, so columns with no feeder between them stay undetermined. Nested or overlapping
        // regions are a limit, stated as one rather than misread as order ambiguity.
        List<int> ColumnOrder(Dictionary<NodeId, int> columns)
        {
            // Any field-guide column link sends the whole diagram down the link path, so the
            // feeder rules below never mix with link ordering.
            if (_columnLinks.Count > 0)
                // Field-guide column origins chain every column to the first in its region, so the columns
                // sit each after the one its origin steps from, outward from the first.
                return LinkedColumnOrder(columns);
            // Version 7: pendant columns fit to their host's conduit carry no feeder, so the two-edge
            // region joins the columns on the shared link before any column is judged order-undetermined.
            var regionOrder = RegionColumnOrder(columns);
            if (regionOrder != null)
                return regionOrder;
            // This is the number of distinct columns. It is checked against the feeder count
            // further down.
            int count = columns.Values.Distinct().Count();
            var feeders = new List<(int Left, int Right, int Side, string Id)>();
            var bends = new List<(int Leaf, int Main, int Side, string Id)>();
            foreach (var plan in AllSorted())
            {
                _b.Step();
                int left = columns[plan.Spec.From], right = columns[plan.Spec.To];
                // An edge within one column says nothing about left-to-right order.
                if (left == right)
                    continue;
                // Version 4: a return link gaps on its own column-gap item, not the ordinal order,
                // so it steps out between the column and the undetermined check both.
                if (_v4 && plan.Return)
                    continue;
                // SpaceOverflow, a modern bend, orders its leaf as a bent feeder across its
                // main column, but only at a license that restored a clearance. A leaf can be bent for
                // several rooms, so every bend is kept; a bend that contradicts a feeder of its leaf
                // is reported below as a limit.
                if (_v4 && plan.Shape == Shape.SideDown && _spaceBends.ContainsKey(plan.Spec.From) && LicensedBend(plan))
                {
                    // The tuple is stored leaf first and main second, the same shape as a feeder,
                    // so a bend can be added to the feeders list unchanged. The target column is
                    // the leaf and the source column is the main.
                    bends.Add((right, left, plan.Sign > 0 ? 1 : -1, plan.Spec.Id.Value));
                    continue;
                }
                // A feeder is a link between two columns drawn as a side feeder. A return line or a link
                // of any other shape has no place in the band or run model and is refused as a limit.
                bool offLine = plan.Return || (plan.Shape != Shape.DownSide && plan.Shape != Shape.SideDown
                    && plan.Shape != Shape.CombDrop && plan.Shape != Shape.Stepped && plan.Shape != Shape.UpStep);
                if (offLine)
                    throw new Failure("OverlappingColumnRegionsOutOfScope",
                        "edge " + plan.Spec.Id.Value + " joins two columns as " + (plan.Return ? "a return" : plan.Shape.ToString())
                        + "; only bent side feeders join columns in this producer");
                // A down-side feeder lies on the side it came from only when the edge enters by the main
                // column, and on the other side otherwise; any other feeder lies opposite the side it
                // turns toward.
                int look = plan.Shape == Shape.DownSide ? (plan.To == 0 ? -1 : +1)
                    : (plan.Sign > 0 ? -1 : +1);
                feeders.Add((left, right, look, plan.Spec.Id.Value));
            }
            // Modern bends: a bend whose leaf no feeder orders becomes that leaf's feeder; a feeder that
            // puts the leaf beside another column or on the other side contradicts the bend.
            foreach (var bend in bends)
            {
                // Only feeders whose left column is this leaf are checked. If several bends share
                // a leaf, the first one added becomes its feeder, and later ones must match it or
                // are refused.
                var feeder = feeders.Where(f => f.Left == bend.Leaf).ToList();
                if (feeder.Count == 0)
                {
                    feeders.Add(bend);
                }
                else if (feeder.Any(f => f.Right != bend.Main || f.Side != bend.Side))
                {
                    // A bend that agrees with the existing feeder is dropped silently. Only a
                    // differing main column or side throws.
                    throw new Failure("OverlappingColumnRegionsOutOfScope",
                        "the SpaceOverflow bend " + bend.Id + " puts column " + Inv.S(bend.Leaf) + " to the "
                        + (bend.Side < 0 ? "left" : "right") + " of column " + Inv.S(bend.Main)
                        + ", which a feeder of that column contradicts; a limit of this producer, not a claim"
                        + " that the request is infeasible");
                }
            }
            // Exactly one distinct main column is allowed. With none or with two, the check below
            // refuses the arrangement.
            var mains = feeders.Select(f => f.Right).Distinct().ToList();
            // A feeder out of a column that is itself fed joins two side columns, not a side
            // column and the main one.
            bool FeederBetween((int Left, int Right, int Side, string Id) f) => feeders.Any(g => g.Right == f.Left);
            int FeedersOn(int side) => feeders.Count(f => f.Side == side);
            // A side is clear when every feeder on it enters the one main column.
            bool SideClear(int side) => feeders.Where(f => f.Side == side).All(f => f.Right == mains[0]);
            // Feeders on one side stand in the order of their own columns.
            int FeederOrder((int Left, int Right, int Side, string Id) f) => f.Left;
            // Two main columns, overlapping feeder spans, or a feeder joining two script columns
            // make the ordinal below undetermined; a main column with no feeder is undetermined too. All
            // named as limits, not as requests that cannot be laid out.
            if (mains.Count != 1 || feeders.Select(f => f.Left).Distinct().Count() != feeders.Count
                || feeders.Any(FeederBetween)
                || (_v3 ? (FeedersOn(-1) > 1 || FeedersOn(+1) > 1 || !SideClear(-1) || !SideClear(+1))
                    : (feeders.Count(f => f.Side < 0) > 1 || feeders.Count(f => f.Side > 0) > 1)))
            {
                // No feeder at all is reported as undetermined rather than overlapping, because
                // nothing contradicts anything; there is simply no order.
                if (feeders.Count == 0)
                    throw new Failure("ColumnOrderUndetermined",
                        RuleAt() + ": no feeder orders the columns; a limit of this producer, not a claim that the request is infeasible");
                throw new Failure("OverlappingColumnRegionsOutOfScope",
                    RuleAt() + ": nested or overlapping column regions, a limit of this producer, not a claim that the request is infeasible");
            }
            // Every column except the main one needs exactly one feeder. For example, 4 columns
            // need 3 feeders, and 2 feeders would leave one column unplaced.
            if (feeders.Count + 1 != count)
                throw new Failure("ColumnOrderUndetermined",
                    RuleAt() + ": a column has no feeder that orders it; a limit of this producer, not a claim that the request is infeasible");
            var order = new List<int>();
            // Left-side feeders are sorted by FeederOrder and placed before the main column.
            // Right-side feeders follow it in the same sort order.
            order.AddRange(feeders.Where(f => f.Side < 0).OrderBy(FeederOrder, IntOrder).Select(f => f.Left));
            order.Add(mains[0]);
            order.AddRange(feeders.Where(f => f.Side > 0).OrderBy(FeederOrder, IntOrder).Select(f => f.Left));
            // The order is logged before returning, so the chosen arrangement can be traced.
            Note("R5 columns", RuleAt() + "; order " + string.Join(", ", order.Select(c => Inv.S(c))));
            return order;
        }

        // Version 4 column order, from the order links and no ordinal preference: a link
        // orders its later origin column just after its earlier one, a feeder orders nothing (its column may
        // rest anywhere in the span), and the parked column is none. Each pass takes the columns that no
        // unplaced column is linked to: one ready column is the order, more than one is undetermined (a
        // limit, not a scatter), none left is a cycle. A column of a pendant region (version 7) with
        // its partner placed beats an unlinked or undecided column of that pass, so every column sits under
        // its link.
        List<int> LinkedColumnOrder(Dictionary<NodeId, int> columns)
        {
            // Sorting keeps the free list in a fixed order, so a tie reports the same columns on
            // every run.
            var all = columns.Values.Distinct().OrderBy(c => c, IntOrder).ToList();
            var left = new List<(int Left, int Right, string Id)>();
            foreach (var plan in AllSorted())
            {
                _b.Step();
                int fromColumn = columns[plan.Spec.From], toColumn = columns[plan.Spec.To];
                if (fromColumn == toColumn || plan.Return)
                    continue;
                // Here +1 means the source column comes first and -1 means the target column comes
                // first.
                int order;
                if (_columnLinks.Contains(plan.Spec.Id))
                    // A plain edge with its own field-guide line: the line's ORIGIN orders, its end may
                    // sit anywhere in its span, and the edge runs on a staircase step between the lines.
                    order = plan.Sign > 0 ? +1 : -1;
                else if (plan.Shape == Shape.DownSide)
                    order = plan.To == 0 ? +1 : -1;
                else if (plan.Shape == Shape.SideDown || plan.Shape == Shape.CombDrop
                    || plan.Shape == Shape.Stepped || plan.Shape == Shape.UpStep)
                    order = plan.Sign > 0 ? +1 : -1;
                else
                    throw new Failure("OverlappingColumnRegionsOutOfScope",
                        "edge " + plan.Spec.Id.Value + " joins two columns as " + plan.Shape
                        + "; only SE-R1 links and bent side feeders join columns in this producer");
                // Each entry is stored earlier column first, so "Right" is always the column that
                // must wait for "Left".
                left.Add(order > 0 ? (fromColumn, toColumn, plan.Spec.Id.Value) : (toColumn, fromColumn, plan.Spec.Id.Value));
            }
            // Version 7: each pendant column is fitted to its host's conduit carry, so it orders
            // against its host's column (SE-R2) like any linked column.
            foreach (var link in _pendants.Nested)
            {
                _b.Step();
                int host = columns[link.Parent], pendant = columns[link.My];
                // The link's Order decides whether the host or the pendant column comes first. The
                // id text only labels the entry.
                left.Add(link.Sign > 0 ? (host, pendant, "SE-R2 " + link.Parent.Value) : (pendant, host, "SE-R2 " + link.Parent.Value));
            }
            var ready = new List<int>();
            var rest = all.ToList();
            while (rest.Count > 0)
            {
                _b.Step();
                // A column is free when no column still unplaced links to it. This is a
                // topological sort, placing exactly one column per pass.
                var free = rest.Where(c => !left.Any(l => l.Right == c && rest.Contains(l.Left))).ToList();
                // If columns remain but none is free, every remaining column waits on another,
                // which means the links form a cycle.
                if (free.Count == 0)
                    throw new Failure("OverlappingColumnRegionsOutOfScope",
                        RuleAt() + ": the links order the columns in a cycle; a limit of this producer, not a claim that the request is infeasible");
                // A pendant region orders its two columns as a pair (SE-R2/R6): a column of one whose
                // partner is already placed beats an unplaced or undecided column of that pass, so the two
                // columns read one conduit, and two readier columns with no link between them tie.
                if (free.Count > 1 && _pendants.Entries.Count > 0)
                    free = PendantReady(free, columns, ready);
                // Narrowing by pendant pairs may still leave several candidates. That is reported
                // as undetermined, not resolved by picking one.
                if (free.Count > 1)
                    throw new Failure("ColumnOrderUndetermined",
                        RuleAt() + ": no link orders columns " + string.Join(" and ", free.Select(c => Inv.S(c)))
                        + "; a limit of this producer, not a claim that the request is infeasible");
                // The new column is placed before the next pass, so columns linked after it become
                // free.
                ready.Add(free[0]);
                rest.Remove(free[0]);
            }
            Note("SE-R1 columns", RuleAt() + "; order " + string.Join(", ", ready.Select(c => Inv.S(c))));
            return ready;
        }

        // Version 7: the two columns of a pendant region sit as a pair. Among the readiest columns, one
        // whose partner is already placed beats one that is not, and one with no partner at all beats one
        // whose partner is still to be placed.
        List<int> PendantReady(List<int> ready, Dictionary<NodeId, int> columns, List<int> placed)
        {
            // Pendant region per column: pendant column to inner column.
            var partner = new Dictionary<int, int>();
            foreach (var id in _pendants.Entries.OrderBy(e => e, EdgeId.Ordinal))
            {
                _b.Step();
                var spec = _e[id].Spec;
                // TryAdd keeps the first entry in ordinal order when a pendant column appears in
                // several entries, so the partner chosen is fixed.
                partner.TryAdd(columns[spec.To], columns[spec.From]);
            }
            var placedFirst = ready.Where(c => partner.TryGetValue(c, out int inner) && placed.Contains(inner)).ToList();
            if (placedFirst.Count > 0)
                return placedFirst;
            var unlinked = ready.Where(c => !partner.ContainsKey(c)).ToList();
            // If every candidate waits on an unplaced partner, the list comes back unchanged and
            // the caller reports the tie.
            return unlinked.Count > 0 ? unlinked : ready;
        }

        // The column gaps: for every pair of items on columns in left-to-right order whose heights come
        // within the gap of each other, the left item keeps the flow-axis gap to the right one.
        void ColumnGaps(DifferenceSystem<string, string> sys, Dictionary<NodeId, Variable> v, Variable o,
            List<Item> items, Dictionary<NodeId, int> columns, Dictionary<NodeId, Dyadic> y)
        {
            // ColumnOrder throws when the order cannot be settled, so no gap is added for an
            // unordered diagram. Each column gets exactly one position.
            var posOf = ColumnOrder(columns).Select((col, pos) => (col, pos)).ToDictionary(x => x.col, x => x.pos);
            // The column of an item: a node's own column; for an edge label the target's column on an
            // unlicensed side-down bend and the source's otherwise; for any other edge item the column both
            // ends share, or none when they differ.
            int? ColumnOf(Item it)
            {
                // Item ids carry a two-character kind prefix such as "N:" or "L:". What follows is
                // a node name or an edge id, optionally followed by "#" and a suffix.
                string rest = it.Id[2..];
                if (it.Id.StartsWith("N:", StringComparison.Ordinal))
                    return columns[_byName[rest]];
                int hash = rest.IndexOf('#', StringComparison.Ordinal);
                // The suffix after "#" is dropped, so every item of an edge maps back to that
                // edge. First throws if no edge carries the id.
                var e = _e.Values.First(ei => string.Equals(ei.Spec.Id.Value, hash < 0 ? rest : rest[..hash], StringComparison.Ordinal));
                if (it.Id.StartsWith("L:", StringComparison.Ordinal))
                    return columns[e.Shape == Shape.SideDown && !LicensedBend(e) ? e.Spec.To : e.Spec.From];
                return columns[e.Spec.From] == columns[e.Spec.To] ? columns[e.Spec.From] : (int?)null;
            }
            var unlabelled = Unlabelled;
            int gaps = 0;
            for (int i = 0; i < items.Count; i++)
                for (int j = 0; j < items.Count; j++)
                {
                    var firstItem = items[i];
                    var secondItem = items[j];
                    int? ci = ColumnOf(firstItem);
                    // The second item's column is looked up only when the first item has one.
                    int? cj = ci.HasValue ? ColumnOf(secondItem) : null;
                    // Strictly left-to-right pairs only. Each unordered pair therefore yields at
                    // most one constraint, and items in one column yield none.
                    if (ci is not { } li || cj is not { } ri || posOf[li] >= posOf[ri])
                        continue;
                    _b.Step();
                    var loI = Value(firstItem.YLow, y);
                    var hiI = Value(firstItem.YHigh, y);
                    var loJ = Value(secondItem.YLow, y);
                    var hiJ = Value(secondItem.YHigh, y);
                    // Items a full gap apart in y, one above the other, need no flow-axis gap.
                    if (Sub(loJ, hiI) >= unlabelled || Sub(loI, hiJ) >= unlabelled)
                        continue;
                    gaps++;
                    // The left item's right bound is tied to the right item's left bound with the
                    // gap plus the offset difference. The origin variable o is used when a bound
                    // has no node.
                    sys.AddConstraint(firstItem.XHigh.Node is { } highNode ? v[highNode] : o,
                        secondItem.XLow.Node is { } lowNode ? v[lowNode] : o,
                        Add(unlabelled, Sub(firstItem.XHigh.Offset, secondItem.XLow.Offset)),
                        Why("ColumnGap", firstItem.Id, secondItem.Id));
                }
            Note("R5 column gap", unlabelled.ToFractionString() + " across, " + Inv.S(gaps) + " item pairs within it on the flow axis");
            // The feeder-run pass applies only when pendant links exist.
            if (_pendants.Nested.Count == 0)
                return;
            // SE-R2 feeder runs: a down feeder joining two columns keeps the flow-axis gap to every item
            // of a column lying between its two columns in the column order whose height overlaps the run,
            // so the drawn run clears the nested column.
            var half = Add(_d, HalfStroke);
            int runs = 0;
            var adjusted = new List<EdgePlan>();
            foreach (var plan in _e.Values)
                if (plan.Shape == Shape.DownSide && columns[plan.Spec.From] != columns[plan.Spec.To])
                    adjusted.Add(plan);
            // Sorted by edge id, so the constraints come out in a fixed order.
            adjusted.Sort((first, second) => EdgeId.Ordinal.Compare(first.Spec.Id, second.Spec.Id));
            foreach (var plan in adjusted)
            {
                var lo = plan.Spec.From;
                var hi = plan.Spec.To;
                // Only columns lying strictly between the feeder's two columns are checked.
                int placedLow = posOf[columns[lo]];
                int placedHigh = posOf[columns[hi]];
                // The source's line and the target's run height.
                var lineY = Add(y[lo], HH(lo));
                var runY = y[hi];
                foreach (var cross in items)
                {
                    int? cosIt = ColumnOf(cross);
                    // An item without a column, or one on either end column of the feeder, is
                    // skipped.
                    if (cosIt is not int cos || posOf[cos] <= Math.Min(placedLow, placedHigh) || posOf[cos] >= Math.Max(placedLow, placedHigh))
                        continue;
                    _b.Step();
                    var crossLo = Value(cross.YLow, y);
                    var crossHi = Value(cross.YHigh, y);
                    // Strict comparisons mean an item that just touches the line or run height
                    // still gets a constraint.
                    if (crossHi < lineY || crossLo > runY)
                        continue;
                    runs++;
                    // If the source sits right of the target, the crossing item is kept left of
                    // the source. Otherwise it is kept right of the source. In both cases the
                    // clearance is half plus the item's offset.
                    if (placedLow > placedHigh)
                        sys.AddConstraint(cross.XHigh.Node is { } highNode ? v[highNode] : o, v[lo], Add(half, cross.XHigh.Offset), Why("FeederRunClear", new[] { plan.Spec.Id.Value, cross.Id }));
                    else
                        sys.AddConstraint(v[lo], cross.XLow.Node is { } lowNode ? v[lowNode] : o, Sub(half, cross.XLow.Offset), Why("FeederRunClear", new[] { plan.Spec.Id.Value, cross.Id }));
                }
            }
            Note("SE-R2 feeder runs", Inv.S(runs) + " item(s) of nested columns kept clear of feeder runs");
        }
    }
}
