/*
 * Runs an exact, resumable depth-first search that picks one route candidate and, where the edge
 * has one, one label candidate per edge, and checks each pick against the choices already made.
 * CoupledSearch owns the stack of levels, the ordinals and the ascending uniform segment bound. It
 * asks ChoiceRules about pairwise compatibility before a pick and about partial and complete
 * global admissibility after it. Every loop and table build is charged to the context's meter
 * gate. A latched exhaustion result or a budget interruption ends the search for good.
 */
using System;
using System.Collections.Immutable;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Rules;

namespace Torsavan.Layout.Routing.Search;

/// <summary>Incremental domain-one compatibility against a partial assignment.</summary>
/// <remarks>Candidate checks run the same code as the public checker (one violation per candidate,
/// first-only sink).</remarks>
internal sealed class ChoiceRules : IChoiceRules
{
    private readonly RuleContext _ctx;
    private readonly ViolationSink _sink;

    public ChoiceRules(RuleContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        _ctx = ctx;
        // One sink is kept for the life of the instance and reused by every check, so each check
        // below clears it first. Otherwise a violation left by an earlier check would carry into
        // the next one.
        _sink = ViolationSink.FirstOnly(ctx.Gate);
    }

    public bool IsRouteCompatible(RouteShape route, IChoiceView chosen)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(chosen);
        int edge = route.EdgeIndex;
        int edgeCount = chosen.EdgeCount;
        // Reserves one unit per edge up front; the tick runs even for skipped edges, so exactly
        // edgeCount ticks are spent.
        BulkAdmission admission = _ctx.Gate.AdmitBulk(edgeCount, 1L);
        for (int other = 0; other < edgeCount; other++)
        {
            admission.Tick();
            // The candidate is never compared with its own edge, and edges with no choice yet are
            // not constrained.
            if (other == edge)
            {
                continue;
            }

            EdgeChoice otherChoice = chosen.Get(other);
            if (otherChoice == null)
            {
                continue;
            }

            // Four checks run per assigned edge: route against route, flow between routes, and,
            // when that edge already has a label, the label against this route in both rule
            // families. The first failure returns false without running the rest.
            _sink.Clear();
            if (!RoutePairRules.Check(_ctx, route, otherChoice.Route, _sink))
            {
                return false;
            }

            _sink.Clear();
            if (!FlowRules.CheckRoutePair(_ctx, route, otherChoice.Route, _sink))
            {
                return false;
            }

            LabelPlacement otherLabel = otherChoice.Label;
            if (otherLabel != null)
            {
                _sink.Clear();
                if (!LabelPairRules.CheckLabelVsRoute(_ctx, otherLabel, route, _sink))
                {
                    return false;
                }

                _sink.Clear();
                if (!FlowRules.CheckRouteVsLabel(_ctx, route, otherLabel, _sink))
                {
                    return false;
                }
            }
        }

        return true;
    }

    public bool IsLabelCompatible(LabelPlacement label, IChoiceView chosen)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(chosen);
        int edge = label.EdgeIndex;
        int edgeCount = chosen.EdgeCount;
        BulkAdmission admission = _ctx.Gate.AdmitBulk(edgeCount, 1L);
        for (int other = 0; other < edgeCount; other++)
        {
            admission.Tick();
            if (other == edge)
            {
                continue;
            }

            EdgeChoice otherChoice = chosen.Get(other);
            if (otherChoice == null)
            {
                continue;
            }

            // These checks mirror the route case: the new label against the other edge's route,
            // then against its label if it has one.
            _sink.Clear();
            if (!LabelPairRules.CheckLabelVsRoute(_ctx, label, otherChoice.Route, _sink))
            {
                return false;
            }

            _sink.Clear();
            if (!FlowRules.CheckRouteVsLabel(_ctx, otherChoice.Route, label, _sink))
            {
                return false;
            }

            LabelPlacement otherLabel = otherChoice.Label;
            if (otherLabel != null)
            {
                _sink.Clear();
                if (!LabelPairRules.CheckLabelVsLabel(_ctx, label, otherLabel, _sink))
                {
                    return false;
                }
            }
        }

        return true;
    }

    public bool PartialAdmissible(IChoiceView chosen)
    {
        ArgumentNullException.ThrowIfNull(chosen);
        _sink.Clear();
        // Judges the whole partial assignment, not just one pair; the search calls it right after
        // a candidate has been written into the set.
        return GlobalRules.CheckPartial(_ctx, chosen, _sink);
    }

    public bool CompleteAdmissible(IChoiceView chosen)
    {
        ArgumentNullException.ThrowIfNull(chosen);
        _sink.Clear();
        return GlobalRules.CheckComplete(_ctx, chosen, _sink);
    }
}

