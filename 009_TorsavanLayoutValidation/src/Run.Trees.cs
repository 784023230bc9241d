using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    // An incoming group placed at its side: the band reaches the place from the outward side, so
    // the group's place leg and its end park the collecting line a band's depth off the place.
    // A group this grouping could not have built is refused at the junction, direction or
    // truncation rather than graded against the layout.
    private TreeInfo SideRebuild(DrawnTree t, PlaceName place, P anchor)
    {
        var tid = t.TreeId;
        var bus = t.NodeId;
        var n = t.Members.Length;
        int flowSign = BandFlowSign(bus);
        // Outward is nonzero only when the place's outward direction runs across the flow; it
        // keeps just that component as +1 or -1, and zero refuses the group below.
        int outward = VerticalFlow == (PlaceF32.Outward(place).X != 0)
            ? (VerticalFlow ? PlaceF32.Outward(place).X : PlaceF32.Outward(place).Y) : 0;
        var mem = InputSized.Array<string>(_meter, n, "Run.incoming.names");
        var pathList = InputSized.Array<P[]>(_meter, n, "Run.incoming.paths");
        var js = InputSized.Array<P>(_meter, n, "Run.incoming.junctions");
        var runs = InputSized.Array<Dyadic>(_meter, n, "Run.incoming.runs");
        var reach = InputSized.Array<Dyadic>(_meter, n, "Run.incoming.reach");
        // With outward zero the member loop never runs and the method returns null, so no further
        // rule is graded for this group.
        bool ok = outward != 0;
        if (!ok)
        {
            Bad(ValidationRule.IncomingGroupShape, "incoming group " + tid + " is anchored at " + t.Place +
                ", whose outward direction runs along the flow; a side-aligned group collects across it", tid);
        }
        // The loop stops at the first refused member; later members are not read once ok is false.
        for (int k = 0; k < n && ok; k++)
        {
            _meter.Charge(1L);
            var name = t.Members[k];
            mem[k] = name;
            var ri = _routes[name];
            var pts = ri.Points;
            pathList[k] = pts;
            if (ri.To != place)
            {
                Bad(ValidationRule.TreeAnchor, "member " + name + " of " + tid +
                    " does not end at the " + t.Place + " place of " + bus, tid, name);
                ok = false;
                continue;
            }
            // The run is the member's last stretch measured across the flow, from its final bend
            // or source to the place.
            runs[k] = X.Abs(X.Sub(CrossOf(pts[pts.Length - 1]), CrossOf(pts[pts.Length - 2])));
            if (k == n - 1)
            {
                // The collinear member comes last: on the collecting line, one straight segment
                // across it from its source's face, touching the place.
                if (pts.Length != 2 || !AlongCross(pts[0], pts[1], out int acsDir) || acsDir != -outward ||
                    PlanPlace(ri.Request.From!.Value, ri.From) != Opposite(PlanPlace(bus, place)))
                {
                    Bad(ValidationRule.IncomingGroupShape, "member " + name + " of " + tid +
                        ", listed last as the collinear member, is not one straight segment across from its" +
                        " source's facing side into the place", tid, name);
                    ok = false;
                    continue;
                }
                // For the collinear member the reach is how far its source lies from the anchor
                // along the collecting line.
                reach[k] = X.Abs(X.Sub(CrossOf(pts[0]), CrossOf(anchor)));
                continue;
            }
            // An entering member: the band's drop, a flow run along the flow away from the bus,
            // then one run along the collecting line into the place.
            if (pts.Length != 3 || !AlongFlow(pts[0], pts[1], out int flow) || flow != flowSign ||
                !AlongCross(pts[1], pts[2], out int cross) || cross != -outward ||
                PlanPlace(ri.Request.From!.Value, ri.From) != Side.Bottom)
            {
                int runsAcross = CrossRuns(pts, flowSign);
                Bad(ValidationRule.IncomingGroupShape, "member " + name + " of " + tid +
                    (runsAcross > 1
                        ? " runs across the flow " + runsAcross + " times; a second collecting line or a stepped line is never drawn"
                        : " is not its own drop from its source's flow-end midpoint and one run along the" +
                          " collecting line into the place"), tid, name);
                ok = false;
                continue;
            }
            js[k] = pts[1];
            // An entering member's reach is its junction's distance from the anchor across the
            // flow, so the members' order by reach is their order along the collecting line.
            reach[k] = X.Abs(X.Sub(CrossOf(pts[1]), CrossOf(anchor)));
        }
        if (!ok) { return null; }
        // The collinear member has no junction of its own; it shares the last entering member's
        // junction so the junction array stays one per member.
        js[n - 1] = js[n - 2];
        // reach[0] is the junction nearest the place once the order below holds, so only it is
        // compared with the terminal bound.
        if (reach[0] < TerminalReach())
        {
            Bad(ValidationRule.TreeTerminal, "the junction nearest the place of " + tid + " is " + X.S(reach[0]) +
                " from it; at least " + X.S(TerminalReach()) + " is needed", tid);
        }
        // Only the entering members, indices 0 to n-2, are compared pairwise; equal reaches are a
        // shared junction point, and a smaller reach later means the listing is not nearest-first.
        for (int i = 1; i < n - 1; i++)
        {
            _meter.Charge(1L);
            if (reach[i] == reach[i - 1])
            {
                Bad(ValidationRule.IncomingGroupShape, "members " + mem[i - 1] + " and " + mem[i] + " of " + tid +
                    " meet the collecting line at one point " + js[i], tid, mem[i - 1], mem[i]);
            }
            else if (reach[i] < reach[i - 1])
            {
                Bad(ValidationRule.IncomingGroupOwnership, "members " + mem[i - 1] + " and " + mem[i] + " of " + tid +
                    " are not listed nearest the place first", tid);
            }
        }
        // Every entering junction must lie strictly nearer the place than the collinear member's
        // source; otherwise its drop would land on or past the collinear member's start.
        if (reach[n - 2] >= reach[n - 1])
        {
            Bad(ValidationRule.IncomingGroupShape, "member " + mem[n - 2] + " of " + tid +
                " meets the collecting line at or beyond the collinear member " + mem[n - 1] + "'s source", tid, mem[n - 2]);
        }
        if (t.Junctions.Length != n)
        {
            Bad(ValidationRule.IncomingGroupShape, "incoming group " + tid + " records " + t.Junctions.Length +
                " junctions for " + n + " members", tid);
        }
        for (int j = 0; j < n && j < t.Junctions.Length; j++)
        {
            _meter.Charge(2L);
            // The collinear member reports no bus side since it has no junction of its own.
            IncomingJunction(t, j, js[j], mem[j], j == n - 1 ? "None" : BusSide(js[j], anchor));
        }
        var index = InputSized.Map<int>(_meter, n, "Run.incoming.index");
        for (int i = 0; i < n; i++)
        {
            _meter.Charge(1L);
            InputSized.Put(index, mem[i], i);
        }
        var ti = new TreeInfo
        {
            Declared = t, Join = true, Bus = true, Incoming = true, SideAligned = true, Node = bus,
            Place = place, Anchor = anchor, Corner = anchor, Junctions = js, Members = mem,
            Runs = runs, MemberIndex = index
        };
        // Walk the stretches in place order: the first under the anchor, then one under each entry.
        int si = 0;
        // Each stretch runs from the previous junction, starting at the anchor, to the next
        // junction, so si counts the shared intervals the polylines imply.
        P prev = anchor;
        for (int i = 0; i < n - 1; i++)
        {
            _meter.Charge(1L);
            IncomingStretch(t, ti, pathList, ref si, js[i], prev);
            prev = js[i];
        }
        if (t.Segments.Length != si)
        {
            Bad(ValidationRule.IncomingGroupShape, "incoming group " + tid + " records " +
                t.Segments.Length + " shared intervals; rebuilt from the polylines they have " + si, tid);
        }
        var (pieces, verts, comps, cycle) = UnionShape(pathList);
        // A tree over V vertices has exactly V-1 edges and one component; any other count or a
        // cycle means the members do not form a single tree.
        if (cycle || comps != 1 || pieces != verts - 1)
        {
            Bad(ValidationRule.IncomingGroupShape, "the members of " + tid + ", split at every contact, form " +
                pieces + " pieces over " + verts + " vertices in " + comps + " component(s)" +
                (cycle ? " with a cycle" : "") + "; a group is one connected acyclic tree", tid);
        }
        return ti;
    }

    /// <summary>
    /// Each side maps to the one facing it; any other value gives null, which never equals a
    /// planned side.
    /// </summary>
    private static Side? Opposite(Side? s) => s switch
    {
        Side.Left => Side.Right,
        Side.Right => Side.Left,
        Side.Top => Side.Bottom,
        Side.Bottom => Side.Top,
        _ => null
    };

    // A target's incoming partition record rebuilds the arrivals, sites and labels from the
    // requests and routes and checks each group (its members, site, construction and TreeId)
    // against the routes' entry sites.
    private void IncomingPartitions(FinalDrawing d)
    {
        if (d.IncomingPartitions.IsEmpty) { return; }
        var seen = InputSized.Set(_meter, d.IncomingPartitions.Length, "Run.incoming.partitions");
        foreach (var p in d.IncomingPartitions)
        {
            _meter.Charge(1L);
            var where = "the partition record of " + p.TargetId;
            // A target may appear in only one record; a repeat is still checked in full after
            // being reported.
            if (!InputSized.Add(seen, p.TargetId))
            {
                Bad(ValidationRule.IncomingPartition, where + " is the second one of that target; a participant has one", p.TargetId);
            }
            if (!string.Equals(p.Family, IncomingFamily, StringComparison.Ordinal))
            {
                Bad(ValidationRule.IncomingPartition, where + " names the family " + p.Family +
                    "; a partition record is incoming-groups/2", p.TargetId);
            }
            if (!_nodes.ContainsKey(p.TargetId))
            {
                Bad(ValidationRule.IncomingPartition, where + " names " + p.TargetId + ", which is not a drawn node", p.TargetId);
                // Without a drawn node there are no arrivals to rebuild, so the rest of this
                // record is skipped.
                continue;
            }
            var forward = ForwardArrivals(p.TargetId, "Run.incoming.partition.forward");
            if (forward.Count < 2)
            {
                // A participant has at least two forward arrivals.
                Bad(ValidationRule.IncomingPartition, where + ": " + p.TargetId + " has " + forward.Count +
                    " forward arrival(s); a participant has at least two", p.TargetId);
            }
            PartitionArrivals(p, forward, where);
            PartitionGroups(d, p, forward, where);
        }
    }

    // The record states every forward arrival once, each with its source, backing site and the
    // label exactly as the request and routes fix them. Another target's ink in the record is
    // refused.
    private void PartitionArrivals(DrawnIncomingPartition p, HashSet<string> forward, string where)
    {
        var listed = InputSized.Set(_meter, p.Arrivals.Length, "Run.incoming.partition.listed");
        string? previous = null;
        foreach (var a in p.Arrivals)
        {
            _meter.Charge(1L);
            // A duplicate edge is reported once and skipped, so it is not also reported for
            // ordering or content.
            if (!InputSized.Add(listed, a.EdgeId))
            {
                Bad(ValidationRule.IncomingPartition, where + " lists the arrival " + a.EdgeId + " twice", p.TargetId, a.EdgeId);
                continue;
            }
            // The compare uses >= so an equal id would also fail, though duplicates are already
            // skipped above.
            if (previous is not null && string.CompareOrdinal(previous, a.EdgeId) >= 0)
            {
                // Arrivals are listed in ordinal edge order.
                Bad(ValidationRule.IncomingPartition, where + " lists " + previous + " before " + a.EdgeId +
                    "; the arrivals are in ordinal edge order", p.TargetId, a.EdgeId);
            }
            previous = a.EdgeId;
            if (!forward.Contains(a.EdgeId))
            {
                Bad(ValidationRule.IncomingPartition, where + " lists " + a.EdgeId + ", which is no forward arrival of " +
                    p.TargetId + "; another target's ink is never this partition's", p.TargetId, a.EdgeId);
                continue;
            }
            var e = _reqEdges[a.EdgeId];
            // The drawn route is the authority for the site; an unusable or missing route is "(no route)".
            var site = _routes.TryGetValue(a.EdgeId, out var rr) && rr.Usable ? rr.To.ToString() : "(no route)";
            // The recorded label is the edge id itself when that edge has a label, and null
            // otherwise.
            var label = _labels.ContainsKey(a.EdgeId) ? a.EdgeId : null;
            if (!string.Equals(a.NodeId, e.From.Value, StringComparison.Ordinal) ||
                !string.Equals(a.Site, site, StringComparison.Ordinal) || !string.Equals(a.Label, label, StringComparison.Ordinal))
            {
                Bad(ValidationRule.IncomingPartition, where + " records " + a.EdgeId + " from " + a.NodeId + " at " + a.Site + " with label " + (a.Label ?? "none") +
                    "; rebuilt it is from " + e.From.Value + " at " + site + " with label " + (label ?? "none"), p.TargetId, a.EdgeId);
            }
        }
        // This second pass catches forward arrivals the record never listed; the first pass only
        // sees what is listed.
        foreach (var e in _request!.Edges.Values)
        {
            _meter.Read();
            if (forward.Contains(e.Id.Value) && !listed.Contains(e.Id.Value))
            {
                Bad(ValidationRule.IncomingPartition, where + " omits the arrival " + e.Id.Value +
                    "; the record states the complete forward incoming set", p.TargetId, e.Id.Value);
            }
        }
    }

    // Every backing site a forward arrival uses draws exactly one group at that site, in the
    // order back, right, left, flow; none is owed where no arrival uses the site. A group's
    // members are its site's arrivals in ordinal edge order.
    private void PartitionGroups(FinalDrawing d, DrawnIncomingPartition p, HashSet<string> forward, string where)
    {
        var tgt = p.TargetId;
        int idx = 0;
        // The side order here fixes the order groups must appear in the record.
        foreach (var side in new[] { Side.Top, Side.Right, Side.Left, Side.Bottom })
        {
            _meter.Charge(1L);
            PlaceName? site = PhysicalOf(tgt, side);
            // A side with no physical site on this target owes no group.
            if (site is null) { continue; }
            PlaceName s = site.Value;
            // The sites are counted first so the member array can be sized exactly before it is
            // filled.
            int count = 0;
            foreach (var e in _request!.Edges.Values)
            {
                _meter.Read();
                if (forward.Contains(e.Id.Value) && _routes.TryGetValue(e.Id.Value, out var r) && r.Usable && r.To == s) { count++; }
            }
            // An unused site owes no group and does not advance idx.
            if (count == 0) { continue; }
            var members = InputSized.Array<string>(_meter, count, "Run.incoming.partition.group");
            int m = 0;
            foreach (var e in _request.Edges.Values)
            {
                _meter.Read();
                if (forward.Contains(e.Id.Value) && _routes.TryGetValue(e.Id.Value, out var r) && r.Usable && r.To == s)
                {
                    members[m++] = e.Id.Value;
                }
            }
            Sorting.Sort(_meter, members, StringComparer.Ordinal);
            if (idx >= p.Groups.Length)
            {
                Bad(ValidationRule.IncomingPartition, where + " has no group at " + s + ", where its routes put " +
                    string.Join(",", members) + "; every site the arrivals enter by is one group", tgt);
                // idx still advances so the final count check reports how many groups the routes
                // make.
                idx++;
                continue;
            }
            var g = p.Groups[idx++];
            bool match = string.Equals(g.Site, s.ToString(), StringComparison.Ordinal) && g.Members.Length == count;
            for (int q = 0; match && q < count; q++)
            {
                _meter.Charge(1L);
                match = string.Equals(g.Members[q], members[q], StringComparison.Ordinal);
            }
            if (!match)
            {
                // idx has already been advanced, so the group number in the message counts from
                // one.
                Bad(ValidationRule.IncomingPartition, where + " states group " + idx + " at " + g.Site + " with " +
                    string.Join(",", g.Members) + "; rebuilt from the routes' entry sites it is at " + s + " with " +
                    string.Join(",", members) + ", one group per site in the order back, right, left, flow", tgt);
                // A mismatched group is not checked for construction, since its members are not
                // the rebuilt ones.
                continue;
            }
            PartitionGroupConstruction(d, tgt, g, s, side, members[0], count, where);
        }
        // Extra groups beyond those the sites make are reported once, by count.
        if (idx < p.Groups.Length)
        {
            Bad(ValidationRule.IncomingPartition, where + " states " + p.Groups.Length + " groups; the routes' entry" +
                " sites make " + idx, tgt);
        }
    }

    // One partition group's construction and record TreeId follow its members' backing site:
    // a group of several members is the bank at the back site and side-aligned at a side, and
    // names its own valid group record; a singleton is checked against its one arrival's route.
    private void PartitionGroupConstruction(FinalDrawing d, string target, DrawnIncomingGroup g, PlaceName s, Side plan, string first, int count, string where)
    {
        if (count > 1)
        {
            // A multi-member group at the flow site has no construction, so any stated
            // construction there fails.
            var construction = plan == Side.Top ? BankConstruction : plan == Side.Left || plan == Side.Right ? SideConstruction : "(none)";
            if (!string.Equals(g.Construction, construction, StringComparison.Ordinal))
            {
                Bad(ValidationRule.IncomingPartition, where + " draws its group at " + s + " as " + g.Construction +
                    "; a nonsingleton group at the " + plan + " site is " + (plan == Side.Bottom ? "not built" : construction), target);
            }
            var tid = "IncomingGroup:" + target + ":" + s;
            // The name must be one of the valid incoming tree records; the name alone is not enough.
            bool valid = false;
            // A matching TreeId string alone passes only if a rebuilt, accepted group record
            // carries that id.
            for (int v = 0; v < _validTrees.Count && !valid; v++)
            {
                _meter.Charge(1L);
                valid = string.Equals(_validTrees[v].Declared.TreeId, tid, StringComparison.Ordinal);
            }
            if (!string.Equals(g.TreeId, tid, StringComparison.Ordinal) || !valid)
            {
                Bad(ValidationRule.IncomingPartition, where + " names " + (g.TreeId ?? "no group record") + " for its group at " + s +
                    "; a nonsingleton group names its own valid group record " + tid, target);
            }
            // Multi-member groups end here; the singleton checks below do not apply to them.
            return;
        }
        // A singleton group draws no group record.
        if (_request!.Lanes.Count > 0)
        {
            // In a laned request every arrival belongs to the back-site bank, so any singleton is
            // reported.
            Bad(ValidationRule.IncomingGroupOutsideProjection, where + " has the direct arrival " + first +
                " in a laned request; a laned request's projection is the bank of every arrival at the back" +
                " site", target, first);
        }
        if (g.TreeId is not null)
        {
            Bad(ValidationRule.IncomingPartition, where + " names the group record " + g.TreeId +
                " for the direct arrival " + first + ", which shares no ink", target, first);
        }
        var r = _routes[first];
        P[] pts = r.Points;
        int flowSign = BandFlowSign(target);
        // Straight: one segment, along the flow from the flow-end place at the back site, or across
        // from the facing place at a side. Bent: along the flow from the flow-end place, then across
        // into a side.
        bool ok = string.Equals(g.Construction, StraightConstruction, StringComparison.Ordinal) ? pts.Length == 2 &&
            (plan == Side.Top ? AlongFlow(pts[0], pts[1], out int bf) && bf == flowSign &&
                PlanPlace(r.Request.From!.Value, r.From) == Side.Bottom
            : plan == Side.Left || plan == Side.Right ? AlongCross(pts[0], pts[1], out int bc) &&
                PlanPlace(r.Request.From!.Value, r.From) == Opposite(plan) : false)
            : string.Equals(g.Construction, BentConstruction, StringComparison.Ordinal) && (plan == Side.Left || plan == Side.Right) &&
                pts.Length == 3 && AlongFlow(pts[0], pts[1], out int bf2) && bf2 == flowSign && AlongCross(pts[1], pts[2], out int bc2) &&
                PlanPlace(r.Request.From!.Value, r.From) == Side.Bottom;
        // Straight at the back site needs one flow-direction segment from the source's flow end;
        // straight at a side needs one cross segment from the facing side; bent needs a flow run
        // then a cross run into a side; any other combination fails.
        if (!ok)
        {
            Bad(ValidationRule.IncomingPartition, where + " draws the direct arrival " + first + " at " + s +
                " as " + g.Construction + "; its route is not that construction's shape (straight: one segment" +
                " from the source's facing place, bent: from the source's flow-end place along the flow, then" +
                " across into a side)", target, first);
        }
    }

    // A label carried by an incoming group: on the member's own ink before its shared ink, and at
    // least the 13.5 bound along its ink from the shared ink.
    private void IncomingLabel(TreeInfo t, string id, Box box, P[] pts, int carrier)
    {
        // A nonzero carrier means the label sits on some other stretch than the member's own ink.
        if (carrier != 0)
        {
            Bad(ValidationRule.TreeLabel, "label " + id + " of " + t.Declared.TreeId +
                " is not on its member's own ink before the shared ink", id);
            return;
        }
        var (crossLo, crossHi, flowLo, flowHi) = CrossFlow(box);
        // The inset line of the shared ink: the parked corner, the last junction, or the entry midpoint.
        Dyadic insetE = t.SideAligned ? (pts.Length == 3 ? FlowOf(pts[1]) : CrossOf(t.Junctions[t.Junctions.Length - 1]))
            : FlowOf(t.Corner);
        // A side-aligned member that is not a three-vertex drop is measured across the flow;
        // every other member along it.
        bool parked = t.SideAligned && pts.Length != 3;
        Dyadic along = parked ? CrossOf(pts[0]) : FlowOf(pts[0]);
        Dyadic lo, hi;
        if (!parked) { lo = flowLo; hi = flowHi; } else { lo = crossLo; hi = crossHi; }
        // The label's extent must lie between the member's start and the inset line on the axis
        // chosen above.
        if (lo < X.Min(along, insetE) || hi > X.Max(along, insetE))
        {
            Bad(ValidationRule.TreeLabel, "label " + id + " of " + t.Declared.TreeId +
                " reaches past its own ink onto the shared ink", id);
            return;
        }
        // The gap is zero when the label straddles the inset line, which then always fails the
        // bound.
        Dyadic gap = insetE > hi ? X.Sub(insetE, hi) : insetE < lo ? X.Sub(lo, insetE) : X.Zero;
        if (gap < LabelToJunction)
        {
            Bad(ValidationRule.TreeLabel, "label " + id + " is " + X.S(gap) + " along its member from the shared ink of " +
                t.Declared.TreeId + "; at least 13.5 is needed", id);
        }
    }

    // Only the kinds a port may be on are admitted: an outline kind or a preset kind.
    private bool IsInsidePortKind(string kind) => IsOutlineKind(kind) || IsPresetKind(kind);

    // Whether a port at this place is allowed on the placed port-preset polygon.
    private static bool PresetPortInside(string kind, PlaceName place) => kind switch
    {
        "12" => place == PlaceName.Top,
        "13" => place is PlaceName.Left or PlaceName.Right,
        "18" => place is PlaceName.Top or PlaceName.Bottom,
        "19" => place == PlaceName.Right,
        _ => false,
    };

    // The port center's fraction along that side, exactly, so nothing rounds; null where the kind
    // and place are not one of those above.
    private static Rat? PresetPortFraction(string kind, PlaceName place)
    {
        // Exact rationals keep the fraction free of rounding; a half-inset centers the port on the
        // slanted edge.
        var half = new Rat(BigInteger.One, new BigInteger(2));
        var one = new Rat(BigInteger.One, BigInteger.One);
        return kind switch
        {
            "12" => place == PlaceName.Top ? Rat.Of(PresetKindsTable.ManualInputTopLeftY) * half : null,
            "13" => place switch
            {
                PlaceName.Left => Rat.Of(PresetKindsTable.ManualOperationInset) * half,
                PlaceName.Right => one - Rat.Of(PresetKindsTable.ManualOperationInset) * half,
                _ => null,
            },
            "18" => place switch
            {
                PlaceName.Top => Rat.Of(PresetKindsTable.PunchedTapeWaveDepth),
                PlaceName.Bottom => one - Rat.Of(PresetKindsTable.PunchedTapeWaveDepth),
                _ => null,
            },
            "19" => place == PlaceName.Right ? one - Rat.Of(PresetKindsTable.StoredDataArcDepth) : null,
            _ => null,
        };
    }

    // Whether the label piece meets the interior of the placed preset polygon.
    private static bool PresetInteriorMeets(string kind, Box box, PlaceName place, List<(Rat Ux, Rat Uy)> piece,
        bool outward, Action<long> charge)
    {
        // The charge scales with the piece's vertex count, one extra for the fixed work.
        charge.Invoke(piece.Count + 1);
        var l = Rat.Of(box.X1);
        var t = Rat.Of(box.Y1);
        var w = Rat.Of(X.Sub(box.X2, box.X1));
        var h = Rat.Of(X.Sub(box.Y2, box.Y1));
        switch (kind)
        {
            case "12":
            {
                var inset = Rat.Of(PresetKindsTable.ManualInputTopLeftY);
                return PolygonMeets(piece,
                    (l, t + h * inset), (l + w, t), (l + w, t + h), (l, t + h));
            }
            case "13":
            {
                var inset = Rat.Of(PresetKindsTable.ManualOperationInset);
                return PolygonMeets(piece,
                    (l, t), (l + w, t), (l + w * (new Rat(BigInteger.One, BigInteger.One) - inset), t + h), (l + w * inset, t + h));
            }
            case "19":
            {
                var depth = Rat.Of(PresetKindsTable.StoredDataArcDepth);
                // The piece is clipped to the box on all four edges; it must keep some area, have
                // its centroid strictly inside the box and reach outside the arc cut at the right
                // edge.
                var clipped = Clip(Clip(Clip(Clip(piece, true, l, true), true, l + w, false), false, t, true), false, t + h, false);
                return clipped.Count > 0 &&
                    StrictlyInside(Centroid(clipped), box) &&
                    AnyOutside((l + w, t + h * new Rat(BigInteger.One, new BigInteger(2)), w * depth, h * new Rat(BigInteger.One, new BigInteger(2))), clipped);
            }
            default:
            {
                // The tape: at a bottom place the piece is turned about the box's center first.
                var cx2 = l + l + w;
                var cy2 = t + t + h;
                var turned = place == PlaceName.Bottom
                    ? piece.Select(v => (cx2 - v.Ux, cy2 - v.Uy)).ToList()
                    : piece;
                return TapeTopMeets(l, t, w, h, turned, outward);
            }
        }
    }

    private static bool TapeTopMeets(Rat x, Rat y, Rat w, Rat h, List<(Rat Ux, Rat Uy)> piece, bool outward)
    {
        var amplitude = Rat.Of(PresetKindsTable.PunchedTapeWaveWidth);
        var depth = Rat.Of(PresetKindsTable.PunchedTapeWaveDepth);
        var c = x + w * new Rat(BigInteger.One, new BigInteger(2));
        var row = y + h * depth;
        var rw = w * amplitude;
        var rd = h * depth;
        if (outward)
        {
            // Outward, only the part right of the peak band counts, and it must reach past the
            // band and meet the wave's ellipse.
            var rightOfPeak = Clip(Clip(piece, true, c + TapeBand, true), true, x + w, false);
            return Beyond(rightOfPeak, c + TapeBand) && MeetsOpenEllipse(rightOfPeak, (c + rw, row, rw, rd));
        }
        var left = Clip(Clip(piece, true, x, true), true, x + w, false);
        // Inward, the piece must keep some area within the box width with its centroid strictly
        // inside that width.
        if (left.Count == 0 || !StrictlyInside(Centroid(left), new Rat(BigInteger.Zero, BigInteger.One), x, x + w)) { return false; }
        var nearest = Clip(left, true, c, true);
        // A piece centered right of the middle meets the interior directly.
        if (nearest != null && nearest.Count > 0 && StrictlyInside(Centroid(nearest), new Rat(BigInteger.Zero, BigInteger.One), c, x + w)) { return true; }
        var below = Clip(left, true, c, false);
        // Otherwise the part left of the middle meets the interior only where it lies outside the
        // left wave ellipse.
        return AnyOutside((x + rw, row, rw, rd), below);
    }
}
