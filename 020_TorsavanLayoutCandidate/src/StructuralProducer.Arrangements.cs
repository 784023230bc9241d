using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Produces the ordered structural arrangements the solver probes for a diagram.
/// </summary>
public static partial class StructuralProducer
{
  /// Number of arrangements offered under a profile: the canonical one plus aligned swaps
  /// and merge tees, capped at three; version 4 counts the offered arrangement order.
  public static int ArrangementCount(DomainRequest request, string profile)
  {
    ArgumentNullException.ThrowIfNull(request);
    // A request with no analysis has no returns.
    var returns = request.Analysis?.Returns.Select(static r => r.Edge).ToHashSet()
      ?? new System.Collections.Generic.HashSet<EdgeId>();
    // Version 4 counts the offered arrangement order.
    if (profile == "link-compact-lanes/4")
    {
      // Offered caps the full order; the other profiles apply their own cap below.
      return Offered(ArrangementOrder(request, returns, step: null));
    }
    // One swap per aligned decision plus one merge tee per decision, capped at three.
    var aligned = request.Nodes.Count(n => n.Kind == ShapeKind.Decision
      && request.Edges.Count(e => e.From.Equals(n.Id) && !returns.Contains(e.Id)
        && Equals(request.Node(e.To).Lane, n.Lane)) == 2);
    // Profiles other than these three count no tees.
    var tees = profile == ProfileV2 || profile == "link-compact-lanes/3" || profile == "link-compact-lanes/4"
      ? request.Nodes.Count(n => n.Kind == ShapeKind.Decision && TeeMerge(request, returns, n.Id) is not null)
      : 0;
    // The canonical arrangement always counts, so the result runs from 1 to 4.
    return 1 + Math.Min(aligned + tees, 3);
  }

  /// Pre-arrangement candidates WITHOUT the cap of three.
  public static int ArrangementChoices(DomainRequest request, string profile)
  {
    ArgumentNullException.ThrowIfNull(request);
    var returns = request.Analysis?.Returns.Select(static r => r.Edge).ToHashSet()
      ?? new System.Collections.Generic.HashSet<EdgeId>();
    // Version 4: the full arrangement order, uncapped.
    if (profile == "link-compact-lanes/4")
    {
      // The uncapped version-4 count uses no bend nodes and no view.
      return ArrangementOrder(
        request, returns,
        step: null,
        spaceBent: System.Array.Empty<NodeId>(),
        view: null).Count;
    }
    var aligned = request.Nodes.Count(n => n.Kind == ShapeKind.Decision
      && request.Edges.Count(e => e.From.Equals(n.Id) && !returns.Contains(e.Id)
        && Equals(request.Node(e.To).Lane, n.Lane)) == 2);
    var tees = profile == ProfileV2 || profile == "link-compact-lanes/3" || profile == "link-compact-lanes/4"
      ? request.Nodes.Count(n => n.Kind == ShapeKind.Decision && TeeMerge(request, returns, n.Id) is not null)
      : 0;
    // Like ArrangementCount without the cap; version 1 profiles still count no tees.
    return 1 + aligned + tees;
  }

  /// Decisions with exactly three non-return branches in their own lane, in node order.
  internal static System.Collections.Generic.List<NodeId> ThreeWayDecisions(
    DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns, System.Action step)
  {
    // With a step, the answer is kept per request and its steps replay on a hit.
    if (step is not null)
      return KeptAnswer(req,
        new KeptKey(3, ReturnsIndex(req, returns), null, null, null, null, null),
        step, s => ThreeWayDecisionsOf(req, returns, s));
    return ThreeWayDecisionsOf(req, returns, step);
  }

  private static System.Collections.Generic.List<NodeId> ThreeWayDecisionsOf(
    DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns, System.Action step)
  {
    var result = new System.Collections.Generic.List<NodeId>();
    foreach (var n in req.Nodes.Where(n => n.Kind == ShapeKind.Decision))
    {
      var branches = 0;
      // One step per edge scanned.
      foreach (var e in req.Edges)
      {
        step?.Invoke();
        // Only non-return edges that stay in the decision's own lane count as branches.
        if (e.From.Equals(n.Id) && !returns.Contains(e.Id) && Equals(req.Node(e.To).Lane, n.Lane)) branches++;
      }
      if (branches == 3) result.Add(n.Id);
    }

    return result;
  }

