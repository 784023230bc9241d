using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

/// <summary>
/// One stage of the search.
/// </summary>
/// <remarks>
/// The stage runs in exhaustive mode when the counted offer is exact and within the exhaustive limit,
/// or when a mode is forced. Otherwise it runs in neighbourhood mode and walks from each ranking and
/// order start. The recorded result says which mode ran, over how many leaves, and how the stage ended.
/// </remarks>
internal sealed class StageRun
{
    private readonly AdmittedContext _context;
    private readonly AdaptedRequest _adapted;
    private readonly float _d;
    private readonly Dyadic _dyadic;
    private readonly SearchOptions _opt;
    private readonly SearchMeter _m;

    private readonly Dictionary<string, Evaluated> _cache;
    private readonly long? _quota;
    private readonly bool _first;
    private readonly long _spentBefore;

    private readonly EvaluationOptions _evaluation;
    private readonly string _cachePrefix;

    private long _incompatible, _defect, _rejected, _brefused, _engine, _materialization, _validation,
        _scored, _hits, _starts, _duplicates, _empty, _neighbours, _improvements, _interrupted;
    private readonly SortedDictionary<string, long> _incompatibleReasons
        = new(StringComparer.Ordinal);
    private long? _released;

    // Witness-naming accounting (plan s7.18), per stage: leaves whose scored solution carries a
    // fallback side, leaves whose side-order rejection carries one, and the subset of those whose
    // witness names one of their own sides.
    private long _scoredWithFallbacks, _rejectedWithFallbacks, _rejectedNamingFallback;
    private long _compileRefused;
    private readonly SortedDictionary<string, long> _compileRefusedNames = new(StringComparer.Ordinal);
    private long _rejectedNamingSketchTie;
    private Space? _space;
    private readonly FoldPlan? _foldPlan;
    private readonly FoldEligibility? _foldProof;
    private long _size;
    private bool _exact;
    private long _compound;
    private SearchMode _mode = SearchMode.Neighbourhood;

    public StageRun(
        AdmittedContext context,
        AdaptedRequest adapted,
        float d,
        Dyadic dyadic,
        SearchOptions opt,
        SearchMeter m,
        Dictionary<string, Evaluated> cache,
        long? quota,
        bool isFirstStage,
        FirstDomainEligibility? eligibility = null)
        : this(context, adapted, d, dyadic, opt, m, cache, quota, isFirstStage, eligibility, null, null) { }

    public StageRun(
        AdmittedContext context,
        AdaptedRequest adapted,
        float d,
        Dyadic dyadic,
        SearchOptions opt,
        SearchMeter m,
        Dictionary<string, Evaluated> cache,
        long? quota,
        bool isFirstStage,
        FirstDomainEligibility? eligibility,
        FoldPlan? foldPlan,
        FoldEligibility? foldProof)
    {
        _evaluation = new EvaluationOptions { Policy = opt.Policy, Eligibility = eligibility };
        _foldPlan = foldPlan;
        _foldProof = foldProof;
        _cachePrefix = foldProof is null
            ? "policy:" + ComparisonPolicies.NameOf(opt.Policy) + ";"
            : "policy:reading-forward-dag-fold-v1-provisional;plan:" + foldProof.PlanIdentity + ";";
        _context = context;
        _adapted = adapted;
        _d = d;
        _dyadic = dyadic;
        _opt = opt;
        _m = m;
        _cache = cache;
        _quota = quota;
        _first = isFirstStage;
        _spentBefore = m.Spent;
    }

    /// <summary>The best solution found, which is kept even when the stage then ended on
    /// cancellation or out of budget.</summary>
    public Evaluated? Incumbent { get; private set; }

    public long? IncumbentAt { get; private set; }

    /// <summary>The leaf the incumbent came from.</summary>
    public Leaf? IncumbentLeaf { get; private set; }

    public StageRecord Record { get; private set; } = null!;

    /// <summary>The compiled space of this run, or null before it is prepared.</summary>
    internal Space? PreparedSpace => _space;

    /// <summary>Evaluates one leaf through the memo table, the way the search does.</summary>
    internal Evaluated EvaluateLeaf(Leaf leaf) => Evaluate(leaf);

