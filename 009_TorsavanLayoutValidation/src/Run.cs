/*
 * Checks a drawn layout against geometric rules and reports each breach through Bad, with a
 * ValidationRule and the ids involved. Routes are orthogonal polylines: their ink is modelled as
 * axis-aligned boxes widened by HalfStroke, plus a triangular arrowhead at the last point.
 * Clearances are tested with Geo.AtLeast and Geo.InteriorsMeet. Labels checks each label against
 * its own route's carrier segment through CarrierRules, then against nodes, header bands, other
 * labels and route ink. Places, OwnEndpoints and RouteToShapes check route ends and route ink
 * against nodes and bands. Only routes marked Usable are inspected, and nearly every step charges
 * or polls the shared ValidationMeter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Z = System.Numerics.BigInteger;

namespace Torsavan.Layout.Validation;

/// <summary>
/// One run of the classifier over an admitted document.
/// </summary>
internal sealed partial class Run
{
    private readonly AdmittedContext _context;
    private ScoringRequest _request;

    /// <summary>The shared budget.</summary>
    private readonly ValidationMeter _meter;

    /// <summary>
    /// Drawn nodes by id; route end ids index into it directly, so every usable route's source and
    /// target must be present here.
    /// </summary>
    private Dictionary<string, NodeInfo> _nodes = [];
    /// <summary>
    /// Routes by id; only entries whose Usable flag is set are checked, and a label is matched to
    /// the route that has its own id.
    /// </summary>
    private Dictionary<string, RouteInfo> _routes = [];
    private Dictionary<string, DrawnLane> _lanes = [];
    /// <summary>
    /// Drawn labels keyed by the id of the route they label; Labels looks the route up with the
    /// same key.
    /// </summary>
    private Dictionary<string, DrawnLabel> _labels = [];
    private Dyadic? _departure;
    // The admitted request and its roles.
    private Dictionary<string, RequestNode> _reqNodes = [];
    private Dictionary<string, RequestLane> _reqLanes = [];
    private Dictionary<string, RequestEdge> _reqEdges = [];
    private const string FoldFamilyName = "fold/2";
    private const string FoldReadingName = "fold-reading/2";
    private Dictionary<string, int>? _foldSign;
    private const string TwoTurnCertificate = "TwoTurnException";
    private Dictionary<string, int>? _toSink;
    private const string IncomingFamily = "incoming-groups/2";
    private const string BankConstruction = "bank";
    private const string SideConstruction = "side-aligned";
    private const string StraightConstruction = "straight";
    private const string BentConstruction = "bent";
    internal const string LaneBusTopology = "lane-bus";
    internal const string LaneTrunkTopology = "lane-trunk";
    internal const string UnevenColumnMark = "uneven-column";
    internal const string LaneBusMark = "lane-bus";

    private Dictionary<string, string>? _captionOf;
    private const string LicenceRuleVersion = "bend-licence/2";
    private const string LicencePlaceModel = "side-midpoint/1";
    private const string LicenceWrapPolicy = "node-wrap/format-default/1";
    private const string LicenceUnfolded = "unfolded";
    private const string LicenceGapRule = "least-gap/1";
    private const string LicenceSizeIdentity = "derived-ratio-minimum kind-ratio/1 ratio-grid/1 size-origin/1";
    private const string LicenceCrossBody = "CrossBody";
    private HashSet<string>? _licensed;
    private Box? _laneArea;
    private IReadOnlyList<LooseRun>? _looseRuns;
    private int _laneCount;
    private const string MultiwaySplitKind = "MultiwaySplit";
    private const string MultiwaySplitFamily = "multiway-split/1";
    private const string MultiwayPartitionFamily = "multiway-partition/1";
    private const string MultiwayTracksFamily = "multiway-tracks/1";
    /// <summary>
    /// Ids of labels that also get the MultiwayDirectLabel check after their carrier rules.
    /// </summary>
    private HashSet<string>? _multiwayDirect;
    private HashSet<string>? _multiwayTargets;
    private bool _multiwayDeclared;
    internal const int ObstacleLimit = 8;
    private const int DomainBits = 20;
    private const int WaveGridBits = 12;
    private const string OutlineKindsContract = "outline-port/inward-eighth/1";
    private const string OutlineKindsLine = "; document-data-disk/1: outline-port/inward-eighth/1 ports, own contact against the preset outline beyond the 7/8 allowance square, kinds measured as their full box, content regions (preset-outline-table/1, outlines analytic)";
    private const string OutlineKindsLineWithPresets = "; document-data-disk/1: outline-port/inward-eighth/1 ports, own contact against the preset outline beyond the 7/8 allowance square, kinds measured as their full box, content regions (preset-outline-table/1, outlines analytic); preset-kinds/2: ports at the box side midpoints or on the outline (outline-port/inward-eighth/1; punched-tape/half-stroke-allowance: inside the outline only within 3/4 of the port's centreline, over the wave's stretch h/10 sqrt(8 s/w - 16 s^2/w^2) at s = 3/4), content regions (preset-kinds-table/2, read from PowerPoint)";
    private const string LanedRolesRule = "laned-roles/1";
    private HashSet<string>? _sinkArrival;

    private Dictionary<string, int>? _gridRow;
    private const string ForkFamily = "process-bus-fork/1";
    private HashSet<string>? _natural;
    private const string DecisionRolesRule = "decision-roles/1";
    private const string LanedRolesTwoRule = "laned-roles/2";
    private const string SharedSidesRule = "shared-sides/1";
    private const string DecisionSplitFamily = "decision-split/1";
    private const string FanInFamily = "laned-fan-in/1";
    private const int SingleJunctionCapacity = 3;
    private const string LaneSerpentineName = "lane-serpentine/1";
    private Dictionary<string, int>? _columnOf;
    private const string LanedFoldName = "laned-fold/1";
    private Dictionary<string, int>? _lanedBand;
    private int[]? _lanedSigns;
    private Dictionary<string, int>? _lanedRow;
    private bool _lanedFoldBound;
    private const string EndAroundName = "end-around";
    /// <summary>
    /// When set, tree handling is on: label checks skip pairs that OneLabelOf joins, and two
    /// arrowheads sharing a place are also reported as TreeArrowhead.
    /// </summary>
    private Dictionary<string, TreeInfo>? _treeOf;
    private Dictionary<string, TreeInfo>? _twinOf;
    private GrowthList<TreeInfo>? _validTrees;
    private const int TreeMemberLimit = 16;
    private GrowthList<(int Component, int At, P Where)>? _crossingKeys;
    private Dictionary<string, int>? _routeIndex;
    private HashSet<string>? _around;
    private DeclaredLayout _layout;
    private List<(string Id, bool Horizontal, int Track, Dyadic Lo, Dyadic Hi, Dyadic CrossEnd, Dyadic CrossLost)>? _freeRuns;
    private const string FreeRule = "free-placement/1";

    /// <summary>The ink of one segment: its centreline widened by the half-stroke, capped at the chosen ends.</summary>
    internal static Box InkRect(P a, P b, bool capA, bool capB)
    {
        // Segments are taken as axis-aligned: equal Y means horizontal, and anything else is
        // treated as vertical with a.X as its track. Endpoints are sorted so lo <= hi, and the cap
        // flags are swapped with them so each still applies to its own end. Example: a=(50,10),
        // b=(0,10) with capA only gives x from 0 to 50+h and y from 10-h to 10+h.
        bool hw = a.Y == b.Y;
        Dyadic h = HalfStroke;
        Dyadic lo, hi;
        bool c1, c2;
        if (hw)
        {
            if (a.X <= b.X) { (lo, hi) = (a.X, b.X); (c1, c2) = (capA, capB); } else { (lo, hi) = (b.X, a.X); (c1, c2) = (capB, capA); }
            return new Box(c1 ? X.Sub(lo, h) : lo, X.Sub(a.Y, h), c2 ? X.Add(hi, h) : hi, X.Add(a.Y, h));
        }
        if (a.Y <= b.Y) { (lo, hi) = (a.Y, b.Y); (c1, c2) = (capA, capB); } else { (lo, hi) = (b.Y, a.Y); (c1, c2) = (capB, capA); }
        return new Box(X.Sub(a.X, h), c1 ? X.Sub(lo, h) : lo, X.Add(a.X, h), c2 ? X.Add(hi, h) : hi);
    }

    /// <summary>
    /// Builds the arrowhead triangle at the route's last point, pointing along the last segment.
    /// The base centre sits ArrowLength back from the tip, and the two base corners sit
    /// ArrowHalfBase to either side along the perpendicular (-dy, dx). If Direction gives (1, 0),
    /// the corners are (tip.X - ArrowLength, tip.Y ± ArrowHalfBase). Needs at least two points.
    /// </summary>
    internal static P[] Arrow(P[] pts)
    {
        P tip = pts[pts.Length - 1];
        var (dx, dy) = Direction(pts[pts.Length - 2], tip);
        Dyadic bx = X.Sub(tip.X, X.Mul(X.Of(dx), ArrowLength));
        Dyadic by = X.Sub(tip.Y, X.Mul(X.Of(dy), ArrowLength));
        Dyadic px = X.Mul(X.Of(-dy), ArrowHalfBase);
        Dyadic py = X.Mul(X.Of(dx), ArrowHalfBase);
        return
        [
            tip,
            new P(X.Add(bx, px), X.Add(by, py)),
            new P(X.Sub(bx, px), X.Sub(by, py))
        ];
    }

    /// <summary>
    /// Yields each segment's ink capped at both ends, together with the segment's start index, so
    /// neighbouring caps overlap at bends and cover the corner.
    /// </summary>
    private static IEnumerable<(int Start, P[] Poly)> SegmentInk(P[] pts)
    {
        for (int i = 0; i + 1 < pts.Length; i++)
        {
            yield return (i, InkRect(pts[i], pts[i + 1], true, true).Poly());
        }
    }

    private static P[] Segment(P[] pts, int i) => [pts[i], pts[i + 1]];

    /// <summary>
    /// Same orthogonal assumption as InkRect: equal Y means horizontal.
    /// </summary>
    private static bool Horizontal(P a, P b) => a.Y == b.Y;

    /// <summary>
    /// Returns the extent along the segment and its fixed cross coordinate: Y for a horizontal
    /// segment, X for a vertical one.
    /// </summary>
    private static (Dyadic Min, Dyadic Max, Dyadic Track) Span(P a, P b) =>
        Horizontal(a, b) ? (X.Min(a.X, b.X), X.Max(a.X, b.X), a.Y) : (X.Min(a.Y, b.Y), X.Max(a.Y, b.Y), a.X);

    /// <summary>
    /// Yields only the lanes that draw a header band, each turned into a Box.
    /// </summary>
    private IEnumerable<(string Lane, Box Band)> HeaderBands()
    {
        foreach (var (id, l) in _lanes)
        {
            if (l.HeaderBand is { } band)
            {
                yield return (id, Box.FromXywh(X.F(band.X), X.F(band.Y), X.F(band.Width), X.F(band.Height)));
            }
        }
    }

    private static Box LabelBox(DrawnLabel l) => Box.FromXywh(X.F(l.X), X.F(l.Y), X.F(l.Width), X.F(l.Height));

    /// <summary>
    /// Returns the index of the first segment the box straddles. The segment's track must lie
    /// within the box's cross extent, edges included, and the two extents along the segment must
    /// overlap by a positive length. Example: segment (0,10)-(50,10) with a box spanning x 20..40
    /// and y 5..15 overlaps on 20..40, so it is a carrier; a box starting at x = 50 only touches
    /// the end and is not. Returns -1 when no segment qualifies.
    /// </summary>
    internal static int FindCarrier(P[] pts, Box b)
    {
        for (int i = 0; i + 1 < pts.Length; i++)
        {
            var (lo, hi, track) = Span(pts[i], pts[i + 1]);
            bool hw = Horizontal(pts[i], pts[i + 1]);
            Dyadic l1, h1, l2, h2;
            if (hw) { l1 = b.Y1; h1 = b.Y2; } else { l1 = b.X1; h1 = b.X2; }
            if (hw) { l2 = b.X1; h2 = b.X2; } else { l2 = b.Y1; h2 = b.Y2; }
            if (track >= l1 && track <= h1 && X.Max(lo, l2) < X.Min(hi, h2))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Runs the label rules in order: find the carrier on the label's own route, apply the carrier,
    /// tree and multiway rules, then test clearances. A label whose route is missing or not usable
    /// is skipped entirely, clearance checks included.
    /// </summary>
    private void Labels()
    {
        foreach (var (id, l) in _labels)
        {
            _meter.Charge(1);
            Box box = LabelBox(l);
            P[] poly = box.Poly();
            if (!_routes.TryGetValue(id, out RouteInfo? rt) || !rt.Usable)
            {
                continue;
            }
            P[] pts = rt.Points;
            int carrier = FindCarrier(pts, box);
            if (carrier < 0)
            {
                Bad(ValidationRule.LabelCarrier,
                    "label " + id + " " + box + " lies across no segment of its own route", id);
            }
            else
            {
                CarrierRules(id, box, pts, carrier);
                if (_treeOf is not null)
                {
                    TreeLabel(id, box, pts, carrier);
                }
                if (_multiwayDirect is not null && _multiwayDirect.Contains(id))
                {
                    MultiwayDirectLabel(id, box, pts);
                }
            }

            // Rule 4: clear of every node outline, every header band, every other label, and every
            // route's ink and arrowhead.
            foreach (var (nid, n) in _nodes)
            {
                // Once R7 is true, the remaining node checks for this label are skipped.
                if (R7)
                {
                    break;
                }
                _meter.Charge(1);
                if (!Geo.AtLeast(poly, n.Outline, LabelClearance))
                {
                    Bad(ValidationRule.LabelClearance, "label " + id + " is closer than 4 to node " + nid, id, nid);
                }
            }
            foreach (var (lane, band) in HeaderBands())
            {
                _meter.Charge(1);
                if (!Geo.AtLeast(poly, band.Poly(), LabelClearance))
                {
                    Bad(ValidationRule.LabelClearance, "label " + id + " is closer than 4 to the header band of lane " + lane, id, lane);
                }
            }
            foreach (var (oid, o) in _labels)
            {
                _meter.Charge(1);
                // Ordinal ordering visits each label pair once and never compares a label with
                // itself.
                if (string.CompareOrdinal(oid, id) > 0)
                {
                    // Under tree handling, pairs joined by OneLabelOf are exempt from label
                    // spacing.
                    if (_treeOf is not null && OneLabelOf(id, oid))
                    {
                        continue;
                    }
                    if (!Geo.AtLeast(poly, LabelBox(o).Poly(), LabelClearance))
                    {
                        Bad(ValidationRule.LabelClearance, "labels " + id + " and " + oid + " are closer than 4", id, oid);
                    }
                }
            }
            foreach (var (oid, other) in _routes)
            {
                if (!other.Usable)
                {
                    continue;
                }
                // Under tree handling, routes that OneLabelOf joins with this label have their
                // first segment exempt. The label's own route has its carrier segment exempt,
                // since the label sits on it.
                bool own = _treeOf is not null && OneLabelOf(id, oid);
                bool self = string.Equals(oid, id, StringComparison.Ordinal);
                foreach (var (j, ink) in SegmentInk(other.Points))
                {
                    _meter.Charge(1);
                    if ((self && j == carrier) || (own && j == 0))
                    {
                        continue;
                    }
                    if (!Geo.AtLeast(poly, ink, LabelClearance))
                    {
                        Bad(ValidationRule.LabelClearance, "label " + id + " is closer than 4 to the ink of route " + oid
                            + " segment " + j + (self ? " (its own route, not its carrier)" : ""), id, oid);
                        // Only the first offending segment of each route is reported; the
                        // arrowhead below is still checked for every usable route, the label's own
                        // included.
                        break;
                    }
                }
                _meter.Charge(1);
                if (!Geo.AtLeast(poly, Arrow(other.Points), LabelClearance))
                {
                    Bad(ValidationRule.LabelClearance, "label " + id + " is closer than 4 to the arrowhead of route " + oid, id, oid);
                }
            }
        }
    }

    /// <summary>
    /// Works in along and cross terms: s1..t1 is the label's extent along the carrier, s2..t2 its
    /// extent across, and lo..hi with track describe the segment itself. The label must be centred
    /// on the track, fit the segment's eligible interval, keep clear of the terminal zone on the
    /// final segment, and hold its span of the track alone.
    /// </summary>
    private void CarrierRules(string id, Box box, P[] pts, int carrier)
    {
        P a = pts[carrier];
        P b = pts[carrier + 1];
        bool hw = Horizontal(a, b);
        var (lo, hi, track) = Span(a, b);
        Dyadic s1 = hw ? box.X1 : box.Y1, t1 = hw ? box.X2 : box.Y2;
        Dyadic s2 = hw ? box.Y1 : box.X1, t2 = hw ? box.Y2 : box.X2;
        // The label's cross-axis centre minus the track; any nonzero value is reported.
        Dyadic across = X.Sub(X.Half(X.Add(s2, t2)), track);
        if (!across.IsZero)
        {
            Bad(ValidationRule.LabelCentred, "label " + id + " centre is " + X.S(across)
                + " across its carrier, route segment " + carrier + " on track " + X.S(track)
                + "; Across must be exactly 0", id);
        }
        int last = pts.Length - 1;
        // Any point index other than the first or last is a bend.
        bool Bend(int i) => i != 0 && i != last;
        bool first = hw ? a.X <= b.X : a.Y <= b.Y;
        // inb is the point index at the low-coordinate end and end the index at the high end,
        // whichever way the route runs.
        int inb = first ? carrier : carrier + 1, end = first ? carrier + 1 : carrier;
        // A bend end loses BendTrim of usable length, while a node end keeps its full extent.
        // Example: a carrier from a bend at 0 to a bend at 100 gives s = BendTrim and t = 100 -
        // BendTrim.
        Dyadic s = Bend(inb) ? X.Add(lo, BendTrim) : lo;
        Dyadic t = Bend(end) ? X.Sub(hi, BendTrim) : hi;
        bool atEnd = carrier + 1 == last;
        Dyadic length = X.Sub(t1, s1);
        Dyadic eligible = X.Sub(t, s);
        // On the final segment the terminal zone is also deducted from the available length. The
        // interval test below still uses s..t, and the zone itself is checked separately.
        if (atEnd)
        {
            eligible = X.Sub(eligible, TerminalLength);
        }
        if (eligible < length)
        {
            Bad(ValidationRule.CarrierTooShort, "label " + id + " is " + X.S(length)
                + " along its carrier, route segment " + carrier + ", which holds " + X.S(eligible)
                + " after its clearances" + (atEnd ? " and the 14 pt terminal zone" : ""), id);
        }
        // The label must lie inside s..t. This is reported apart from the length test, so a label
        // can fail either test or both.
        if (s1 < s || t1 > t)
        {
            Bad(ValidationRule.LabelInterval, "label " + id + " spans [" + X.S(s1) + ", " + X.S(t1)
                + "] along its carrier; the eligible interval is [" + X.S(s) + ", " + X.S(t) + "]", id);
        }
        // The terminal zone before the target.
        if (atEnd)
        {
            P b2 = pts[last];
            var (dx, dy) = Direction(a, b);
            int dir = hw ? dx : dy;
            Dyadic coord = hw ? b2.X : b2.Y;
            // Distance from the label's near end to the target along the direction of travel. For
            // a segment running toward greater coordinates it is the target coordinate minus t1,
            // otherwise s1 minus the target coordinate. Example: a rightward segment ending at x =
            // 100 with the label at 60..80 gives 20.
            Dyadic last2 = dir > 0 ? X.Sub(coord, t1) : X.Sub(s1, coord);
            if (last2 < TerminalLength)
            {
                Bad(ValidationRule.TerminalZone, "label " + id + " is " + X.S(last2)
                    + " from the target along its terminal segment; the protected terminal zone needs d >= 14", id);
            }
        }

        // No other route's ink may run along the label's carrier span on the same track.
        Dyadic s3 = X.Max(lo, s1), t3 = X.Min(hi, t1);
        foreach (var (oid, other) in _routes)
        {
            if (string.Equals(oid, id, System.StringComparison.Ordinal) || !other.Usable)
            {
                continue;
            }
            bool own = _treeOf is not null && OneLabelOf(id, oid);
            for (int j = 0; j + 1 < other.Points.Length; j++)
            {
                _meter.Charge(1);
                P o1 = other.Points[j];
                P o2 = other.Points[j + 1];
                // Only segments of the same orientation can run along the track; crossing segments
                // are left to other checks.
                if (Horizontal(o1, o2) != hw)
                {
                    continue;
                }
                var (olo, ohi, otrack) = Span(o1, o2);
                // Segment 0 of a route joined by OneLabelOf under tree handling may share the
                // track.
                if (!own || j != 0)
                {
                    if (otrack == track && X.Max(olo, s3) < X.Min(ohi, t3))
                    {
                        Bad(ValidationRule.CarrierOwnership, "label " + id + " carrier ink on track " + X.S(track)
                            + " is shared with route " + oid + " segment " + j, id, oid);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Yields the routes whose Usable flag is set; the checks below go through it.
    /// </summary>
    private IEnumerable<(string Id, RouteInfo R)> Usable()
    {
        foreach (var (id, rt) in _routes)
        {
            if (rt.Usable)
            {
                yield return (id, rt);
            }
        }
    }

    /// <summary>The ink a route draws at one of its ends: a stub along its end segment, plus the arrowhead at an entry.</summary>
    private static P[][] ContactInk(P[] pts, bool entry)
    {
        // The stub runs from the end point inward toward its neighbour, for ContactReach or the
        // whole segment if that is shorter. It is uncapped, so it goes no further than the end
        // point or the reach. Exits contribute only the stub; entries add the arrowhead from
        // Arrow, which uses the route's last point.
        P endPoint = entry ? pts[pts.Length - 1] : pts[0];
        P next = entry ? pts[pts.Length - 2] : pts[1];
        var (dx, dy) = Direction(endPoint, next);
        Dyadic reach = X.Min(Length(endPoint, next), ContactReach);
        P tip = new P(X.Add(endPoint.X, X.Mul(X.Of(dx), reach)), X.Add(endPoint.Y, X.Mul(X.Of(dy), reach)));
        P[] stub = InkRect(endPoint, tip, false, false).Poly();
        if (!entry)
        {
            return [stub];
        }
        return [stub, Arrow(pts)];
    }

    /// <summary>
    /// Groups route ends by node, then checks each pair of ends at the same node. Ends on the same
    /// place must be allowed by SharedAnchor, and ends on different places must keep their contact
    /// ink RouteClearance apart. A route whose source and target are the same node adds two ends to
    /// that node's list. The work is quadratic in the ends per node and is charged per pair.
    /// </summary>
    private void Places()
    {
        var ends = InputSized.Map<GrowthList<(string, bool, PlaceName, P[])>>(_meter, _nodes.Count, "Run.places");
        foreach (var (id, rt) in Usable())
        {
            _meter.Charge(2);
            // Each route yields its source as an exit (false) and its target as an entry (true).
            foreach (var (node, entry, place) in new (string, bool, PlaceName)[]
                     {
                         (rt.Request.From.Value, false, rt.From),
                         (rt.Request.To.Value, true, rt.To)
                     })
            {
                if (!ends.TryGetValue(node, out var list))
                {
                    InputSized.Put(ends, node, list = new GrowthList<(string, bool, PlaceName, P[])>(_meter, "Run.places.ends"));
                }
                list.Add((id, entry, place, rt.Points));
            }
        }
        foreach (var (node, list) in ends)
        {
            for (int q = 0; q < list.Count; q++)
            {
                for (int r = q + 1; r < list.Count; r++)
                {
                    _meter.Charge(1);
                    var (idA, entryA, placeA, ptsA) = list[q];
                    var (idB, entryB, placeB, ptsB) = list[r];
                    // SharedAnchor can excuse two ends on the same place; any other shared place
                    // is reported.
                    if (placeA == placeB && SharedAnchor(idA, idB, node, placeA))
                    {
                        continue;
                    }
                    if (placeA == placeB)
                    {
                        // Under tree handling, two arrowheads on one place get a TreeArrowhead
                        // report in addition to PlaceExclusive.
                        if (_treeOf is not null && entryA && entryB)
                        {
                            Bad(ValidationRule.TreeArrowhead, "two arrowheads at the " + placeA + " place of " + node
                                + ", " + idA + " and " + idB + ", outside a valid join", node, idA, idB);
                        }
                        string what = entryA != entryB ? "an exit and an entry" : entryA ? "two entries" : "two exits";
                        Bad(ValidationRule.PlaceExclusive, what + " share the " + placeA + " place of " + node + ": "
                            + idA + " and " + idB + "; the first domain has no merges", node, idA, idB);
                    }
                    else
                    {
                        // Every pairing of stub and arrowhead polygons is tested. &= keeps
                        // evaluating after the first failure, but only one report is made per pair
                        // of ends.
                        bool clear = true;
                        foreach (P[] inkA in ContactInk(ptsA, entryA))
                        {
                            foreach (P[] inkB in ContactInk(ptsB, entryB))
                            {
                                clear &= Geo.AtLeast(inkA, inkB, RouteClearance);
                            }
                        }
                        if (!clear)
                        {
                            Bad(ValidationRule.NeighbouringPlaces, "the contact ink at the " + placeA + " place (" + idA
                                + ") and the " + placeB + " place (" + idB + ") of " + node
                                + " is closer than 8, arrowheads included", node, idA, idB);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks that a usable route meets its own source and target only at its contact. End-segment
    /// ink and the arrowhead are tested against the outline contact where RealOutlineContact holds,
    /// otherwise against the node interior. Then every segment's centreline is tested, and the
    /// capped ink of inner segments must stay outside both endpoints.
    /// </summary>
    private void OwnEndpoints()
    {
        foreach (var (id, rt) in Usable())
        {
            P[] pts = rt.Points;
            int last = pts.Length - 1;
            NodeInfo source = _nodes[rt.Request.From.Value];
            NodeInfo target = _nodes[rt.Request.To.Value];
            P[] arrow = Arrow(pts);
            _meter.Charge(3);
            bool sourceContact = RealOutlineContact(source, rt.From);
            bool targetContact = RealOutlineContact(target, rt.To);
            // The node end of each end segment is left uncapped, so the stroke stops at the
            // contact. The other end is capped only when it is a bend, which needs more than one
            // segment.
            P[] firstInk = InkRect(pts[0], pts[1], false, last > 1).Poly();
            P[] lastInk = InkRect(pts[pts.Length - 2], pts[pts.Length - 1], last > 1, false).Poly();
            if (sourceContact ? OutlineContactMeets(source, rt.From, firstInk) : Geo.InteriorsMeet(firstInk, source.Outline))
            {
                Bad(ValidationRule.OwnEndpointContact, "route " + id + " first segment ink lies inside its source "
                    + source.Drawn.Id + " beyond the contact", id, source.Drawn.Id);
            }
            if (targetContact ? OutlineContactMeets(target, rt.To, lastInk) : Geo.InteriorsMeet(lastInk, target.Outline))
            {
                Bad(ValidationRule.OwnEndpointContact, "route " + id + " last segment ink lies inside its target "
                    + target.Drawn.Id + " beyond the contact", id, target.Drawn.Id);
            }
            if (targetContact ? OutlineContactMeets(target, rt.To, arrow) : Geo.InteriorsMeet(arrow, target.Outline))
            {
                Bad(ValidationRule.OwnEndpointContact, "route " + id + " arrowhead lies inside its target "
                    + target.Drawn.Id, id, target.Drawn.Id);
            }
            for (int n = 0; n < last; n++)
            {
                _meter.Charge(1);
                // The source contact applies only to segment 0 and the target contact only to the
                // final segment. On a single-segment route that one segment is the end segment for
                // both.
                foreach (var (node, endSegment, contact, place) in new (NodeInfo, bool, bool, PlaceName)[]
                         {
                             (source, n == 0, sourceContact && n == 0, rt.From),
                             (target, n == last - 1, targetContact && n == last - 1, rt.To)
                         })
                {
                    if (contact ? OutlineContactMeets(node, place, Segment(pts, n)) : Geo.InteriorsMeet(Segment(pts, n), node.Outline))
                    {
                        Bad(ValidationRule.OwnEndpointInk, "route " + id + " segment " + n
                            + " centreline enters its own endpoint " + node.Drawn.Id, id, node.Drawn.Id);
                    }
                    else if (!endSegment)
                    {
                        Box ink = InkRect(pts[n], pts[n + 1], true, true);
                        if (Geo.InteriorsMeet(ink.Poly(), node.Outline))
                        {
                            Bad(ValidationRule.OwnEndpointInk, "route " + id + " segment " + n + " ink " + ink
                                + " overlaps its own endpoint " + node.Drawn.Id + " away from the contact", id, node.Drawn.Id);
                        }
                    }
                }
            }
            // The arrowhead is tested against the source only when source and target are different
            // node objects, so a route looping back to one node is not reported here.
            if (!ReferenceEquals(source, target) && Geo.InteriorsMeet(arrow, source.Outline))
            {
                Bad(ValidationRule.OwnEndpointInk, "route " + id + " arrowhead overlaps its own source "
                    + source.Drawn.Id, id, source.Drawn.Id);
            }
        }
    }

    /// <summary>
    /// Checks each usable route's segment ink and arrowhead against every node other than its own
    /// source and target, and against each lane header band, keeping RouteClearance.
    /// </summary>
    private void RouteToShapes()
    {
        (string, Box)[] bands = InputSized.Array<(string, Box)>(_meter, _lanes.Count, "Run.shapes.bands");
        // Bands are gathered once into an array sized for the lane count, so the HeaderBands
        // iterator is not re-run for every route.
        int bandCount = 0;
        foreach (var band in HeaderBands())
        {
            _meter.Charge(1);
            bands[bandCount++] = band;
        }
        foreach (var (id, rt) in Usable())
        {
            int last = rt.Points.Length - 1;
            // Slots 0..last-1 hold segment ink by start index and slot last holds the arrowhead,
            // so one array covers the route's whole ink.
            P[][] inks = InputSized.Array<P[]>(_meter, last + 1, "Run.shapes.inks");
            foreach (var (i, ink) in SegmentInk(rt.Points))
            {
                _meter.Charge(1);
                inks[i] = ink;
            }
            inks[last] = Arrow(rt.Points);
            foreach (var (nid, n) in _nodes)
            {
                if (R7)
                {
                    break;
                }
                // A route's own endpoints are excluded by id; their contact is checked in
                // OwnEndpoints.
                if (!string.Equals(nid, rt.Request.From.Value, StringComparison.Ordinal)
                    && !string.Equals(nid, rt.Request.To.Value, StringComparison.Ordinal))
                {
                    _meter.Charge(inks.Length);
                    if (!AllAtLeast(inks, n.Outline, RouteClearance))
                    {
                        Bad(ValidationRule.RouteClearance, "route " + id + " ink or arrowhead is closer than 8 to node " + nid, id, nid);
                    }
                }
            }
            for (int s = 0; s < bandCount; s++)
            {
                var (lane, band) = bands[s];
                _meter.Charge(inks.Length);
                if (!AllAtLeast(inks, band.Poly(), RouteClearance))
                {
                    Bad(ValidationRule.RouteClearance, "route " + id
                        + " ink or arrowhead is closer than 8 to the header band of lane " + lane, id, lane);
                }
            }
        }
    }

    /// <summary>
    /// Returns false at the first polygon closer than the clearance, polling the meter once per
    /// polygon checked.
    /// </summary>
    private bool AllAtLeast(P[][] polys, P[] other, Dyadic clearance)
    {
        foreach (P[] poly in polys)
        {
            _meter.Poll();
            if (!Geo.AtLeast(poly, other, clearance))
            {
                return false;
            }
        }
        return true;
    }
}
