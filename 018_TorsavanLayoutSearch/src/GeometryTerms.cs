/*
 * Counts two layout penalties for a materialized drawing in plan coordinates: route corners where
 * travel switches between moving along X and not, and vertical runs that travel against their
 * band's sign. The candidate-level entry points build the authorized edge set and a frame (a
 * node-to-band map plus a per-band sign) from a fold plan or a laned fold, then pass the routes to
 * one shared counter. Components, found by union-find over tree membership, keep corners and runs
 * of unrelated edges apart. When multiway partitions exist, corners are re-counted per lane and
 * scoped transitions are added, while the run count still comes from the shared counter.
 */
using System.Collections.Frozen;

using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>Independent PLAN-space counter for (parent inheritance) and (expander co-linearity).</summary>
internal static class GeometryTerms
{
    /// <summary>
    /// Corners are counted only on sink arrivals and licence-bent edges, but every route adds its
    /// vertical legs to the run count. An explicit plan takes precedence over the candidate's laned
    /// fold.
    /// </summary>
    public static (int Parent, int Expander) Of(
        MaterializedDrawing drawing, Candidate.Candidate candidate, FoldPlan? plan,
        IReadOnlyCollection<EdgeId> sinkArrivals)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(sinkArrivals);
        var authorized = new HashSet<EdgeId>(sinkArrivals);
        foreach (var l in candidate.Licences) authorized.Add(l.Bent);

        // With no plan and no laned fold, a null plan reaches the public overload, which runs
        // without frames, so every leg gets sign +1.
        if (plan is null && candidate.LanedFold is { } laned)
            return Of(
                drawing.Routes,
                candidate.Request.Map,
                Components(candidate),
                authorized,
                LanedFrames(laned));

