/*
 * Validates one declared multiway split tree. It first checks the tree's record fields, its anchor
 * place and its topology, then reads each member route's geometry. Every pair of members is
 * compared through CommonPrefix to find where the two part. That yields the split points and each
 * member's private start, and MeetAgain reports pairs that touch again afterwards. MultiwayRebuild
 * then fills each split point's member and arm ranges through MultiwaySplit, sorts the points, and
 * checks trunk length and spacing before handing the result to the approach, shared-piece and
 * ownership checks. Problems are reported through Bad and mostly let validation go on; most loop
 * steps charge _meter one unit.
 */
namespace Torsavan.Layout.Validation;

using System;
using System.Collections.Generic;
using Dyadic = Torsavan.Layout.Solver.Dyadic;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

internal sealed partial class Run
{
	/// <summary>
	/// Walks both polylines from a[0], taken as their shared start, advancing by the shorter of the
	/// two current segments so both cursors stay on one point. It returns the shared length, the
	/// point reached and whether the paths parted. Example: a = (0,0),(0,10),(5,10) and b =
	/// (0,0),(0,20). Both go the same way and 10 is shorter, so len becomes 10 and at becomes
	/// (0,10). Then a turns while b goes on, giving (10, (0,10), true).
	/// </summary>
	private (Dyadic, P, bool) CommonPrefix(P[] a, P[] b)
	{
		int i = 0, j = 0;
		var at = a[0];
		var len = X.Zero;
		while (true)
		{
			_meter.Charge(1);
			// a path with no further segment never parts from the other; the caller reports it
			if (i + 1 >= a.Length || j + 1 >= b.Length) return (len, at, false);
			var da = Direction(at, a[i + 1]);
			var db = Direction(at, b[j + 1]);
			// Directions are compared component by component, and any difference marks the current
			// point as the parting point.
			if (da.Item1 != db.Item1 || da.Item2 != db.Item2) return (len, at, true);
			var la = Length(at, a[i + 1]);
			var lb = Length(at, b[j + 1]);
			// When b's segment is the longer one, j stays put and the next pass measures from the
			// new point at, which still lies on that segment; equal lengths advance both cursors.
			if (la <= lb)
			{
				len = X.Add(len, la);
				at = a[i + 1];
				i++;
				if (la == lb) j++;
			}
			else
			{
				len = X.Add(len, lb);
				at = b[j + 1];
				j++;
			}
		}
	}

	/// <summary>Whether two axis-parallel segments share a point.</summary>
	private static bool Touch(P p, P q, P u, P v)
	{
		var (ap, bp, cp) = Span(p, q);
		var (au, bu, cu) = Span(u, v);
		// Parallel segments touch when their third span values are equal and their bound ranges
		// overlap. Crossing segments touch when each one's third value lies within the other's
		// bounds.
		if (Horizontal(p, q) == Horizontal(u, v)) return cp == cu && X.Max(ap, au) <= X.Min(bp, bu);
		return cu >= ap && cu <= bp && cp >= au && cp <= bu;
	}

	/// <summary>Whether two members touch again anywhere after the point where they part.</summary>
	private bool MeetAgain(P[] a, P[] b, Dyadic distance, P at)
	{
		// Starts at the segments holding the parting distance on each path. The pair where both
		// part is skipped, since they meet at the parting point itself. Each first segment is
		// clipped to begin at that point, so ink before it is never compared.
		int fromA = SegmentAt(a, distance), fromB = SegmentAt(b, distance);
		for (int i = fromA; i + 1 < a.Length; i++)
			for (int j = fromB; j + 1 < b.Length; j++)
			{
				_meter.Charge(1);
				if (i == fromA && j == fromB) continue;
				var p = i == fromA ? at : a[i];
				var q = j == fromB ? at : b[j];
				if (Touch(p, a[i + 1], q, b[j + 1])) return true;
			}
		return false;
	}