    /// <summary>An edge-coordinate move: one edge set to a list entry, ranking and order unchanged,
    /// the other coordinates carried by row.</summary>
    internal Leaf EdgeMove(Leaf leaf, int edge, int entry)
        => Reconstruct(leaf, leaf.R, leaf.O, leaf.E.SetItem(edge, entry));

    /// <summary>The compiled space of this run, prepared on first use.</summary>
    internal Space Prepare()
    {
        _space ??= new Space(_adapted.Request, _adapted.Sizes, _dyadic, _opt, _m, _foldPlan);
        return _space;
    }

    public StageRun Run()
    {
        StageEnd end;
        try
        {
            // The compiled space first, so the counting sees the same pool the search does.
            _space ??= new Space(_adapted.Request, _adapted.Sizes, _dyadic, _opt, _m, _foldPlan);
            (_size, _exact) = Count();
            // A forced mode overrides the count, so exhaustive mode can run over an inexact or
            // oversized space.
            _mode = _opt.ForceMode
                ?? (_exact && _size <= _opt.ExhaustiveLimit ? SearchMode.Exhaustive : SearchMode.Neighbourhood);

            if (_mode == SearchMode.Exhaustive) { Exhaustive(); end = Incumbent is null ? StageEnd.OfferedSpaceExhausted : StageEnd.Exhausted; }
            else { Neighbourhood(); end = Incumbent is null ? StageEnd.RestartsExhaustedWithoutIncumbent : StageEnd.LocalOptimum; }
        }
        catch (SearchStopException s)
        {
            end = s.Kind switch
            {
                MeterStop.Cancelled => StageEnd.Cancelled,
                MeterStop.Quota => StageEnd.QuotaEnded,
                MeterStop.Total => StageEnd.TotalBudgetEnded,
                _ => StageEnd.TotalBudgetEnded,
            };
        }

        Record = new StageRecord
        {
            DepartureLength = _d,
            Quota = _quota,
            Mode = _mode,
            OfferedSize = _size,
            OfferedSizeExact = _exact,
            End = end,
            Counts = new SearchCounts
            {
                Incompatible = _incompatible, GeneratorDefect = _defect, Rejected = _rejected,
                BRefused = _brefused, EngineDefect = _engine, MaterializationFailed = _materialization,
                ValidationFailed = _validation, Scored = _scored, CacheHits = _hits, StartsUsed = _starts,
                CompileRefused = _compileRefused,
                IncompatibleByReason = _incompatibleReasons
                    .Select(kv => (kv.Key, kv.Value)).ToArray().ToImmutableArray(),
                CompileRefusedNames = _compileRefusedNames
                    .Select(kv => (kv.Key, kv.Value)).ToArray().ToImmutableArray(),
                ForcedSides = _space?.ForcedSides ?? 0,
                SketchTies = _space?.SketchTies ?? 0,
                RejectedWitnessNamesSketchTie = _rejectedNamingSketchTie,
                DuplicatesRemoved = _duplicates,
                ListDuplicatesRemoved = _space?.Duplicates ?? 0,
                SketchFallbacks = _space?.Fallbacks ?? 0,
                WordRuleSides = _space?.WordDecided ?? 0, EmptyBranches = _empty, NeighboursGenerated = _neighbours,
                Improvements = _improvements, Interrupted = _interrupted,
                ScoredWithFallbacks = _scoredWithFallbacks, RejectedWithFallbacks = _rejectedWithFallbacks,
                RejectedWitnessNamesFallback = _rejectedNamingFallback,
            },
            SpentBefore = _spentBefore, Spent = _m.Spent - _spentBefore, ReserveReleasedAt = _released,
            FallbackKinds = _space is null ? ImmutableArray<(string, long)>.Empty
                : _space.FallbackByKind.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => (kv.Key, kv.Value)).ToArray().ToImmutableArray(),
        };