  /// Role assignments of a decision's three branches: each chosen branch first, the other
  /// two after it in both orders. A single parking branch is the only one chosen; more
  /// than one refuses.
  internal static System.Collections.Generic.List<(EdgeId Select, EdgeId Spine, EdgeId Divert)> ThreeWayRoles(
    DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns, NodeId d, System.Action step)
    => ThreeWayRoles(req, returns, d, step, null);

  /// The same role assignments, read through a band view.
  internal static System.Collections.Generic.List<(EdgeId Select, EdgeId Spine, EdgeId Divert)> ThreeWayRoles(
    DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns, NodeId d, System.Action step, BandView view)
  {
    var forward = req.Edges.Where(e => IsForward(req, returns, e)).ToList();
    var lane = req.Node(d).Lane;
    var branches = forward.Where(e => IsLaneBranch(req, d, lane, e)).OrderBy(e => e.Id, EdgeId.Ordinal).ToList();
    // A decision without exactly three lane branches has no roles.
    if (branches.Count != 3) return new();
    var memo = new System.Collections.Generic.Dictionary<NodeId, int>();
    // Lane order ranks branches by rank and then by id, so ties always resolve the same way.
    var laneCount = branches.OrderBy(e => BranchRank(req, forward, memo, step, e), IntOrder).ThenBy(e => e.Id, EdgeId.Ordinal).ToList();
    var parking = branches.Where(e => IsParking(req, lane, view, e)).ToList();
    // More than one parking branch gives no roles at all, which later drops the decision from the
    // three-way waves.
    if (parking.Count > 1) return new();
    var roles = new System.Collections.Generic.List<(EdgeId Select, EdgeId Spine, EdgeId Divert)>();
    // With one parking branch it is the only branch chosen, giving two roles; otherwise each of
    // the three branches is chosen, giving six.
    foreach (var chosen in parking.Count == 1 ? parking : laneCount)
    {
      // Branches are compared by reference, so exactly the chosen edge object drops out and two
      // remain; with three branches this leaves others at two entries.
      var others = branches.Where(b => !ReferenceEquals(b, chosen)).ToList();
      roles.Add((chosen.Id, others[0].Id, others[1].Id));
      roles.Add((chosen.Id, others[1].Id, others[0].Id));
    }

    return roles;
  }

  /// The combined order the solver walks: the skeleton waves, space-licensed bends, decision
  /// pairs in four orders each, the solved entry, and whole-tree moves.
  internal static System.Collections.Generic.List<ArrangementEntry> ArrangementOrder(
    DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns, System.Action step)
    => ArrangementOrder(req, returns, step, System.Array.Empty<NodeId>());

  /// With space-licensed bend nodes: each is emitted as a Bend entry after every wave entry,
  /// except at a tee's own node.
  internal static System.Collections.Generic.List<ArrangementEntry> ArrangementOrder(
    DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns,
    System.Action step, System.Collections.Generic.IReadOnlyList<NodeId> spaceBent)
    => ArrangementOrder(req, returns, step, spaceBent, null);

  /// With a band view: the skeleton vocabulary and the pairs are read through the view;
  /// the solved entry and whole-tree moves stay off view.
  internal static System.Collections.Generic.List<ArrangementEntry> ArrangementOrder(
    DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns,
    System.Action step, System.Collections.Generic.IReadOnlyList<NodeId> spaceBent, BandView view)
    => ArrangementOrder(req, returns, step, spaceBent, view, null, default);

  /// <summary>
  /// With a <paramref name="step"/>, the order is kept per request and its steps replay on a hit.
  /// </summary>
  internal static System.Collections.Generic.List<ArrangementEntry> ArrangementOrder(
    DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns,
    System.Action step, System.Collections.Generic.IReadOnlyList<NodeId> spaceBent,
    BandView view, Torsavan.Layout.Scoring.AdmittedContext context, System.Collections.Immutable.ImmutableArray<Torsavan.Layout.Candidate.BendLicence> licences, bool trees = true)
  {
    if (step is not null)
      return KeptAnswer(req,
        new KeptKey(2, ReturnsIndex(req, returns), view, context, Identity(licences), trees,
          string.Concat(spaceBent.Select(static n => Inv.S(n.Value.Length) + ":" + n.Value))),
        step, s => ArrangementOrderOf(req, returns, s, spaceBent, view, context, licences, trees));
    return ArrangementOrderOf(req, returns, step, spaceBent, view, context, licences, trees);
  }

