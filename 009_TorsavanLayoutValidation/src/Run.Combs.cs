using System;
using System.Collections.Generic;
using System.Globalization;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    /// <summary>
    /// Rebuilds a shared-ink comb, a Fork at its source's place or a Join at its target's, from its
    /// members' routes: every member's anchor segment (a fork's first, a join's last) runs out of the
    /// anchor along the place's outward direction on one spine; in travel order each member turns
    /// off at its own junction, 19 or more beyond the one before, the nearest at least the terminal
    /// reach from the anchor, and the member listed last on a fork (first on a join) carries the
    /// spine past them all. The recorded junctions and shared segments must be the rebuilt ones.
    /// </summary>
    private TreeInfo? CombRebuild(DrawnTree t, bool twice)
    {
        string id = t.TreeId;
        bool join = string.Equals(t.Kind, "Join", StringComparison.Ordinal);
        string what = join ? "join" : "fork";
        if (!PlaceF32.TryParse(t.Place, out PlaceName place) || !_nodes.TryGetValue(t.NodeId, out NodeInfo anchorNode))
        {
            Bad(ValidationRule.TreeRecord, what + " " + id + " names the anchor " + t.NodeId + " " + t.Place + ", which is not a place of a drawn node", id);
            return null;
        }
        if (!string.Equals(id, t.Kind + ":" + t.NodeId + ":" + t.Place, StringComparison.Ordinal))
            Bad(ValidationRule.TreeRecord, what + " " + id + " is not named by its kind, node and place, " + t.Kind + ":" + t.NodeId + ":" + t.Place, id);
        if (twice)
            Bad(ValidationRule.TreeRecord, what + " " + id + " shares an edge or its anchor place with another declared tree", id);
        if (t.Family != null || t.SharedLabel != null || !t.Targets.IsEmpty || t.Construction != null)
            Bad(ValidationRule.TreeRecord, what + " " + id + " carries a family, a shared label, fork targets or a construction, which a comb never has", id);
        SharedSideRecord(t);
        // A join's members end in one arrowhead at the anchor; a fork's members keep their own.
        if (join ? t.Arrowheads != 1 : t.Arrowheads != null)
            Bad(ValidationRule.TreeArrowhead, what + " " + id + " records " + (t.Arrowheads?.ToString(CultureInfo.InvariantCulture) ?? "no")
                + " shared arrowhead(s); " + (join ? "a join draws one at its anchor" : "each member of a fork keeps its own at its own target"), id);
        int n = t.Members.Length;
        if (n > TreeMemberLimit)
        {
            Bad(ValidationRule.TreeOutsideFamily, what + " " + id + " has " + n + " members; the shared-ink family allows at most " + TreeMemberLimit, id);
            return null;
        }
        if (n < 2) Bad(ValidationRule.TreeRecord, what + " " + id + " has " + n + " member(s); at least two are needed", id);
        if (!CombMembersUsable(t, what)) return null;

        var spot = anchorNode.Places[(int)place];
        P anchor = Pt(spot.Item1, spot.Item2);
        var (dx, dy) = PlaceF32.Outward(place);
        // The lines at the node's end of the tree, for the shared-sides tag: its forward edges
        // there and any member return.
        int lines = 0;
        foreach (RequestEdge e in _request.Edges.Values)
        {
            _meter.Read();
            if (string.Equals(join ? e.To.Value : e.From.Value, t.NodeId, StringComparison.Ordinal)
                && (Forward(e.Id.Value) || t.Members.Contains(e.Id.Value))) lines++;
        }
        bool shared = SharedSideTree(t, join, lines);
        var members = InputSized.Array<string>(_meter, n, "Run.comb.members");
        var paths = InputSized.Array<P[]>(_meter, n, "Run.comb.paths");
        var runs = InputSized.Array<Dyadic>(_meter, n, "Run.comb.runs");
        // The member that carries the spine past every junction: a fork's last, a join's first.
        int carrier = join ? 0 : n - 1;
        bool ok = true;
        for (int k = 0; k < n; k++)
        {
            _meter.Charge(1);
            string m = t.Members[k];
            members[k] = m;
            RouteInfo route = _routes[m];
            P[] pts = route.Points;
            paths[k] = pts;
            if (!string.Equals(join ? route.Request.To.Value : route.Request.From.Value, t.NodeId, StringComparison.Ordinal)
                || (join ? route.To : route.From) != place)
            {
                Bad(ValidationRule.TreeAnchor, "member " + m + " of " + id + " does not " + (join ? "end" : "start") + " at the " + t.Place + " place of " + t.NodeId, id, m);
                ok = false;
                continue;
            }
            if (_natural != null && _natural.Contains(m))
            {
                // A return joins a join under return-join/1, and a fork only where it names the
                // shared side it needs.
                if (!(join ? ReturnJoinTree(t, true) : shared))
                    Bad(ValidationRule.TreeMember, "member " + m + " of " + id + " is a natural return, which is never a member" + (join ? "" : SharedSideRefused(t, shared)), id, m);
            }
            else if (IsDecision(route.Request.From.Value) && !(join && ValidationCapabilities.Fourth(Capability)))
            {
                Bad(ValidationRule.TreeMember, "member " + m + " of " + id + " is a forward decision branch, which only a join under link-compact-lanes/4 takes as a member", id, m);
            }
            P a0 = join ? pts[^1] : pts[0];
            P a1 = join ? pts[^2] : pts[1];
            var (sx, sy) = Direction(a0, a1);
            if (sx != dx || sy != dy)
            {
                Bad(ValidationRule.TreeSpine, "member " + m + " of " + id + (join ? " enters the anchor from " : " leaves the anchor toward ") + SideName(sx, sy)
                    + ", not along the spine out of its place toward " + SideName(dx, dy), id, m);
                ok = false;
                continue;
            }
            if (k != carrier && pts.Length < 3)
            {
                Bad(ValidationRule.TreeSpine, "member " + m + " of " + id + " runs on the spine to its end; only the member listed "
                    + (join ? "first" : "last") + " carries the spine past the junctions", id, m);
                ok = false;
                continue;
            }
            runs[k] = Length(a0, a1);
        }
        if (t.Bundle != null) BundleRules(t, join, members, place);
        if (!ok) return null;

        for (int k = 0; k + 1 < n; k++)
        {
            _meter.Charge(1);
            // Travel order: a fork's runs grow from the anchor out, a join's shrink toward it.
            Dyadic near = join ? runs[k + 1] : runs[k];
            Dyadic far = join ? runs[k] : runs[k + 1];
            if (far <= near)
                Bad(ValidationRule.TreeOrder, "members " + members[k] + " and " + members[k + 1] + " of " + id + " run " + X.S(runs[k]) + " and "
                    + X.S(runs[k + 1]) + " along the spine; a " + what + " lists its members in travel order, " + (join ? "farthest" : "nearest") + " first", id);
            else if (X.Sub(far, near) < JunctionSpacing)
                Bad(ValidationRule.TreeJunction, "members " + members[k] + " and " + members[k + 1] + " of " + id + " turn off the spine "
                    + X.S(X.Sub(far, near)) + " apart; at least 19 are needed", id, members[k], members[k + 1]);
        }
        Dyadic nearest = join ? runs[n - 1] : runs[0];
        if (nearest < TerminalReach())
            Bad(ValidationRule.TreeTerminal, "the junction nearest the anchor of " + id + " is " + X.S(nearest) + " from it; at least "
                + X.S(TerminalReach()) + " is needed", id);

        var info = new TreeInfo
        {
            Declared = t, Join = join, Node = t.NodeId, Place = place, Anchor = anchor, Dx = dx, Dy = dy,
            Members = members, Runs = runs,
        };
        CombOwnership(t, info, paths);
        if (join && ValidationCapabilities.Fourth(Capability)) Comb2Sides(id, info, members, runs);
        return info;
    }

    /// <summary>Every member listed once, each with a usable route; false when the members cannot be
    /// rebuilt, after every fault is reported.</summary>
    private bool CombMembersUsable(DrawnTree t, string what)
    {
        string id = t.TreeId;
        var distinct = InputSized.Set(_meter, t.Members.Length, "Run.comb.distinct");
        bool usable = true;
        foreach (string m in t.Members)
        {
            _meter.Charge(1);
            if (!InputSized.Add(distinct, m))
                Bad(ValidationRule.TreeRecord, what + " " + id + " lists member " + m + " twice", id, m);
            if (!_routes.TryGetValue(m, out RouteInfo route) || !route.Usable)
            {
                Bad(ValidationRule.TreeRecord, what + " " + id + " lists member " + m + ", which has no usable route", id, m);
                usable = false;
            }
        }
        return usable && t.Members.Length >= 2 && distinct.Count == t.Members.Length;
    }

    /// <summary>
    /// A comb's junctions and shared segments, rebuilt: a fork's junction i is where member i turns
    /// off, and its segment i runs from the junction before it (the anchor for the first) to it,
    /// shared by members i + 1 to n; a join's junction i is member i + 1's, and its segment i runs
    /// from that junction to the next (the anchor after the last), shared by members 1 to i + 2.
    /// </summary>
    private void CombOwnership(DrawnTree t, TreeInfo info, P[][] paths)
    {
        string id = t.TreeId;
        int n = info.Members.Length;
        P At(int k) => Along(info, info.Runs[k]);
        if (t.Junctions.Length != n - 1)
            Bad(ValidationRule.TreeOwnership, id + " records " + t.Junctions.Length + " junctions for " + n + " members; rebuilt it has " + (n - 1), id);
        for (int i = 0; i < n - 1 && i < t.Junctions.Length; i++)
        {
            _meter.Charge(2);
            int k = info.Join ? i + 1 : i;
            P at = At(k);
            var (hx, hy) = Direction(at, info.Join ? paths[k][^3] : paths[k][2]);
            string side = SideName(hx, hy);
            DrawnJunction j = t.Junctions[i];
            if (!string.Equals(j.JunctionId, id + "/j" + (i + 1), StringComparison.Ordinal) || !Bits(j.X, at.X) || !Bits(j.Y, at.Y)
                || !string.Equals(j.Member, info.Members[k], StringComparison.Ordinal) || !string.Equals(j.BranchSide, side, StringComparison.Ordinal))
                Bad(ValidationRule.TreeOwnership, "junction " + (i + 1) + " of " + id + " is recorded as " + j.JunctionId + " at (" + F(j.X) + ", " + F(j.Y) + ") for "
                    + j.Member + " toward " + j.BranchSide + "; rebuilt it is " + id + "/j" + (i + 1) + " at " + at + " for " + info.Members[k] + " toward " + side, id);
        }
        if (t.Segments.Length != n - 1)
            Bad(ValidationRule.TreeOwnership, id + " records " + t.Segments.Length + " shared segments for " + n + " members; rebuilt it has " + (n - 1), id);
        for (int i = 0; i < n - 1 && i < t.Segments.Length; i++)
        {
            _meter.Charge(1);
            P from = info.Join ? At(i + 1) : i == 0 ? info.Anchor : At(i - 1);
            P to = info.Join ? (i + 2 < n ? At(i + 2) : info.Anchor) : At(i);
            long first = info.Join ? 1 : i + 1;
            long last = info.Join ? i + 2 : n;
            DrawnTreeSegment s = t.Segments[i];
            if (!string.Equals(s.SegmentId, id + "/s" + (i + 1), StringComparison.Ordinal) || !Bits(s.StartX, from.X) || !Bits(s.StartY, from.Y)
                || !Bits(s.EndX, to.X) || !Bits(s.EndY, to.Y) || s.First != first || s.Last != last)
                Bad(ValidationRule.TreeOwnership, "shared segment " + (i + 1) + " of " + id + " is recorded as " + s.SegmentId + " (" + F(s.StartX) + ", " + F(s.StartY) + ") to ("
                    + F(s.EndX) + ", " + F(s.EndY) + ") owned " + s.First + " to " + s.Last + "; rebuilt it is " + id + "/s" + (i + 1) + " " + from + " to " + to
                    + " owned " + first + " to " + last, id);
        }
    }

    /// <summary>
    /// Rebuilds a single-junction family tree, a decision-split/1 Split at its decision or a
    /// laned-fan-in/1 FanIn at its target: two or three members share one trunk from the anchor to
    /// one junction at least the terminal reach out, where every member but at most one straight
    /// member (running 19 or more on along the trunk) turns, each leaving the junction its own way.
    /// A split's members share one label; a fan-in's come from different sources into one tail.
    /// </summary>
    private TreeInfo? FamilyRebuild(DrawnTree t, bool twice)
    {
        string id = t.TreeId;
        bool split = string.Equals(t.Kind, "Split", StringComparison.Ordinal);
        string family = split ? DecisionSplitFamily : FanInFamily;
        string what = split ? "split" : "fan-in";
        ValidationRule rule = split ? ValidationRule.DecisionSplitOutsideFamily : ValidationRule.FanInOutsideFamily;
        if (!PlaceF32.TryParse(t.Place, out PlaceName place) || !_nodes.TryGetValue(t.NodeId, out NodeInfo anchorNode))
        {
            Bad(ValidationRule.TreeRecord, what + " " + id + " names the anchor " + t.NodeId + " " + t.Place + ", which is not a place of a drawn node", id);
            return null;
        }
        if (!string.Equals(id, t.Kind + ":" + t.NodeId + ":" + t.Place, StringComparison.Ordinal))
            Bad(ValidationRule.TreeRecord, what + " " + id + " is not named by its kind, node and place, " + t.Kind + ":" + t.NodeId + ":" + t.Place, id);
        if (twice)
            Bad(ValidationRule.TreeRecord, what + " " + id + " shares an edge or its anchor place with another declared tree", id);
        if (!string.Equals(t.Family, family, StringComparison.Ordinal))
            Bad(ValidationRule.TreeRecord, what + " " + id + " names the family " + (t.Family ?? "(none)") + "; a " + t.Kind + " record is " + family, id);
        if (!ValidationCapabilities.Fourth(Capability))
            Bad(rule, what + " " + id + " is a " + family + " tree, a family of link-compact-lanes/4 only", id);
        if (t.Bundle != null || !t.Targets.IsEmpty || t.Construction != null)
            Bad(ValidationRule.TreeRecord, what + " " + id + " carries a bundle rule, fork targets or a construction, which a single-junction tree never has", id);
        SharedSideRecord(t);
        if (split ? t.Arrowheads != null : t.Arrowheads != 1)
            Bad(ValidationRule.TreeArrowhead, what + " " + id + " records " + (t.Arrowheads?.ToString(CultureInfo.InvariantCulture) ?? "no") + " shared arrowhead(s); "
                + (split ? "each member of a split keeps its own at its target" : "a fan-in's shared tail carries one"), id);
        if (!split && t.SharedLabel != null)
            Bad(rule, "fan-in " + id + " declares a shared label; its members keep private labels", id);
        if (split && !IsDecision(t.NodeId))
            Bad(rule, "split " + id + " is anchored at " + t.NodeId + ", which is not a decision", id);
        int n = t.Members.Length;
        if (n < 2 || n > 3) Bad(rule, what + " " + id + " has " + n + " member(s); " + family + " takes two or three", id);
        if (!CombMembersUsable(t, what) || n > 3) return null;

        var spot = anchorNode.Places[(int)place];
        P anchor = Pt(spot.Item1, spot.Item2);
        var (dx, dy) = PlaceF32.Outward(place);
        var members = InputSized.Array<string>(_meter, n, "Run.family.members");
        var paths = InputSized.Array<P[]>(_meter, n, "Run.family.paths");
        var runs = InputSized.Array<Dyadic>(_meter, n, "Run.family.runs");
        var sources = InputSized.Set(_meter, n, "Run.family.sources");
        bool ok = true;
        for (int k = 0; k < n; k++)
        {
            _meter.Charge(1);
            string m = t.Members[k];
            members[k] = m;
            RouteInfo route = _routes[m];
            P[] pts = route.Points;
            paths[k] = pts;
            if (!string.Equals(split ? route.Request.From.Value : route.Request.To.Value, t.NodeId, StringComparison.Ordinal)
                || (split ? route.From : route.To) != place)
            {
                Bad(ValidationRule.TreeAnchor, "member " + m + " of " + id + " does not " + (split ? "start" : "end") + " at the " + t.Place + " place of " + t.NodeId, id, m);
                ok = false;
                continue;
            }
            if (_natural != null && _natural.Contains(m))
                Bad(ValidationRule.TreeMember, "member " + m + " of " + id + " is a natural return, which is never a member", id, m);
            if (!split && !InputSized.Add(sources, route.Request.From.Value))
                Bad(rule, "member " + m + " of " + id + " leaves " + route.Request.From.Value + " as another member does; a fan-in joins edges from different sources", id, m);
            P a0 = split ? pts[0] : pts[^1];
            P a1 = split ? pts[1] : pts[^2];
            var (sx, sy) = Direction(a0, a1);
            if (sx != dx || sy != dy)
            {
                Bad(ValidationRule.TreeSpine, "member " + m + " of " + id + (split ? " leaves the anchor toward " : " enters the anchor from ") + SideName(sx, sy)
                    + ", not along the trunk out of its place toward " + SideName(dx, dy), id, m);
                ok = false;
                continue;
            }
            runs[k] = Length(a0, a1);
        }
        if (split) SplitLabelIdentity(t, rule, members);
        if (!ok) return null;

        // The junction is where the shortest trunk run ends; every member ending its run there
        // turns, and at most one runs straight on, 19 or more past it.
        Dyadic reach = runs[0];
        for (int k = 1; k < n; k++) reach = X.Min(reach, runs[k]);
        var info = new TreeInfo
        {
            Declared = t, Join = !split, Family = family, Node = t.NodeId, Place = place, Anchor = anchor, Dx = dx, Dy = dy,
            Members = members, Runs = runs,
        };
        P junction = Along(info, reach);
        info.Junction = junction;
        var ways = InputSized.Array<(int, int)>(_meter, n, "Run.family.ways");
        for (int k = 0; k < n; k++)
        {
            _meter.Charge(1);
            P[] pts = paths[k];
            if (runs[k] != reach)
            {
                if (info.Straight >= 0)
                    Bad(rule, "members " + members[info.Straight] + " and " + members[k] + " of " + id + " both run on past the junction " + junction + "; one member at most runs straight", id, members[k]);
                else if (X.Sub(runs[k], reach) < JunctionSpacing)
                    Bad(ValidationRule.TreeJunction, "the straight member " + members[k] + " of " + id + " runs " + X.S(X.Sub(runs[k], reach)) + " past the junction; at least 19 are needed", id, members[k]);
                info.Straight = k;
                ways[k] = (dx, dy);
            }
            else if (pts.Length < 3)
            {
                Bad(rule, "member " + members[k] + " of " + id + " ends at the junction " + junction + "; every member leaves the junction to its own " + (split ? "target" : "source"), id, members[k]);
                ok = false;
            }
            else
            {
                ways[k] = Direction(junction, split ? pts[2] : pts[^3]);
            }
            for (int g = 0; g < k && ok; g++)
                if (ways[g] == ways[k])
                    Bad(rule, "members " + members[g] + " and " + members[k] + " of " + id + " leave the junction " + junction + " the same way; each takes its own direction", id, members[g], members[k]);
        }
        if (!ok) return null;
        if (reach < TerminalReach())
            Bad(ValidationRule.TreeTerminal, "the junction of " + id + " is " + X.S(reach) + " from the anchor; at least " + X.S(TerminalReach()) + " is needed", id);
        FamilyJunctionInRegion(t, rule, junction, split);
        FamilyOwnership(t, info, members);
        return info;
    }
}
