using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
	/// <summary>The laned placement pass. It finds the decisions whose forward branches a proposed
	/// lane can straighten, the targets that only those decisions feed, and the side arrangements
	/// each member may take. It returns null when there is no lane, no candidate, or no member.</summary>
	private static PlacementFamily? LanedPlacement(DomainRequest req, ISet<EdgeId> returns, Action? step, ImmutableArray<BendLicence> licences)
	{
		// No proposed lanes, no bend to shape.
		if (req.Lanes.Length == 0)
			return null;
		// Forward structural edges without authored sides; authored sides are left to the
		// corridor's route search.
		var forward = req.Edges.Where(e => !returns.Contains(e.Id)
			&& e.FromSide is null && e.ToSide is null).OrderBy(e => e.Id, EdgeId.Ordinal).ToList();
		// Both ends of every return stay with the corridor.
		var returnEnds = req.Edges.Where(e => returns.Contains(e.Id)).SelectMany(e => new[] { e.From, e.To }).ToHashSet();
		// 3a (called diverging) and 3c (called cyclical) decisions are the committed fork's
		// cases, not a placement's.
		var committed = ThreeWayDecisions(req, returns, step).ToHashSet();
		// Branches under a licensed space-overflow bend are not placed by the lane.
		var spaceBent = new HashSet<EdgeId>();
		// A default licence array has nothing to enumerate, so it is skipped rather than read.
		if (!licences.IsDefault)
			foreach (var l in licences.Where(l => l.Kind == BendLicenceKind.SpaceOverflow))
				spaceBent.UnionWith(l.Branches);
		var laneBranch = req.Nodes.Select(n => n.Id).Where(n => forward.Any(e => e.From.Equals(n))).ToHashSet();
		// The forward depth of every node, read once the depths are known.
		var toSink = new Dictionary<NodeId, int>();
		var candidates = new List<NodeId>();
		foreach (var d in req.Nodes.Where(n => n.Kind == ShapeKind.Decision).Select(n => n.Id))
		{
			step?.Invoke();
			var run = forward.Where(e => e.From.Equals(d)).ToList();
			var into = forward.Where(e => e.To.Equals(d)).ToList();
			// A committed fork and a decision on a return keep their cases; a candidate has one
			// or two forward outgoing edges and at most one forward in-edge.
			if (committed.Contains(d) || returnEnds.Contains(d)
				|| run.Count is > 2 or 0
				|| into.Count > 1)
				continue;
			// Two outgoing edges to one node, a space-overflow branch, no branch whose target
			// another forward edge also reaches, or a tee merge rule the decision out.
			if (run.Select(e => e.To).Distinct().Count() != run.Count
				|| run.Any(e => spaceBent.Contains(e.Id))
				|| !run.Any(e => forward.Any(f => f.To.Equals(e.To) && !f.From.Equals(d)))
				|| TeeMerge(req, returns, d) is not null)
				continue;
			candidates.Add(d);
		}
		if (candidates.Count == 0)
			return null;
		var depth = ForwardDepths(req, returns, step);
		int Rank(NodeId n)
		{
			// Depths are copied into the cache on first use, so each node is looked up in the
			// depth table once.
			if (!toSink.TryGetValue(n, out var rank))
				toSink[n] = rank = depth[n];
			return rank;
		}
		bool Leads(NodeId from, NodeId to) => forward.Any(e => e.From.Equals(from) && e.To.Equals(to));
		// Ordering by depth and then by ordinal id keeps the member order and role order the same
		// from run to run.
		candidates = candidates.OrderBy(d => Rank(d), IntOrder).ThenBy(d => d, NodeId.Ordinal).ToList();
		// When the admission would shrink the family the pass runs again over the survivors.
		while (true)
		{
			var familySet = candidates.ToHashSet();
			var eligible = new List<NodeId>();
			var carry = new HashSet<EdgeId>();
			foreach (var target in req.Nodes.Select(n => n.Id))
			{
				step?.Invoke();
				// Only nodes that themselves have a forward out-edge can be targets, and return
				// ends stay with the corridor.
				if (!laneBranch.Contains(target) || returnEnds.Contains(target))
					continue;
				// A target is eligible only when family members feed it and nothing else does.
				var inbound = forward.Where(e => e.To.Equals(target)).ToList();
				// A target fed by members d1 and d2 is eligible, but it is refused if a non-member
				// also feeds it, or if it has no forward in-edge.
				if (inbound.Count == 0 || !inbound.Any(e => familySet.Contains(e.From)) || inbound.Any(e => !familySet.Contains(e.From)))
					continue;
				eligible.Add(target);
				foreach (var e in inbound)
					carry.Add(e.Id);
			}
			var eligibleSet = eligible.ToHashSet();
			var order = new[] { Side.Bottom, Side.Right, Side.Left, Side.Top };
			var members = ImmutableArray.CreateBuilder<NodeId>();
			var roles = ImmutableArray.CreateBuilder<ImmutableArray<LanedRole>>();
			foreach (var d in candidates)
			{
				var branches = forward.Where(e => e.From.Equals(d)).ToList();
				// Branches into the lane reach the decision itself or an eligible target; the
				// remaining branches are shells.
				var inLane = branches.Where(e => e.To.Equals(d) || eligibleSet.Contains(e.To)).OrderBy(e => Rank(e.To), IntOrder).ThenBy(e => e.Id, EdgeId.Ordinal).ToList();
				// A candidate with no branch into the lane has nothing to place and is dropped.
				if (inLane.Count == 0)
					continue;
				// When the first in-lane target itself leads to the second, the order flips so the
				// downstream target takes the south slot and the upstream one takes the side.
				if (inLane.Count == 2 && Leads(inLane[0].To, inLane[1].To))
					inLane.Reverse();
				var normal = new Dictionary<EdgeId, Side>();
				var shelves = branches.Where(e => !e.To.Equals(d) && !eligibleSet.Contains(e.To));
				foreach (var e in shelves)
					normal[e.Id] = Rank(e.To) > Rank(d) ? Side.Right : Side.Left;
				normal[inLane[0].Id] = Side.Bottom;
				if (inLane.Count == 2)
				{
					var backTo = forward.Where(f => f.To.Equals(inLane[1].To) && !f.From.Equals(d)).Select(f => Rank(f.From)).ToList();
					// The second in-lane branch goes west only when the first other feeder of its
					// target is shallower than the decision.
					normal[inLane[1].Id] = backTo.Count > 0 && backTo[0] < Rank(d) ? Side.Left : Side.Right;
				}
				// Every arrangement of distinct sides over the branches; the first normal one
				// leads the member's roles, the others follow as variants.
				var all = new List<ImmutableArray<(EdgeId, Side)>>();
				// Builds every assignment of distinct sides to the branches in south, east, west,
				// north order. Two branches give 4 × 3 = 12 arrangements. Each is sorted by edge
				// id so that arrangements compare by edge rather than by visiting order.
				void Go(int k, List<(EdgeId, Side)> acc)
				{
					if (k == branches.Count)
					{
						all.Add([.. acc.OrderBy(x => x.Item1, EdgeId.Ordinal)]);
						return;
					}
					foreach (var side in order)
					{
						if (acc.Any(x => x.Item2 == side))
							continue;
						acc.Add((branches[k].Id, side));
						Go(k + 1, acc);
						acc.RemoveAt(acc.Count - 1);
					}
				}
				// An arrangement counts as normal only when every branch has a normal side and
				// matches it. A branch missing from the normal map makes the whole arrangement a
				// variant.
				bool Normal(ImmutableArray<(EdgeId, Side)> arrangement) => arrangement.All(x => normal.TryGetValue(x.Item1, out var side) && side == x.Item2);
				Go(0, []);
				// A candidate with no normal arrangement is dropped. That shrinks the family,
				// which can change which targets are fed only by members, so the loop then runs
				// again.
				if (all.Any(Normal))
				{
					var rolesArr = new List<LanedRole> { new LanedRole(d, all.First(Normal), true) };
					foreach (var variant in all.Where(x => !Normal(x)))
						rolesArr.Add(new LanedRole(d, variant, false));
					roles.Add([.. rolesArr]);
					members.Add(d);
				}
			}
			if (members.Count == 0)
				return null;
			if (members.Count == candidates.Count)
				return new PlacementFamily([.. members], [.. roles], [.. eligible], ImmutableHashSet.Create([.. carry]));
			// Each pass keeps only survivors, so the candidate count strictly falls until it
			// equals the member count or reaches zero.
			candidates = [.. members];
		}
	}

	/// <summary>The decisions that start a fork: no edge enters them, none of their edges is a
	/// return, carries a label, or has an authored side other than a downward leave and a top
	/// entry, and at least two edges leave them for distinct targets.</summary>
	internal static List<(NodeId Root, ImmutableArray<EdgeId> Returns)> ForkRoots(DomainRequest req, ISet<EdgeId> returns, Action? step)
	{
		var firstIntoChild = new HashSet<NodeId>();
		var inIntoDecision = new HashSet<NodeId>();
		var leaves = new Dictionary<NodeId, List<EdgeSpec>>();
		foreach (var e in req.Edges)
		{
			step?.Invoke();
			// Any node that some edge enters can never be a root.
			firstIntoChild.Add(e.To);
			// One unfit edge is enough to disqualify its source, whatever its other edges are.
			if (returns.Contains(e.Id) || e.HasLabel || !AuthoredSideFits(req.Map, e.FromSide, Side.Bottom) || !AuthoredSideFits(req.Map, e.ToSide, Side.Top))
				inIntoDecision.Add(e.From);
			if (!leaves.TryGetValue(e.From, out var list))
				leaves[e.From] = list = [];
			list.Add(e);
		}
		var roots = new List<(NodeId Root, ImmutableArray<EdgeId> Returns)>();
		foreach (var n in req.Nodes.OrderBy(n => n.Id, NodeId.Ordinal))
		{
			step?.Invoke();
			if (n.Kind != ShapeKind.Decision || firstIntoChild.Contains(n.Id) || inIntoDecision.Contains(n.Id) || !leaves.TryGetValue(n.Id, out var lv) || lv.Count < 2)
				continue;
			// Two leaves to one target are a repeated leaf, not a fork.
			if (lv.Select(e => e.To).Distinct().Count() != lv.Count)
				continue;
			roots.Add((n.Id, [.. lv.OrderBy(e => e.Id, EdgeId.Ordinal).Select(e => e.Id)]));
		}
		return roots;
	}

	/// <summary>The fork roots less those refused as unroutable lane-first, together with the
	/// lane-first diagnostic.</summary>
	internal static (List<(NodeId Root, ImmutableArray<EdgeId> Returns)> Roots, String? LaneFirstUnsupported) OfferedForkRoots(DomainRequest req, ISet<EdgeId> returns, Action? step)
	{
		var all = ForkRoots(req, returns, step);
		// The refused roots and the diagnostic come back together, and the diagnostic is passed on
		// even when nothing is refused.
		String? unsupported; (var refused, unsupported) = ForkLanedUnsupported(req, all, step);
		return refused.Count > 0 ? ( all.Where(r => !refused.Contains(r.Root)).ToList(), unsupported ) : ( all, unsupported );
	}

	/// <summary>The fork roots with more edges than the row's branch shelf holds: three, or four
	/// when one of the edges ends at a node that leaves nowhere. Empty when the request proposes
	/// lanes; a root that a participant's edges leave is skipped.</summary>
	internal static List<String> ForkRootsOverCapacity(DomainRequest req, IReadOnlyList<(NodeId Root, ImmutableArray<EdgeId> Returns)> roots, IReadOnlyList<(NodeId Root, ImmutableArray<EdgeId> Returns)> participants, Action? step)
	{
		var overCapacity = new List<String>();
		// Any lane proposal rides the structural fan shortcut — only the lane-free shape is read here.
		if (req.Lanes.Length != 0 || roots.Count == 0)
			return overCapacity;
		var sources = new HashSet<NodeId>();
		foreach (var e in req.Edges)
		{
			step?.Invoke();
			sources.Add(e.From);
		}
		// The nodes a participant's edges leave.
		var returningInto = new HashSet<NodeId>();
		// The edge ids a participant lists are read as edges here, and their sources exclude the
		// matching roots.
		foreach (var (_, reviewed) in participants)
			foreach (var y in reviewed)
			{
				step?.Invoke();
				returningInto.Add(req.Edge(y).From);
			}
		foreach (var (root, returns) in roots)
		{
			step?.Invoke();
			if (returningInto.Contains(root))
				continue;
			// The shelf holds three branches, or four once any target has no outgoing edge. For
			// example, a root with four edges whose targets all leave somewhere is over capacity,
			// while one sink among them lets it fit.
			var side = 3;
			foreach (var y in returns)
			{
				step?.Invoke();
				if (!sources.Contains(req.Edge(y).To))
				{
					side = 4;
					break;
				}
			}
			if (returns.Length > side)
				overCapacity.Add(root.Value);
		}
		return overCapacity;
	}

	private static bool AuthoredSideFits(FrameMap map, PhysicalPlace? authored, Side required)
	{
		// An authored place fits only if it maps to a plan side equal to the required one. An
		// unmapped place fails, and no authored place always fits.
		if (authored is PhysicalPlace place)
			return PlaceMap.ToPlan(map, place).TryGetValue(out var side) && side == required;
		return true;
	}
}