/// <summary>Ordered coupled route-vs-label search.</summary>
/// <remarks>Resumable exact depth-first search over one fixed exploration order: a new route rechecks
/// its labelled edge's label, and a new label rechecks its assigned route. The engine owns
/// compatibility and global acceptance; the enumerators own one edge's order. Budget failure leaves
/// the search unusable.</remarks>
internal sealed class CoupledSearch
{
    private readonly RuleContext _ctx;
    private readonly IEdgeCandidates _candidates;
    private readonly IChoiceRules _rules;
    private readonly ImmutableArray<int> _edgeOrder;
    private readonly SearchDiagnostics _diagnostics;
    /// <summary>
    /// Created by Initialize with one slot per edge; the only assignment the search mutates.
    /// </summary>
    private ChoiceSet _set;
    /// <summary>
    /// Number of chosen routes whose segment count equals the current bound. SetRoute and
    /// ClearRoute keep it in step.
    /// </summary>
    private int _atBound;
    private int _bound;
    /// <summary>
    /// Set when some route level ran out of candidates under the bound but the candidate source
    /// reports longer routes. It lets an exhausted round open bound + 1.
    /// </summary>
    private bool _boundMiss;

    // Level layout: a labelled edge appears twice (route, then label); an unlabelled edge once.
    private int _levelCount;
    private int[] _levelEdge = Array.Empty<int>();
    private bool[] _levelIsLabel = Array.Empty<bool>();
    /// <summary>
    /// Per level, the index of the candidate to try next; reset to 0 on descent and raised by one
    /// on each rejection or retreat.
    /// </summary>
    private int[] _ordinal = Array.Empty<int>();
    /// <summary>
    /// Route ordinal picked for each edge, indexed by edge. Label levels use it to ask for the
    /// labels of that exact route.
    /// </summary>
    private int[] _chosenRoute = Array.Empty<int>();
    private int[] _chosenSegments = Array.Empty<int>();

    private int _depth;
    private bool _initialized;
    /// <summary>
    /// True after a solution is returned, so the next call first backs off that leaf instead of
    /// reporting it again.
    /// </summary>
    private bool _resumePending;
    /// <summary>
    /// Stays true if Advance throws, which is how a budget exception poisons every later call.
    /// </summary>
    private bool _torn;
    private SearchStep _latched;

    public CoupledSearch(
        RuleContext ctx,
        IEdgeCandidates candidates,
        IChoiceRules rules,
        ImmutableArray<int> edgeOrder,
        SearchDiagnostics diagnostics = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(rules);
        if (edgeOrder.IsDefault)
        {
            throw new ArgumentException("The edge order is a default array.", nameof(edgeOrder));
        }

        if (edgeOrder.Length != candidates.EdgeCount)
        {
            throw new ArgumentException("The edge order must list every edge exactly once.", nameof(edgeOrder));
        }

        _ctx = ctx;
        _candidates = candidates;
        _rules = rules;
        _edgeOrder = edgeOrder;
        _diagnostics = diagnostics;
    }

    /// <summary>The uniform segment bound of the round in effect (0 before the first step).</summary>
    public int SegmentBound => _bound;

    /// <summary>Complete assignments found so far.</summary>
    public long SolutionsFound { get; private set; }

