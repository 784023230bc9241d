/*
 * Checks a drawing's free-placement layout and its line crossings. FreePlacementRecord validates
 * the record's runs, their members and the overlap of their regions; only when it adds no
 * violation does it keep each run's per-lane regions in _freeRuns. FreePlacementFlow later reads
 * those regions to flag forward lines moving against a run's direction, so it finds nothing to
 * check unless FreePlacementRecord ran first and passed. NoCrossing reports realized crossings,
 * either all of them or, under relaxation, only those that fail ReadsAsCrossing. The rest picks
 * the declared layout kind and holds shared lengths, a point-scaling helper and the node and route
 * records the checks read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torsavan.Layout.Model;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    private void FreePlacementRecord(FinalDrawing d)
    {
        DrawnFreePlacement? record = d.FreePlacement;
        if (record is null)
        {
            return;
        }

        // A drawing declares this record or a layout, never both.
        const ValidationRule rule = ValidationRule.FreePlacementRecord;
        // The count taken here lets the end tell whether this check added any violation, so
        // violations from other checks do not decide whether the regions are kept.
        int violationsBefore = Violations.Count;
        if (!string.Equals(record.Rule, FreeRule, StringComparison.Ordinal))
        {
            Bad(rule, "the freePlacement record names rule " + record.Rule + ", not " + FreeRule, "freePlacement");
        }
        // Any of these fields, or a nonempty AroundRoutes, counts as a second layout record.
        bool hasLayout = d.Fold is not null || d.LanedFold is not null || d.LaneColumns is not null || d.Placement is not null
            || d.RegionPlacement is not null || !d.AroundRoutes.IsEmpty;
        if (hasLayout)
        {
            Bad(rule, "the freePlacement record sits beside another layout record; a drawing declares one layout", "freePlacement");
        }
        if (record.Runs.IsEmpty)
        {
            Bad(rule, "the freePlacement record declares no run", "freePlacement");
        }

        // Maps each node id to the first run that claimed it, so later claims can name the earlier
        // run.
        Dictionary<string, string> runOf = InputSized.Map<string>(_meter, _nodes.Count, "Run.free.runOf");
        HashSet<string> ids = InputSized.Set(_meter, record.Runs.Length, "Run.free.runs");
        // A run adds one region per distinct lane among its known members, so the total membership
        // bounds how many regions there can be.
        int membership = 0;
        foreach (DrawnFreeRun run in record.Runs)
        {
            membership += run.Members.Length;
        }
        List<(string Id, bool Vertical, int Sign, Dyadic X1, Dyadic Y1, Dyadic X2, Dyadic Y2)> regions =
            InputSized.List<(string, bool, int, Dyadic, Dyadic, Dyadic, Dyadic)>(_meter, Math.Max(record.Runs.Length, membership),
                "Run.free.regions");
        foreach (DrawnFreeRun run in record.Runs)
        {
            _meter.Charge(1);
            if (!InputSized.Add(ids, run.Id))
            {
                Bad(rule, "the freePlacement record declares run " + run.Id + " twice", run.Id);
            }
            // Down and Right give +1 and Up and Left give -1; any other text gives 0, which is
            // reported, but the run's members are still gathered.
            int sign = run.Direction switch { "Down" or "Right" => 1, "Up" or "Left" => -1, _ => 0 };
            if (sign == 0)
            {
                Bad(rule, "run " + run.Id + " has the direction " + run.Direction + "; a run moves Down, Up, Left or Right", run.Id);
            }
            if (run.Members.IsEmpty)
            {
                Bad(rule, "run " + run.Id + " has no member", run.Id);
                // A run with no members adds no region.
                continue;
            }
            // A run's region in each lane is the hull of that lane's member boxes.
            Dictionary<string, int> laneRegion = InputSized.Map<int>(_meter, run.Members.Length, "Run.free.laneRegions");
            (Dyadic X1, Dyadic Y1, Dyadic X2, Dyadic Y2)[] lanes =
                InputSized.Array<(Dyadic, Dyadic, Dyadic, Dyadic)>(_meter, run.Members.Length, "Run.free.laneBoxes");
            int lanesUsed = 0;
            foreach (string id in run.Members)
            {
                _meter.Charge(1);
                if (!_nodes.TryGetValue(id, out NodeInfo? node))
                {
                    Bad(rule, "run " + run.Id + " names " + id + ", which is no node of the drawing", run.Id, id);
                    // An unknown id adds no box to any hull.
                    continue;
                }
                if (!InputSized.PutNew(runOf, id, run.Id))
                {
                    // The node is reported, but its box still joins this run's hull, so the
                    // regions of both runs contain it.
                    Bad(rule, "node " + id + " is in run " + runOf[id] + " and in run " + run.Id, id);
                }
                Box box = node.Box;
                // Nodes with no lane share one key and so fall into one hull.
                string lane = node.Request.Lane?.Value ?? "";
                if (laneRegion.TryGetValue(lane, out int slot))
                {
                    (Dyadic X1, Dyadic Y1, Dyadic X2, Dyadic Y2) hull = lanes[slot];
                    // Grows the lane's hull: hull (0,0,40,20) with box (30,10,60,50) becomes
                    // (0,0,60,50).
                    lanes[slot] = (X.Min(hull.X1, box.X1), X.Min(hull.Y1, box.Y1), X.Max(hull.X2, box.X2), X.Max(hull.Y2, box.Y2));
                }
                else
                {
                    // The first box seen in a lane opens the next free slot.
                    InputSized.PutNew(laneRegion, lane, lanesUsed);
                    lanes[lanesUsed++] = (box.X1, box.Y1, box.X2, box.Y2);
                }
            }
            for (int l = 0; l < lanesUsed; l++)
            {
                (Dyadic X1, Dyadic Y1, Dyadic X2, Dyadic Y2) hull = lanes[l];
                // Vertical is true for Down and Up; a run with a bad direction gets false and sign
                // 0.
                InputSized.Append(regions, (run.Id, run.Direction is "Down" or "Up", sign, hull.X1, hull.Y1, hull.X2, hull.Y2));
            }
        }
        // Every node of the drawing sits in a run.
        foreach (string id in _nodes.Keys)
        {
            _meter.Charge(1);
            // Members with unknown ids do not fill runOf, so they never excuse a real node.
            if (!runOf.ContainsKey(id))
            {
                Bad(rule, "node " + id + " is in no run of the freePlacement record", id);
            }
        }
        // Two regions of different runs never overlap; nor do two regions of one run.
        // Regions that only share an edge do not overlap.
        for (int a = 0; a < regions.Count; a++)
        {
            for (int b = a + 1; b < regions.Count; b++)
            {
                _meter.Charge(1);
                (string id, bool _, int _, Dyadic ax1, Dyadic ay1, Dyadic ax2, Dyadic ay2) = regions[a];
                (string other, bool _, int _, Dyadic bx1, Dyadic by1, Dyadic bx2, Dyadic by2) = regions[b];
                // Strict comparisons: a (0,0,10,10) and b (10,0,20,10) fail ax2 > bx1 because 10 >
                // 10 is false, so regions that only share an edge pass.
                if (ax1 < bx2 && bx1 < ax2 && ay1 < by2 && by1 < ay2)
                {
                    // The same id on both sides means two lane regions of one run.
                    if (string.Equals(id, other, StringComparison.Ordinal))
                    {
                        Bad(rule, "the regions of run " + id + " in two lanes overlap", id, other);
                    }
                    else
                    {
                        Bad(rule, "the regions of runs " + id + " and " + other + " overlap", id, other);
                    }
                }
            }
        }
        // Any violation found above leaves _freeRuns null, which makes FreePlacementFlow return at
        // once.
        _freeRuns = Violations.Count == violationsBefore ? regions : null;
    }

    private void FreePlacementFlow()
    {
        List<(string Id, bool Vertical, int Sign, Dyadic X1, Dyadic Y1, Dyadic X2, Dyadic Y2)>? regions = _freeRuns;
        if (regions is null || Relaxations.LinesAgainstFlow)
        {
            return;
        }
        foreach ((string route, RouteInfo info) in _routes)
        {
            _meter.Read();
            // Only usable routes that Forward accepts are checked.
            if (!info.Usable || !Forward(route))
            {
                continue;
            }
            for (int i = 0; i + 1 < info.Points.Length; i++)
            {
                P p = info.Points[i];
                P q = info.Points[i + 1];
                foreach ((string id, bool vertical, int sign, Dyadic rx1, Dyadic ry1, Dyadic rx2, Dyadic ry2) in regions)
                {
                    _meter.Charge(1);
                    // Only a segment along the run's axis is checked.
                    if (vertical ? (p.X == q.X && p.Y != q.Y) : (p.Y == q.Y && p.X != q.X))
                    {
                        // The segment's fixed coordinate is x for a vertical run and y for a
                        // horizontal one.
                        Dyadic cross = vertical ? p.X : p.Y;
                        (Dyadic along, Dyadic across, Dyadic farLow, Dyadic farHigh, Dyadic alongHigh, Dyadic acrossHigh) =
                            vertical
                                ? (X.Min(p.Y, q.Y), X.Max(p.Y, q.Y), rx1, rx2, ry2, ry1)
                                : (X.Min(p.X, q.X), X.Max(p.X, q.X), ry1, ry2, rx2, rx1);
                        // The fixed coordinate may lie on the region's side edges, but the
                        // segment's span must overlap the region's span by more than a point; for
                        // region x 0..100, y 0..200 and a vertical segment at x 100 from y 200 to
                        // 250, the minimum 200 is not below 200, so it is skipped.
                        if (cross < farLow || cross > farHigh || along >= alongHigh || acrossHigh >= across)
                        {
                            continue;
                        }
                        // Example: run Down (sign 1), segment from (50,150) to (50,50) gives delta
                        // -100 with sign -1, which differs from 1 and is reported.
                        Dyadic delta = vertical ? X.Sub(q.Y, p.Y) : X.Sub(q.X, p.X);
                        if (delta.Sign != sign)
                        {
                            Bad(ValidationRule.FreePlacementFlow,
                                "forward line " + route + " segment " + i.ToString(CultureInfo.InvariantCulture)
                                    + " moves against run " + id + " inside its region", route, id);
                        }
                    }
                }
            }
        }
    }

    private void NoCrossing()
    {
        for (int i = 0; i < Crossings.Count; i++)
        {
            _meter.Charge(1);
            RealizedCrossing c = Crossings[i];
            // Under relaxation a crossing is allowed and reported only when it fails
            // ReadsAsCrossing; otherwise every crossing is reported.
            if (Relaxations.LineCrossings)
            {
                if (!ReadsAsCrossing(c))
                {
                    Bad(ValidationRule.LineCrossing,
                        "lines " + c.EdgeA + " and " + c.EdgeB + " cross at (" + F(c.X) + ", " + F(c.Y) + ") with an end or bend of one inside the crossing's square; it does not read as a crossing",
                        c.EdgeA, c.EdgeB);
                }
                continue;
            }
            Bad(ValidationRule.LineCrossing,
                "lines " + c.EdgeA + " and " + c.EdgeB + " cross at (" + F(c.X) + ", " + F(c.Y) + "); no line crosses another",
                c.EdgeA, c.EdgeB);
        }
    }

    /// <summary>
    /// Both lines must pass ClearOfSquare at this crossing.
    /// </summary>
    private bool ReadsAsCrossing(RealizedCrossing c) =>
        ClearOfSquare(c, c.EdgeA) && ClearOfSquare(c, c.EdgeB);

    private void DeclareLayout(FinalDrawing d)
    {
        // Free placement is tested before region placement; a drawing with neither record falls to
        // GridRows.
        _layout = d.FreePlacement is not null
            ? DeclaredLayout.FreeRuns
            : d.RegionPlacement is not null ? DeclaredLayout.Regions : DeclaredLayout.GridRows;
    }

    /// <summary>
    /// Fixed lengths for the checks; the internal ones can be read by other types in the assembly,
    /// the private ones only within Run.
    /// </summary>
    internal static readonly Dyadic HalfStroke = X.Frac(3, 2);
    internal static readonly Dyadic ArrowLength = X.Of(8);
    internal static readonly Dyadic ArrowHalfBase = X.Of(3);
    internal static readonly Dyadic TerminalLength = X.Of(14);
    internal static readonly Dyadic InteriorMinimum = X.Of(2);
    internal static readonly Dyadic DepartureLong = X.Of(14);
    internal static readonly Dyadic DepartureShort = X.Of(8);
    internal static readonly Dyadic RouteClearance = X.Of(8);
    internal static readonly Dyadic CrossingHalf = X.Frac(19, 1);
    internal static readonly Dyadic LabelClearance = X.Of(4);
    internal static readonly Dyadic BendTrim = X.Frac(19, 2);
    internal static readonly Dyadic NodeLane = X.Of(8);
    internal static readonly Dyadic NodeGap = X.Of(16);
    internal static readonly Dyadic ContactReach = X.Of(14);
    /// <summary>
    /// Scale applied by ToPoint to each rational coordinate.
    /// </summary>
    private static readonly Rat PolygonScale = new(10, 1);
    private static readonly Rat TapeBand = new(3, 4);
    private static readonly Dyadic LaneBusInset = X.Frac(19, 2);
    private static readonly Dyadic LaneBusBranchClearance = X.Of(8);
    private static readonly Dyadic LicenceInset = X.Of(8);
    private static readonly Dyadic LicenceArrival = X.Of(14);
    private static readonly Dyadic LicencePair = X.Of(16);
    private static readonly Dyadic LicenceInk = X.Of(4);
    private static readonly Dyadic PortAllowance = X.Frac(7, 3);
    private static readonly Dyadic Eighth = X.Frac(1, 3);
    private static readonly Dyadic MarginSide = X.F(7.2f);
    private static readonly Dyadic MarginEnd = X.F(3.6f);
    private static readonly Rat WaveStrip = new(1, 2);
    private static readonly Dyadic LabelBorderClearance = X.Of(4);
    private static readonly Dyadic JunctionSpacing = X.Of(19);
    private static readonly Dyadic LabelToJunction = X.Frac(27, 1);

    /// <summary>
    /// Each coordinate is multiplied by PolygonScale before conversion: (1/2, 3) becomes (5, 30).
    /// </summary>
    internal static P ToPoint((Rat X, Rat Y) p) => new((p.X * PolygonScale).ToDyadic(), (p.Y * PolygonScale).ToDyadic());

    /// <summary>
    /// Box is what FreePlacementRecord merges into lane hulls, and Request.Lane picks the hull it
    /// joins.
    /// </summary>
    private sealed record NodeInfo(DrawnNode Drawn, Torsavan.Layout.Scoring.RequestNode Request, Box Box, P[] Outline, bool Diamond, (float X, float Y)[] Places);
    /// <summary>
    /// Points is the polyline that FreePlacementFlow walks segment by segment; a route with Usable
    /// false is skipped there.
    /// </summary>
    private sealed record RouteInfo(DrawnRoute Drawn, Torsavan.Layout.Scoring.RequestEdge Request, P[] Points, PlaceName From, PlaceName To, bool Usable);
    private sealed partial record LooseRun(System.Collections.Generic.List<string> Members, System.Collections.Generic.List<string> Links, System.Collections.Generic.List<string> Attachments, string? Neighbour, int AttachedEnd, int NeighbourLane);
}