        return this;
    }

    /// <summary>Fallback sides committed while compiling this run; zero is the complete-graph round.</summary>
    public long Fallbacks => _space?.Fallbacks ?? 0;

    /// <summary>A compile refusal: one of the two compile diagnostic names.</summary>
    internal static bool IsCompileRefused(LeafOutcome o)
        => o.Kind == LeafKind.GeneratorDefect
        && o.Name is "Compile.DomainExceeded" or "Compile.CapacityExceeded";

    /// <summary>
    /// Consult the memo table, evaluate on a miss, classify and cache the outcome, and keep it as the
    /// incumbent when it scores better than the one before. Ties keep the earlier leaf.
    /// </summary>
    private Evaluated Evaluate(Built built, Leaf leaf)
    {
        var key = built.Key;
        // Every lookup is charged by key length, so a hit is never free. A 200-character key costs
        // 200 / 64 + 1 = 4 units.
        _m.Charge(key.Length / 64 + 1);

        // The prefix keeps results from different comparison policies, or from a fold plan, apart
        // in a shared cache, so a hit is never reused across them.
        if (_cache.TryGetValue(_cachePrefix + key, out var cached))
        {
            _hits++;
            return cached;
        }

        Evaluated result;
        if (built.Contradiction is { } found)
        {
            // Charged by the length of both witnesses.
            _m.Charge(found.First.Length / 16 + found.Second.Length / 16 + 2);
            _incompatible++;
            _incompatibleReasons["ForcedSideContradiction"]
                = _incompatibleReasons.GetValueOrDefault("ForcedSideContradiction") + 1;
            result = new Evaluated(key, null, SearchLeafKind.Incompatible, found.ToString());
        }
        else
        {
            var received = _foldPlan is null
                ? CandidateEvaluator.EvaluateCandidate(
                    _context, built.Candidate, _d, _m.Available, _m.Token, _evaluation)
                : FoldEvaluator.EvaluateFolded(
                    _context, built.Candidate, _foldPlan, _foldProof!, _d, _m.Available, _m.Token);

            // After Layout's check bound the request, a leaf refused for its policy domain is a
            // search defect.
            if (received.Kind == LeafKind.UnsupportedPolicyDomain)
                throw new InvalidOperationException(
                    "a leaf was refused for its policy domain after Layout's check bound the request: " + received);

            // The evaluator's own spending is absorbed before the completion check, so an
            // interrupted leaf is still paid for.
            _m.Absorb(received.Spent);

            // An interrupted evaluation is never cached; the whole stage stops with the meter's
            // stop kind, or with cancellation when the leaf itself was cancelled.
            if (!received.IsCompleted)
            {
                _interrupted++;
                throw new SearchStopException(received.Kind == LeafKind.Cancelled
                    ? MeterStop.Cancelled
                    : _m.StopKind);
            }
            SearchLeafKind kind;
            // The compile refusals classify by their names, ahead of the kind switch.
            if (IsCompileRefused(received))
            {
                kind = SearchLeafKind.CompileRefused;
                _compileRefused++;
                _compileRefusedNames[received.Name] = _compileRefusedNames.GetValueOrDefault(received.Name) + 1;
            }
            else
            {
                switch (received.Kind)
                {
                    case LeafKind.Incompatible:
                        _incompatible++;
                        _incompatibleReasons[received.Name] = _incompatibleReasons.GetValueOrDefault(received.Name) + 1;
                        break;
                    case LeafKind.GeneratorDefect:            _defect++; break;
                    case LeafKind.Rejected:                   _rejected++; break;
                    case LeafKind.BRefused:                   _brefused++; break;
                    case LeafKind.EngineDefect:               _engine++; break;
                    case LeafKind.MaterializationFailed:      _materialization++; break;
                    case LeafKind.ValidationFailed:           _validation++; break;
                    case LeafKind.Scored:                     _scored++; break;
                }

                // This cast relies on the search kinds sharing their numeric values with the leaf
                // kinds.
                kind = (SearchLeafKind)received.Kind;
            }

            result = new Evaluated(key, received, kind, received.Name);
        }

        _cache[_cachePrefix + key] = result;

        // Attribution runs only for freshly evaluated leaves, so cache hits are never counted
        // twice.
        Attribute(result, _space!.FallbacksOf(key), built.Trace);

        // Only a strictly better score replaces the incumbent, so ties keep the leaf evaluated
        // first.
        if (result.IsScored && (Incumbent is null || Better(result, Incumbent)))
        {
            var first = Incumbent is null;
            Incumbent = result;
            IncumbentAt = _m.Spent;
            IncumbentLeaf = leaf;
            // The first incumbent of the first stage releases the earlier stages' unspent reserve.
            if (first && _first && _m.Limit < _m.Total)
            {
                _m.Limit = _m.Total;
                _released = _m.Spent;
            }
            else if (first && _first)
            {
                _released = _m.Spent;
            }
        }

        return result;
    }

    private Evaluated Evaluate(Leaf leaf) => Evaluate(_space!.BuildLeaf(leaf), leaf);

    /// <summary>
    /// Witness-naming classification (plan s7.18): a scored leaf counts when it carried any fallback
    /// side; a rejected leaf counts when it carried one and additionally when its witness names one of
    /// its own sides; a sketch-tie rejection counts when its witness names one of its tie sides.
    /// </summary>
    private void Attribute(
        Evaluated ev, HashSet<(ObjRef, ObjRef)> fallbacks, ImmutableArray<SideDecision> trace)
    {
        if (ev.Kind == SearchLeafKind.Rejected
            && ev.Outcome is { } o && WitnessNamesSketchTie(o, trace))
            _rejectedNamingSketchTie++;

        // The sketch-tie count above does not depend on fallbacks, so it runs before this early
        // return.
        if (fallbacks.Count == 0) return;
        if (ev.Kind == SearchLeafKind.Scored) _scoredWithFallbacks++;
        if (ev.Kind != SearchLeafKind.Rejected) return;
        _rejectedWithFallbacks++;
        // Only two-object B-rule witnesses can name a side, and either orientation of the pair
        // matches.
        if (ev.Outcome!.WitnessProvenance.Any(p =>
                p.Rule == ConstraintRule.NodeInLayerGap
                && p.Objects.Length == 2
                && (fallbacks.Contains((p.Objects[0], p.Objects[1]))
                    || fallbacks.Contains((p.Objects[1], p.Objects[0])))))
            _rejectedNamingFallback++;
    }

    /// <summary>Whether a witness names a tie side - a non-forced order ending at a symbol tied in
    /// sketch length with the other object - as either of its own sides.</summary>
    internal static bool WitnessNamesSketchTie(
        LeafOutcome o, ImmutableArray<SideDecision> trace)
        => o.WitnessProvenance.Any(p =>
            p.Rule == ConstraintRule.NodeInLayerGap
            && p.Objects.Length == 2
            && trace.Any(t => t.IsSketchTie
                && ((t.A.Equals(p.Objects[0]) && t.B.Equals(p.Objects[1]))
                    || (t.A.Equals(p.Objects[1]) && t.B.Equals(p.Objects[0])))));

    private static bool Better(Evaluated a, Evaluated b)
    {
        var cmp = ScoreOrder.Compare(a.Vector, b.Vector);
        // Scores within one request must always be comparable; anything else is treated as an
        // internal error rather than a tie.
        if (!cmp.IsAccepted) throw new InvalidOperationException("two vectors of one request are incomparable: " + cmp);
        return cmp.Order < 0;
    }

    // ---- the offered size, over indices (section 13) ------------------------------------------

    /// <summary>
    /// The leaves the offered space holds, counted as a running sum up to one past the exhaustive
    /// limit; the moment the count reaches that cap it stops and is reported inexact. Counting may
    /// spend at most the configured share of the meter's total; a pass stopped by that share reports
    /// its partial count as inexact, while a cancellation propagates.
    /// </summary>
    private (long Size, bool Exact) Count()
    {
        var space = _space!;
        var cap = _opt.ExhaustiveLimit + 1;

        // The counting share is a percentage of the meter's total, computed in decimal to avoid
        // rounding error before truncation. For example, a total of 10,000 at 5 percent lets
        // counting spend 500 units past what is already spent.
        var countingCap = (long)((decimal)_m.Total * _opt.CountingPercent / 100m);
        var previousLimit = _m.Limit;
        // The counting pool never raises the limit, it only lowers it; when the stage limit is
        // already the tighter one, a stop there is a real budget stop and propagates.
        var poolEnd = Math.Min(previousLimit, _m.Spent + countingCap);
        _m.Limit = poolEnd;

        long total = 0;
        try
        {
            for (var r = 0; r < space.Rankings.Count; r++)
                for (var o = 0; o < space.OrdersOf(r).Count; o++)
                {
                    var lists = space.EdgeListsOf(r, o);
                    if (lists.Any(l => l.IsEmpty)) { _empty++; continue; }

                    foreach (var indices in Odometer(lists.Select(l => l.Length).ToArray()))
                    {
                        // The running sum saturates at the cap, one past the exhaustive limit, so
                        // it cannot overflow, and reaching the cap is enough to rule out
                        // exhaustive mode.
                        total = Math.Min(cap, total + space.LeavesUnder(r, o, indices, cap));
                        if (total >= cap) return (total, false);
                    }
                }
            return (total, true);
        }
        catch (SearchStopException s) when (s.Kind != MeterStop.Cancelled && poolEnd < previousLimit)
        {
            return (total, false);
        }
        finally { _m.Limit = previousLimit; }
    }

    private IEnumerable<ImmutableArray<int>> Odometer(int[] sizes)
    {
        // Any zero-length coordinate means the product is empty, so nothing is yielded; with no
        // coordinates at all the single empty index is yielded once.
        if (sizes.Any(x => x == 0)) yield break;
        var idx = new int[sizes.Length];
        for (;;)
        {
            _m.Step();
            // Each index is copied, because the working array is changed in place after the yield.
            yield return idx.ToArray().ToImmutableArray();
            var k = sizes.Length - 1;
            // The last coordinate changes fastest, like an odometer; for sizes [2, 3] the order is
            // 00, 01, 02, 10, 11, 12.
            for (; k >= 0; k--)
            {
                idx[k]++;
                if (idx[k] < sizes[k]) break;
                idx[k] = 0;
            }
            if (k < 0) yield break;
        }
    }

    // ---- the exhaustive mode -----------------------------------------------------------------

    private void Exhaustive()
    {
        var space = _space!;
        // One key names one leaf: the first index to reach a construction stands for it, and a
        // repeat is counted rather than re-scored.
        var by_key = new Dictionary<string, (Built, Leaf)>(StringComparer.Ordinal);
        for (var r = 0; r < space.Rankings.Count; r++)
            for (var o = 0; o < space.OrdersOf(r).Count; o++)
            {
                var lists = space.EdgeListsOf(r, o);
                if (lists.Any(l => l.IsEmpty)) continue;
                foreach (var e in Odometer(lists.Select(l => l.Length).ToArray()))
                {
                    var frame = space.FrameOf(r, o, e);
                    var gapCounts = frame.Gaps.Select(g => g.Entries.Length).ToArray();
                    foreach (var t in Odometer(gapCounts))
                        for (var p = 0; p < PairSpec.ListLength(frame.Pairs.Length); p++)
                            for (var w = 0; w < space.Windows.Length; w++)
                            {
                                var leaf = new Leaf(r, o, e, t, p, w);
                                var built = space.BuildLeaf(leaf);
                                if (!by_key.TryAdd(built.Key, (built, leaf))) _duplicates++;
                            }
                }
            }

        // Leaves are scored in canonical key order, not enumeration order, so which leaf wins a
        // tie does not depend on how the space was walked.
        foreach (var (built, leaf) in Keys.Sort(by_key.Values.ToArray(),
                     (x, y) => Keys.CompareCanonical(x.Item1.Key, y.Item1.Key), _m))
        {
            // Polling before each leaf lets a cancellation stop the stage between evaluations.
            _m.Poll();
            Evaluate(built, leaf);
        }
    }

    // ---- the neighbourhood mode --------------------------------------------------------------

    private void Neighbourhood()
    {
        var space = _space!;
        for (var r = 0; r < space.Rankings.Count; r++)
            for (var o = 0; o < space.OrdersOf(r).Count; o++)
            {
                _m.Step();
                _starts++;
                var start = space.First(r, o);
                // A ranking and order with no leaf still counts as a used start.
                if (start is null) { _empty++; continue; }

                var current = start;
                var currentEv = Evaluate(start);
                if (!currentEv.IsScored) // the start did not score: seed from the best scoring neighbour
                {
                    Leaf? seed = null; Evaluated? seedEv = null;
                    foreach (var (leaf, built) in OrderedNeighbours(start))
                    {
                        var ev = Evaluate(built, leaf);
                        if (ev.IsScored && (seed is null || Better(ev, seedEv!))) { seed = leaf; seedEv = ev; }
                    }
                    // When neither the start nor any neighbour scores, this ranking and order pair
                    // adds no walk.
                    if (seed is null) continue;
                    current = seed;
                    currentEv = seedEv!;
                }

                Walk(current, currentEv);
            }
    }

    /// <summary>
    /// First improvement inside the sorted scan: take the first scored neighbour the canonical order
    /// reaches that improves, then rescan from it, until no neighbour improves.
    /// </summary>
    private void Walk(Leaf current, Evaluated currentEv)
    {
        bool improved;
        do
        {
            _m.Poll();
            improved = false;
            // The neighbours are regenerated and re-sorted from the new current leaf after each
            // improvement, and the climb ends when a full scan finds nothing better.
            foreach (var (leaf, built) in OrderedNeighbours(current))
            {
                // A budget stop inside the evaluation propagates out of the walk.
                var ev = Evaluate(built, leaf);
                if (ev.IsScored && Better(ev, currentEv))
                {
                    current = leaf; currentEv = ev; _improvements++; improved = true; break;
                }
            }
        }
        while (improved);
    }

    /// <summary>The named changes that touch the leaf.</summary>
    private IEnumerable<Leaf> Neighbours(Leaf leaf)
    {
        var s = _space!;

        for (var r = 0; r < s.Rankings.Count; r++)
            if (r != leaf.R)
            {
                var moved = Reconstruct(leaf, r, null, null);               // ranking-list order
                if (moved is not null) yield return moved;
            }
        var orders = s.OrdersOf(leaf.R);
        for (var o = 0; o < orders.Count; o++)
            if (o != leaf.O)
            {
                var moved = Reconstruct(leaf, leaf.R, o, null);             // enumeration order
                if (moved is not null) yield return moved;
            }

        var lists = s.EdgeListsOf(leaf.R, leaf.O);
        for (var e = 0; e < lists.Length; e++)
            for (var i = 0; i < lists[e].Length; i++)
                if (i != leaf.E[e])
                {
                    var n = Reconstruct(leaf, leaf.R, leaf.O, leaf.E.SetItem(e, i));
                    if (n is null) continue;
                    yield return n;                       // one alignment changed

                    // The compound set (plan s5.1, 0.14.7): the same alignment changed together
                    // with one window that touches its tensor, so the climb can improve where no
                    // single move does.
                    if (_opt.Moves == MoveSet.Compound)
                        for (var w = 0; w < s.Windows.Length; w++)
                        {
                            // A compound move that keeps the current window would repeat the
                            // single move yielded just above.
                            if (w == n.W) continue;
                            // A null window entry falls back to the leaf's current window when
                            // testing whether it touches the edge.
                            var candidate = s.Windows[w] ?? s.Windows[n.W];
                            _m.Step();
                            if (candidate is not null && Touches(e, candidate))
                            {
                                _neighbours++;
                                _compound++;
                                yield return n with { W = w };
                            }
                        }
                }

        var f = s.FrameOf(leaf.R, leaf.O, leaf.E);
        for (var gi = 0; gi < f.Gaps.Length; gi++)
            for (var ei = 0; ei < f.Gaps[gi].Entries.Length; ei++)
                if (ei != leaf.T[gi])
                {
                    _m.Step(); _neighbours++;
                    yield return leaf with { T = leaf.T.SetItem(gi, ei) }; // gap target
                }
        for (var p = 0; p < PairSpec.ListLength(f.Pairs.Length); p++)
            if (p != leaf.P)
            {
                _m.Step(); _neighbours++;
                yield return leaf with { P = p };                          // pair B-coincidence
            }
        for (var w = 0; w < s.Windows.Length; w++)
            if (w != leaf.W)
            {
                _m.Step(); _neighbours++;
                yield return leaf with { W = w };                          // window overwrite
            }
    }

    /// <summary>Whether a candidate window names an object that the edge also names, at either
    /// end.</summary>
    private bool Touches(int edge, AlignmentWindow window)
    {
        var tensor = _space!.G.Edges[edge];
        return tensor.From.Equals(window.A) || tensor.From.Equals(window.B)
            || tensor.To.Equals(window.A) || tensor.To.Equals(window.B);
    }

    /// <summary>The neighbours of one leaf in the order the scan sees them: deduplicated by key and
    /// sorted by canonical key.</summary>
    internal List<(Leaf, Built)> OrderedNeighbours(Leaf leaf)
    {
        var space = _space!;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var uniq = new List<(Leaf, Built)>();
        var startBuilt = space.BuildLeaf(leaf);
        seen.Add(startBuilt.Key);
        foreach (var n in Neighbours(leaf))
        {
            var built = space.BuildLeaf(n);
            // A move that builds the same key as the leaf itself or as an earlier move is a no-op
            // and is counted as a duplicate instead of being evaluated.
            if (seen.Add(built.Key)) uniq.Add((n, built)); else _duplicates++; // a no-op move on the frame
        }
        return Keys.Sort(uniq, (x, y) => Keys.CompareCanonical(x.Item2.Key, y.Item2.Key), _m);
    }

    /// <summary>Compound moves generated so far (plan s5.1).</summary>
    public long CompoundNeighbours => _compound;

    // ---- one neighbour, by state change, carrying each coordinate's index by its row ----------

    /// <remarks>
    /// A neighbour carries every coordinate the change did not name. Each carried index is remapped
    /// by its row - to the entry the carried pick names in the new list, or entry zero when the pick
    /// names none - so every remapped value is an index the new list actually has.
    /// </remarks>
    private Leaf? Reconstruct(Leaf old, int r, int? orderIndex, ImmutableArray<int>? edges)
    {
        var s = _space!;
        _m.Step(); _neighbours++;

        // A ranking move looks the start's order up by key in the new ranking, or takes the first;
        // a named order stands as named; otherwise the start's own order carries.
        int index;
        if (orderIndex is null && r != old.R)
        {
            // The order is matched across rankings by its real key, with ordinal comparison, so a
            // ranking move keeps the same enumeration order when the new ranking also has it.
            var wanted = s.OrdersOf(old.R)[old.O].RealKey;
            var found = s.OrdersOf(r).FindIndex(x => string.Equals(x.RealKey, wanted, StringComparison.Ordinal));
            index = found >= 0 ? found : 0;
        }
        else index = orderIndex ?? old.O;

        var lists = s.EdgeListsOf(r, index);
        // A construction with an empty edge list has no leaves, so the move is dropped and counted
        // as an empty branch rather than yielding an index that does not exist.
        if (lists.Any(l => l.IsEmpty)) { _empty++; return null; }

        ImmutableArray<int> safe;
        if (edges is not null) safe = (ImmutableArray<int>)edges;
        else
        {
            var startLists = s.EdgeListsOf(old.R, old.O);
            var remapped = ImmutableArray.CreateBuilder<int>(lists.Length);
            for (var e = 0; e < lists.Length; e++)
            {
                _m.Step();
                // The carried pick is looked up by value in the new list, so a move keeps the same
                // alignment when the new list still offers it, and falls back to entry zero when
                // it does not.
                var i = lists[e].IndexOf(startLists[e][old.E[e]]);
                remapped.Add(i >= 0 ? i : 0);
            }
            safe = remapped.MoveToImmutable();
        }

        // Gaps are matched by name, the first match only, and a carried entry by its contents.
        var oldFrame = s.FrameOf(old.R, old.O, old.E);
        var newFrame = s.FrameOf(r, index, safe);
        var groups = ImmutableArray.CreateBuilder<int>(newFrame.Gaps.Length);
        foreach (var target in newFrame.Gaps)
        {
            _m.Step();
            var safeIndex = 0;
            // Only the first old gap with the target's name is consulted; if its picked entry is
            // not in the target's list, or no old gap has that name, the index stays zero.
            for (var gi = 0; gi < oldFrame.Gaps.Length; gi++)
            {
                if (!string.Equals(oldFrame.Gaps[gi].Name, target.Name, StringComparison.Ordinal)) continue;
                var set = oldFrame.Gaps[gi].Entries[old.T[gi]];
                for (var t = 0; t < target.Entries.Length; t++)
                    if (target.Entries[t].SequenceEqual(set)) { safeIndex = t; break; }
                break;
            }
            groups.Add(safeIndex);
        }

        // The pair coordinate: zero (no B-coincidence) unless the pair exists in both frames.
        _m.Step();
        var safePair = 0;
        if (old.P > 0)
        {
            // A nonzero pair coordinate packs a pair index and one of four variants as 1 + 4 *
            // pair + variant, so zero stays free for no B-coincidence. For example, P = 7 gives
            // pair 1 and variant 2; if that pair sits at index 3 in the new frame the carried
            // value is 1 + 12 + 2 = 15.
            var old_pair_index = (old.P - 1) / 4;
            var found = newFrame.Pairs.IndexOf(oldFrame.Pairs[old_pair_index]);
            safePair = found >= 0 ? 1 + 4 * found + ((old.P - 1) % 4) : 0;
        }

        return new Leaf(r, index, safe, groups.MoveToImmutable(), safePair, old.W);
    }
}
