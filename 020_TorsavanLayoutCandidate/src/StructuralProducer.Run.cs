/*
 * Assigns shapes and attachment sides to edges that leave or enter a node as a group. LaneTrees
 * handles groups crossing into another lane, merging them into a shared fork or join tree.
 * ParallelEdges handles two or three edges between the same pair of nodes in one lane, giving one
 * a straight path and the rest U-shaped corridors on free sides. Each placement checks and claims
 * node sides through Free, Set, Claim and _ends, so earlier placements limit later ones. Label
 * ordering helpers sit at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
	private sealed partial class Run
	{
		/// <summary>
		/// Adds an edge to an existing tree. A join tree is found at the target node's side and a
		/// fork tree at the source's; the edge then claims only its other end. An edge that is
		/// already assigned is rejected, so each edge joins at most one tree.
		/// </summary>
		private void SetShared(EdgePlan p, Shape shape, Side from, Side to, int sign, bool join)
		{
			if (p.Assigned)
				throw new Failure("UnsupportedEdgeShape", "edge " + p.Spec.Id.Value + " is assigned twice");
			var tree = join ? TreeAt(true, p.Spec.To, to) : TreeAt(false, p.Spec.From, from);
			if (join) Claim(p.Spec.From, from, p.Spec.Id);
			else Claim(p.Spec.To, to, p.Spec.Id);
			tree.Members.Add(p); p.Tree = tree;
			p.Shape = shape; p.From = from; p.To = to; p.Sign = sign; p.Assigned = true;
		}

		/// <summary>
		/// Nodes are visited in request order, limited to those with a depth entry. A lifted node
		/// (one that is not Triggered) only shares a side when SideNeedsShare and PlacesFree both
		/// agree. Otherwise a group that cannot be placed throws instead of being skipped.
		/// </summary>
		private void LaneTrees()
		{
			var anyEnds = _v4 && SharedStretches;
			foreach (var n in _req.Nodes.Select(x => x.Id).Where(_depth.ContainsKey))
			{
				At("shared ink across lanes", n);
				var lifted = !Triggered(n);
				if (ForkAllowed(n) || lifted)
				{
					// Outgoing forward edges are grouped by target lane, in lane order, and each
					// group of two or more becomes one fork.
					foreach (var grp in ForwardOut(n).Where(p => LaneOf(p.Spec.To) != LaneOf(n))
						.GroupBy(p => LaneOf(p.Spec.To)).OrderBy(g => g.Key, IntOrder))
					{
						var edges = grp.ToList();
						if (edges.Count < 2) continue;
						if (lifted && !SideNeedsShare(n, edges.Count, true)) continue;
						var side = Facing(LaneOf(n), grp.Key);
						// The fork leaves n on the side facing the target lane; sign is +1 for
						// Right and -1 for Left. The join below uses the mirrored rule.
						var sign = side == Side.Right ? 1 : -1;
						if (lifted && !PlacesFree(n, side, edges, true)) continue;
						foreach (var e in edges)
						{
							_b.Step();
							if (!Free(e.Spec.To, Side.Top))
								throw new Failure("TreePlacesExhausted", $"fork member {e.Spec.Id.Value} needs Top of {e.Spec.To.Value}, which {_ends[(e.Spec.To, Side.Top)].Value} holds");
						}
						if (!Free(n, side))
							throw new Failure("TreePlacesExhausted", $"the fork into lane {Inv.S(grp.Key)} needs {side} of {n.Value}, which {_ends[(n, side)].Value} holds");
						// The first member goes through Set. Every later member passes through
						// SetShared, which reuses the tree at n's side and claims only its
						// target's Top.
						Set(edges[0], Shape.SideDown, side, Side.Top, sign);
						foreach (var e in edges.Skip(1)) SetShared(e, Shape.SideDown, side, Side.Top, sign, false);
						// edges[1] is the first member placed by SetShared, so its Tree is the
						// fork's shared tree.
						if (lifted) edges[1].Tree.SharedSide = true;
						// Targets are recorded as one row, kept in the group's order.
						_rows.Add(edges.Select(q => q.Spec.To).ToList());
						Note($"fork {n.Value} {side}", string.Join(", ", edges.Select(q => q.Spec.Id.Value)) + "; targets on one row in that order");
					}
				}
				if (JoinAllowed(n) || lifted && Entries(n) >= 2)
				{
					foreach (var grp in ForwardIn(n).Where(p => LaneOf(p.Spec.From) != LaneOf(n))
						.GroupBy(p => LaneOf(p.Spec.From)).OrderBy(g => g.Key, IntOrder))
					{
						var edges = grp.ToList();
						if (edges.Count < 2) continue;
						if (lifted && !SideNeedsShare(n, edges.Count, false)) continue;
						var side = Facing(LaneOf(n), grp.Key);
						var sign = side == Side.Left ? 1 : -1;
						if (lifted && !PlacesFree(n, side, edges, false)) continue;
						foreach (var e in edges)
						{
							_b.Step();
							if (!Free(e.Spec.From, Side.Bottom))
								throw new Failure("TreePlacesExhausted", $"join member {e.Spec.Id.Value} needs Bottom of {e.Spec.From.Value}, which {_ends[(e.Spec.From, Side.Bottom)].Value} holds");
						}
						if (!Free(n, side))
							throw new Failure("TreePlacesExhausted", $"the join from lane {Inv.S(grp.Key)} needs {side} of {n.Value}, which {_ends[(n, side)].Value} holds");
						// Joins enter each source from Bottom and reach n on the side facing the
						// source lane.
						Set(edges[0], Shape.DownSide, Side.Bottom, side, sign);
						foreach (var e in edges.Skip(1)) SetShared(e, Shape.DownSide, Side.Bottom, side, sign, true);
						if (lifted) edges[1].Tree.SharedSide = true;
						Note($"join {n.Value} {side}", string.Join(", ", edges.Select(q => q.Spec.Id.Value)));
					}
				}
			}
		}

		/// <summary>
		/// other counts n's forward edges outside this group. With no other edges a share needs
		/// three members; otherwise two are enough. For example, two edges and no others gives 2
		/// &gt; 2, false. Two edges plus one other gives 2 &gt; 1, true.
		/// </summary>
		private bool SideNeedsShare(NodeId n, int count, bool outgoing)
		{
			var other = (outgoing ? ForwardOut(n) : ForwardIn(n)).Count() - count;
			return count > (other == 0 ? 2 : 1);
		}

		/// <summary>
		/// Performs the same checks LaneTrees uses to throw, but returns false so that a lifted
		/// node skips the group instead.
		/// </summary>
		private bool PlacesFree(NodeId n, Side side, List<EdgePlan> members, bool fork)
		{
			if (!Free(n, side)) return false;
			foreach (var e in members)
			{
				_b.Step();
				if (!Free(fork ? e.Spec.To : e.Spec.From, fork ? Side.Top : Side.Bottom)) return false;
			}
			return true;
		}

		private void ParallelEdges()
		{
			// Same-lane forward edges are grouped by (From, To), keeping groups of two or more.
			// Groups are taken by descending source depth, then by source and target ordinal, to
			// give a fixed order.
			foreach (var run in Forward.Where(p => LaneOf(p.Spec.From) == LaneOf(p.Spec.To))
				.GroupBy(p => (p.Spec.From, p.Spec.To)).Where(g => g.Count() >= 2)
				.OrderBy(g => -_depth.GetValueOrDefault(g.Key.From), IntOrder).ThenBy(g => g.Key.From, NodeId.Ordinal).ThenBy(g => g.Key.To, NodeId.Ordinal).ToList())
			{
				var (u, v) = run.Key;
				At("R6", u);
				var edges = run.OrderBy(p => p.Spec.Id, EdgeId.Ordinal).ToList();
				// A group may hold at most three edges: one straight edge plus one U on each side.
				if (edges.Count > 3)
					throw new Failure("UnsupportedParallelEdges", Inv.S(edges.Count) + " parallel edges from " + u.Value + " to " + v.Value + "; R6 places three");
				// floor is the ceiling of the largest of four clearance sums taken at u and v. It
				// serves as the corridor offset for the U-shaped edges.
				var floor = CeilInt(Max(Add(HW(u), Add(_d, HalfStroke)), Add(HW(v), Add(_d, HalfStroke)),
					Add(HW(u), _d), Add(HW(v), ProtectedArrival)));
				// UnplacedGroup runs before the Free checks because it may release a lone straight
				// edge's ends, and those Free checks then see the released sides.
				if (_v4 && View == null && UnplacedGroup(edges) && Free(u, Side.Bottom) && Free(v, Side.Top))
					ParallelGroup(u, v, edges, floor);
				else
				{
					var first = edges[0];
					if (!first.Assigned) Set(first, Shape.Down, Side.Bottom, Side.Top, 1);
					if (first.Shape != Shape.Down) throw new Failure("UnsupportedParallelEdges", "the first parallel edge " + first.Spec.Id.Value + " from " + u.Value + " to " + v.Value + " is not straight");
					for (var k = 1; k < edges.Count; k++)
					{
						var e = edges[k];
						if (e.Assigned) continue;
						// This parses as (k == 1) != ExitOnlyBand. Normally edge 1 goes Left and
						// edge 2 goes Right; ExitOnlyBand swaps them.
						var side = k == 1 != ExitOnlyBand ? Side.Left : Side.Right;
						var sign = side == Side.Right ? 1 : -1;
						e.CorridorOffset = floor;
						if (Free(v, side))
						{
							Set(e, Shape.ForwardU, side, side, sign);
							// A label boxed under the edge widens the corridor to at least half
							// the label width beyond each node's clearance.
							if (UnderBoxesLabel(e)) e.CorridorOffset = Max(floor, CeilInt(Add(Add(HW(u), _d), Half(_label[e.Spec.Id].X))), CeilInt(Add(Add(HW(v), _d), Half(_label[e.Spec.Id].X))));
						}
						else
						{
							// When the side is not free, it must have a recorded holder; if not,
							// PlaceConflict is thrown with no holder id.
							if (!_ends.TryGetValue((v, side), out var holder)) throw new PlaceConflict(v, side, e.Spec.Id, null);
							var hp = _e[holder];
							if (_v4)
							{
								// Falls back to the opposite side, but only when it is free at
								// both u and v.
								var opposite = Opposite(side);
								if (Free(u, opposite) && Free(v, opposite))
								{
									Set(e, Shape.ForwardU, opposite, opposite, opposite == Side.Right ? 1 : -1);
									if (UnderBoxesLabel(e)) e.CorridorOffset = Max(floor, CeilInt(Add(Add(HW(u), _d), Half(_label[e.Spec.Id].X))), CeilInt(Add(Add(HW(v), _d), Half(_label[e.Spec.Id].X))));
								}
								else
								{
									// The holder is reported as a conflict unless it is a parallel
									// sibling u→v or an edge leaving v. In that case the group is
									// exhausted instead.
									if (!(hp.Spec.From.Equals(u) && hp.Spec.To.Equals(v)) && !hp.Spec.From.Equals(v)) throw new PlaceConflict(v, side, e.Spec.Id, hp.Spec.Id);
									throw new Failure("ParallelEntriesExhausted", "parallel edge " + e.Spec.Id.Value + " from " + u.Value + " to " + v.Value + " finds no free side of its own at both ends: " + side + " of " + v.Value + " is held by " + hp.Spec.Id.Value + " and " + opposite + " is " + (Free(v, opposite) ? "held at " + u.Value : "held at " + v.Value) + "; parallel edges are never joined into one entry");
								}
							}
							else
							{
								// Without _v4, the edge may only displace a holder that leaves v,
								// and only where v permits joins.
								if (!hp.Spec.From.Equals(v) || !JoinAllowed(v)) throw new PlaceConflict(v, side, e.Spec.Id, hp.Spec.Id);
								Displace(e, side, side, hp);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// free lists the sides open at both ends, Left before Right. If there are more extra edges
		/// than free sides, the group is handed to Bundle. For example, three edges with only Right
		/// free gives 2 &gt; 1.
		/// </summary>
		private void ParallelGroup(NodeId u, NodeId v, List<EdgePlan> edges, Dyadic c)
		{
			var free = new List<Side>();
			foreach (var s in new[] { Side.Left, Side.Right })
			{
				_b.Step();
				if (Free(u, s) && Free(v, s)) free.Add(s);
			}
			if (edges.Count - 1 > free.Count)
			{
				Bundle(u, v, edges, free, c);
				return;
			}
			// Edge k takes free[k - 1], so with both sides free edge 1 goes Left and edge 2 goes
			// Right.
			Set(edges[0], Shape.Down, Side.Bottom, Side.Top, 1);
			for (var k = 1; k < edges.Count; k++)
			{
				edges[k].CorridorOffset = c;
				Set(edges[k], Shape.ForwardU, free[k - 1], free[k - 1], free[k - 1] == Side.Right ? 1 : -1);
			}
		}

		/// <summary>
		/// Returns true when no edge is assigned. It also returns true when the only assigned edge
		/// is a plain Down from Bottom to Top outside any tree. In that case its ends are released
		/// from _ends and it is unassigned, so ParallelGroup can place the whole group again.
		/// </summary>
		private bool UnplacedGroup(List<EdgePlan> edges)
		{
			var decided = edges.Where(p => p.Assigned).ToList();
			if (decided.Count == 0) return true;
			if (decided.Count > 1 || decided[0] is not { Shape: Shape.Down, From: Side.Bottom, To: Side.Top, Tree: null })
				return false;
			_ends.Remove((decided[0].Spec.From, Side.Bottom));
			_ends.Remove((decided[0].Spec.To, Side.Top));
			decided[0].Assigned = false;
			return true;
		}

		/// <summary>
		/// Unlabeled edges sort before labeled ones, and two unlabeled edges compare equal. Labeled
		/// edges compare field by field: text, the X and Y of _label, then font, style, layout and
		/// measured size, with line count last.
		/// </summary>
		private int CompareLabels(EdgePlan a, EdgePlan b)
		{
			if (a.Spec.HasLabel != b.Spec.HasLabel) return a.Spec.HasLabel ? 1 : -1;
			if (!a.Spec.HasLabel) return 0;
			var x = _ctx.Labels[a.Spec.Id.Value]; var y = _ctx.Labels[b.Spec.Id.Value]; int c;
			if ((c = string.CompareOrdinal(x.Text, y.Text)) != 0) return c;
			if ((c = _label[a.Spec.Id].X.CompareTo(_label[b.Spec.Id].X)) != 0) return c;
			if ((c = _label[a.Spec.Id].Y.CompareTo(_label[b.Spec.Id].Y)) != 0) return c;
			if ((c = string.CompareOrdinal(x.FontFamily, y.FontFamily)) != 0) return c;
			if ((c = x.FontSizePt.CompareTo(y.FontSizePt)) != 0) return c;
			// Nullable.Compare puts a null flag before any value.
			if ((c = Nullable.Compare(x.Bold, y.Bold)) != 0) return c;
			if ((c = Nullable.Compare(x.Italic, y.Italic)) != 0) return c;
			if ((c = string.CompareOrdinal(x.Alignment, y.Alignment)) != 0) return c;
			if ((c = string.CompareOrdinal(x.Wrap, y.Wrap)) != 0) return c;
			if ((c = OptionalOrder(x.WrapWidth, y.WrapWidth)) != 0) return c;
			if ((c = x.MeasuredWidth.CompareTo(y.MeasuredWidth)) != 0) return c;
			if ((c = x.MeasuredHeight.CompareTo(y.MeasuredHeight)) != 0) return c;
			return x.LineCount.CompareTo(y.LineCount);
		}

		/// <summary>
		/// A missing wrap width sorts before any present one, and two missing widths are equal.
		/// </summary>
		private static int OptionalOrder(Dyadic? p, Dyadic? q)
		{
			if (p is null) return q is null ? 0 : -1;
			if (q is null) return 1;
			return p.Value.CompareTo(q.Value);
		}
	}
}