  private static System.Collections.Generic.List<ArrangementEntry> ArrangementOrderOf(
    DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns,
    System.Action step, System.Collections.Generic.IReadOnlyList<NodeId> spaceBent,
    BandView view, Torsavan.Layout.Scoring.AdmittedContext context, System.Collections.Immutable.ImmutableArray<Torsavan.Layout.Candidate.BendLicence> licences, bool trees)
  {
    var result = ArrangementWaves(req, returns, step, view);
    // The wave count is taken before bends are appended, so bends follow only the wave entries and
    // never other bends.
    var waveCount = result.Count;
    // Bend entries carry the index of the wave entry they follow; with 4 waves and 2 bent nodes
    // this adds up to 8 bends, minus any at a tee's own node.
    for (var i = 0; i < waveCount; i++)
      foreach (var b in spaceBent)
        // A node is placed once per arrangement: no bend at a tee's own node.
        if (result[i].Kind is ArrangementKind.Tee && b.Equals(result[i].Node)) continue;
        else result.Add(new ArrangementEntry(ArrangementKind.Bend, b, i));

    // Every pair of eligible decisions, in four orders each.
    var eligible = PairEligible(req, returns, step, view);
    // Each unordered pair of eligible decisions appears once, with four orders; 3 eligible
    // decisions give 3 pairs and 12 entries.
    for (var i = 0; i < eligible.Count; i++)
      for (var j = i + 1; j < eligible.Count; j++)
        for (var o = 0; o < 4; o++)
          result.Add(new ArrangementEntry(ArrangementKind.Pair, eligible[i], o, eligible[j]));

    // Off view, the solved entry.
    if (view is null)
      result.Add(new ArrangementEntry(ArrangementKind.Solved, null, 0));

    // Whole-tree moves, off view only.
    if (view is null && trees)
      TreeWaves(req, returns, step, context, licences, result);

    return result;
  }

  /// Decisions eligible for ordered pairs: two distinct branch targets, neither linked to the
  /// other, and no merge tee; only when the diagram (or the view) is not series-parallel.
  internal static System.Collections.Generic.List<NodeId> PairEligible(
    DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns, System.Action step, BandView view)
  {
    var result = new System.Collections.Generic.List<NodeId>();
    // With no view, a request without analysis counts as series-parallel and has no eligible
    // decisions.
    if (!(view is not null ? !view.SeriesParallel : req.Analysis is { IsSeriesParallel: false }))
      return result;
    var graph = view?.Graph ?? req;
    // Edges come from the view's graph when one is given, while decisions and their branches are
    // still read from the request.
    var forward = graph.Edges.Where(e => IsForward(req, returns, e)).ToList();
    foreach (var n in req.Nodes.Where(n => n.Kind == ShapeKind.Decision))
    {
      var branches = req.Edges.Where(e => IsPairBranch(req, returns, forward, n, e)).ToList();
      // Two branches to the same target are not a real split.
      if (branches.Count != 2 || branches[0].To.Equals(branches[1].To)) continue;
      // Reachability is checked both ways because either target leading to the other disqualifies
      // the pair.
      if (Reaches(req, returns, forward, step, branches[0].To, branches[1].To)
        || Reaches(req, returns, forward, step, branches[1].To, branches[0].To)) continue;
      // A decision with a merge tee is covered by the tee waves and is kept out of the pairs.
      if ((view is null ? TeeMerge(req, returns, n.Id) : view.Tee(req, returns, n.Id)) is not null) continue;
      result.Add(n.Id);
    }

    return result;
  }