	/// <summary>
	/// Whether every member leaves the anchor along its outward direction and turns at a point of its
	/// own, so the members cross the anchor's line as a bus.
	/// </summary>
	private bool AcrossBus(DrawnTree t, PlaceName place)
	{
		var (outX, outY) = PlaceF32.Outward(place);
		// the turning points must be distinct
		var lines = InputSized.Set(_meter, t.Members.Length, $"{nameof(Run)}.multiway.busTurns");
		// Returns false at the first member without a usable route of at least three points, or
		// whose first segment is not outward. The second point, the first turn, is keyed as an
		// "x,y" string, so a turn shared with another member also fails.
		foreach (var id in t.Members)
		{
			_meter.Charge(1);
			if (!_routes.TryGetValue(id, out var r) || !r.Usable || r.Points.Length < 3
				|| Direction(r.Points[0], r.Points[1]) != (outX, outY)) return false;
			if (!InputSized.Add(lines, $"{r.Points[1].X},{r.Points[1].Y}")) return false;
		}
		return true;
	}

	/* ------------------------------------ the multiway split decision tree ------------------------------------ */
	/*
	 * A tree's members leave one site of a decision together along its outward direction, share a trunk
	 * and part at split points; each member then reaches its own target.
	 */

	/// <summary>The slot of an arm's direction: (1,0), (-1,0), (0,1), and any other as (0,-1).</summary>
	private static int ArmSlot(int dx, int dy) =>
		(dx, dy, 0) switch { (1, 0, _) => 0, (-1, 0, _) => 1, (0, 1, _) => 2, _ => 3 };

	/// <summary>The direction of an arm slot.</summary>
	private static (int, int) ArmDirection(int slot) => slot switch
		{ 0 => (1, 0), 1 => (-1, 0), 2 => (0, 1), _ => (0, -1) };