    /// <summary>Advances to the next complete assignment or to a final diagnosis.</summary>
    /// <remarks>After a solution is returned the stack holds that leaf; the next call starts at its
    /// deepest level's retreat, which can neither rediscover nor skip an assignment. An exhaustion
    /// result repeats forever. A budget rejection interrupts the advance; the next call then throws
    /// and the search cannot continue.</remarks>
    public SearchStep Next()
    {
        if (_latched != null)
        {
            return _latched;
        }

        if (_torn)
        {
            throw new InvalidOperationException("The search was interrupted by a budget rejection and cannot resume.");
        }

        // The flag is cleared only when Advance returns normally.
        _torn = true;
        SearchStep step = Advance();
        _torn = false;
        return step;
    }

    private SearchStep Advance()
    {
        ChoiceSet set;
        int edgeCount = _edgeOrder.Length;
        if (!_initialized)
        {
            Initialize();
            // If any edge has no route at all, the search ends before a bound is chosen, with an
            // explanation for that edge.
            ExhaustionExplanation probe = Probe();
            if (probe != null)
            {
                return Latch(probe);
            }

            StartRound(FirstBound());
            _initialized = true;
        }
        else if (_resumePending)
        {
            _resumePending = false;
            if (!RetreatOrNextRound())
            {
                return Finish();
            }
        }

        set = _set;
        while (true)
        {
            // Once every route level is filled, an assignment with no route exactly at the bound
            // is dropped. For example, with bound 4 and routes of 2 and 3 segments, it belongs to
            // an earlier round's space, so each assignment passes this gate in one round only. The
            // edgeCount > 0 test lets an empty scene reach the leaf once.
            if (edgeCount > 0 && _depth == edgeCount && _atBound == 0)
            {
                if (RetreatOrNextRound())
                {
                    continue;
                }

                return Finish();
            }

            // With zero edges the level count is 0, so the first call yields the empty assignment
            // and the resumed call finds depth 0 with no bound miss and finishes.
            if (_depth == _levelCount)
            {
                if (_rules.CompleteAdmissible(set))
                {
                    _ctx.Gate.Charge(set.EdgeCount, 1L);
                    ImmutableArray<EdgeChoice> chosen = set.ToImmutableComplete();
                    // Counting past long.MaxValue is treated as a budget failure rather than
                    // wrapping.
                    SolutionsFound = SolutionsFound == long.MaxValue
                        ? throw new RoutingBudgetException(long.MaxValue)
                        : SolutionsFound + 1;
                    _resumePending = true;
                    return SearchStep.Solution(chosen);
                }

                if (RetreatOrNextRound())
                {
                    continue;
                }

                return Finish();
            }

            if (!TryCurrentCandidate(set))
            {
                break;
            }
        }

        return Finish();
    }

    /// <summary>The smallest uniform bound that can chain admissible segment counts (max per-edge minimum).</summary>
    private int FirstBound()
    {
        // Starts at 1 and takes the largest first-route segment count. First routes of 2, 4 and 3
        // segments give bound 4.
        int bound = 1;
        BulkAdmission admission = _ctx.Gate.AdmitBulk(_edgeOrder.Length, 1L);
        for (int i = 0; i < _edgeOrder.Length; i++)
        {
            admission.Tick();
            // The ordinal-0 route is fetched without a bound, as in Probe.
            if (!_candidates.TryGetRoute(_edgeOrder[i], 0, out RouteShape first))
            {
                throw new InvalidOperationException("The probe guarantees a first route for every edge.");
            }

            bound = Math.Max(bound, first.SegmentCount);
        }

        return bound;
    }

    private void StartRound(int bound)
    {
        _bound = bound;
        _boundMiss = false;
        _diagnostics?.CoupledRound(bound);
    }

    /// <summary>Chronological retreat; at level zero with a bound miss, opens the next uniform bound.</summary>
    private bool RetreatOrNextRound()
    {
        // A retreat is possible while depth is above 0. At depth 0 every level has been
        // unassigned, so _atBound is back to 0 before the bound changes.
        if (Retreat())
        {
            return true;
        }

        if (!_boundMiss)
        {
            return false;
        }

        // Raising the bound past int.MaxValue is reported as a budget failure.
        _ = _bound == int.MaxValue ? throw new RoutingBudgetException(long.MaxValue) : _bound;
        _ctx.Gate.Charge(1L);
        StartRound(_bound + 1);
        // The new round restarts the first level from its first candidate.
        _depth = 0;
        _ordinal[0] = 0;
        return true;
    }

