/*
 * Checks incoming groups declared in the drawn layout by rebuilding each one from its members'
 * routes, and reports each mismatch through Bad with a rule and the ids involved.
 * IncomingGroupRebuild checks the record against the request, its anchor and its members. It then
 * calls PartitionStatesGroup to compare the group with the target's partition record. When every
 * member is usable and there are at least two, it hands the group to SideRebuild or BankRebuild.
 * BankRebuild rebuilds a bank's bus, stem and junctions into a TreeInfo, and
 * IncomingOrderAndOwnership then checks the member order, comparing each rebuilt junction and
 * shared interval in turn through IncomingJunction and IncomingStretch. Most loop steps and sized
 * allocations are charged to the shared _meter.
 */
using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using XDyadic = Torsavan.Layout.Solver.Dyadic;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    /// <summary>
    /// The place of a node whose plan side is <paramref name="plan"/>, or
    /// <c>null</c> when no place of the node maps to it.
    /// </summary>
    private PlaceName? PhysicalOf(string node, Side plan)
    {
        // Tries the place numbers 0 to 3 in order and returns the first whose plan side matches,
        // so when two places map to one side the lower-numbered one wins. Each probe charges one
        // unit.
        for (var i = 0; i < 4; i++)
        {
            _meter.Charge(1L);
            if (PlanPlace(node, (PlaceName)i) == plan) return (PlaceName)i;
        }
        return null;
    }

    /// <summary>
    /// One incoming group, rebuilt from its drawn-tree record: its name,
    /// family, construction and members are checked against the request and
    /// the target's partition record, and a group whose members all have
    /// usable routes is handed to the rebuild of its construction.
    /// </summary>
    private TreeInfo? IncomingGroupRebuild(DrawnTree t, bool twice)
    {
        var treeId = t.TreeId;
        // The place text and the anchor node must both resolve first, because the side check, the
        // anchor pin and the route checks below all use them. If either fails, the check ends with
        // no TreeInfo.
        if (!PlaceF32.TryParse(t.Place, out var place) || !_nodes.TryGetValue(t.NodeId, out var tn))
        {
            Bad(ValidationRule.TreeRecord, "incoming group " + treeId + " names the anchor " + t.NodeId + " " + t.Place + ", which is not a place of a drawn node", [treeId!]);
            return null;
        }
        var targetNode = t.NodeId!;
        // The id must spell out the kind, target and place exactly; for target n3 and place text p
        // it is IncomingGroup:n3:p. A mismatch is reported, but the rebuild goes on.
        if (!string.Equals(treeId, "IncomingGroup:" + targetNode + ":" + t.Place, StringComparison.Ordinal))
            Bad(ValidationRule.TreeRecord, "incoming group " + treeId + " is not named by its kind, target and place, IncomingGroup:" + targetNode + ":" + t.Place, [treeId!]);
        if (!string.Equals(t.Family, IncomingFamily, StringComparison.Ordinal))
            Bad(ValidationRule.TreeRecord, "incoming group " + treeId + " names the family " + (t.Family ?? "(none)") + "; an IncomingGroup record is incoming-groups/2", [treeId!]);
        // The caller works out twice; here it only adds a report and does not stop the rebuild.
        if (twice)
            Bad(ValidationRule.TreeRecord, "incoming group " + treeId + " shares an edge or its anchor place with another declared tree", [treeId!]);

        if (t.Arrowheads != 1) Bad(ValidationRule.TreeRecord, "incoming group " + treeId + " records " + (t.Arrowheads?.ToString(CultureInfo.InvariantCulture) ?? "no") + " arrowhead(s); a group records 1", [treeId!]);
        // These checks only report; a group record must leave these fields empty, but a filled one
        // does not block the rebuild.
        if (t.Bundle is not null || t.SharedLabel is not null || !t.Targets.IsEmpty)
            Bad(ValidationRule.TreeRecord, "incoming group " + treeId + " carries a bundle rule, a shared label or fork targets, which a group never has", [treeId!]);

        var sideAligned = string.Equals(t.Construction, SideConstruction, StringComparison.Ordinal);
        // Only the bank and side-aligned constructions have a rebuild, so any other name, or none,
        // ends the check here.
        if (!sideAligned && !string.Equals(t.Construction, BankConstruction, StringComparison.Ordinal))
        {
            Bad(ValidationRule.TreeRecord, "incoming group " + treeId + " names the construction " + (t.Construction ?? "(none)") + "; a group record is a bank or side-aligned", [treeId!]);
            return null;
        }

        // forward holds the ids of the target's forward arrivals. It decides which listed ids
        // count as members at all, and which unlisted edges should have been listed.
        var forward = ForwardArrivals(targetNode, "Run.incoming.forward");
        if (_request.Lanes.Count > 0 && sideAligned)
            Bad(ValidationRule.IncomingGroupOutsideProjection, "incoming group " + treeId + " is side-aligned in a laned request; a laned request's projection is the bank of every arrival at the back site", [treeId!]);
        var targetSide = PlanPlace(targetNode, place);
        // A bank must anchor at the target's Top plan side, and a side-aligned group at Top or
        // Right; an unmapped place, whose side is null, fails either test.
        if (sideAligned ? targetSide is not (Side.Top or Side.Right) : targetSide != Side.Top)
            Bad(ValidationRule.IncomingGroupShape, "incoming group " + treeId + " is a " + t.Construction + " at " + t.Place + ", its target's " + (targetSide?.ToString() ?? "unmapped") + " place; a bank collects at the flow-start place and a side-aligned group at a side", [treeId!]);

        var members = t.Members.Length;
        // seenMember collects distinct member ids and is also the set passed to
        // PartitionStatesGroup and used to find unlisted arrivals. A duplicate id therefore counts
        // once there, while members still counts every entry.
        var seenMember = InputSized.Set(_meter, members, "Run.incoming.members");
        var unusable = false;
        foreach (var m in t.Members)
        {
            _meter.Charge(1L);
            // A duplicate or foreign member makes the group unusable, and continue skips its edge
            // and route checks for that id.
            if (!InputSized.Add(seenMember, m))
            {
                Bad(ValidationRule.IncomingGroupMembers, "incoming group " + treeId + " lists the member " + m + " twice", [treeId!, m]);
                unusable = true;
                continue;
            }
            if (!forward.Contains(m))
            {
                Bad(ValidationRule.IncomingGroupMembers, "incoming group " + treeId + " lists the member " + m + ", which is no forward arrival of " + targetNode + "; another target's ink is never this group's", [treeId!, m]);
                unusable = true;
                continue;
            }
            // Only ids found among the forward arrivals reach this lookup.
            var edge = _reqEdges[m];
            // An authored end side must equal the group's place text in an ordinal comparison. A
            // mismatch is reported but does not make the group unusable.
            if (edge.ToSide is { } ts && !string.Equals(ts, t.Place, StringComparison.Ordinal))
                Bad(ValidationRule.IncomingGroupOutsideProjection, "incoming group " + treeId + ": the member " + m + " authors its end at " + ts + " of " + targetNode + ", which is not the group's place " + t.Place, [treeId!, m]);
            if (edge.FromSide is { } fs)
            {
                // An authored start side is accepted when it parses and maps to a plan side of the
                // source that is Bottom. For a side-aligned group, Opposite(targetSide) is also
                // accepted; a group at Right, for example, accepts Bottom or Opposite(Right).
                if (!PlaceF32.TryParse(fs, out var fromPlace) || PlanPlace(edge.From.Value, fromPlace) is not { } fromSide
                    || (fromSide != Side.Bottom && !(sideAligned && fromSide == Opposite(targetSide))))
                    Bad(ValidationRule.IncomingGroupOutsideProjection, "incoming group " + treeId + ": the member " + m + " authors its start at " + fs + " of " + edge.From.Value + ", which is no source place of the group's construction (the flow-end place, or for a side-aligned group's collinear member the place facing the target)", [treeId!, m]);
            }
            // Among the checks after the forward test, only a missing or unusable route marks the
            // group unusable, because both rebuilds read each member's route points.
            if (!_routes.TryGetValue(m, out var route) || !route.Usable)
            {
                Bad(ValidationRule.TreeRecord, "incoming group " + treeId + " lists the member " + m + ", which has no usable route", [treeId!, m]);
                unusable = true;
            }
        }
        // This is the reverse check: a forward arrival left out of the group whose usable route
        // still ends at the group's place shares that place without being listed.
        foreach (var e in _request.Edges.Values)
        {
            _meter.Read();
            if (forward.Contains(e.Id.Value) && !seenMember.Contains(e.Id.Value)
                && _routes.TryGetValue(e.Id.Value, out var out_) && out_.Usable && out_.To == place)
                Bad(ValidationRule.IncomingGroupMembers, "incoming group " + treeId + " leaves " + e.Id.Value + " out of the group, and its route ends in the group's place " + t.Place, [treeId!, e.Id.Value]);
        }
        // A group with fewer than two members is reported here, yet PartitionStatesGroup still
        // runs, so a mismatch with the partition record is reported even for a group that is not
        // rebuilt.
        if (members < 2)
            Bad(ValidationRule.TreeRecord, "incoming group " + treeId + " has " + members + " member(s); a group shares ink between at least two", [treeId!]);
        PartitionStatesGroup(t, seenMember);
        if (unusable || members < 2) return null;

        var node_ = _nodes[targetNode];
        // The anchor is the pin at the parsed place number among the target node's places.
        var pin = node_.Places[(int)place];
        var anchor = Pt(pin.Item1, pin.Item2);
        return sideAligned ? SideRebuild(t, place, anchor) : BankRebuild(t, place, anchor);
    }

    /// <summary>
    /// Checks a group against the group its target's partition record states
    /// at its place: the same tree, the same construction and the same
    /// members.
    /// </summary>
    private void PartitionStatesGroup(DrawnTree t, HashSet<string> members)
    {
        // Only the first group found at this place among the target's partition records is
        // compared; any later record for the same target and place is ignored.
        DrawnIncomingGroup? recorded = null;
        foreach (var r in _incomingPartitions)
        {
            _meter.Charge(1L);
            if (!string.Equals(r.TargetId, t.NodeId, StringComparison.Ordinal)) continue;
            foreach (var g in r.Groups)
            {
                _meter.Charge(1L);
                if (string.Equals(g.Site, t.Place, StringComparison.Ordinal) && recorded is null) recorded = g;
            }
        }
        // The tree id, construction and member count must all agree before containment is tested.
        // Order is not compared, so a recorded list b,a matches listed members a,b.
        var states = recorded is not null && string.Equals(recorded.TreeId, t.TreeId, StringComparison.Ordinal)
            && string.Equals(recorded.Construction, t.Construction, StringComparison.Ordinal)
            && recorded.Members.Length == members.Count;
        if (states)
            foreach (var m in recorded!.Members)
            {
                _meter.Charge(1L);
                states &= members.Contains(m);
            }
        // A single report covers every mismatch, saying either that no group was found at the
        // place or which group was found instead.
        if (!states)
            Bad(ValidationRule.IncomingPartition, "incoming group " + t.TreeId + " is not the group its target's partition record states at " + t.Place + (recorded is null ? ": no partition record of " + t.NodeId + " holds a group there" : ": that group names " + (recorded.TreeId ?? "no record") + ", " + recorded.Construction + ", members " + string.Join(",", recorded.Members)), [t.TreeId!]);
    }

    /// <summary>
    /// A bank: every member leaves its source's flow-end place and either runs
    /// straight over the stem, or drops to one collecting level, runs along
    /// the bus and turns onto the one stem into the anchor. The stem's length,
    /// the junctions, the members' order and ownership and the shape the
    /// members form together are then checked.
    /// </summary>
    private TreeInfo? BankRebuild(DrawnTree t, PlaceName place, P anchor)
    {
        var treeId = t.TreeId!;
        var targetNode = t.NodeId!;
        var count = t.Members.Length;
        // flow is the sign of the target's flow direction, and each along-flow segment checked
        // below must advance in that sign.
        var flow = BandFlowSign(targetNode);
        // names and paths are set before any member check, so both are complete whenever the loop
        // ends with ok.
        var names = InputSized.Array<string>(_meter, count, "Run.incoming.names");
        var paths = InputSized.Array<P[]>(_meter, count, "Run.incoming.paths");
        var ok = true;
        var straight = 0;
        P? bus = null;
        XDyadic? busFlow = null;
        for (var i = 0; i < count; i++)
        {
            _meter.Charge(1L);
            var name = t.Members[i];
            names[i] = name;
            var r = _routes[name];
            var p = r.Points;
            paths[i] = p;
            // A wrong end place or a wrong source side fails the whole bank, because the shape
            // checks assume a route from the source's Bottom side into the anchor place.
            if (r.To != place)
            {
                Bad(ValidationRule.TreeAnchor, "member " + name + " of " + treeId + " does not end at the " + t.Place + " place of " + targetNode, [treeId, name]);
                ok = false;
                continue;
            }
            if (PlanPlace(r.Request.From.Value, r.From) != Side.Bottom)
            {
                Bad(ValidationRule.IncomingGroupShape, "member " + name + " of " + treeId + " does not leave its source's flow-end midpoint", [treeId, name]);
                ok = false;
                continue;
            }
            // A two-point route running along the flow in the flow sign is a straight member. It
            // is counted and has no bus point of its own.
            if (p.Length == 2 && AlongFlow(p[0], p[1], out var straightDir) && straightDir == flow)
            {
                straight++;
                continue;
            }
            // Every other member must have four points, running along the flow, across it, then
            // along it again; an example in (cross, flow) terms is (10,0),(10,5),(20,5),(20,12)
            // with flow +1. p[1] is the member's junction on the bus, and p[2] is the corner where
            // the stem starts.
            if (p.Length != 4 || !AlongFlow(p[0], p[1], out var dir0) || dir0 != flow
                || !AlongCross(p[1], p[2], out var _) || !AlongFlow(p[2], p[3], out var dir2) || dir2 != flow)
            {
                // CrossRuns counts the member's across-flow runs only to choose the message text.
                var runs = CrossRuns(p, flow);
                Bad(ValidationRule.IncomingGroupShape, "member " + name + " of " + treeId + (runs > 1 ? " runs across the flow " + runs + " times; a second collecting level or a stepped bus is never drawn" : " is not its own drop, one bus run and the stem, nor one straight segment over the stem"), [treeId, name]);
                ok = false;
                continue;
            }
            // The first shaped member fixes the bus level and the stem corner. Later members that
            // differ are reported, but the bank is still rebuilt with the first values.
            if (busFlow is { } shared && FlowOf(p[1]) != shared)
                Bad(ValidationRule.IncomingGroupShape, "member " + name + " of " + treeId + " meets the bus at " + FlowOf(p[1]).S() + ", and another member at " + shared.S() + "; a bank collects on one level", [treeId, name]);
            busFlow ??= FlowOf(p[1]);
            if (bus is { } stem && p[2] != stem)
                Bad(ValidationRule.IncomingGroupShape, "member " + name + " of " + treeId + " turns onto the stem at " + p[2] + ", and another member at " + stem + "; a bank has one stem", [treeId, name]);
            bus ??= p[2];
        }
        // Once any member fails, the rebuild stops, so from here on every path is either straight
        // or four-point.
        if (!ok) return null;
        if (straight > 1) Bad(ValidationRule.IncomingGroupShape, "incoming group " + treeId + " has " + straight + " straight members; at most the one over the stem runs straight", [treeId]);
        // A bank made only of straight members has no corner, and so no stem to rebuild.
        if (bus is not { } corner) { Bad(ValidationRule.IncomingGroupShape, "incoming group " + treeId + " has no member running along a bus", [treeId]); return null; }
        if (CrossOf(corner) != CrossOf(anchor)) Bad(ValidationRule.IncomingGroupShape, "the stem of " + treeId + " does not run into its anchor", [treeId]);
        // The stem length is the flow distance from the corner to the anchor. In the example, a
        // corner at flow 5 and an anchor at flow 12 give 7, which must be at least
        // TerminalReach().
        var sep = X.Abs(X.Sub(FlowOf(anchor), FlowOf(corner)));
        if (sep < TerminalReach()) Bad(ValidationRule.TreeTerminal, "the stem of " + treeId + " is " + sep.S() + " long; at least " + TerminalReach().S() + " is needed", [treeId]);
        var junctions = InputSized.Array<P>(_meter, count, "Run.incoming.junctions");
        var memberRuns = InputSized.Array<XDyadic>(_meter, count, "Run.incoming.runs");
        var reach = InputSized.Array<XDyadic>(_meter, count, "Run.incoming.reach");
        for (var i = 0; i < count; i++)
        {
            _meter.Charge(1L);
            var p = paths[i];
            // A straight member takes the corner as its junction, so its reach is 0; a four-point
            // member uses p[1]. In the example, junction (10,5) and corner (20,5) give a reach of
            // 10, and the last segment gives a run of 7.
            junctions[i] = p.Length == 4 ? p[1] : corner;
            memberRuns[i] = X.Abs(X.Sub(FlowOf(p[^1]), FlowOf(p[^2])));
            reach[i] = X.Abs(X.Sub(CrossOf(junctions[i]), CrossOf(corner)));
            // A straight member must share the corner's cross position and pass strictly through
            // the corner along the flow, with p[0] before it and p[1] after it.
            if (p.Length == 2 && !(CrossOf(p[0]) == CrossOf(corner) && X.Sub(FlowOf(corner), FlowOf(p[0])).Sign == flow && X.Sub(FlowOf(p[1]), FlowOf(corner)).Sign == flow))
                Bad(ValidationRule.IncomingGroupShape, "the straight member " + names[i] + " of " + treeId + " does not pass through the corner " + corner, [treeId, names[i]]);
            // This pairwise pass is quadratic in the member count, and it reports two four-point
            // members that join the bus at one point.
            for (var j = 0; j < i; j++)
            {
                _meter.Charge(1L);
                if (p.Length == 4 && paths[j].Length == 4 && junctions[j] == junctions[i])
                    Bad(ValidationRule.IncomingGroupShape, "members " + names[j] + " and " + names[i] + " of " + treeId + " meet the bus at one point " + junctions[i], [treeId, names[j], names[i]]);
            }
        }
        // 18.4: the members are listed each side of the stem nearest the stem
        // first, and the drawn members form one tree over every contact of
        // their polylines.
        var index = InputSized.Map<int>(_meter, count, "Run.incoming.index");
        // index maps each member name to its position in the listed order, as kept in the
        // TreeInfo.
        for (var i = 0; i < count; i++) { _meter.Charge(1L); InputSized.Put(index, names[i], i); }
        var info = new TreeInfo
        {
            Declared = t, Join = true, Bus = true, Incoming = true, Node = targetNode,
            Place = place, Anchor = anchor, Corner = corner, Junctions = junctions,
            Members = names, Runs = memberRuns, MemberIndex = index,
        };
        // The order and shape checks that follow only report problems, so the TreeInfo is still
        // returned after them.
        IncomingOrderAndOwnership(t, info, paths, reach);
        // UnionShape splits the polylines at every contact. The result is accepted only as one
        // component with no cycle and exactly one fewer piece than vertices.
        var (pieces, junction_, components, cyclic) = UnionShape(paths);
        if (cyclic || components != 1 || pieces != junction_ - 1)
            Bad(ValidationRule.IncomingGroupShape, "the members of " + treeId + ", split at every contact, form " + pieces + " pieces over " + junction_ + " vertices in " + components + " component(s)" + (cyclic ? " with a cycle" : "") + "; a group is one connected acyclic tree", [treeId]);
        return info;
    }

    /// <summary>
    /// 18.4: each member lies on one side of the stem's cross line, or on the
    /// line itself (the straight member, listed first), the members of a side
    /// are listed as one block nearest the stem first, and the recorded
    /// junctions are the rebuilt ones, each with its member and its turn.
    /// Between every two successive junctions of a side the stretch is run
    /// along by exactly the members that list it, as one contiguous range of
    /// the order listed.
    /// </summary>
    private void IncomingOrderAndOwnership(DrawnTree t, TreeInfo info, P[][] paths, XDyadic[] reach)
    {
        // SideOf gives -1, 0 or +1 for the side of the corner's cross position on which a member's
        // junction lies. The straight member's junction is the corner itself, so it gives 0.
        int SideOf(int x) => X.Sub(CrossOf(info.Junctions[x]), CrossOf(info.Corner)).Sign;
        var treeId = t.TreeId!;
        var members = info.Members.Length;
        // A member on the stem line is allowed only at index 0, so the order check starts after
        // it.
        var first = SideOf(0) == 0 ? 1 : 0;
        var behind = false;
        var ahead = false;
        for (var i = first; i < members; i++)
        {
            _meter.Charge(1L);
            var s = SideOf(i);
            // At the first checked index, before is 0, which sends that member to the side-change
            // branch without setting either flag.
            var before = i > first ? SideOf(i - 1) : 0;
            if (s == 0)
                Bad(ValidationRule.IncomingGroupOwnership, "member " + info.Members[i] + " of " + treeId + " sits over the stem and is not listed first", [treeId]);
            else if (before == s)
            {
                // Within a side, reach must strictly grow along the list, so two equal reaches on
                // one side are also reported.
                if (reach[i] <= reach[i - 1])
                    Bad(ValidationRule.IncomingGroupOwnership, "members " + info.Members[i - 1] + " and " + info.Members[i] + " of " + treeId + " are not listed nearest the stem first on their side", [treeId]);
            }
            else
            {
                // On a side change, the side just left is marked, and returning to a marked side
                // is reported. For sides -1,-1,+1,-1, index 2 sets behind, then index 3 sets ahead
                // and finds behind already set for its -1 side.
                if (before < 0) behind = true;
                if (before > 0) ahead = true;
                if (s < 0 ? behind : ahead)
                    Bad(ValidationRule.IncomingGroupOwnership, "member " + info.Members[i] + " of " + treeId + " returns to its side after the members of the other side; each side's members are listed as one block", [treeId]);
            }
        }
        // After any count mismatch is reported, junction records are still compared pairwise up to
        // the shorter of the two lengths.
        if (t.Junctions.Length != members)
            Bad(ValidationRule.IncomingGroupOwnership, "incoming group " + treeId + " records " + t.Junctions.Length + " junctions for " + members + " members", [treeId]);
        for (var i = 0; i < members && i < t.Junctions.Length; i++)
        {
            _meter.Charge(2L);
            var at = info.Junctions[i];
            // The stem-line member's junction expects the branch side None; every other junction
            // takes BusSide relative to the corner.
            IncomingJunction(t, i, at, info.Members[i], SideOf(i) == 0 ? "None" : BusSide(at, info.Corner));
        }
        // Ownership of the stretches: each side is walked from the stem
        // outward, taking the nearest junction not yet reached each time, and
        // the stretch up to it is rebuilt and checked.
        var rebuilt = 0;
        {
            // The side of the first checked member is walked first and the opposite side second,
            // and this fixes the order in which shared-interval records are matched, with the stem
            // last. If that member is on the stem line or there is none, side is 0 and only the
            // stem is checked.
            var side = first < members ? SideOf(first) : 0;
            for (var run = 0; run < 2 && side != 0; run++)
            {
                var s = run == 0 ? side : -side;
                var from = info.Corner;
                var fromReach = XDyadic.Zero;
                for (; ; )
                {
                    var next = -1;
                    for (var i = 0; i < members; i++)
                    {
                        _meter.Charge(1L);
                        // This picks the member with the smallest reach beyond the last one
                        // walked, skipping equal reaches. For example, reaches 3 and 8 on one side
                        // give a stretch from the reach-3 junction to the corner, then one from
                        // the reach-8 junction to the reach-3 junction.
                        if (SideOf(i) != s || reach[i] <= fromReach) continue;
                        if (next < 0 || reach[i] < reach[next]) next = i;
                    }
                    if (next < 0) break;
                    // Each stretch runs from the farther junction back toward the stem; this is
                    // the from, to order that IncomingStretch receives.
                    IncomingStretch(t, info, paths, ref rebuilt, info.Junctions[next], from);
                    from = info.Junctions[next];
                    fromReach = reach[next];
                }
            }
        }
        // The stem, from the corner to the anchor, is matched after both sides.
        IncomingStretch(t, info, paths, ref rebuilt, info.Corner, info.Anchor);
        // rebuilt counts every stretch with at least two owners, including any beyond the recorded
        // list, so this comparison catches both extra and missing records.
        if (t.Segments.Length != rebuilt)
            Bad(ValidationRule.IncomingGroupOwnership, "incoming group " + treeId + " records " + t.Segments.Length + " shared intervals; rebuilt from the polylines they have " + rebuilt, [treeId]);
    }

    /// <summary>
    /// Compares the junction record at index i with the rebuilt point, member and branch side. The
    /// id must be the tree id plus /j and the 1-based index, so i 0 gives /j1, and any mismatch
    /// gives one report with the recorded and rebuilt values.
    /// </summary>
    private void IncomingJunction(DrawnTree t, int i, P at, string member, string branch)
    {
        var j = t.Junctions[i];
        var treeId = t.TreeId!;
        if (!string.Equals(j.JunctionId, treeId + "/j" + (i + 1), StringComparison.Ordinal)
            || !Bits(j.X, at.X) || !Bits(j.Y, at.Y)
            || !string.Equals(j.Member, member, StringComparison.Ordinal)
            || !string.Equals(j.BranchSide, branch, StringComparison.Ordinal))
            Bad(ValidationRule.IncomingGroupOwnership, "junction " + (i + 1) + " of " + treeId + " is recorded as " + j.JunctionId + " at (" + F(j.X) + ", " + F(j.Y) + ") for " + j.Member + " turning " + j.BranchSide + "; rebuilt it is " + treeId + "/j" + (i + 1) + " at " + at + " for " + member + " turning " + branch, [treeId]);
    }

    /// <summary>
    /// One shared interval of a group, rebuilt as the stretch from
    /// <paramref name="from"/> to <paramref name="to"/> run along by at least
    /// two members, and checked against the interval the record carries at
    /// the next index: its two endpoints and the first and last member owning
    /// it, every member across it inside that range.
    /// </summary>
    private void IncomingStretch(DrawnTree t, TreeInfo info, P[][] paths, ref int s, P from, P to)
    {
        var members = info.Members.Length;
        var owned = 0;
        var first = members;
        var last = -1;
        for (var i = 0; i < members; i++)
        {
            _meter.Charge(1L);
            // A member owns the stretch when RunsAlong accepts its path for from to to. first and
            // last track the lowest and highest owning index.
            if (!RunsAlong(paths[i], from, to)) continue;
            owned++;
            first = Math.Min(first, i);
            last = Math.Max(last, i);
        }
        // A stretch with fewer than two owners is not a shared interval, so it takes no record
        // index and adds nothing to the count.
        if (owned < 2) return;
        // The owners must form one contiguous block of the listed order. Owners at indexes 1 and 3
        // give owned 2 against a span of 3, and the report names just those two.
        if (owned != last - first + 1)
        {
            var across = "";
            for (var i = first; i <= last; i++)
            {
                _meter.Charge(1L);
                if (RunsAlong(paths[i], from, to)) across += (across.Length == 0 ? "" : ",") + info.Members[i];
            }
            Bad(ValidationRule.IncomingGroupOwnership, "the stretch " + from + " to " + to + " of " + t.TreeId + " is run along by " + across + ", which are not one contiguous range of the recorded member order", [t.TreeId!]);
        }
        // s is incremented even when the records are already used up, so the caller's final count
        // still includes this stretch; otherwise the record at the old s is the one compared.
        if (s++ >= t.Segments.Length) return;
        var j = t.Segments[s - 1];
        // The id uses the 1-based count, and First and Last are 1-based too, so owners at indexes
        // 1 to 3 must be recorded as 2 to 4.
        if (!string.Equals(j.SegmentId, t.TreeId + "/s" + s, StringComparison.Ordinal)
            || !Bits(j.StartX, from.X) || !Bits(j.StartY, from.Y)
            || !Bits(j.EndX, to.X) || !Bits(j.EndY, to.Y)
            || j.First != first + 1 || j.Last != last + 1)
            Bad(ValidationRule.IncomingGroupOwnership, "shared interval " + s + " of " + t.TreeId + " is recorded as " + j.SegmentId + " (" + F(j.StartX) + ", " + F(j.StartY) + ") to (" + F(j.EndX) + ", " + F(j.EndY) + ") owned " + j.First + " to " + j.Last + "; rebuilt it is " + t.TreeId + "/s" + s + " " + from + " to " + to + " owned " + (first + 1) + " to " + (last + 1), [t.TreeId!]);
    }
}