	/// <summary>
	/// Validates one declared multiway tree: its record, its anchor site and topology, its members'
	/// routes, their split points and shared pieces. <paramref name="twice"/> marks a tree that shares
	/// an edge or its anchor place with another declared tree.
	/// </summary>
	private TreeInfo MultiwayRebuild(DrawnTree t, bool twice)
	{
		var id = t.TreeId;
		// Set before any check, so the flag holds even when the tree is rejected just below.
		_multiwayDeclared = true;
		_meter.Charge(1);
		// Without a parsed place on a drawn node there is no anchor point to measure from, so the
		// tree is reported and dropped with null.
		if (!PlaceF32.TryParse(t.Place, out var place) || !_nodes.TryGetValue(t.NodeId, out var anchor))
		{
			Bad(ValidationRule.TreeRecord, $"multiway tree {id} names the anchor {t.NodeId} {t.Place}, which is not a place of a drawn node", id);
			return null;
		}
		if (!string.Equals(id, $"{nameof(MultiwaySplit)}:{t.NodeId}:{t.Place}", StringComparison.Ordinal))
			Bad(ValidationRule.TreeRecord, $"multiway tree {id} is not named by its kind, node and place, {nameof(MultiwaySplit)}:{t.NodeId}:{t.Place}", id);
		if (twice) Bad(ValidationRule.TreeRecord, $"multiway tree {id} shares an edge or its anchor place with another declared tree", id);
		if (!string.Equals(t.Family, MultiwaySplitFamily, StringComparison.Ordinal))
			Bad(ValidationRule.TreeRecord, $"multiway tree {id} names the family {t.Family ?? "(none)"}, not multiway-split/1", id);
		var lanedTrunk = string.Equals(t.Topology, LaneTrunkTopology, StringComparison.Ordinal);
		// Because && binds tighter than ||, a shared label is reported only when the topology is
		// not the laned trunk; arrowheads, a bundle, targets or a construction are reported in
		// every case.
		if (t.Arrowheads != null || t.Bundle != null || t.SharedLabel is not null && !lanedTrunk || !t.Targets.IsEmpty || t.Construction != null)
			Bad(ValidationRule.TreeRecord, $"multiway tree {id} carries arrowheads, a bundle rule, a shared label, targets or a construction; " +
				"each member keeps its own arrowhead and label", id);
		var site = PlanPlace(t.NodeId, place);
		// The conditional applies to the whole || expression. The expected topology is "bus" at a
		// bottom site, or at a left or right site when the record says "bus" and AcrossBus holds;
		// any other site expects "spine".
		var topology = site == Side.Bottom || (site is Side.Left or Side.Right) && string.Equals(t.Topology, "bus", StringComparison.Ordinal) && AcrossBus(t, place) ? "bus" : "spine";
		// A lane-bus or laned-trunk record admitted by LaneBusAdmitted skips the topology
		// comparison below.
		var bus = (string.Equals(t.Topology, "lane-bus", StringComparison.Ordinal) || lanedTrunk) && LaneBusAdmitted(t, site);
		if (!bus && !string.Equals(t.Topology, topology, StringComparison.Ordinal))
			Bad(ValidationRule.MultiwayTreeShape, $"multiway tree {id} records the topology {t.Topology ?? "(none)"}; " +
				$"a tree at its decision's plan {site?.ToString() ?? "unmapped"} site is a {topology}", id);
		if (t.TrackFamily == null)
		{
			Bad(ValidationRule.TreeRecord, $"multiway tree {id} names no approach track family", id);
		}
		else if (!string.Equals(t.TrackFamily, MultiwayTracksFamily, StringComparison.Ordinal))
		{
			Bad(ValidationRule.MultiwayTreeShape, $"multiway tree {id} names the approach track family {t.TrackFamily}, " +
				"which link-compact-lanes/4+structural/1 does not admit", id);
		}
		if (!SplitAnchor(t.NodeId))
			Bad(ValidationRule.MultiwayTreeShape, $"multiway tree {id} is anchored at {t.NodeId}, which is not a decision", id);
		if (site == null || site == Side.Top) Bad(ValidationRule.MultiwayTreeShape,
			$"multiway tree {id} leaves its decision's flow-start side, which never carries a forward departure", id);
		var n = t.Members.Length;
		if (n < 2) Bad(ValidationRule.TreeRecord, $"multiway tree {id} has {n} member(s); at least two are needed", id);
		var seen = InputSized.Set(_meter, n, $"{nameof(Run)}.multiway.members");
		foreach (var m in t.Members)
		{
			_meter.Charge(1);
			if (!InputSized.Add(seen, m)) Bad(ValidationRule.TreeRecord, $"multiway tree {id} lists member {m} twice", id, m);
			if (!_routes.TryGetValue(m, out var r) || !r.Usable) Bad(ValidationRule.TreeRecord, $"multiway tree {id} lists member {m}, which has no usable route", id, m);
		}
		// seen.Count falls short of n exactly when a member was listed twice, so record problems
		// stop the run before any geometry is read.
		if (n < 2 || seen.Count != n) return null; // the problems above were reported
		// every member needs a usable route before the geometry is read
		foreach (var m in t.Members)
			if (!_routes.TryGetValue(m, out var r) || !r.Usable) return null;
		var (outX, outY) = PlaceF32.Outward(place);
		var a = anchor.Places[(int)place];
		var anchorPoint = Pt(a.Item1, a.Item2);
		var order = InputSized.Array<string>(_meter, n, $"{nameof(Run)}.multiway.order");
		var paths = InputSized.Array<P[]>(_meter, n, $"{nameof(Run)}.multiway.paths");
		// members go to distinct targets
		var targets = InputSized.Set(_meter, n, $"{nameof(Run)}.multiway.targets");
		// Trees bound to a laned fold take their flow sign from the anchor's band rather than the
		// global one.
		var flowSign = _lanedFoldBound ? BandFlowSign(t.NodeId) : FlowSign();
		var ok = true;
		for (var i = 0; i < n; i++)
		{
			_meter.Charge(1);
			var id2 = t.Members[i];
			order[i] = id2;
			var r = _routes[id2];
			paths[i] = r.Points;
			// A member leaving another node gets both the shape and the anchor report, while one
			// leaving the right node at another place gets only the anchor report. Either way ok
			// turns false and its remaining checks are skipped.
			if (!string.Equals(r.Request.From.Value, t.NodeId, StringComparison.Ordinal) || r.From != place)
			{
				if (!string.Equals(r.Request.From.Value, t.NodeId, StringComparison.Ordinal))
					Bad(ValidationRule.MultiwayTreeShape, $"member {id2} of {id} leaves {r.Request.From.Value}; " +
						$"the members of one decision leave one admissible site of that decision", id, id2);
				Bad(ValidationRule.TreeAnchor, $"member {id2} of {id} does not start at the {t.Place} place of {t.NodeId}", id, id2);
				ok = false;
				continue;
			}
			var (sx, sy) = Direction(r.Points[0], r.Points[1]);
			if (sx != outX || sy != outY)
			{
				Bad(ValidationRule.TreeSpine, $"member {id2} of {id} leaves the anchor toward {SideName(sx, sy)}, " +
					$"not along its site's outward direction toward {SideName(outX, outY)}", id, id2);
				ok = false;
				continue;
			}
			if (_natural != null && _natural.Contains(id2))
				Bad(ValidationRule.TreeMember, $"member {id2} of {id} is a natural return, which is never a member", id, id2);
			if (!InputSized.Add(targets, r.Request.To.Value))
				Bad(ValidationRule.MultiwayTreeShape, $"member {id2} of {id} shares its target {r.Request.To.Value} " +
					$"with another member; members go to distinct targets", id, id2);
			for (var j = 0; j + 1 < r.Points.Length; j++)
			{
				_meter.Charge(1);
				// Each segment of the member is tested against the flow sign unless the relaxation
				// admits lines against flow.
				if (!Relaxations.LinesAgainstFlow && AgainstFlow(r.Points[j], r.Points[j + 1], flowSign))
					Bad(ValidationRule.MultiwayTreeShape, $"member {id2} of {id} runs against the flow on segment {j}", id, id2);
			}
		}
		if (lanedTrunk && bus) LaneTrunkSharedLabel(t, order);
		var lastResort = t.LastResort;
		if (lastResort != null) LastResortMark(t, lastResort, lanedTrunk && bus, !lanedTrunk && bus, order);
		var info = new TreeInfo { Declared = t, Multiway = true, Node = t.NodeId, Place = place, Anchor = anchorPoint, Dx = outX, Dy = outY, Members = order };
		// info is built before the pairwise checks, so a tree whose members start wrongly still
		// returns its anchor and member order, only without split points.
		if (!ok) return info;
		/*
		 * The common prefix of every pair of members: the length they share from the anchor and the point
		 * where they part. Each member's private start is the longest prefix it shares with any other.
		 */
		var priv = InputSized.Array<Dyadic>(_meter, n, $"{nameof(Run)}.multiway.privateStart");
		var at = InputSized.Array<P>(_meter, n, $"{nameof(Run)}.multiway.prefix");
		var splits = new GrowthList<MultiwaySplitPoint>(_meter, $"{nameof(Run)}.multiway.splitPoints");
		// Each unordered pair is compared once. priv and at keep, per member, the longest shared
		// length over all partners and the point where it ends.
		for (var i = 0; i < n; i++)
			for (var j = i + 1; j < n; j++)
			{
				_meter.Charge(1);
				var (len, split, ordinary) = CommonPrefix(paths[i], paths[j]);
				if (!ordinary)
				{
					Bad(ValidationRule.MultiwayTreeShape, $"members {order[i]} and {order[j]} of {id} never part: " +
						$"one ends on the other's ink at {split}", id, order[i], order[j]);
					ok = false;
					continue;
				}
				if (len > priv[i]) (priv[i], at[i]) = (len, split);
				if (len > priv[j]) (priv[j], at[j]) = (len, split);
				var found = false;
				// A linear search deduplicates split points by distance and point, so three
				// members parting at one place add a single point.
				for (var k = 0; k < splits.Count && !found; k++)
				{
					_meter.Charge(1);
					found = splits[k].Distance == len && splits[k].At == split;
				}
				if (!found) splits.Add(new MultiwaySplitPoint { At = split, Distance = len });
				if (MeetAgain(paths[i], paths[j], len, split))
					Bad(ValidationRule.MultiwayTreeShape, $"members {order[i]} and {order[j]} of {id} meet again after they part at {split}", id, order[i], order[j]);
			}
		if (!ok) return info;
		/*
		 * The description: every split point, the members passing it and each member's arm leaving it.
		 */
		var points = InputSized.Array<MultiwaySplitPoint>(_meter, splits.Count, $"{nameof(Run)}.multiway.points");
		for (var i = 0; i < points.Length; i++)
		{
			_meter.Charge(1);
			points[i] = splits[i];
		}
		var armCount = InputSized.Array<int>(_meter, 4, $"{nameof(Run)}.multiway.arms");
		// MultiwaySplit fills First, Last and the arm ranges in place, so it must run before the
		// sort, whose tie-break reads First.
		foreach (var sp in points) MultiwaySplit(id, sp, paths, armCount);
		// Sorting by distance puts the point nearest the anchor first, which the trunk-length
		// check reads as points[0].
		Sorting.Sort(_meter, points, Comparer<MultiwaySplitPoint>.Create((x, y) => x.Distance != y.Distance ?
			x.Distance.CompareTo(y.Distance) : x.First.CompareTo(y.First)));
		info.SplitPoints = points;
		info.Private = priv;
		info.PrivateAt = at;
		var reach = TerminalReach();
		if (points.Length > 0 && points[0].Distance < reach)
			Bad(ValidationRule.MultiwayTreeShape, $"the trunk of {id} is {X.S(points[0].Distance)} long, from the anchor to its first split point " +
				$"{points[0].At}; at least {X.S(reach)} is needed", id);
		// the spacing between nested split points along their shared ink: each point is compared with the
		// nearest earlier point whose member range contains its own
		for (var i = 1; i < points.Length; i++)
			for (var k = i - 1; k >= 0; k--)
			{
				_meter.Charge(1);
				// Points whose member range does not contain point i's, or that lie no nearer the
				// anchor, are passed over. The first remaining point is the nearest enclosing one,
				// and the walk stops there whether or not the gap is short. Example: a point at 50
				// owning members 2..3 under one at 40 owning 1..3 gives a gap of 10.
				if (points[k].First > points[i].First || points[k].Last < points[i].Last) continue;
				if (points[k].Distance >= points[i].Distance) continue;
				var gap = X.Sub(points[i].Distance, points[k].Distance);
				if (gap >= JunctionSpacing) break;
				Bad(ValidationRule.MultiwayTreeShape, $"split points {points[k].At} and {points[i].At} of {id} are {X.S(gap)} apart along the shared ink; at least 19 are needed", id);
				break;
			}
		// Each split point is checked by the family junction region rule.
		foreach (var sp in points) FamilyJunctionInRegion(t, ValidationRule.MultiwayTreeShape, sp.At, true);
		MultiwayApproaches(id, info, paths);
		info.Shared = MultiwayShared(id, paths, priv, points);
		MultiwayOwnership(t, info, paths);
		return info;
	}