        return Of(
            drawing.Routes,
            candidate.Request.Map,
            Components(candidate),
            authorized,
            plan);
    }

    /// <summary>
    /// Each band's Index must lie within Bands.Length; a node listed in several bands keeps the
    /// last band visited.
    /// </summary>
    static (IReadOnlyDictionary<NodeId, int>, IReadOnlyList<int>) LanedFrames(LanedFoldChoice laned)
    {
        var residual = new Dictionary<NodeId, int>();
        var signs = new int[laned.Bands.Length];
        foreach (var band in laned.Bands)
        {
            signs[band.Index] = band.Sign;
            foreach (var node in band.Nodes) residual[node] = band.Index;
        }
        return (residual, signs);
    }

    /// <summary>
    /// plan.Bands serves directly as the node-to-band map; reversed bands get sign -1 and the
    /// others +1.
    /// </summary>
    static (IReadOnlyDictionary<NodeId, int>, IReadOnlyList<int>) FoldFrames(FoldPlan plan)
    {
        var signs = new int[plan.BandCount];
        for (var k = 0; k < plan.BandCount; k++) signs[k] = plan.IsReversed(k) ? -1 : 1;
        return (plan.Bands, signs);
    }

    /// <summary>
    /// A plan with zero or one band is treated as unfolded, with no frames.
    /// </summary>
    public static (int Parent, int Expander) Of(
        IEnumerable<DrawnRoute32> routes, FrameMap map, IReadOnlyDictionary<EdgeId, int> component,
        IReadOnlySet<EdgeId> authorized, FoldPlan? plan)
        => Of(routes, map, component, authorized, plan is { BandCount: > 1 } p ? FoldFrames(p) : null);

    static (int Parent, int Expander) Of(
        IEnumerable<DrawnRoute32> routes, FrameMap map, IReadOnlyDictionary<EdgeId, int> component,
        IReadOnlySet<EdgeId> authorized, (IReadOnlyDictionary<NodeId, int>, IReadOnlyList<int>)? frames)
    {
        // A node missing from the frame map gets sign +1 and index -1, so two unmapped nodes count
        // as being in the same band.
        int Band(NodeId n) => frames is { } f && f.Item1.TryGetValue(n, out var k) ? f.Item2[k] : 1;
        int BandIndex(NodeId n) => frames is { } f && f.Item1.TryGetValue(n, out var k) ? k : -1;
        bool SameBand(NodeId a, NodeId b) => frames is null || BandIndex(a) == BandIndex(b);
        Pt<Plan> Pln((float X, float Y) q) => map.ToPlan(new Pt<Slide>(
            Torsavan.Layout.Solver.Dyadic.FromBinary32(q.X), Torsavan.Layout.Solver.Dyadic.FromBinary32(q.Y)));
        ArgumentNullException.ThrowIfNull(routes);
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(authorized);
        var trav = new List<(int Comp, Torsavan.Layout.Solver.Dyadic X, Torsavan.Layout.Solver.Dyadic Lo,
            Torsavan.Layout.Solver.Dyadic Hi, int Dir, int Residual)>();
        var inh = new HashSet<(int C, Torsavan.Layout.Solver.Dyadic X, Torsavan.Layout.Solver.Dyadic Y, int BX, int BY, int AX, int AY)>();
        var anon = 0;
        foreach (var r in routes.OrderBy(static r => r.Id, EdgeId.Ordinal))
        {
            var pts = r.Points.Select(q => Pln(q)).ToList();
            // A route with no component gets its own negative id (-1, -2, ...), so it never shares
            // a group with another route.
            var c = component.TryGetValue(r.Id, out var k) ? k : -1 - anon++;
            // Becomes true at the route's first horizontal segment and stays true for the rest of
            // the route.
            var fromFront = false;
            var samePlane = SameBand(r.From, r.To);
            for (var i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                // Only plan Y decides the split: a segment whose ends differ in Y is recorded as a
                // vertical leg at its starting X, even if X also changes.
                if (a.Y == b.Y) { fromFront = true; continue; }
                var dir = b.Y > a.Y ? 1 : -1;
                // Once a horizontal run has been passed, a vertical leg between bands takes the
                // destination's frame; before that, and within one band, it takes the source's.
                var residual = samePlane ? Band(r.From) : fromFront ? Band(r.To) : Band(r.From);
                trav.Add((c, a.X, Min(a.Y, b.Y), Max(a.Y, b.Y), dir, residual));
            }
            // Legs from every route have been recorded by this point; only the corner count is
            // limited to authorized routes.
            if (!authorized.Contains(r.Id)) continue;
            for (var i = 1; i + 1 < pts.Count; i++)
            {
                var (fdx, fdy) = Travel(pts[i - 1], pts[i]);
                var (tdx, tdy) = Travel(pts[i], pts[i + 1]);
                // This reads (fdx != 0) != (tdx != 0), so a corner counts when exactly one of the
                // two adjacent segments moves in X. The set key makes identical corners within one
                // component count once: two edges of a tree that both turn from up to right at the
                // same point add one.
                if (fdx != 0 != (tdx != 0))
                    inh.Add((c, pts[i].X, pts[i].Y, fdx, fdy, tdx, tdy));
            }
        }
        var expanders = 0;
        // Only legs whose direction opposes their frame sign are kept. They are grouped by
        // component, X, direction and sign, and each group adds one expander for each maximal
        // stretch of overlapping legs.
        foreach (var run in trav.Where(p => p.Dir != p.Residual)
                     .GroupBy(static p => (p.Comp, p.X, p.Dir, p.Residual)))
        {
            var sorted = run.OrderBy(static p => p.Lo, DyadicOrder).ToList();
            var hi = sorted[0].Hi;
            expanders++;
            for (var i = 1; i < sorted.Count; i++)
            {
                // Touching intervals merge too. For the sorted legs [0,2],[1,3],[3,4],[5,6], hi
                // goes 2→3→4, then 5 > 4 opens a second run, so the group adds 2.
                if (sorted[i].Lo <= hi)
                {
                    if (sorted[i].Hi > hi) hi = sorted[i].Hi;
                    continue;
                }
                expanders++;
                hi = sorted[i].Hi;
            }
        }
        return (inh.Count, expanders);
    }

    static readonly Comparer<Torsavan.Layout.Solver.Dyadic> DyadicOrder = Comparer<Torsavan.Layout.Solver.Dyadic>.Create(
        static (p, q) => p.CompareTo(q));

    /// <summary>Connected components of the request's edges, joined by tree membership.</summary>
    internal static Dictionary<EdgeId, int> Components(Candidate.Candidate candidate)
    {
        var edges = candidate.Request.Edges.Select(static e => e.Id).OrderBy(static e => e, EdgeId.Ordinal).ToList();
        var parent = new Dictionary<EdgeId, EdgeId>();
        // Find uses path halving and requires e to be a key, which means an edge of the request.
        EdgeId Find(EdgeId e) { while (!parent[e].Equals(e)) { parent[e] = parent[parent[e]]; e = parent[e]; } return e; }
        foreach (var e in edges) parent[e] = e;
        foreach (var tree in candidate.Trees)
            for (var i = 1; i < tree.Members.Length; i++)
            {
                var root = Find(tree.Members[0]); var other = Find(tree.Members[i]);
                // Every member is joined to the root of the tree's first member; a tree with fewer
                // than two members joins nothing.
                if (!root.Equals(other)) parent[other] = root;
            }
        var comp = new Dictionary<EdgeId, int>();
        var ids = new Dictionary<EdgeId, int>();
        foreach (var e in edges)
        {
            var root = Find(e);
            // Component numbers are dense from 0, assigned in ordinal order of each component's
            // first edge.
            if (!ids.TryGetValue(root, out var k)) ids[root] = k = ids.Count;
            comp[e] = k;
        }
        return comp;
    }

    /// <summary>The generic counter, used whenever the candidate imports a multiway budget. Each turn is
    /// counted against <em>its own lane</em> — the scoping tree when its edge belongs to a scoped tree,
    /// otherwise its own component — never merged into one set: two components each turning at the same
    /// point would otherwise be counted as a single turn. A scoped transition is added from its own
    /// certificate, keyed by the tree that scoped it.</summary>
    public static (int Parent, int Expander) Of(
        MaterializedDrawing drawing, Candidate.Candidate candidate, FoldPlan? plan,
        IReadOnlyCollection<EdgeId> sinkArrivals, System.Collections.Immutable.ImmutableArray<AuthorizedTransition> scoped)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(sinkArrivals);
        // Without multiway partitions, scoped is ignored and the result equals the basic
        // counter's.
        if (candidate.MultiwayPartitions.IsEmpty) return Of(drawing, candidate, plan, sinkArrivals);

        // The residual legs, each against its own component's frames (plan when folded, laned fold
        // otherwise) — already frame-aware, so one component's cut is respected rather than pooled into one.
        var parent = Of(drawing, candidate, plan, sinkArrivals).Expander;
        var map = candidate.Request.Map;
        var comp = Components(candidate);
        var scopedTrees = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in scoped) scopedTrees.Add(s.TreeId);
        var lane = new Dictionary<EdgeId, string>();
        foreach (var tree in candidate.Trees)
            if (scopedTrees.Contains(tree.Id)) foreach (var m in tree.Members) lane.TryAdd(m, tree.Id);
        var authorized = new HashSet<EdgeId>(sinkArrivals);
        foreach (var l in candidate.Licences) authorized.Add(l.Bent);
        // The tuple positions are the lane, X, Y, incoming dx and dy, and outgoing dx and dy; the
        // names after X do not match these roles.
        var trav = new HashSet<(string Background, Torsavan.Layout.Solver.Dyadic X, Torsavan.Layout.Solver.Dyadic Lo,
            int Dir, int B, int D, int F)>();
        foreach (var r in drawing.Routes.OrderBy(static r => r.Id, EdgeId.Ordinal))
        {
            if (!authorized.Contains(r.Id)) continue;
            var pts = r.Points.Select(q => map.ToPlan(new Pt<Slide>(
                Torsavan.Layout.Solver.Dyadic.FromBinary32(q.X), Torsavan.Layout.Solver.Dyadic.FromBinary32(q.Y)))).ToList();
            // An edge outside every scoped tree is labelled by its component number, so comp must
            // hold every authorized route's id.
            var background = lane.TryGetValue(r.Id, out var t) ? t : "component " + comp[r.Id].ToString(System.Globalization.CultureInfo.InvariantCulture);
            for (var i = 1; i + 1 < pts.Count; i++)
            {
                var (fdx, fdy) = Travel(pts[i - 1], pts[i]);
                var (tdx, tdy) = Travel(pts[i], pts[i + 1]);
                // Uses the same corner test as the basic counter, keyed by lane string, so two
                // components turning identically at one point stay two entries.
                if (fdx != 0 != (tdx != 0)) trav.Add((background, pts[i].X, pts[i].Y, fdx, fdy, tdx, tdy));
            }
        }

        // The scoped transitions: each was built against an admitted certificate, so each is one
        // turn, counted once.
        foreach (var ev in scoped)
        {
            var start = map.ToPlan(new Pt<Slide>(
                Torsavan.Layout.Solver.Dyadic.FromBinary32(ev.X), Torsavan.Layout.Solver.Dyadic.FromBinary32(ev.Y)));
            var inSign = map.ToPlan(new Vec<Slide>(
                Torsavan.Layout.Solver.Dyadic.FromInteger(ev.InX), Torsavan.Layout.Solver.Dyadic.FromInteger(ev.InY)));
            var outSign = map.ToPlan(new Vec<Slide>(
                Torsavan.Layout.Solver.Dyadic.FromInteger(ev.OutX), Torsavan.Layout.Solver.Dyadic.FromInteger(ev.OutY)));
            // The in and out vectors are mapped to plan space and reduced to signs to match the
            // Travel encoding. A transition identical to a route corner in the same tree lane
            // merges with it.
            trav.Add((ev.TreeId, start.X, start.Y, inSign.X.Sign, inSign.Y.Sign, outSign.X.Sign, outSign.Y.Sign));
        }
        return (trav.Count, parent);
    }

    /// <summary>
    /// Per-axis sign of the step from a to b: (1,0) for a +X step, (0,-1) for a -Y step, (0,0) for
    /// a repeated point.
    /// </summary>
    static (int Dx, int Dy) Travel(Pt<Plan> a, Pt<Plan> b) => (
        b.X.CompareTo(a.X) > 0 ? 1 : b.X.CompareTo(a.X) < 0 ? -1 : 0,
        b.Y.CompareTo(a.Y) > 0 ? 1 : b.Y.CompareTo(a.Y) < 0 ? -1 : 0);

    /// <summary>
    /// On ties, Min and Max both return the first argument.
    /// </summary>
    static Torsavan.Layout.Solver.Dyadic Min(Torsavan.Layout.Solver.Dyadic a, Torsavan.Layout.Solver.Dyadic b) => a <= b ? a : b;

    static Torsavan.Layout.Solver.Dyadic Max(Torsavan.Layout.Solver.Dyadic a, Torsavan.Layout.Solver.Dyadic b) => a >= b ? a : b;
}