    /// <summary>Tries the current candidate at the current depth; false when the search is exhausted.</summary>
    private bool TryCurrentCandidate(ChoiceSet set)
    {
        _ctx.Gate.Poll();
        int level = _depth;
        int edge = _levelEdge[level];
        int ordinal = _ordinal[level];
        if (!_levelIsLabel[level])
        {
            // No candidate at this ordinal within the bound means this level is exhausted for the
            // round.
            if (!_candidates.TryGetRoute(edge, ordinal, _bound, out RouteShape candidate))
            {
                _ctx.Gate.Charge(1L);
                // Only a real possibility of longer routes marks the round as incomplete;
                // otherwise the tree simply ends at the next retreat.
                if (_candidates.MayHaveRoutesBeyond(edge, _bound))
                {
                    _boundMiss = true;
                }

                return RetreatOrNextRound();
            }

            if (candidate.EdgeIndex != edge)
            {
                throw new InvalidOperationException("A route candidate belongs to a different edge.");
            }

            if (_rules.IsRouteCompatible(candidate, set))
            {
                SetRoute(set, candidate);
                if (_rules.PartialAdmissible(set))
                {
                    // Recorded only after the partial check passes, so the later label level reads
                    // the route actually kept.
                    _chosenRoute[edge] = ordinal;
                    Descend();
                    return true;
                }

                // Undoes the tentative write, and the _atBound count with it, before moving to the
                // next ordinal.
                ClearRoute(set, edge);
            }
        }
        else
        {
            // Labels are enumerated per chosen route; running out just backtracks, since the bound
            // does not limit labels.
            if (!_candidates.TryGetLabel(edge, _chosenRoute[edge], ordinal, out LabelPlacement candidate))
            {
                return RetreatOrNextRound();
            }

            if (candidate.EdgeIndex != edge)
            {
                throw new InvalidOperationException("A label candidate belongs to a different edge.");
            }

            if (_rules.IsLabelCompatible(candidate, set))
            {
                set.SetLabel(candidate);
                if (_rules.PartialAdmissible(set))
                {
                    Descend();
                    return true;
                }

                set.ClearLabel(edge);
            }
        }

        // A rejected candidate keeps the depth and tries the next ordinal on the following loop
        // pass.
        AdvanceCurrent();
        return true;
    }

    private void SetRoute(ChoiceSet set, RouteShape route)
    {
        set.SetRoute(route);
        _chosenSegments[route.EdgeIndex] = route.SegmentCount;
        // Only an exact match counts; routes below the bound do not satisfy the gate in Advance.
        if (route.SegmentCount == _bound)
        {
            _atBound++;
        }
    }

    private void ClearRoute(ChoiceSet set, int edge)
    {
        set.Clear(edge);
        if (_chosenSegments[edge] == _bound)
        {
            _atBound--;
        }

        // Zero marks the edge as having no route, so a later ClearRoute cannot decrement twice.
        _chosenSegments[edge] = 0;
    }

