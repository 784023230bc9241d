/*
 * Checks a finished layout against the role records its decisions carry, and also holds a
 * corridor-clearance check for return segments and the capability text for each validation
 * capability. RoleRules is the entry point: under the laned-roles/2 rule it first runs the
 * complete-record pass, and then checks every role record for the rule it names, duplicates, and
 * how each forward branch leaves the decision. The complete pass builds the family decisions and
 * their sinks from the request's structure alone. It then reads each forward route's side from its
 * drawn end point and compares the record's entry, branch and sideways lists with that geometry.
 * Every loop charges the shared meter, and every failure goes through Bad, so a run collects all
 * findings and does not stop at the first.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    /// <summary>
    /// Reports a return segment whose perpendicular distance <paramref name="c"/> from
    /// <paramref name="obj"/>'s box leaves less clearance than
    /// <paramref name="need"/> — D plus half a stroke.
    ///
    /// <para>Only a segment overlapping the object's extent along the flow counts.</para>
    /// </summary>

    private void CorridorBeside(
        string id,
        int k,
        string obj,
        Box b,
        bool vertical,
        Dyadic lo,
        Dyadic hi,
        Dyadic c,
        Dyadic need
    )
    {
        // One unit per call, whether or not the segment is later skipped.
        _meter.Charge(1);
        // Start and end bound the box along the flow: Y for a vertical flow, X otherwise.
        var start = vertical ? b.Y1 : b.X1;
        var end = vertical ? b.Y2 : b.X2;
        // The segment's flow range [lo, hi] must overlap the box; touching at an endpoint still
        // counts.
        if (end < lo || start > hi)
            return;
        // Low and high bound the box across the flow, the axis that c is measured on.
        var low = vertical ? b.X1 : b.Y1;
        var high = vertical ? b.X2 : b.Y2;
        // Clearance is the distance from c to the nearer cross-flow edge. For example, with box
        // edges 10 and 20 and c = 25, the values are 10 − 25 = −15 and 25 − 20 = 5, so the
        // clearance is 5. When c lies inside the box, both values are negative.
        var clearance = X.Max(X.Sub(low, c), X.Sub(c, high));
        // The comparison is strict, so a clearance exactly equal to need passes.
        if (clearance < need)
            Bad(
                ValidationRule.ReturnCorridorBlocked,
                $"natural return {id} segment {k} runs {X.S(clearance)} beside {obj}; "
                    + $"a corridor keeps D plus half a stroke, {X.S(need)}",
                id,
                obj
            );
    }

    /// <summary>
    /// Maps a capability to the suffix appended to a report line. Each named case begins with the
    /// natural-returns/1 capability, and any other value yields an empty string.
    /// </summary>
    internal static string CapabilityText(ValidationCapability c) =>
        c switch
        {
            ValidationCapability.NaturalReturns => "; capability natural-returns/1",
            ValidationCapability.LinkCompactLanes =>
                "; capability natural-returns/1; profile link-compact-lanes/1 "
                    + "(straight forward decision branches, cross-lane decision labels "
                    + "and return ink inside their lanes)",
            ValidationCapability.LinkCompactLanes2 =>
                "; capability natural-returns/1; profile link-compact-lanes/2 "
                    + "(straight forward decision branches, cross-lane decision labels "
                    + "and return ink inside their lanes)",
            ValidationCapability.LinkCompactLanes3 =>
                "; capability natural-returns/1; profile link-compact-lanes/3 "
                    + "(straight forward decision branches, cross-lane decision labels "
                    + "and return ink inside their lanes; shared-ink/1 comb trees "
                    + "rebuilt from the routes, crossings by ink component, semantic "
                    + "directed connectivity)",
            ValidationCapability.LinkCompactLanes4 =>
                "; capability natural-returns/1; profile link-compact-lanes/4 "
                    + "(the rules of link-compact-lanes/3 under the fourth profile's "
                    + "version; return-routes/1 corridors at D plus half a stroke "
                    + "and the UnderBack lane rule)",
            ValidationCapability.LinkCompactLanes4Structural =>
                "; capability natural-returns/1; profile link-compact-lanes/4+structural/1 "
                    + "(every rule of link-compact-lanes/4 under the structural "
                    + "checker's version, on every node and route; a structural record requests its rule set and grants nothing by its presence, "
                    + "and its absence waives no rule; multiway-split/1 trees and "
                    + "multiway-partition/1 partitions, rebuilt from the routes; approach track family multiway-tracks/1)",
            _ => "",
        };

    /// <summary>
    /// Checks each decision's role record against the request and the drawn
    /// routes: the rule it names, its sideways branches straight across the
    /// flow in the decision's lane, and every other forward branch on the flow
    /// side or on the side facing its target's lane.
    /// </summary>

    private void RoleRules(FinalDrawing d)
    {
        // d2 holds only when a placement record exists and its rule matches LanedRolesTwoRule
        // ordinally.
        var d2 = d.Placement is { } p && string.Equals(p.Rule, LanedRolesTwoRule, StringComparison.Ordinal);
        // This runs before the empty check below, so under laned-roles/2 a family decision with no
        // record at all is still reported.
        if (d2)
            CompleteRoleRules(d);
        if (d.RoleChoices.IsEmpty)
            return;
        // Records the decision ids seen so far, so that a second record for the same decision can
        // be caught.
        var seen = InputSized.Set(_meter, d.RoleChoices.Length, "Run.roles.decisions");
        foreach (var rc in d.RoleChoices)
        {
            _meter.Charge(1);
            var laned = _request!.Lanes.Count > 0 && d.Placement is not null;
            // The expected rule is LanedRolesTwoRule for a laned request under d2, LanedRolesRule
            // for any other laned request with a placement, and DecisionRolesRule otherwise,
            // including a request with no lanes.
            var rule = laned ? d2 ? LanedRolesTwoRule : LanedRolesRule : DecisionRolesRule;
            if (!string.Equals(rc.Rule, rule, StringComparison.Ordinal))
                Bad(
                    ValidationRule.InLaneSidewaysOutsideFamily,
                    $"a role record names the rule {rc.Rule}, not {rule}",
                    rc.Decision
                );
            // Complete entry and branch lists are accepted only under d2; under any other rule
            // their presence is itself a finding.
            if (!d2 && rc.Complete)
                Bad(
                    ValidationRule.InLaneSidewaysOutsideFamily,
                    $"the role record of {rc.Decision} carries complete entry and "
                        + $"branch lists under {rc.Rule}; only {LanedRolesTwoRule} records carry them, and an older "
                        + "record keeps its reading",
                    rc.Decision
                );
            // A duplicate is reported but not skipped, so its geometry is checked a second time
            // below.
            if (!InputSized.Add(seen, rc.Decision))
                Bad(
                    ValidationRule.InLaneSidewaysOutsideFamily,
                    $"decision {rc.Decision} has two role records",
                    rc.Decision
                );
            // A record whose decision is missing from the request, or whose node kind fails this
            // comparison, is reported and gets no geometry checks.
            if (
                !_reqNodes!.TryGetValue(rc.Decision, out var node)
                || !string.Equals(node.Kind, "2", StringComparison.Ordinal)
            )
            {
                Bad(
                    ValidationRule.InLaneSidewaysOutsideFamily,
                    $"the role record names {rc.Decision}, which is not a decision of the request",
                    rc.Decision
                );
                continue;
            }
            // 2-4a: decision-roles/1 is lane-free; a laned request must say which
            // rule it reads its branches by.
            if (_request.Lanes.Count > 0 && d.Placement is null)
                Bad(
                    ValidationRule.InLaneSidewaysOutsideFamily,
                    $"the role record of {rc.Decision} is in a laned request without a "
                        + $"{LanedRolesRule} placement record; {DecisionRolesRule} is lane-free",
                    rc.Decision
                );
            // What the geometry must show: which branches leave sideways, by
            // what rule, and every other forward branch across the flow side.
            var sideways = rc.Sideways;
            // Only edges that leave this decision, are not natural returns and have a usable route
            // are examined.
            foreach (var e in _request.Edges.Values)
            {
                _meter.Read();
                var e2 = e.Id.Value;
                if (!string.Equals(e.From.Value, rc.Decision, StringComparison.Ordinal))
                    continue;
                if (_natural is not null && _natural.Contains(e2))
                    continue;
                if (!_routes!.TryGetValue(e2, out var rt) || !rt.Usable)
                    continue;
                var isSide = sideways.Contains(e2);
                // sep is the planning-frame side of the place the route starts from.
                var sep = PlanPlace(rc.Decision, rt.From);
                if (!isSide)
                {
                    // These branches are exempt from the side rule: in a laned request, a route
                    // arriving at a sink or running around; under d2, every non-sideways branch,
                    // because CompleteRecord checks those branches instead.
                    var pass = (laned && (SinkArrivalRoute(e2) || AroundRoute(e2))) || d2;
                    if (!pass)
                    {
                        // For a target in another lane, the expected side faces that lane. A
                        // target lane at position 3 from a decision at position 1 expects Right,
                        // and one at position 0 expects Left. Otherwise the flow side, Bottom, is
                        // expected.
                        var facingLane = laned && !SameLane(rc.Decision, e.To.Value);
                        var expect =
                            facingLane
                                ? LanePositions()[LaneText(e.To.Value)]
                                        > LanePositions()[LaneText(rc.Decision)]
                                    ? Side.Right
                                    : Side.Left
                                : Side.Bottom;
                        if (sep != expect)
                            Bad(
                                ValidationRule.InLaneSidewaysOutsideFamily,
                                $"branch {e2} of {rc.Decision} leaves its {rt.From} place; "
                                    + $"outside the record's sideways branches it takes "
                                    + (
                                        facingLane
                                            ? "the side facing its target's lane"
                                            : "the flow side"
                                    ),
                                e2
                            );
                    }
                    // Non-sideways branches end here and skip the sideways checks below.
                    continue;
                }
                if (laned)
                {
                    // In a laned request, a sideways branch must stay in the decision's lane.
                    if (!SameLane(rc.Decision, e.To.Value))
                    {
                        Bad(
                            ValidationRule.InLaneSidewaysOutsideFamily,
                            $"sideways branch {e2} of {rc.Decision} goes to {e.To.Value} in another lane",
                            e2
                        );
                    }
                    else if (
                        _nodes!.TryGetValue(rc.Decision, out var src)
                        && _nodes.TryGetValue(e.To.Value, out var tgt)
                    )
                    {
                        // The first pair of each box bounds the gap between the two nodes, and the
                        // second pair bounds the decision's row.
                        var (x1, y1, u1, v1) = CrossFlow(src.Box);
                        var (x2, y2, _, _) = CrossFlow(tgt.Box);
                        // The gap is the open interval between the boxes on the first axis. A
                        // source at [0, 10] with a target at [30, 40] gives (10, 30), and the
                        // reversed order gives (y2, x1).
                        var (gapLo, gapHi) = y1 <= x2 ? (y1, x2) : (y2, x1);
                        foreach (var (id, other) in _nodes)
                        {
                            _meter.Charge(1);
                            if (
                                !string.Equals(id, rc.Decision, StringComparison.Ordinal)
                                && !string.Equals(id, e.To.Value, StringComparison.Ordinal)
                                && SameLane(id, rc.Decision)
                            )
                            {
                                var (ox1, oy1, ou1, ov1) = CrossFlow(other.Box);
                                // All comparisons are strict, so a node that only touches the gap
                                // or the row edges is not reported.
                                if (oy1 > gapLo && ox1 < gapHi && ov1 > u1 && ou1 < v1)
                                    Bad(
                                        ValidationRule.SubColumnOutsideFamily,
                                        $"node {id} lies between {rc.Decision} and its sideways "
                                            + $"target {e.To.Value} on their row",
                                        e2,
                                        id
                                    );
                            }
                        }
                    }
                }
                // A sideways branch must leave from a cross side, Right or Left.
                if (sep is not (Side.Right or Side.Left))
                    Bad(
                        ValidationRule.InLaneSidewaysOutsideFamily,
                        $"sideways branch {e2} of {rc.Decision} leaves its {rt.From} place, not a cross side",
                        e2
                    );
                // The entry must face the exit: Left pairs with Right, and any other exit side
                // expects Left.
                var facing = sep == Side.Left ? Side.Right : Side.Left;
                if (PlanPlace(e.To.Value, rt.To) != facing)
                    Bad(
                        ValidationRule.InLaneSidewaysOutsideFamily,
                        $"sideways branch {e2} enters the {rt.To} place of {e.To.Value}, not the side facing {rc.Decision}",
                        e2
                    );
                // The branch must be exactly two points lying along the cross axis. A bent or
                // three-point route fails here, and its label is then not checked.
                if (rt.Points.Length != 2 || !AlongCross(rt.Points[0], rt.Points[1], out _))
                    Bad(
                        ValidationRule.InLaneSidewaysOutsideFamily,
                        $"sideways branch {e2} of {rc.Decision} is not one straight segment across the flow on the decision's row",
                        e2
                    );
                else if (_labels!.TryGetValue(e2, out var label) && _departure is { } gap)
                {
                    // The label's offset is measured from the route's first point to the label
                    // edge nearest that point.
                    var box = LabelBox(label);
                    var (near, _, _) = Span(rt.Points[0], rt.Points[1]);
                    var at = VerticalFlow ? rt.Points[0].X : rt.Points[0].Y;
                    var (lo, hi) = VerticalFlow ? (box.X1, box.X2) : (box.Y1, box.Y2);
                    // When the first point is the span's near value, the distance is lo − at.
                    // Otherwise it is at − hi. For example, with at = 10 and lo = 14 the start is
                    // 4, and it must equal the departure gap exactly.
                    var start = at == near ? X.Sub(lo, at) : X.Sub(at, hi);
                    if (start != gap)
                        Bad(
                            ValidationRule.InLaneSidewaysOutsideFamily,
                            $"the label of sideways branch {e2} starts {X.S(start)} from {rc.Decision}; "
                                + $"in-lane-sideways/1 places its near edge exactly {X.S(gap)} from the decision",
                            e2
                        );
                }
            }

            // This catches listed ids that the edge loop never reached: unknown edges, edges from
            // another node, and natural returns.
            foreach (var s in sideways)
            {
                _meter.Charge(1);
                if (
                    !_reqEdges!.TryGetValue(s, out var eg)
                    || !string.Equals(eg.From.Value, rc.Decision, StringComparison.Ordinal)
                    || (_natural is not null && _natural.Contains(s))
                )
                    Bad(
                        ValidationRule.InLaneSidewaysOutsideFamily,
                        $"the role record of {rc.Decision} lists {s}, which is not one of its forward branches",
                        rc.Decision,
                        s
                    );
            }
        }
    }

    /// <summary>
    /// The complete role rule of laned-roles/2: every family decision the
    /// request's structure makes carries exactly one complete record, and each
    /// such record is checked against the geometry.
    /// </summary>

    private void CompleteRoleRules(FinalDrawing d)
    {
        const ValidationRule v = ValidationRule.LanedRoleRecordOutsideFamily;
        // Participants and sinks depend only on the request's structure and licences, not on which
        // records exist.
        var participants = RoleParticipants(d);
        var sinks = RoleSinks(participants);

        var proven = InputSized.Set(_meter, d.RoleChoices.Length, "Run.rolesTwo.recorded");
        foreach (var rc in d.RoleChoices)
        {
            _meter.Charge(1);
            // The else-if chain sends only the first record of a participant, and only a complete
            // one, to CompleteRecord. Every recorded id enters proven, including ids that are
            // rejected.
            if (!InputSized.Add(proven, rc.Decision))
                Bad(
                    v,
                    $"decision {rc.Decision} has two role records",
                    rc.Decision
                );
            else if (!participants.Contains(rc.Decision))
                Bad(
                    v,
                    $"the role record names {rc.Decision}, which the request's structure "
                    + $"does not make a family decision of {LanedRolesTwoRule}",
                    rc.Decision
                );
            else if (!rc.Complete)
                Bad(
                    v,
                    $"the role record of {rc.Decision} declares no complete entry and "
                    + $"branch lists under {LanedRolesTwoRule}",
                    rc.Decision
                );
            else
                CompleteRecord(rc, sinks);
        }

        foreach (var nid in participants)
        {
            _meter.Charge(1);
            // Only a participant with no record at all is reported here; an incomplete record was
            // already reported above.
            if (!proven.Contains(nid))
                Bad(
                    v,
                    $"family decision {nid} of {LanedRolesTwoRule} has no complete "
                    + "role record",
                    nid
                );
        }
    }

    /// <summary>
    /// The family decisions of laned-roles/2, from the request's structure: a
    /// decision no return touches, with one or two forward branches to distinct
    /// targets, at most one forward entry, no branch under a space-overflow
    /// licence, and no tee merge.
    /// </summary>

    private HashSet<string> RoleParticipants(FinalDrawing d)
    {
        // spill collects every edge id named by a SpaceOverflow licence; a decision with such a
        // branch is excluded below.
        var spill = InputSized.Set(_meter, _reqEdges!.Count, "Run.rolesTwo.space");
        foreach (var l in d.Licences)
        {
            _meter.Charge(1);
            if (string.Equals(l.Kind, "SpaceOverflow", StringComparison.Ordinal))
                foreach (var sib in l.Branches)
                {
                    _meter.Charge(1);
                    InputSized.Add(spill, sib);
                }
        }

        var participants = InputSized.Set(_meter, _reqNodes!.Count, "Run.rolesTwo.participants");
        foreach (var nid in _reqNodes.Keys)
        {
            _meter.Charge(1);
            // Non-decisions and decisions touched by a return never join the family.
            if (!IsDecision(nid) || ReturnTouches(nid))
                continue;
            var forward = 0;
            var incomingForward = 0;
            string? target = null;
            var distinct = true;
            var converged = false;
            foreach (var e in _reqEdges.Values)
            {
                _meter.Charge(1);
                // Only forward edges count, both out of nid and into it.
                if (!Forward(e.Id.Value))
                    continue;
                if (string.Equals(e.From.Value, nid, StringComparison.Ordinal))
                {
                    forward++;
                    converged |= spill.Contains(e.Id.Value);
                    // distinct turns false when a later branch goes to the first branch's target.
                    // Since more than two branches are excluded below, this comparison covers
                    // every pair that is kept.
                    if (target is null)
                        target = e.To.Value;
                    else if (string.Equals(target, e.To.Value, StringComparison.Ordinal))
                        distinct = false;
                }
                if (string.Equals(e.To.Value, nid, StringComparison.Ordinal))
                    incomingForward++;
            }
            // This keeps decisions with one or two forward branches to distinct targets, at most
            // one forward entry, and no licensed branch.
            if (forward > 2 || forward == 0 || incomingForward > 1 || !distinct || converged)
                continue;
            // The tee-merge test runs last, after the cheaper structural filters.
            if (TeeMergeOf(nid))
                continue;
            InputSized.Add(participants, nid);
        }
        return participants;
    }

    /// <summary>
    /// The sinks of the family: nodes with no exit that no return touches,
    /// entered forward by a family decision and by no other decision.
    /// </summary>

    private HashSet<string> RoleSinks(HashSet<string> participants)
    {
        var sinks = InputSized.Set(_meter, _reqNodes!.Count, "Run.rolesTwo.sinks");
        foreach (var nid in _reqNodes.Keys)
        {
            _meter.Charge(1);
            // A sink has no exit and is not touched by any return.
            if (HasExit(nid) || ReturnTouches(nid))
                continue;
            var surrendered = false;
            var foldingIn = false;
            foreach (var e in _reqEdges!.Values)
            {
                _meter.Charge(1);
                if (
                    !Forward(e.Id.Value)
                    || !string.Equals(e.To.Value, nid, StringComparison.Ordinal)
                )
                    continue;
                // Only forward entries matter. An entry from a participant marks the node, and an
                // entry from any other decision rules it out; entries from non-decisions are
                // ignored. A node entered by participant D1 and by a task is a sink, but one also
                // entered by a non-participant decision is not.
                if (participants.Contains(e.From.Value))
                    surrendered = true;
                else if (IsDecision(e.From.Value))
                    foldingIn = true;
            }
            if (surrendered && !foldingIn)
                InputSized.Add(sinks, nid);
        }
        return sinks;
    }

    /// <summary>
    /// Whether a decision has exactly two forward branches in its own lane, to
    /// distinct targets, that form a tee merge.
    /// </summary>

    private bool TeeMergeOf(string d)
    {
        RequestEdge? a = null;
        RequestEdge? b = null;
        var arms = 0;
        foreach (var e in _reqEdges!.Values)
        {
            _meter.Charge(1);
            if (
                Forward(e.Id.Value)
                && string.Equals(e.From.Value, d, StringComparison.Ordinal)
                && SameLane(d, e.To.Value)
            )
            {
                // Only forward, same-lane branches count. With three or more, b holds the last
                // one, and the arm count below rejects the decision anyway.
                arms++;
                if (a is null)
                    a = e;
                else
                    b = e;
            }
        }
        // The short-circuit means a and b are set whenever they are dereferenced: arms == 2
        // implies both were assigned.
        return arms == 2
            && !string.Equals(a!.To.Value, b!.To.Value, StringComparison.Ordinal)
            && TeeMergeOf(d, a, b);
    }

    /// <summary>
    /// The planning-frame side at which a route meets <paramref name="node"/> at its
    /// start or end, read from the side midpoint its drawn end holds, or why none is read.
    /// </summary>

    private (Side? Side, string Problem) GeometrySide(
        string node,
        RouteInfo r,
        bool start
    )
    {
        // A route needs at least two points to have an end segment to test.
        if (!_nodes!.TryGetValue(node, out var n) || r.Points.Length < 2)
            return (null, $"has no usable end at {node}");
        var at = start ? 0 : r.Points.Length - 1;
        // The drawn point is matched against the node's places, while the planning-frame points
        // end and next are used for the perpendicular test.
        var drawn = r.Drawn.Points[at];
        var end = r.Points[at];
        var next = r.Points[start ? 1 : r.Points.Length - 2];
        PlaceName? face = null;
        // Each place index is cast to PlaceName, so the order of n.Places follows that enum.
        for (var k = 0; k < n.Places.Length; k++)
        {
            _meter.Charge(1);
            if (Bits(n.Places[k].Item1, drawn.Item1) && Bits(n.Places[k].Item2, drawn.Item2))
            {
                // An end point matching two places is ambiguous and yields no side.
                if (face is not null)
                    return (
                        null,
                        $"ends at a point of {node} that two side midpoints share"
                    );
                face = (PlaceName)k;
            }
        }
        if (face is not { } ff)
            return (null, $"ends at no side midpoint of {node}");
        // The segment next to the end must leave outward from the matched side along one axis.
        // Left needs a smaller X at the same Y, and Top needs a smaller Y at the same X. Every
        // other face falls into the Bottom arm.
        var perp = ff switch
        {
            PlaceName.Left => next.X < end.X && next.Y == end.Y,
            PlaceName.Right => next.X > end.X && next.Y == end.Y,
            PlaceName.Top => next.Y < end.Y && next.X == end.X,
            _ => next.Y > end.Y && next.X == end.X,
        };
        // The checks run in order: the perpendicular test, then agreement with the place the route
        // names at that end, then a planning-frame side. On success the problem text is empty.
        return !perp
            ? (null, $"meets the {ff} midpoint of {node} without a perpendicular segment on that side")
            : ff != (start ? r.From : r.To)
            ? (null, $"ends at the {ff} midpoint of {node} and names its {(start ? r.From : r.To)} place")
            : PlanPlace(node, ff) is { } side
            ? (side, "")
            : (null, $"holds a place of {node} with no planning-frame side");
    }

    /// <summary>
    /// One complete record against its decision's geometry (laned-roles/2):
    /// each forward route's side is read from its end point, a side is shared
    /// only under a shared anchor, the entry and branch lists hold every forward
    /// arrow once, in edge order, on the side the geometry shows, and the
    /// sideways subset is exactly the same-lane branches on a cross side that do
    /// not arrive at a sink.
    /// </summary>

    private void CompleteRecord(
        DrawnRoleChoice rc,
        HashSet<string> sinks
    )
    {
        const ValidationRule v = ValidationRule.LanedRoleRecordOutsideFamily;
        var nid = rc.Decision;
        // ports maps each side name to the edge currently holding that side of the decision.
        var ports = InputSized.Map<string>(_meter, 4, "Run.rolesTwo.ports");
        var sides = InputSized.Map<Side>(_meter, _reqEdges!.Count, "Run.rolesTwo.sides");
        foreach (var e in _reqEdges.Values)
        {
            _meter.Charge(1);
            var id = e.Id.Value;
            // isEntry is true when the edge leaves nid, so its route's start point is read.
            // isBranch is true when the edge arrives at nid, so its end point is read.
            var isEntry = string.Equals(e.From.Value, nid, StringComparison.Ordinal);
            var isBranch = string.Equals(e.To.Value, nid, StringComparison.Ordinal);
            if (!Forward(id) || (!isEntry && !isBranch))
                continue;
            // Edges with unusable routes get no side, so the side comparisons below skip them.
            if (!_routes!.TryGetValue(id, out var r) || !r.Usable)
                continue;
            var (side, problem) = GeometrySide(nid, r, isEntry);
            if (side is not { } s)
            {
                Bad(v, $"the route of {id} {problem}; its side in the complete map of {nid} is not read from a side midpoint", id, nid);
                continue;
            }
            // The side is stored before the port conflict check, so even an edge reported as
            // conflicting keeps a side for the later checks.
            InputSized.Put(sides, id, s);
            if (ports.TryGetValue(s.ToString(), out var old))
            {
                // A second edge on the same side is allowed only when SharedAnchor accepts the
                // pair at that place.
                if (!SharedAnchor(old, id, nid, isEntry ? r.From : r.To))
                {
                    Bad(v, $"edges {old} and {id} both hold the {s} side of {nid} in its complete map; only a validated tree shares a port", nid, old, id);
                    continue;
                }
            }
            // After an accepted share, the port's holder becomes the newer edge.
            InputSized.Put(ports, s.ToString(), id);
        }

        // In the first pass the entries must arrive at nid, and in the second the branches must
        // leave it.
        foreach (var (ports2, isEntry) in new[] { (rc.Incoming, true), (rc.Branches, false) })
        {
            var word = isEntry ? "entry" : "branch";
            var listed = InputSized.Set(_meter, ports2.Length, "Run.rolesTwo.listed");
            string? last = null;
            foreach (var p in ports2)
            {
                _meter.Charge(1);
                if (
                    !_reqEdges!.TryGetValue(p.Edge, out var e)
                    || !Forward(p.Edge)
                    || (
                        isEntry
                            ? !string.Equals(e.To.Value, nid, StringComparison.Ordinal)
                            : !string.Equals(e.From.Value, nid, StringComparison.Ordinal)
                    )
                )
                    Bad(
                        v,
                        $"the complete map of {nid} lists {p.Edge} as a forward {word}, and it is none",
                        nid,
                        p.Edge
                    );
                else
                {
                    // A duplicate is reported, and the order and side checks still run on it.
                    if (!InputSized.Add(listed, p.Edge))
                        Bad(
                            v,
                            $"the complete map of {nid} lists {word} {p.Edge} twice",
                            nid,
                            p.Edge
                        );
                    // Entries must strictly increase in ordinal order, which is not numeric order:
                    // listing e10 after e9 is reported, because CompareOrdinal("e9", "e10") is
                    // positive.
                    if (last is not null && string.CompareOrdinal(last, p.Edge) >= 0)
                        Bad(
                            v,
                            $"the complete map of {nid} lists {word} {p.Edge} after {last}, not in edge order",
                            nid,
                            p.Edge
                        );
                    // last advances even after a reported entry, so each entry is compared only
                    // with the one just before it.
                    last = p.Edge;
                    // The side is compared by its name. Edges whose side could not be read are not
                    // compared here.
                    if (sides.TryGetValue(p.Edge, out var s) && !string.Equals(s.ToString(), p.Side, StringComparison.Ordinal))
                        Bad(
                            v,
                            $"the complete map of {nid} declares {word} {p.Edge} on its {p.Side}; the geometry shows its {s}",
                            nid,
                            p.Edge
                        );
                }
            }
            // Every forward edge in this direction must be listed, including edges whose route was
            // unusable.
            foreach (var e in _reqEdges.Values)
            {
                _meter.Charge(1);
                if (
                    Forward(e.Id.Value)
                    && (
                        isEntry
                            ? string.Equals(e.To.Value, nid, StringComparison.Ordinal)
                            : string.Equals(e.From.Value, nid, StringComparison.Ordinal)
                    )
                    && !listed.Contains(e.Id.Value)
                )
                    Bad(
                        v,
                        $"the complete map of {nid} omits its forward {word} {e.Id.Value}",
                        nid,
                        e.Id.Value
                    );
            }
        }

        // Duplicates in the sideways list collapse in this set and are not reported here.
        var runs = InputSized.Set(_meter, rc.Sideways.Length, "Run.rolesTwo.sideways");
        foreach (var s in rc.Sideways)
        {
            _meter.Charge(1);
            InputSized.Add(runs, s);
        }

        foreach (var e in _reqEdges.Values)
        {
            _meter.Charge(1);
            var id = e.Id.Value;
            // Only branches leaving nid whose side was read are judged.
            if (
                !Forward(id)
                || !string.Equals(e.From.Value, nid, StringComparison.Ordinal)
                || !sides.TryGetValue(id, out var s)
            )
                continue;
            // A branch must appear in the sideways subset exactly when it stays in the decision's
            // lane, leaves from a cross side and does not arrive at a sink.
            var stays =
                SameLane(nid, e.To.Value)
                && (s is Side.Right or Side.Left)
                && !SinkArrivalRoute(id);
            if (stays != runs.Contains(id))
                Bad(
                    v,
                    $"branch {id} of {nid}"
                        + (
                            stays
                                ? " runs sideways and is missing from"
                                : " is no sideways branch and is listed in"
                        )
                        + " the record's sideways subset",
                    nid,
                    id
                );
            // Every branch with a read side is also passed to BranchAuthority with that side and
            // the family's sinks, whatever the subset check found.
            BranchAuthority(nid, e, s, sinks);
        }
    }
}
