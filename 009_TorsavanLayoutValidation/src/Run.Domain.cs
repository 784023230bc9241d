/*
 * Checks a request and its final drawing against domain and geometry rules, using a meter that
 * charges each step and sizes each buffer. Domain screens the request before drawing and returns
 * its own list, not Violations. It may replace _request with a rebuilt request, which every later
 * check then reads. The geometry checks here (node separation, inner-rectangle containment, route
 * contact and ink clearance) report through Bad into Violations. Route pairs also record proper
 * crossings in Crossings and clip ink around them before clearance is measured.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run {
	/// <summary>
	/// Splits each segment of a polyline into the stretches outside the given squares and returns
	/// each stretch as an InkRect polygon. A square clips a segment only when the segment's track
	/// lies in the square's across range, edges included. Each stretch carries two flags: an end
	/// stays true only if it is an original segment end, and turns false where a square cut it.
	/// Example: a horizontal segment x 0..100 at y 10 and a square x 40..60, y 0..20 give
	/// [0,40,true,false] and [60,100,false,true].
	/// </summary>
	private GrowthList<P[]> Pieces(P[] pts, GrowthList<Box> squares) {
		var pieces = new GrowthList<P[]>(_meter, "Run.pieces");
		// parts and next swap after every square instead of being reallocated. Only one disjoint
		// part can strictly contain a square's interval, so each square adds at most one part, and
		// squares.Count + 1 slots always suffice.
		var parts = InputSized.Array<(Dyadic Lo, Dyadic Hi, bool KeepLo, bool KeepHi)>(_meter, squares.Count + 1, "Run.pieces.parts");
		var next = InputSized.Array<(Dyadic Lo, Dyadic Hi, bool KeepLo, bool KeepHi)>(_meter, squares.Count + 1, "Run.pieces.next");
		for (var k = 0; k + 1 < pts.Length; k++) {
			_meter.Charge(1);
			var start = pts[k];
			var end = pts[k + 1];
			var horizontal = Horizontal(start, end);
			var (lo, hi, track) = Span(start, end);
			// Each segment restarts as one whole part with both ends kept.
			parts[0] = (lo, hi, true, true);
			var count = 1;
			for (var s = 0; s < squares.Count; s++) {
				_meter.Charge(1);
				var square = squares[s];
				var (acrossLo, acrossHi) = horizontal ? (square.Y1, square.Y2) : (square.X1, square.X2);
				if (track < acrossLo || track > acrossHi) {
					continue;
				}
				var (alongLo, alongHi) = horizontal ? (square.X1, square.X2) : (square.Y1, square.Y2);
				var kept = 0;
				for (var p = 0; p < count; p++) {
					_meter.Charge(1);
					var (partLo, partHi, keepLo, keepHi) = parts[p];
					// Strict comparisons make a square that only touches a part end count as
					// overlap, so that end is marked cut. A part lying wholly inside the square
					// produces nothing and disappears.
					if (alongHi < partLo || alongLo > partHi) {
						next[kept++] = (partLo, partHi, keepLo, keepHi);
					} else {
						if (alongLo > partLo) {
							next[kept++] = (partLo, alongLo, keepLo, false);
						}
						if (alongHi < partHi) {
							next[kept++] = (alongHi, partHi, false, keepHi);
						}
					}
				}
				(parts, next) = (next, parts);
				count = kept;
			}
			for (var p = 0; p < count; p++) {
				_meter.Charge(1);
				var (partLo, partHi, keepLo, keepHi) = parts[p];
				// A horizontal segment's track is its y coordinate, so stretch ends map back to
				// (along, track).
				var first = horizontal ? new P(partLo, track) : new P(track, partLo);
				var last = horizontal ? new P(partHi, track) : new P(track, partHi);
				pieces.Add(InkRect(first, last, keepLo, keepHi).Poly());
			}
		}
		return pieces;
	}
	/// <summary>
	/// Compares each unordered pair of usable routes once, segment by segment, and then checks ink
	/// clearance. Pairs whose routes share a tree hand contact rules to MemberContact and
	/// MemberClips. Other pairs are judged here as collinear overlap, touch, or proper crossing.
	/// Each proper crossing adds a square of half-size CrossingHalf around the meeting point. Both
	/// routes are clipped by these squares, so their ink must stay apart only outside crossing
	/// regions.
	/// </summary>
	private void RouteToRoute() {
		// Usable() is copied into an array so pairs can be indexed by i < j.
		var usable = InputSized.Array<(string Id, RouteInfo Route)>(_meter, _routes.Count, "Run.pairs.usable");
		var count = 0;
		foreach (var entry in Usable()) {
			_meter.Charge(1);
			usable[count++] = entry;
		}
		for (var i = 0; i < count; i++) {
			for (var j = i + 1; j < count; j++) {
				var (first, firstRoute) = usable[i];
				var (second, secondRoute) = usable[j];
				// Squares are per pair, so only this pair's crossings cut this pair's ink.
				var squares = new GrowthList<Box>(_meter, "Run.pairs.squares");
				var tree = SameTree(first, second);
				for (var s = 0; s + 1 < firstRoute.Points.Length; s++) {
					for (var t = 0; t + 1 < secondRoute.Points.Length; t++) {
						_meter.Charge(1);
						var a = firstRoute.Points[s];
						var b = firstRoute.Points[s + 1];
						var c = secondRoute.Points[t];
						var d = secondRoute.Points[t + 1];
						if (tree is not null) {
							MemberContact(tree, first, second, a, b, c, d, s, t);
						} else {
							var (aLo, aHi, aTrack) = Span(a, b);
							var (cLo, cHi, cTrack) = Span(c, d);
							if (Horizontal(a, b) == Horizontal(c, d)) {
								// Same orientation conflicts only on one track, and max-lo <=
								// min-hi also catches spans sharing a single point, e.g. [0,10]
								// and [10,20].
								if (aTrack == cTrack && X.Max(aLo, cLo) <= X.Min(aHi, cHi)) {
									Bad(ValidationRule.RouteCollinear, "routes " + first + " segment " + s + " and " + second + " segment " + t + " lie on one track " + X.S(aTrack) + " and overlap or touch over [" + X.S(X.Max(aLo, cLo)) + ", " + X.S(X.Min(aHi, cHi)) + "]", first, second);
								}
							} else if (!(cTrack < aLo) && !(cTrack > aHi) && !(aTrack < cLo) && !(aTrack > cHi)) {
								var meet = Horizontal(a, b) ? new P(cTrack, aTrack) : new P(aTrack, cTrack);
								// A meeting strictly inside both spans is a proper crossing; a
								// meeting at any span end means an end or bend rests on the other
								// route and is reported as a touch, with no clipping square.
								if (cTrack > aLo && cTrack < aHi && aTrack > cLo && aTrack < cHi) {
									// With tree data, NewCrossing decides whether this point is
									// recorded; without it, every proper crossing is recorded. The
									// float coordinates are mantissa times two to the exponent.
									if (_treeOf is null || NewCrossing(first, second, meet)) {
										Crossings.Add(new RealizedCrossing(first, second, (float)(double)meet.X.Mantissa * MathF.Pow(2f, meet.X.Exponent), (float)(double)meet.Y.Mantissa * MathF.Pow(2f, meet.Y.Exponent)));
									}
									if (_treeOf is not null) {
										CrossingNearJunction(meet, first, second);
									}
									squares.Add(new Box(X.Sub(meet.X, CrossingHalf), X.Sub(meet.Y, CrossingHalf), X.Add(meet.X, CrossingHalf), X.Add(meet.Y, CrossingHalf)));
								} else {
									Bad(ValidationRule.RouteTouch, "routes " + first + " segment " + s + " and " + second + " segment " + t + " touch at " + meet + " (an end or bend of one lies on the other)", first, second);
								}
							}
						}
					}
				}
				if (tree is not null) {
					MemberClips(tree, first, second, squares);
				}
				var firstPieces = Pieces(firstRoute.Points, squares);
				var secondPieces = Pieces(secondRoute.Points, squares);
				var firstArrow = Arrow(firstRoute.Points);
				var secondArrow = Arrow(secondRoute.Points);
				// The full product of piece counts is charged up front, because the loops below
				// only poll.
				_meter.Charge((long)(firstPieces.Count + 1) * (secondPieces.Count + 1));
				var clear = true;
				// Each loop condition tests clear, so checking stops at the first pair closer than
				// RouteClearance and the later loops are skipped.
				for (var p = 0; clear && p < firstPieces.Count; p++) {
					for (var q = 0; clear && q < secondPieces.Count; q++) {
						_meter.Poll();
						clear = Geo.AtLeast(firstPieces[p], secondPieces[q], RouteClearance);
					}
				}
				for (var q = 0; clear && q < secondPieces.Count; q++) {
					_meter.Poll();
					clear = Geo.AtLeast(firstArrow, secondPieces[q], RouteClearance);
				}
				for (var p = 0; clear && p < firstPieces.Count; p++) {
					_meter.Poll();
					clear = Geo.AtLeast(firstPieces[p], secondArrow, RouteClearance);
				}
				// && binds tighter than ||. Arrowheads of a same-tree pair are exempt when that
				// tree joins, or when twins exist and the common tree joins; pairs without a tree
				// are never exempt.
				var joined = tree is not null && (tree.Join || _twinOf is not null && CommonTree(first, second, tree) is { Join: true });
				clear = clear && (joined || Geo.AtLeast(firstArrow, secondArrow, RouteClearance));
				if (!clear) {
					Bad(ValidationRule.RouteInkClearance, "routes " + first + " and " + second + " ink or arrowheads are closer than 8 outside their crossing regions", first, second);
				}
			}
		}
	}
	/// <summary>
	/// Tests each unordered pair of node boxes once against NodeGap, reporting each failing pair
	/// separately. With 4 nodes that is 6 tests.
	/// </summary>
	private void NodesApart() {
		var pairs = InputSized.Array<(string Id, NodeInfo Node)>(_meter, _nodes.Count, "Run.nodes.pairs");
		_meter.Charge(pairs.Length);
		var at = 0;
		foreach (var (id, node) in _nodes) {
			_meter.Poll();
			pairs[at++] = (id, node);
		}
		for (var i = 0; i < pairs.Length; i++) {
			for (var j = i + 1; j < pairs.Length; j++) {
				_meter.Charge(1);
				if (!Geo.AtLeast(pairs[i].Node.Box.Poly(), pairs[j].Node.Box.Poly(), NodeGap)) {
					Bad(ValidationRule.NodeSeparation, "nodes " + pairs[i].Id + " " + pairs[i].Node.Box + " and " + pairs[j].Id + " " + pairs[j].Node.Box + " are closer than 16", pairs[i].Id, pairs[j].Id);
				}
			}
		}
	}
	private static Box LaneBox(DrawnLane l) => Box.FromXywh(X.F(l.X), X.F(l.Y), X.F(l.Width), X.F(l.Height));
	/// <summary>
	/// Requires InnerRect to be non-null, because .Value throws on null; Domain reports that case
	/// as MissingInnerRectangle.
	/// </summary>
	private void Inner() {
		var inner = InnerRect()!.Value;
		foreach (var (id, node) in _nodes) {
			_meter.Charge(1);
			if (!inner.Contains(node.Box)) {
				Bad(ValidationRule.InnerRectangle, "node " + id + " " + node.Box + " is not inside the inner rectangle " + inner, id);
			}
		}
		foreach (var (id, lane) in _lanes) {
			_meter.Charge(1);
			if (!inner.Contains(LaneBox(lane))) {
				Bad(ValidationRule.InnerRectangle, "lane " + id + " " + LaneBox(lane) + " is not inside the inner rectangle " + inner, id);
			}
		}
		foreach (var (id, label) in _labels) {
			_meter.Charge(1);
			if (!inner.Contains(LabelBox(label))) {
				Bad(ValidationRule.InnerRectangle, "label " + id + " " + LabelBox(label) + " is not inside the inner rectangle " + inner, id);
			}
		}
		// A route fails at the first segment ink that leaves the rectangle. Its arrowhead is
		// tested only after all segments pass, so each route gives at most one violation.
		foreach (var (id, route) in Usable()) {
			_meter.Charge(route.Points.Length);
			var inside = true;
			foreach (var (_, ink) in SegmentInk(route.Points)) {
				_meter.Poll();
				if (!inner.ContainsPoints(ink)) {
					inside = false;
					break;
				}
			}
			if (!inside || !inner.ContainsPoints(Arrow(route.Points))) {
				Bad(ValidationRule.InnerRectangle, "route " + id + " ink or arrowhead leaves the inner rectangle " + inner, id);
			}
		}
	}
	public RuleRelaxations Relaxations { get; init; } = RuleRelaxations.None;
	private ImmutableArray<DrawnIncomingPartition> _incomingPartitions = ImmutableArray<DrawnIncomingPartition>.Empty;
	/// <summary>
	/// The request is held in _request so Domain can swap in a rebuilt one without touching the
	/// context.
	/// </summary>
	public Run(AdmittedContext context, ValidationMeter meter) {
		_context = context;
		_request = context.Request;
		_meter = meter;
		Violations = new GrowthList<Violation>(meter, "Run.violations");
		Crossings = new GrowthList<RealizedCrossing>(meter, "Run.crossings");
	}
	public GrowthList<Violation> Violations { get; }
	public GrowthList<RealizedCrossing> Crossings { get; }
	/// <summary>
	/// Appends to Run's Violations; Domain collects into its own list instead.
	/// </summary>
	private void Bad(ValidationRule rule, string detail, params string[] objects) => Violations.Add(new Violation(rule, ImmutableArray.Create(objects), detail));
	/// <summary>
	/// Screens the request and returns its refusals. The lane-reading rebuild runs before the lane
	/// checks, so those checks read the rebuilt request. A failed rebuild returns at once with what
	/// was found so far, skipping the lane, inner-rectangle and loose checks.
	/// </summary>
	public GrowthList<Violation> Domain() {
		var found = new GrowthList<Violation>(_meter, "Run.domain");
		void Off(ValidationRule rule, string detail, string[] objects) {
			found.Add(new Violation(rule, ImmutableArray.Create(objects), detail));
		}
		foreach (var node in _request.Nodes.Values) {
			_meter.Read();
			// Kind "3" passes only under R8, and outline and preset kinds pass when admitted; any
			// other kind besides "1" and "2" is refused.
			if (R8 && string.Equals(node.Kind, "3", StringComparison.Ordinal)) {
				continue;
			}
			if (OutlineKindsAdmitted && (IsOutlineKind(node.Kind) || IsPresetKind(node.Kind))) {
				continue;
			}
			if (!string.Equals(node.Kind, "1", StringComparison.Ordinal)
				&& !string.Equals(node.Kind, "2", StringComparison.Ordinal)) {
				Off(ValidationRule.UnsupportedNodeKind, "node " + node.Id.Value + " has kind '" + node.Kind + "'; the first domain is Process (1) and Decision (2)" + (R8 ? " and, under r8, Terminator (3)" : ""), [node.Id.Value]);
			}
		}
		var sawSelfLoop = false;
		foreach (var edge in _request.Edges.Values) {
			_meter.Read();
			// Every self-loop is reported, and seeing any self-loop suppresses the cycle or
			// natural-return search below.
			if (string.Equals(edge.From.Value, edge.To.Value, StringComparison.Ordinal)) {
				sawSelfLoop = true;
				Off(ValidationRule.UnsupportedCycle, "edge " + edge.Id.Value + " is a self-loop on " + edge.From.Value, [edge.Id.Value]);
			}
		}
		// natural-returns/1 stands in every capability past the first domain: link-compact-lanes/1
		// to /3 name it in their texts as /4 does.
		if (Capability != ValidationCapability.FirstDomain) {
			if (!sawSelfLoop) {
				FindNaturalReturns();
			}
		} else if (!sawSelfLoop) {
			// Only the first cycle found is reported, listed with its start node repeated at the
			// end.
			var cycle = FindCycle();
			if (cycle is not null) {
				found.Add(new Violation(ValidationRule.UnsupportedCycle, cycle.Value, "directed cycle " + string.Join(" -> ", cycle.Value)));
			}
		}

		var pins = _request.Pins;
		// All pins go into one violation that names every pin.
		if (pins is not null && pins.Count > 0) {
			var names = InputSized.Builder<string>(_meter, pins.Count, "Run.domain.pins");
			foreach (var key in pins.Keys) {
				_meter.Read();
				InputSized.Append(names, key.Value);
			}
			found.Add(new Violation(ValidationRule.UnsupportedPin, InputSized.Freeze(names), pins.Count + " pin(s) in the request"));
		}
		// Bound requests treat obstacles through UsableRectangleDomain; otherwise any obstacle is
		// refused in one violation.
		if (Bound) {
			UsableRectangleDomain(found);
		} else {
			var obstacles = _request.Obstacles;
			if (obstacles is not null && obstacles.Count > 0) {
				var names = InputSized.Builder<string>(_meter, obstacles.Count, "Run.domain.obstacles");
				foreach (var key in obstacles.Keys) {
					_meter.Read();
					InputSized.Append(names, key.Value);
				}
				found.Add(new Violation(ValidationRule.UnsupportedObstacle, InputSized.Freeze(names), obstacles.Count + " obstacle(s) in the request"));
			}
		}
		if (_laneArea is null && _context.LaneReading is not null && ValidationCapabilities.Fourth(Capability)) {
			var rebuilt = LaneReadingRebuild.Rebuild(_context, _request, _meter, found);
			if (rebuilt is null) {
				return found;
			}
			_request = rebuilt;
		}
		// TopDown and BottomUp need Vertical lanes, and every other direction needs Horizontal.
		// The comparison is ordinal, and a null orientation shows as "(none)".
		var planLanes = _request.Map.Direction switch {
			FlowDirection.TopDown or FlowDirection.BottomUp => "Vertical",
			_ => "Horizontal",
		};
		Side? headerPlanSide = null;
		foreach (var lane in _request.Lanes.Values) {
			_meter.Read();
			if (!string.Equals(lane.Orientation, planLanes, StringComparison.Ordinal)) {
				Off(ValidationRule.UnsupportedLaneOrientation, "lane " + lane.Id.Value + " orientation '" + (lane.Orientation ?? "(none)") + "'; under " + _request.Map.Direction + " lanes run " + planLanes, [lane.Id.Value]);
			}
			if (lane.HeaderSide is not null) {
				var allowPlanBottom = Capability == ValidationCapability.LinkCompactLanes3 || ValidationCapabilities.Fourth(Capability);
				// Enum.TryParse also accepts numeric strings that name undefined values, which
				// IsDefined rejects. The place must map to a plan side, which must be Top, or also
				// Bottom when the capability allows it.
				if (!Enum.TryParse(lane.HeaderSide, ignoreCase: false, out PhysicalPlace place) || !Enum.IsDefined(place) || !PlaceMap.ToPlan(_request.Map, place).TryGetValue(out var planSide) || (planSide != Side.Top && (!allowPlanBottom || planSide != Side.Bottom))) {
					Off(ValidationRule.UnsupportedHeaderSide, "lane " + lane.Id.Value + " header on '" + lane.HeaderSide + "' is not the side that maps to plan Top" + (allowPlanBottom ? " or plan Bottom" : "") + " under " + _request.Map.Direction, [lane.Id.Value]);
				} else {
					// The first valid lane fixes headerPlanSide. A later lane on the other side is
					// refused without changing it, so lanes Top, Bottom, Top refuse only the
					// second.
					if (allowPlanBottom && headerPlanSide is Side chosen && chosen != planSide) {
						Off(ValidationRule.UnsupportedHeaderSide, "lane " + lane.Id.Value + " header on '" + lane.HeaderSide + "' maps to plan " + planSide + ", and another lane's maps to plan " + chosen + "; mixed header sides are refused", [lane.Id.Value]);
						continue;
					}
					headerPlanSide = planSide;
				}
			}
		}
		if (InnerRect() is null) {
			Off(ValidationRule.MissingInnerRectangle, "the request has no inner rectangle", []);
		}
		if (_laneArea is null && _context.LooseTwo is not null && ValidationCapabilities.Fourth(Capability)) {
			LooseTwoCheck.Domain(_context, _request, _meter, found);
		} else if (LooseActive) { LooseDomain(found); }
		return found;
	}
	/// <summary>
	/// Builds one ordinally sorted successor list per node that has outgoing edges, then searches
	/// depth first from the roots in sorted order, so the same request always yields the same
	/// cycle. State 1 marks a node on the current path and 2 a finished node; each path entry holds
	/// the index of the next successor to try. Reaching a state-1 node returns the path from that
	/// node plus the node again, e.g. edges A-&gt;B, B-&gt;C, B-&gt;D, C-&gt;A give A, B, C, A;
	/// null means no cycle.
	/// </summary>
	private ImmutableArray<string>? FindCycle() {
		var outDegree = InputSized.Map<int>(_meter, _request.Nodes.Count, "Run.cycle.degree");
		foreach (var edge in _request.Edges.Values) {
			_meter.Charge(1);
			InputSized.Put(outDegree, edge.From.Value, outDegree.GetValueOrDefault(edge.From.Value) + 1);
		}
		var next = InputSized.Map<string[]>(_meter, outDegree.Count, "Run.cycle.next");
		// One successor list per node holding a successor, counts first and fill
		// second: every list is exact and ordered, with no grow-and-copy and no
		// interleaving.
		var fill = InputSized.Map<int>(_meter, outDegree.Count, "Run.cycle.fill");
		foreach (var (name, count) in outDegree) {
			_meter.Charge(1);
			InputSized.Put(next, name, InputSized.Array<string>(_meter, count, "Run.cycle.successors"));
			InputSized.Put(fill, name, 0);
		}
		foreach (var edge in _request.Edges.Values) {
			_meter.Charge(1);
			var at = fill[edge.From.Value];
			next[edge.From.Value][at] = edge.To.Value;
			InputSized.Put(fill, edge.From.Value, at + 1);
		}
		foreach (var list in next.Values) {
			Sorting.Sort(_meter, list, StringComparer.Ordinal);
		}
		var state = InputSized.Map<int>(_meter, _request.Nodes.Count, "Run.cycle.state");
		var path = InputSized.Array<(string Node, int At)>(_meter, _request.Nodes.Count, "Run.cycle.path");
		var depth = 0;
		// Only nodes with outgoing edges can start a cycle, so the roots are the keys of next.
		var roots = InputSized.Array<string>(_meter, next.Count, "Run.cycle.roots");
		_meter.Charge(roots.Length);
		var order = 0;
		foreach (var node in next.Keys) {
			_meter.Poll();
			roots[order++] = node;
		}
		Sorting.Sort(_meter, roots, StringComparer.Ordinal);
		foreach (var root in roots) {
			_meter.Charge(1);
			if (state.ContainsKey(root)) {
				continue;
			}
			InputSized.Put(state, root, 1);
			path[depth++] = (root, 0);
			while (depth > 0) {
				_meter.Charge(1);
				var (node, candidate) = path[depth - 1];
				var successors = next.GetValueOrDefault(node);
				// A node with no successors left is finished and popped.
				if (successors is null || candidate >= successors.Length) {
					InputSized.Put(state, node, 2);
					depth--;
					continue;
				}
				// The index advances before descending, so the next successor is tried when the
				// search returns here.
				path[depth - 1] = (node, candidate + 1);
				var successor = successors[candidate];
				if (!state.TryGetValue(successor, out var s)) {
					InputSized.Put(state, successor, 1);
					path[depth++] = (successor, 0);
				}
				else if (s == 1) {
					// A back edge: the cycle runs from its target on the path back to it.
					var start = depth - 1;
					while (!string.Equals(path[start].Node, successor, StringComparison.Ordinal)) {
						_meter.Charge(1);
						start--;
					}
					// Holds depth - start path nodes plus the closing node.
					var copy = InputSized.Builder<string>(_meter, depth - start + 1, "Run.cycle.copy");
					_meter.Charge(depth - start + 1);
					for (var i = start; i < depth; i++) {
						_meter.Poll();
						InputSized.Append(copy, path[i].Node);
					}
					InputSized.Append(copy, successor);
					return InputSized.Freeze(copy);
				}
			}
		}
		return null;
	}
	/// <summary>
	/// Tries the lane area first, then the pool when Bound, then the canvas inner rectangle, then
	/// the intent canvas's; returns null when none exists.
	/// </summary>
	private Box? InnerRect() {
		if (_laneArea is Box lane) {
			return lane;
		}
		if (Bound) {
			return PoolOf(_context.Pool);
		}
		var rect = _request.Canvas?.InnerRect ?? _request.IntentCanvas?.InnerRect;
		return rect is null ? null : Box.FromXywh(rect.X, rect.Y, rect.Width, rect.Height);
	}
	/// <summary>
	/// The departure is declared first, so its violation is recorded even when the rectangles fail
	/// and the rules are skipped.
	/// </summary>
	public void Check(FinalDrawing d, float? departureLengthPt) {
		DeclareDeparture(departureLengthPt);
		if (!RectanglesInDomain(d)) {
			return;
		}
		CheckRules(d);
	}
	private void DeclareDeparture(float? departureLengthPt) {
		// Reset first, so a refused declaration leaves null rather than an earlier value.
		_departure = null;
		if (departureLengthPt is not { } length) {
			Bad(ValidationRule.DepartureLength, "no departure length D is declared beside the drawing; it must be 14 or 8");
			return;
		}
		// && binds tighter than ||, so the length is refused if it is not finite or equals neither
		// DepartureLong nor DepartureShort.
		if (!float.IsFinite(length) || X.F(length) != DepartureLong && X.F(length) != DepartureShort) {
			Bad(ValidationRule.DepartureLength, "the declared departure length D is " + F(length) + "; it must be 14 or 8");
			return;
		}
		_departure = X.F(length);
	}
	/// <summary>
	/// Recomputed from the context's rung on every read.
	/// </summary>
	private Dyadic LastSegment => UniformScale.LastSegment(_context.Rung);
}