    /// <summary>Charged constructor: builds the fixed level layout, the tables, and the empty set.</summary>
    private void Initialize()
    {
        MeterGate gate = _ctx.Gate;
        int edgeCount = _edgeOrder.Length;
        BulkAdmission scan = gate.AdmitBulk(edgeCount, 1L);
        int labelledCount = 0;
        for (int i = 0; i < edgeCount; i++)
        {
            scan.Tick();
            int edge = _edgeOrder[i];
            // Checks the range before the later loop uses the index for the seen table, so an
            // out-of-range index cannot reach the array lookups.
            if (edge < 0 || edge >= edgeCount)
            {
                throw new ArgumentException("The edge order names an edge index out of range.");
            }

            if (_candidates.HasLabel(edge))
            {
                labelledCount++;
            }
        }

        // Each edge takes one route level, and each labelled edge also takes one label level.
        long levels = MeterGate.Add(edgeCount, labelledCount);
        if (levels > int.MaxValue)
        {
            throw new RoutingBudgetException(long.MaxValue);
        }

        // Charges three units per level for the three level tables and four per edge for the
        // per-edge tables and the set.
        gate.Charge(MeterGate.Add(
            MeterGate.Multiply(levels, 3L), MeterGate.Multiply(edgeCount, 4L)), 1L);
        _levelCount = (int)levels;
        _levelEdge = new int[_levelCount];
        _levelIsLabel = new bool[_levelCount];
        _ordinal = new int[_levelCount];
        _chosenRoute = new int[edgeCount];
        _chosenSegments = new int[edgeCount];
        bool[] seen = new bool[edgeCount];
        _set = new ChoiceSet(edgeCount);
        BulkAdmission build = gate.AdmitBulk(edgeCount, MeterGate.Multiply(2L, 1L));
        // Route levels fill slots 0 to edgeCount - 1 in order. Label levels are appended after
        // them in the same order. Order [2,0,1] with edges 2 and 1 labelled gives route 2, route
        // 0, route 1, label 2, label 1.
        int level = edgeCount;
        for (int step = 0; step < edgeCount; step++)
        {
            build.Tick();
            int edge = _edgeOrder[step];
            // Since the order has exactly edgeCount entries, no duplicates and all in range means
            // every edge is listed once.
            if (seen[edge])
            {
                throw new ArgumentException("The edge order lists an edge twice.");
            }

            seen[edge] = true;
            _levelEdge[step] = edge;
            if (_candidates.HasLabel(edge))
            {
                _levelEdge[level] = edge;
                _levelIsLabel[level] = true;
                level++;
            }
        }

        _depth = 0;
    }

    /// <summary>Analytical probe: the first route of every edge.</summary>
    private ExhaustionExplanation Probe()
    {
        // Edges are checked in search order, and only the first edge without any route is
        // explained.
        for (int i = 0; i < _edgeOrder.Length; i++)
        {
            _ctx.Gate.Poll();
            int edge = _edgeOrder[i];
            if (!_candidates.TryGetRoute(edge, 0, out _))
            {
                return ExhaustionExplainer.ExplainEdge(_ctx.Scene, _ctx.Scene.Edges[edge], _candidates.GetStats(edge));
            }
        }

        return null;
    }

    private void Descend()
    {
        _ctx.Gate.Charge(1L);
        _depth++;
        // At the leaf depth equals the level count and there is no ordinal slot to reset.
        if (_depth < _levelCount)
        {
            _ordinal[_depth] = 0;
        }
    }

    /// <summary>Chronological backtrack: unassigns the level above and resumes one past its ordinal.</summary>
    private bool Retreat()
    {
        if (_depth == 0)
        {
            return false;
        }

        _ctx.Gate.Charge(1L);
        _depth--;
        int edge = _levelEdge[_depth];
        // Label levels clear only the label; route levels also update the bound count.
        if (_levelIsLabel[_depth])
        {
            _set.ClearLabel(edge);
        }
        else
        {
            ClearRoute(_set, edge);
        }

        // Moves the uncovered level one past its last pick, so no assignment is visited twice.
        AdvanceCurrent();
        return true;
    }

    private void AdvanceCurrent()
    {
        _ctx.Gate.Charge(1L);
        // Ordinal overflow is treated as a budget failure instead of wrapping to a negative index.
        _ = _ordinal[_depth] == int.MaxValue
            ? throw new RoutingBudgetException(long.MaxValue)
            : _ordinal[_depth]++;
    }

    private SearchStep Finish()
    {
        // The explanation is latched, so every later Next call returns it again.
        return Latch(ExhaustionExplainer.ExplainCoupled(SolutionsFound));
    }

    private SearchStep Latch(ExhaustionExplanation explanation)
    {
        _latched = SearchStep.Exhausted(explanation);
        return _latched;
    }
}