	/// <summary>
	/// Fills one split point from the members passing it: 1-based First and Last positions, with 0
	/// meaning unset, and the incoming direction. For each arm slot it also records the first and
	/// last member leaving that way. armCount is a four-slot buffer reused across calls and cleared
	/// here.
	/// </summary>
	private void MultiwaySplit(string id, MultiwaySplitPoint sp, P[][] paths, int[] armCount)
	{
		var members = 0;
		for (var k = 0; k < 4; k++) armCount[k] = 0;
		for (var j = 0; j < paths.Length; j++)
		{
			_meter.Charge(1);
			if (!Passes(paths[j], sp)) continue;
			members++;
			if (sp.First == 0) sp.First = j + 1;
			sp.Last = j + 1;
			(sp.InDx, sp.InDy) = DirectionBefore(paths[j], sp.Distance);
			var (outX, outY) = DirectionAfter(paths[j], sp.Distance);
			var slot = ArmSlot(outX, outY);
			armCount[slot]++;
			if (sp.ArmFirst[slot] == 0) sp.ArmFirst[slot] = j + 1;
			sp.ArmLast[slot] = j + 1;
		}
		// Contiguity is tested by count. If members 1, 2 and 4 pass, First is 1 and Last is 4, a
		// span of 4 against a count of 3, so it is reported.
		if (members != sp.Last - sp.First + 1)
			Bad(ValidationRule.MultiwayOwnership, $"the members passing split point {sp.At} of {id} are not one contiguous range of its member order", id);
		for (var k = 0; k < 4; k++)
		{
			_meter.Charge(1);
			if (armCount[k] == 0) continue;
			var (dx, dy) = ArmDirection(k);
			if (armCount[k] != sp.ArmLast[k] - sp.ArmFirst[k] + 1)
				Bad(ValidationRule.MultiwayOwnership, $"the members leaving split point {sp.At} of {id} toward {SideName(dx, dy)} " +
					$"are not one contiguous range of its member order", id);
			// an arm going back along the incoming ink is a reversal
			if (dx == -sp.InDx && dy == -sp.InDy)
				Bad(ValidationRule.MultiwayTreeShape, $"a member of {id} reverses at split point {sp.At}; " +
					$"a split junction's out-arms are orthogonal to its incoming ink or continue it", id);
		}
	}