  /// The skeleton waves in order: canonical, the first role of up to three three-way
  /// decisions, swaps, merge tees, then the remaining roles -- shared by the off-view and
  /// per-view arrangement orders.
  private static System.Collections.Generic.List<ArrangementEntry> ArrangementWaves(
    DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns, System.Action step, BandView view)
  {
    var result = new System.Collections.Generic.List<ArrangementEntry>
    {
      new(ArrangementKind.Canonical, null, 0),
    };
    var threeWay = new System.Collections.Generic.List<(NodeId Node, int Roles)>();
    foreach (var d in ThreeWayDecisions(req, returns, step))
    {
      var roles = ThreeWayRoles(req, returns, d, step, view).Count;
      // A decision with fewer than two roles offers nothing beyond the canonical arrangement and
      // is skipped.
      if (roles >= 2) threeWay.Add((d, roles));
    }
    // Only the first three three-way decisions get their role-1 entry early; the rest wait until
    // after the tees.
    for (var i = 0; i < threeWay.Count && i < 3; i++)
      result.Add(new ArrangementEntry(ArrangementKind.ThreeWay, threeWay[i].Node, 1));
    foreach (var n in req.Nodes.Where(n => n.Kind == ShapeKind.Decision))
      if (req.Edges.Count(e => e.From.Equals(n.Id) && !returns.Contains(e.Id)
        && Equals(req.Node(e.To).Lane, n.Lane)) == 2)
        result.Add(new ArrangementEntry(ArrangementKind.Swap, n.Id, 0));
    // Merge tees, numbered in order.
    var teeOrdinal = 0;
    foreach (var n in req.Nodes.Where(n => n.Kind == ShapeKind.Decision))
      if ((view is null ? TeeMerge(req, returns, n.Id) : view.Tee(req, returns, n.Id)) is not null)
        result.Add(new ArrangementEntry(ArrangementKind.Tee, n.Id, teeOrdinal++));
    // The remaining roles of every three-way decision; the first three already hold role 1.
    for (var i = 0; i < threeWay.Count; i++)
      for (var j = i < 3 ? 2 : 1; j < threeWay[i].Roles; j++)
        result.Add(new ArrangementEntry(ArrangementKind.ThreeWay, threeWay[i].Node, j));
    return result;
  }

  /// The merge tee of a decision, memoised per request.
  internal static NodeId TeeMerge(DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns, NodeId d)
  {
    // Per-request memo of tee verdicts, keyed by the set of returns.
    var cache = (System.Collections.Generic.List<(System.Collections.Generic.HashSet<EdgeId> Key,
      System.Collections.Generic.Dictionary<NodeId, NodeId> Map)>)(req.Kept[1] ??=
      new System.Collections.Generic.List<(System.Collections.Generic.HashSet<EdgeId>, System.Collections.Generic.Dictionary<NodeId, NodeId>)>());
    System.Collections.Generic.Dictionary<NodeId, NodeId>? map = null;
    foreach (var (key, m) in cache)
      if (key.Count == returns.Count && key.SetEquals(returns)) { map = m; break; }
    if (map is null)
    {
      map = new System.Collections.Generic.Dictionary<NodeId, NodeId>();
      // The returns set is copied into the key so a later change to the caller's set cannot alter
      // what this entry matches.
      cache.Add((new System.Collections.Generic.HashSet<EdgeId>(returns), map));
    }
    // A null decision is computed every time and never stored, because it cannot key the map.
    if (!Known(d)) return TeeMergeOf(req, returns, d);
    if (map.TryGetValue(d, out var cached)) return cached;
    var result = TeeMergeOf(req, returns, d);
    // A null verdict is stored as well, so decisions without a tee are not searched again.
    map[d] = result;
    return result;
  }

  private static bool Known(NodeId n) => n is not null;

  private static System.Collections.Generic.List<EdgePlan> ListOf(System.Collections.Generic.IEnumerable<EdgePlan> edges)
      => edges is EdgePlan[] a ? [.. a] : edges.ToList();

  // Kept answers live in slot 2 of the request's kept table.
  private static KeptAnswers KeptOf(DomainRequest req)
      => (KeptAnswers)(req.Kept[2] ??= new KeptAnswers());

  private static int ReturnsIndex(DomainRequest req, System.Collections.Generic.ISet<EdgeId> returns)
      => KeptOf(req).ReturnsIndex(returns);

  // The first request for a key computes the answer and records its steps; later hits
  // replay the recorded steps and return the kept answer.
  private static T KeptAnswer<T>(DomainRequest req, KeptKey key, System.Action step, System.Func<System.Action, T> compute)
  {
    var kept = KeptOf(req);
    if (kept.Answers.TryGetValue(key, out var hit))
    {
      // A hit replays exactly as many steps as the first computation took, so a step budget or
      // counter sees the same cost whether or not the answer was kept.
      for (var i = 0L; i < hit.Score; i++) step.Invoke();
      return (T)hit.Attempt;
    }
    var steps = 0L;
    // The wrapper counts each step before forwarding it; the count stored with the answer is what
    // later hits replay.
    var result = compute(() => { steps++; step.Invoke(); });
    // The kept value is the same list instance returned to every later caller with this key, so
    // callers must not change it.
    kept.Answers[key] = (result, steps);
    return result;
  }

  // Array-backed identity of an immutable array: a default array maps to null.
  private static object? Identity<T>(ImmutableArray<T> a) => System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsArray(a);

}
