/*
 * Checks the tree, bundle and region parts of a finished drawing and reports each breach through
 * Bad or BundleOut. Tree member pairs are checked for contact outside their shared stretch, and
 * crossings for squares that reach a junction. Labels are checked for distance from junctions and
 * for sitting on shared ink. Each tree kind (multiway, bus, process fork, family) goes to its own
 * check, and plain trees may also be checked against a twin tree. Connectivity builds a graph of
 * nodes and tree junctions and compares what the drawing joins with the request's edges, while
 * RegionRules rebuilds the region tree of the forward skeleton from dominators and postdominators
 * and compares it with the recorded regions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Torsavan.Layout.Model;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run {
    /// <summary>
    /// Checks a drawn bundle in three steps. Every listed member must run between the same two
    /// nodes as the first. The member that continues outward must be one straight segment. At the
    /// shared node, each place on the other axis from the bundle's place must already be taken by
    /// some usable route. Each breach is reported and checking goes on.
    /// </summary>
    private void BundleRules(DrawnTree t, bool join, string[] members, PlaceName place) {
        var id = t.TreeId;
        // A capability without the fourth level, or a bundle rule other than parallel-bundles/1,
        // is reported once and ends the check before any member is looked at.
        if (!ValidationCapabilities.Fourth(Capability) || !string.Equals(t.Bundle, "parallel-bundles/1", StringComparison.Ordinal)) {
            BundleOut(id, "names the rule " + t.Bundle + ", outside link-compact-lanes/4's parallel-bundles/1");
            return;
        }
        var hasHead = _routes[members[0]].Request;
        var trunkSource = hasHead.From.Value;
        var trunkTarget = hasHead.To.Value;
        foreach (var m in members) {
            _meter.Charge();
            var edge = _routes[m].Request;
            if (!string.Equals(edge.From.Value, trunkSource, StringComparison.Ordinal) || !string.Equals(edge.To.Value, trunkTarget, StringComparison.Ordinal))
                BundleOut(id, "lists " + m + ", which is not a parallel edge of " + trunkSource + " to " + trunkTarget);
        }
        // A join bundle continues outward through its first member and a split bundle through its
        // last; that route must have exactly two points.
        var outward = join ? members[0] : members[^1];
        if (_routes[outward].Points.Length != 2)
            BundleOut(id, "continues on " + outward + ", which is not one straight segment from " + trunkSource + " to " + trunkTarget);
        // The shared node is the common target for a join and the common source for a split.
        var nodeName = join ? trunkTarget : trunkSource;
        for (var pi = 0; pi < 4; pi++) {
            var other = (PlaceName)pi;
            // Places on the same axis as place are skipped: a place is on that axis when its
            // outward vector has X zero exactly when place's does.
            if (other == place || PlaceF32.Outward(other).X == 0 == (PlaceF32.Outward(place).X == 0)) continue;
            var gate = false;
            foreach (var (edge, route0) in _routes) {
                var route = route0;
                _meter.Charge();
                if (!route.Usable) continue;
                // gate is an OR over all usable routes, so one route arriving at the node on that
                // place, or leaving it from that place, marks the place as taken.
                gate |= string.Equals(route.Request.To.Value, nodeName, StringComparison.Ordinal) && route.To == other || string.Equals(route.Request.From.Value, nodeName, StringComparison.Ordinal) && route.From == other;
            }
            if (!gate) BundleOut(id, "shares the " + place.ToString() + " place of " + nodeName + " while its " + other.ToString() + " place is free");
        }
    }
    /// <summary>
    /// A member pair's shared stretch runs from the tree's anchor to the point along the tree at
    /// the smaller of the two members' runs.
    /// </summary>
    private static (P, P) Stretch(TreeInfo t, int i, int j) => (t.Anchor, Along(t, X.Min(t.Runs[i], t.Runs[j])));
    private static Box StretchBox((P, P) s) => new(X.Min(s.Item1.X, s.Item2.X), X.Min(s.Item1.Y, s.Item2.Y), X.Max(s.Item1.X, s.Item2.X), X.Max(s.Item1.Y, s.Item2.Y));
    /// <summary>
    /// A square of half side CrossingHalf centred on p.
    /// </summary>
    private static Box SquareAt(P p) => new(X.Sub(p.X, CrossingHalf), X.Sub(p.Y, CrossingHalf), X.Add(p.X, CrossingHalf), X.Add(p.Y, CrossingHalf));
    /// <summary>
    /// In a join tree the first member has no junction, and in a split tree the last member has
    /// none; every other member joins at the point along the tree at its run.
    /// </summary>
    private static P? JunctionOf(TreeInfo t, int i) => t.Join ? i == 0 ? null : Along(t, t.Runs[i]) : i == t.Members.Length - 1 ? null : Along(t, t.Runs[i]);
    /// <summary>
    /// Inclusive bounding-box test, so a point at either end of the stretch counts as on it.
    /// </summary>
    private static bool OnStretch(P p, (P, P) s) => p.X >= X.Min(s.Item1.X, s.Item2.X) && p.X <= X.Max(s.Item1.X, s.Item2.X) && p.Y >= X.Min(s.Item1.Y, s.Item2.Y) && p.Y <= X.Max(s.Item1.Y, s.Item2.Y);
    /// <summary>
    /// Plain trees are judged by MemberBreach; the other tree kinds go to their own checks and
    /// return.
    /// </summary>
    private void MemberContact(TreeInfo t, string e, string f, P p, P q, P u, P v, int a, int b) {
        if (t.Multiway) { MultiwayContact(t, e, f, p, q, u, v, a, b); return; }
        if (t.Bus) { BusContact(t, e, f, p, q, u, v, a, b); return; }
        if (t.ProcessFork) { ForkContact(t, e, f, p, q, u, v, a, b); return; }
        if (t.Family != null) { FamilyContact(t, e, f, p, q, u, v, a, b); return; }
        var breach = MemberBreach(t, e, f, p, q, u, v, a, b);
        if (breach == null) return;
        // A pair that breaches this tree is still accepted when a common twin tree holds both
        // members and finds no breach.
        if (_twinOf != null) {
            var twin = CommonTree(e, f, t);
            if (twin != null && MemberBreach(twin, e, f, p, q, u, v, a, b) == null) return;
        }
        Bad(ValidationRule.TreeContact, breach, new[] { e, f });
    }
    /// <summary>
    /// Returns null when two member segments meet only where the tree allows, else a message. As
    /// used here, Span gives a segment's low end, high end and fixed cross coordinate.
    /// </summary>
    private string? MemberBreach(TreeInfo t, string e, string f, P p, P q, P u, P v, int a, int b) {
        var i = IndexOf(t, e);
        var j = IndexOf(t, f);
        var s = Stretch(t, i, j);
        var (e0, e1, ec) = Span(p, q);
        var (g0, g1, gc) = Span(u, v);
        if (Horizontal(p, q) == Horizontal(u, v)) {
            // Parallel segments touch only on the same line with overlapping spans. For example,
            // spans 0..50 and 30..80 on the same line overlap from 30 to 50, and that whole
            // overlap must lie on the stretch.
            if (ec != gc || X.Max(e0, g0) > X.Min(e1, g1)) return null;
            var w = Horizontal(p, q) ? new P(X.Max(e0, g0), ec) : new P(ec, X.Max(e0, g0));
            var x = Horizontal(p, q) ? new P(X.Min(e1, g1), ec) : new P(ec, X.Min(e1, g1));
            if (OnStretch(w, s) && OnStretch(x, s)) return null;
            return "members " + e + " segment " + a + " and " + f + " segment " + b + " of " + t.Declared.TreeId + " overlap from " + w + " to " + x + ", outside their shared stretch " + s.Item1 + " to " + s.Item2;
        }
        // Perpendicular segments meet only if each one's fixed coordinate lies within the other's
        // span, ends included.
        if (gc < e0 || gc > e1 || ec < g0 || ec > g1) return null;
        var at = Horizontal(p, q) ? new P(gc, ec) : new P(ec, gc);
        // A meeting point is allowed at the anchor, or at the far end of the stretch when that
        // point is also the junction of one of the two members.
        var junction = (at == s.Item2 && JunctionOf(t, i) is { } l && l == at) || (at == s.Item2 && JunctionOf(t, j) is { } r && r == at);
        if (at == t.Anchor || junction) return null;
        return "members " + e + " segment " + a + " and " + f + " segment " + b + " of " + t.Declared.TreeId + " meet at " + at + ", neither the anchor nor a junction of their shared stretch";
    }
    /// <summary>
    /// Collects into squares the areas where the two members may share ink; plain trees add those
    /// of a common twin tree as well.
    /// </summary>
    private void MemberClips(TreeInfo t, string e, string f, GrowthList<Box> squares) {
        if (t.Multiway) { MultiwayClips(t, e, f, squares); return; }
        if (t.Bus) { BusClips(t, squares); return; }
        if (t.ProcessFork) { ForkClips(t, e, f, squares); return; }
        if (t.Family != null) { FamilyClips(t, squares); return; }
        TreeClips(t, e, f, squares);
        if (_twinOf != null) {
            var twin = CommonTree(e, f, t);
            if (twin != null) TreeClips(twin, e, f, squares);
        }
    }
    /// <summary>
    /// Adds the stretch's bounding box, plus a crossing-sized square around each member's junction
    /// where it has one.
    /// </summary>
    private void TreeClips(TreeInfo t, string e, string f, GrowthList<Box> squares) {
        var i = IndexOf(t, e);
        var j = IndexOf(t, f);
        squares.Add(StretchBox(Stretch(t, i, j)));
        if (JunctionOf(t, i) is { } a) squares.Add(SquareAt(a));
        if (JunctionOf(t, j) is { } b) squares.Add(SquareAt(b));
    }
    /// <summary>
    /// Tree members share their tree's component. Other routes get their route index offset by the
    /// number of valid trees, so their numbers follow the tree components.
    /// </summary>
    private int ComponentIndex(string e) => _treeOf is not null && _treeOf.TryGetValue(e, out var t) ? t.Component : _validTrees.Count + _routeIndex![e];
    /// <summary>
    /// Returns true only the first time a crossing between these two components is met at this
    /// point. The route index and key list are built on the first call, with routes numbered in
    /// enumeration order.
    /// </summary>
    private bool NewCrossing(string e, string f, P at) {
        if (_routeIndex == null) {
            _routeIndex = InputSized.Map<int>(_meter, _routes.Count, "Run.crossings.routes");
            foreach (var (name, _) in _routes) {
                _meter.Charge();
                InputSized.Put(_routeIndex, name, _routeIndex.Count);
            }
            _crossingKeys = new GrowthList<(int Component, int At, P Where)>(_meter, "Run.crossings.keys");
        }
        var a = ComponentIndex(e);
        var b = ComponentIndex(f);
        // Ordering the pair makes (e, f) and (f, e) the same key.
        if (a > b) (a, b) = (b, a);
        // Linear scan over every key so far, so each call costs the number of crossings already
        // recorded.
        for (var i = 0; i < _crossingKeys.Count; i++) {
            _meter.Charge();
            var key = _crossingKeys[i];
            if (key.Component == a && key.At == b && key.Where == at) return false;
        }
        _crossingKeys.Add((a, b, at));
        return true;
    }
    /// <summary>
    /// Reports a crossing whose square overlaps the square of a junction of any valid tree.
    /// Multiway trees use their own check, and process forks check their corners before their
    /// junctions.
    /// </summary>
    private void CrossingNearJunction(P at, string e, string f) {
        var square = SquareAt(at);
        for (var ti = 0; ti < _validTrees.Count; ti++) {
            var t = _validTrees[ti];
            if (t.Multiway) { MultiwayCrossingNear(t, square, at, e, f); continue; }
            if (t.ProcessFork) {
                ForkCornerNear(t, square, at, e, f);
            }
            for (var i = 0; i < t.Members.Length; i++) {
                _meter.Charge();
                // A family tree has a single junction.
                if (t.Family != null && i > 0) break;
                // Family trees use their single junction, bus and fork trees a stored junction per
                // member, and plain trees JunctionOf; a member without a junction is skipped.
                var j = t.Family != null ? t.Junction : t.Bus || t.ProcessFork ? t.Junctions[i] : JunctionOf(t, i);
                if (j is not { } jp) continue;
                var b = SquareAt(jp);
                // Strict overlap of the two squares, so squares that only touch along an edge
                // pass.
                if (square.X1 < b.X2 && b.X1 < square.X2 && square.Y1 < b.Y2 && b.Y1 < square.Y2) Bad(ValidationRule.TreeContact, "the crossing of " + e + " and " + f + " at " + at + " has its square within reach of junction " + jp + " of " + t.Declared.TreeId, new[] { e, f });
            }
        }
    }
    /// <summary>
    /// Checks the label of a tree member against its tree and, when it has one, against its twin.
    /// </summary>
    private void TreeLabel(string id, Box box, P[] pts, int carrier) {
        if (_treeOf == null || !_treeOf.TryGetValue(id, out var t)) return;
        TreeLabelIn(t, id, box, pts, carrier);
        if (_twinOf != null && _twinOf.TryGetValue(id, out var twin)) TreeLabelIn(twin, id, box, pts, carrier);
    }
    /// <summary>
    /// The label box must keep LabelToJunction along its carrier from the anchor and from every
    /// junction. Its centre must also not sit on the shared ink when that ink runs the carrier's
    /// way.
    /// </summary>
    private void TreeLabelIn(TreeInfo t, string id, Box box, P[] pts, int carrier) {
        if (t.Multiway) { MultiwayLabel(t, id, box, pts); return; }
        if (t.Incoming) { IncomingLabel(t, id, box, pts, carrier); return; }
        if (t.Bus) { BusLabel(t, id, box, pts, carrier); return; }
        if (t.ProcessFork) { ForkLabel(t, id); return; }
        if (t.Family != null) { FamilyLabel(t, id, box, pts, carrier); return; }
        var i = IndexOf(t, id);
        var n = t.Members.Length;
        // The member lacking a junction ends its stretch at the neighbouring member's junction:
        // Runs[1] for a join, Runs[n-2] for a split.
        var j = JunctionOf(t, i) ?? Along(t, t.Join ? t.Runs[1] : t.Runs[n - 2]);
        var p = pts[carrier];
        var q = pts[carrier + 1];
        var hs = Horizontal(p, q);
        // p0..p1 is the box's extent along the carrier, and t0..t1 its extent across it.
        var (p0, p1) = hs ? (box.X1, box.X2) : (box.Y1, box.Y2);
        var (t0, t1) = hs ? (box.Y1, box.Y2) : (box.X1, box.X2);
        var s = (t.Anchor, j);
        // b runs to n so that the last point tested is j; below n the point is member b's
        // junction, or the anchor for the member without one.
        for (var b = 0; b <= n; b++) {
            _meter.Charge();
            var c = b < n && JunctionOf(t, b) is { } cj1 ? cj1 : b < n ? t.Anchor : j;
            var cv = hs ? c.Y : c.X;
            // Only points level with the box across the carrier are tested. The gap is zero inside
            // the box's extent along the carrier; for example, a box spanning 100..140 and a point
            // at 150 give a gap of 10.
            if (cv < t0 || cv > t1) continue;
            var along = hs ? c.X : c.Y;
            var gap = along < p0 ? X.Sub(p0, along) : along > p1 ? X.Sub(along, p1) : X.Zero;
            if (gap < LabelToJunction) Bad(ValidationRule.TreeLabel, "label " + id + " is " + X.S(gap) + " along its carrier from " + c + " of " + t.Declared.TreeId + "; at least 13.5 is needed", new[] { id });
        }
        // The label centre is tested against the stretch's bounding box, and it is reported only
        // when the tree's Dy (horizontal carrier) or Dx (vertical carrier) is zero.
        if (OnStretch(hs ? new P(X.Half(X.Add(p0, p1)), X.Half(X.Add(t0, t1))) : new P(X.Half(X.Add(t0, t1)), X.Half(X.Add(p0, p1))), s))
            if (hs ? t.Dy == 0 : t.Dx == 0) Bad(ValidationRule.TreeLabel, "label " + id + " lies on the shared ink of " + t.Declared.TreeId, new[] { id });
    }
    /// <summary>
    /// Builds a directed graph whose first count vertices are the request's nodes in ordinal order
    /// and whose remaining vertices are tree junctions. Each usable route is walked through the
    /// junction vertices it passes. Then, for every node, the nodes it reaches through junction
    /// vertices alone are compared with the request's edges in both directions.
    /// </summary>
    private void Connectivity() {
        var count = _nodes.Count;
        var names = InputSized.Array<string>(_meter, count, "Run.connectivity.names");
        var at = 0;
        foreach (var (name, _) in _nodes) {
            _meter.Charge();
            names[at++] = name;
        }
        Sorting.Sort(_meter, names, StringComparer.Ordinal);
        var index = InputSized.Map<int>(_meter, count, "Run.connectivity.index");
        for (var i = 0; i < count; i++) {
            _meter.Charge();
            InputSized.Put(index, names[i], i);
        }
        var vertices = count;
        for (var ti = 0; ti < _validTrees.Count; ti++) {
            _meter.Charge();
            var t = _validTrees[ti];
            t.Offset = vertices;
            // Each tree owns a block of vertices starting at Offset: one per split point for
            // multiway, one for a family, one per member plus a shared one for bus and fork, and
            // one per junction (members minus one) for a plain tree.
            vertices += t.Multiway ? t.SplitPoints.Length : t.Family != null ? 1 : t.Bus || t.ProcessFork ? t.Members.Length + 1 : t.Members.Length - 1;
        }
        var outs = InputSized.Array<GrowthList<int>?>(_meter, vertices, "Run.connectivity.arcs");
        // An adjacency list is created only when its vertex gets its first outgoing arc; repeated
        // arcs are kept.
        void Arc(int from, int to) {
            _meter.Charge();
            ref var next = ref outs[from];
            (next ??= new GrowthList<int>(_meter, "Run.connectivity.out")).Add(to);
        }
        foreach (var (id, route) in Usable()) {
            var source = index[route.Request.From.Value];
            var target = index[route.Request.To.Value];
            if (_treeOf == null || !_treeOf.TryGetValue(id, out var t)) {
                Arc(source, target);
                continue;
            }
            // Fork trees index members through ForkIndexOf; the other kinds use IndexOf.
            var k = t.MemberIndex != null ? ForkIndexOf(t, id) : IndexOf(t, id);
            var n = t.Members.Length;
            var last = source;
            if (t.Multiway) {
                for (var si = 0; si < t.SplitPoints.Length; si++) {
                    _meter.Charge();
                    // A multiway member passes, in split point order, through each split point
                    // whose First..Last range covers k+1.
                    if (t.SplitPoints[si].First <= k + 1 && t.SplitPoints[si].Last >= k + 1) {
                        Arc(last, t.Offset + si);
                        last = t.Offset + si;
                    }
                }
                Arc(last, target);
            } else if (t.Family != null) {
                Arc(source, t.Offset);
                Arc(t.Offset, target);
            } else if (t.Bus) {
                Arc(source, t.Offset + k);
                Arc(t.Offset + k, t.Offset + n);
                Arc(t.Offset + n, target);
            } else if (t.ProcessFork) {
                last = t.Offset + n;
                Arc(source, last);
                // A fork member goes through the shared vertex and, when its side is not zero, on
                // through the block vertices from Blocks[k] up to k.
                for (int side = ForkSide(t, k), block = t.Blocks[k]; side != 0 && block <= k; block++) {
                    Arc(last, t.Offset + block);
                    last = t.Offset + block;
                }
                Arc(last, target);
            } else {
                // A plain member walks its tree's junction vertices. With a twin it walks both
                // trees in turn, the twin first when its own tree is a join, and the first tree's
                // chain leads into the second.
                TreeInfo? twin = null;
                if (_twinOf != null) _twinOf.TryGetValue(id, out twin);
                var tree = twin != null && t.Join ? twin : t;
                for (var pass = 0; pass < (twin == null ? 1 : 2); pass++) {
                    if (pass == 1) tree = ReferenceEquals(tree, t) ? twin! : t;
                    k = IndexOf(tree, id);
                    n = tree.Members.Length;
                    // Split trees walk junctions 0..k, with the last member stopping at n-2; join
                    // trees walk k-1..n-2, with member 0 starting at 0. For example, with n=3 a
                    // split member 1 passes junctions 0 and 1, and a join member 2 passes junction
                    // 1 only.
                    var first = tree.Join ? k == 0 ? 0 : k - 1 : 0;
                    for (int end = tree.Join ? n - 2 : k == n - 1 ? n - 2 : k, r = first; r <= end; r++) {
                        Arc(last, tree.Offset + r);
                        last = tree.Offset + r;
                    }
                }
                Arc(last, target);
            }
        }
        // edges[from * count + to] marks a direct request edge; an edge with an endpoint that is
        // not a drawn node is skipped.
        var edges = InputSized.Array<bool>(_meter, count * count, "Run.connectivity.edges");
        foreach (var edge in _request.Edges.Values) {
            _meter.Read();
            if (index.TryGetValue(edge.From.Value, out var from) && index.TryGetValue(edge.To.Value, out var to)) edges[from * count + to] = true;
        }
        var visible = InputSized.Array<bool>(_meter, count * count, "Run.connectivity.visible");
        var seen = InputSized.Array<int>(_meter, vertices, "Run.connectivity.seen");
        var stack = InputSized.Array<int>(_meter, vertices, "Run.connectivity.stack");
        // Depth-first search from each node; seen is stamped with s+1, so it needs no clearing
        // between searches and the start node is never reported as reaching itself.
        for (var s = 0; s < count; s++) {
            _meter.Charge();
            var top = 0;
            stack[top++] = s;
            seen[s] = s + 1;
            while (top > 0) {
                _meter.Charge();
                var arcs = outs[stack[--top]];
                if (arcs == null) continue;
                for (var ai = 0; ai < arcs.Count; ai++) {
                    var v = arcs[ai];
                    if (seen[v] == s + 1) continue;
                    seen[v] = s + 1;
                    // A node vertex ends a path: it is recorded as reached but never expanded, so
                    // a route that goes on from another node does not count.
                    if (v < count) {
                        visible[s * count + v] = true;
                        if (!edges[s * count + v]) Bad(ValidationRule.FalseConnectivity, "the drawing connects " + names[s] + " to " + names[v] + " through its validated junctions, and no edge of the request does", new[] { names[s], names[v] });
                    } else {
                        // Only junction vertices are pushed, and each is marked before its push,
                        // so the stack never holds more than vertices entries.
                        stack[top++] = v;
                    }
                }
            }
        }
        // Every request edge with a usable route must be reached from its source through the
        // drawing's arcs.
        foreach (var edge in _request.Edges.Values) {
            _meter.Read();
            if (index.TryGetValue(edge.From.Value, out var from) && index.TryGetValue(edge.To.Value, out var to) && _routes.TryGetValue(edge.Id.Value, out var route) && route.Usable && !visible[from * count + to])
                Bad(ValidationRule.LostConnectivity, "edge " + edge.Id.Value + " from " + edge.From.Value + " to " + edge.To.Value + " is not connected in the drawing", new[] { edge.Id.Value });
        }
    }
    /// <summary>
    /// Rebuilds the region tree from the request's forward skeleton, that is every edge outside the
    /// natural returns, and compares each region with the record. It then passes ranks and owners
    /// on to RegionColumns.
    /// </summary>
    private void RegionRules(FinalDrawing d) {
        var placement = d.RegionPlacement;
        if (placement == null) return;
        var before = Violations.Count;
        if (!string.Equals(placement.Rule, "region-tree/1", StringComparison.Ordinal) || !string.Equals(placement.Family, "staggered-regions/1", StringComparison.Ordinal))
            Bad(ValidationRule.RegionRecord, "the region record names rule '" + placement.Rule + "' and family '" + placement.Family + "'; region-tree/1 and staggered-regions/1 are the ones checked", Array.Empty<string>());
        if (d.Fold is not null || d.LanedFold is not null || d.LaneColumns is not null)
            Bad(ValidationRule.RegionRecord, "a region record on a folded or lane-serpentine drawing: only unfolded region drawings are checked by these rules", Array.Empty<string>());
        if (_natural == null) {
            Bad(ValidationRule.RegionDecomposition, "the natural returns of the request are not known, so its regions cannot be rebuilt", Array.Empty<string>());
            return;
        }
        // Any record or fold breach found above ends the check before the rebuild.
        if (Violations.Count > before) return;
        var n = _reqNodes.Count;
        var ids = InputSized.Array<string>(_meter, n, "Run.regions.nodes");
        var at = 0;
        foreach (var id in _reqNodes.Keys) {
            _meter.Read();
            ids[at++] = id;
        }
        Sorting.Sort(_meter, ids, StringComparer.Ordinal);
        var index = InputSized.Map<int>(_meter, n, "Run.regions.index");
        for (var i = 0; i < n; i++) {
            _meter.Charge();
            InputSized.Put(index, ids[i], i);
        }
        var edge = InputSized.Array<bool>(_meter, n * n, "Run.regions.edges");
        var indegree = InputSized.Array<int>(_meter, n, "Run.regions.indegree");
        var outdegree = InputSized.Array<int>(_meter, n, "Run.regions.outdegree");
        // The skeleton matrix edge[from * n + to] and both degree arrays count only edges outside
        // the natural set.
        foreach (var e in _reqEdges.Values) {
            _meter.Read();
            if (_natural.Contains(e.Id.Value)) continue;
            var from = index[e.From.Value];
            var to = index[e.To.Value];
            edge[from * n + to] = true;
            indegree[to]++;
            outdegree[from]++;
        }
        var order = InputSized.Array<int>(_meter, n, "Run.regions.order");
        var rank = InputSized.Array<int>(_meter, n, "Run.regions.rank");
        var left = InputSized.Array<int>(_meter, n, "Run.regions.left");
        var placed = InputSized.Array<bool>(_meter, n, "Run.regions.placed");
        for (var i = 0; i < n; i++) {
            _meter.Charge();
            left[i] = indegree[i];
        }
        // Topological order in which each step takes the lowest ordinal node that has no unplaced
        // predecessor, so the order is fixed for a given request; a step with no such node means a
        // cycle.
        for (var step = 0; step < n; step++) {
            var next = -1;
            for (var i = 0; i < n && next < 0; i++) {
                _meter.Charge();
                if (!placed[i] && left[i] == 0) next = i;
            }
            if (next < 0) {
                Bad(ValidationRule.RegionDecomposition, "the forward skeleton has a cycle, so its regions cannot be rebuilt", Array.Empty<string>());
                return;
            }
            placed[next] = true;
            order[step] = next;
            rank[next] = step;
            foreach (var e in _reqEdges.Values) {
                _meter.Charge();
                if (!_natural.Contains(e.Id.Value) && index[e.From.Value] == next) left[index[e.To.Value]]--;
            }
        }
        // Dominators are filled in topological order and postdominators in reverse, so each
        // predecessor's (successor's) row is complete before it is read.
        var dom = InputSized.Array<bool>(_meter, n * n, "Run.regions.dominators");
        var postdom = InputSized.Array<bool>(_meter, n * n, "Run.regions.postdominators");
        for (var i = 0; i < n; i++) Dominate(dom, order[i], true);
        for (var i = n - 1; i >= 0; i--) Dominate(postdom, order[i], false);
        var members = InputSized.Array<bool>(_meter, n * n, "Run.regions.members");
        var size = InputSized.Array<int>(_meter, n, "Run.regions.size");
        var merge = InputSized.Array<int>(_meter, n, "Run.regions.merge");
        // Each branching node, with two or more skeleton successors, opens a region. Its merge is
        // the postdominator other than itself that has the most postdominators of its own, which
        // is its nearest one; -1 when it has none.
        for (var b = 0; b < n; b++) {
            merge[b] = -1;
            if (outdegree[b] < 2) continue;
            var best = -1;
            var bestReach = -1;
            for (var c = 0; c < n; c++) {
                _meter.Charge();
                if (c == b || !postdom[b * n + c]) continue;
                var reach = 0;
                for (var k = 0; k < n; k++) {
                    _meter.Charge();
                    if (postdom[c * n + k]) reach++;
                }
                if (reach > bestReach) {
                    best = c;
                    bestReach = reach;
                }
            }
            merge[b] = best;
            for (var m = 0; m < n; m++) {
                _meter.Charge();
                // Members are the nodes the branch dominates, other than itself, that the merge
                // postdominates and that are not the merge; with no merge, every node the branch
                // dominates.
                if (m != b && dom[m * n + b] && (best < 0 || m != best && postdom[m * n + best])) {
                    members[b * n + m] = true;
                    size[b]++;
                }
            }
        }
        // A node goes to the smallest region holding it, keeping the first by ordinal on a tie; -1
        // leaves it in the root. A branching node is never a member of its own region, so an
        // enclosing region owns it.
        var owner = InputSized.Array<int>(_meter, n, "Run.regions.owner");
        for (var v = 0; v < n; v++) {
            owner[v] = -1;
            for (var b = 0; b < n; b++) {
                _meter.Charge();
                if (outdegree[b] >= 2 && members[b * n + v] && (owner[v] < 0 || size[b] < size[owner[v]])) owner[v] = b;
            }
        }
        // Duplicate region ids are reported, but every record is still compared.
        var recorded = InputSized.Set(_meter, placement.Regions.Length, "Run.regions.recorded");
        foreach (var region in placement.Regions) {
            _meter.Read();
            if (!InputSized.Add(recorded, region.Id)) Bad(ValidationRule.RegionRecord, "region " + region.Id + " is listed twice", new[] { region.Id });
        }
        // One root region plus one per branching node, checked in topological order; their count
        // must equal the number of records.
        var regions = 1;
        CheckRegion(-1);
        for (var i = 0; i < n; i++) {
            if (outdegree[order[i]] < 2) continue;
            regions++;
            CheckRegion(order[i]);
        }
        if (placement.Regions.Length != regions)
            Bad(ValidationRule.RegionDecomposition, "the record lists " + placement.Regions.Length.ToString(CultureInfo.InvariantCulture) + " regions; the request has " + regions.ToString(CultureInfo.InvariantCulture), Array.Empty<string>());
        RegionColumns(placement, ids, index, rank, owner, RegionName);

        // A node's dominators (postdominators): itself and those common to every predecessor
        // (successor) on the forward skeleton; a node with none has only itself, as under a
        // virtual source (sink). Row v of the matrix holds them: set[v * n + k] says k does.
        void Dominate(bool[] set, int v, bool forward)
        {
            var first = true;
            for (var u = 0; u < n; u++) {
                _meter.Charge();
                if (!(forward ? edge[u * n + v] : edge[v * n + u])) continue;
                _meter.Charge(n);
                // The first predecessor's row is copied and later rows are intersected with it.
                // For example, rows {a, u} and {a, w} leave {a}, and v is added to it after the
                // loop.
                for (var k = 0; k < n; k++) set[v * n + k] = first ? set[u * n + k] : set[v * n + k] && set[u * n + k];
                first = false;
            }
            set[v * n + v] = true;
        }

        // The region a branching node opens, named as the region tree names it; -1 is the root.
        string RegionName(int b) => b < 0 ? "region-root" : "region:" + ids[b];

        // One rebuilt region against its record: the parent, entry, root merge (the merge the
        // split dominates) and the members it owns, in ordinal order.
        void CheckRegion(int b) {
            // Looks the record up by name with a linear scan, taking the first match.
            var name = RegionName(b);
            DrawnRegion? region = null;
            foreach (var r in placement.Regions) {
                _meter.Charge();
                if (string.Equals(r.Id, name, StringComparison.Ordinal)) { region = r; break; }
            }
            if (region == null) {
                Bad(ValidationRule.RegionDecomposition, "the record lists no region " + name + "; the forward skeleton has one", name);
                return;
            }
            // The parent is the region that owns the branching node; the root has no parent, entry
            // or root merge.
            var parent = b < 0 ? null : RegionName(owner[b]);
            var entry = b < 0 ? null : ids[b];
            // A root merge is named only when the branch dominates its merge.
            var rootMerge = b >= 0 && merge[b] >= 0 && dom[merge[b] * n + b] ? ids[merge[b]] : null;
            var owned = InputSized.List<string>(_meter, n, "Run.regions.owned");
            for (var v = 0; v < n; v++) {
                _meter.Charge();
                if (owner[v] == b) InputSized.Append(owned, ids[v]);
            }
            // Members must match in count and in order; owned is already in ordinal order because
            // ids is sorted.
            var same = owned.Count == region.Members.Length;
            for (var i = 0; same && i < owned.Count; i++) same = string.Equals(owned[i], region.Members[i], StringComparison.Ordinal);
            if (!string.Equals(region.Parent, parent, StringComparison.Ordinal) || !string.Equals(region.Entry, entry, StringComparison.Ordinal)
                || !string.Equals(region.RootMerge, rootMerge, StringComparison.Ordinal) || !same)
                Bad(ValidationRule.RegionDecomposition, "region " + name + " is recorded with parent " + (region.Parent ?? "none") + ", entry "
                    + (region.Entry ?? "none") + ", root merge " + (region.RootMerge ?? "none") + " and members [" + string.Join(", ", region.Members)
                    + "]; rebuilt it has parent " + (parent ?? "none") + ", entry " + (entry ?? "none") + ", root merge " + (rootMerge ?? "none")
                    + " and members [" + string.Join(", ", owned) + "]", name);
        }
    }
}