	private void MultiwayApproaches(string id, TreeInfo info, P[][] paths)
	{
		// Lane-bus trees get only their own approach rule. Laned trunks get theirs and then the
		// generic check below as well.
		if (IsLaneBus(info)) { LaneBusApproaches(id, info, paths); return; }
		if (IsLaneTrunk(info)) LaneTrunkApproaches(id, info, paths);
		for (var i = 0; i < paths.Length; i++)
		{
			var p = paths[i];
			var travelled = X.Zero;
			var bends = 0;
			// Length is summed up to vertex j, and only vertices strictly past the member's
			// private start are counted. Example: with priv 30 and vertices at 10, 30 and 50, a
			// bend at 30 is ignored and one at 50 counts. A two-point path has no inner vertex and
			// no bends.
			for (var j = 1; j + 1 < p.Length; j++)
			{
				_meter.Charge(1);
				travelled = X.Add(travelled, Length(p[j - 1], p[j]));
				if (travelled <= info.Private[i]) continue; // bends on the shared prefix do not count
				var ax = Direction(p[j - 1], p[j]).Item1;
				var bx = Direction(p[j], p[j + 1]).Item1;
				// Parsed as (ax != 0) != (bx != 0), which compares whether each segment is
				// horizontal; a bend is a switch between horizontal and vertical.
				if (ax != 0 != (bx != 0)) bends++;
			}
			var (ex, ey) = Direction(p[p.Length - 2], p[p.Length - 1]);
			// A member with at most one bend can still fail when its final segment runs opposite
			// to the site's outward direction.
			if (bends > 1)
			{
				Bad(ValidationRule.MultiwayTreeShape, $"member {info.Members[i]} of {id} approaches its target outside {MultiwayTracksFamily}: " +
					$"{bends} bends after its private start {info.PrivateAt[i]}, at most one", id, info.Members[i]);
			}
			else if (ex == -info.Dx && ey == -info.Dy)
			{
				Bad(ValidationRule.MultiwayTreeShape, $"member {info.Members[i]} of {id} approaches its target outside {MultiwayTracksFamily}: " +
					$"it arrives travelling back toward its site", id, info.Members[i]);
			}
		}
	}

	/// <summary>The shared prefixes of the members as point-to-point pieces, broken at every split point.</summary>
	private MultiwayPiece[] MultiwayShared(string id, P[][] paths, Dyadic[] priv, MultiwaySplitPoint[] points)
	{
		var found = new GrowthList<MultiwayPiece>(_meter, $"{nameof(Run)}.multiway.segments");
		for (var i = 0; i < paths.Length; i++)
		{
			var p = paths[i];
			var at = X.Zero;
			var travelled = X.Zero;
			var start = p[0];
			var j = 0;
			// Walks the member's prefix up to priv[i], cutting at its own segment ends and at any
			// split point whose range includes it that falls strictly inside the current piece.
			// Example: priv 40, segments 25 and 30, a split at 15 gives pieces 0–15, 15–25 and
			// 25–40.
			while (at < priv[i] && j + 1 < p.Length)
			{
				_meter.Charge(1);
				var edge = X.Add(travelled, Length(p[j], p[j + 1]));
				var end = X.Min(edge, priv[i]);
				// a split point this member passes inside the segment ends the piece there
				foreach (var sp in points)
				{
					_meter.Charge(1);
					if (sp.First <= i + 1 && i + 1 <= sp.Last && sp.Distance > at && sp.Distance < end) end = sp.Distance;
				}
				// Toward places the cut point along the current segment at the offset from its
				// start vertex.
				var to = Toward(p[j], p[j + 1], X.Sub(end, travelled));
				MultiwayPieceOnce(id, paths, found, start, to, at, end);
				at = end;
				start = to;
				// The segment index advances only when the piece reached the segment's end; a cut
				// at a split point leaves j on the same segment for the next piece.
				if (end == edge) { j++; travelled = edge; }
			}
		}
		var pieces = InputSized.Array<MultiwayPiece>(_meter, found.Count, $"{nameof(Run)}.multiway.pieces");
		for (var i = 0; i < pieces.Length; i++)
		{
			_meter.Charge(1);
			pieces[i] = found[i];
		}
		// Pieces are ordered by start distance, then by first owner.
		Sorting.Sort(_meter, pieces, Comparer<MultiwayPiece>.Create((x, y) => x.From != y.From ? x.From.CompareTo(y.From) : x.First.CompareTo(y.First)));
		return pieces;
	}

	private void MultiwayPieceOnce(string id, P[][] paths, GrowthList<MultiwayPiece> found, P start, P end, Dyadic from, Dyadic to)
	{
		// Pieces are matched by both end points, so a piece every owner walks is recorded only
		// once.
		for (var h = 0; h < found.Count; h++)
		{
			_meter.Charge(1);
			if (found[h].Start == start && found[h].End == end) return; // already recorded from its first member
		}
		var count = 0;
		var first = 0;
		var last = 0;
		for (var j = 0; j < paths.Length; j++)
		{
			_meter.Charge(1);
			// A member owns the piece when its points at distances from and to are start and end.
			// Owners are 1-based member positions and are checked for contiguity the same way as
			// split points.
			if (PointAt(paths[j], from) != start || PointAt(paths[j], to) != end) continue;
			count++;
			if (first == 0) first = j + 1;
			last = j + 1;
		}
		if (count != last - first + 1) Bad(ValidationRule.MultiwayOwnership, $"the shared interval {start} to {end} of {id} is owned by members that are not one contiguous range of its member order", id);
		found.Add(new MultiwayPiece { Start = start, End = end, From = from, First = first, Last = last });
	}
}
