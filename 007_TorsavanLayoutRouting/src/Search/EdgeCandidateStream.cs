using System.Diagnostics.CodeAnalysis;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Rules;

namespace Torsavan.Layout.Routing.Search;

/// <summary>
/// The forward-only candidate sequence of one edge.
///
/// Each step advances the word generator by exactly one word and performs
/// that word's complete static check.  Surviving routes are memoized in
/// order, so reopening the edge continues from where it stopped.  For a
/// labelled edge, every retained route keeps its own memo of statically
/// valid label placements together with the live placement stream that
/// extends it on demand.
///
/// The memos are internal grown arrays that double in size, so they
/// allocate roughly log n times during the run.
/// </summary>
internal sealed class EdgeCandidateStream
{
    private readonly RuleContext _ctx;
    private readonly SearchSpace _space;
    private readonly RouteWordEnumerator _words;
    private readonly ViolationSink _sink;
    private readonly Memo<RouteEntry> _routes;
    private bool _routesComplete;

    public EdgeCandidateStream(RuleContext ctx, SearchSpace space, SceneEdge edge)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(space);
        ArgumentNullException.ThrowIfNull(edge);

        _ctx = ctx;
        _space = space;
        Edge = edge;
        Stats = new EdgeSearchStats();
        // FirstOnly keeps the first violation of each check; the stats read only that one to
        // classify the rejection.
        _sink = ViolationSink.FirstOnly(ctx.Gate);
        _routes = new Memo<RouteEntry>();

        // Every stream shares one Stats object with its word enumerator, so the word and port-pair
        // counters land beside the candidate counters.
        _words = new RouteWordEnumerator(ctx, space, edge, Stats, null);
    }

    public SceneEdge Edge { get; }

    public EdgeSearchStats Stats { get; }

    public int MaterializedRoutes => _routes.Count;

    public bool RoutesComplete => _routesComplete;

    /// <summary>
    /// Returns the statically surviving route at <paramref name="routeOrdinal"/>
    /// without any segment bound.
    /// </summary>
    public bool TryGetRoute(int routeOrdinal, [NotNullWhen(true)] out RouteShape? route)
        => TryGetRoute(routeOrdinal, int.MaxValue, out route);

    /// <summary>
    /// Returns the route survivor at <paramref name="routeOrdinal"/> whose
    /// individual segment count is no greater than [maxSegments].  The bound
    /// gates the <b>per-route segment count only</b>, not the sum across
    /// edges.  Passing [int.MaxValue] is the caller's meaning of "no extra
    /// route bound".
    /// </summary>
    public bool TryGetRoute(int routeOrdinal, int maxSegments, [NotNullWhen(true)] out RouteShape? route)
    {
        // A negative ordinal would otherwise fail later, inside the memo indexer.
        ArgumentOutOfRangeException.ThrowIfNegative(routeOrdinal);

        // Materialize words until the ordinal is reached or the generator
        // stops for this limit.
        while (_routes.Count <= routeOrdinal && !_routesComplete)
        {
            if (!MaterializeNextWord(maxSegments))
                break;
        }

        // An already memoized route longer than maxSegments is hidden rather than dropped, so a
        // looser bound later still finds it at the same ordinal.
        if (routeOrdinal < _routes.Count && _routes[routeOrdinal].Route.SegmentCount <= maxSegments)
        {
            route = _routes[routeOrdinal].Route;
            return true;
        }

        route = null;
        return false;
    }

    /// <summary>
    /// Whether the word generator is not yet exhausted, or the last retained
    /// route exceeds <paramref name="maxSegments"/> segments.  Callers use it
    /// only to stop walking past a definite bound.
    /// </summary>
    public bool MayHaveRoutesBeyond(int maxSegments)
        => !_routesComplete ||
           (_routes.Count > 0 && _routes[_routes.Count - 1].Route.SegmentCount > maxSegments);

    /// <summary>
    /// Returns the statically valid placement at <paramref name="labelOrdinal"/>
    /// for one retained route, extending the route's label memo from its
    /// live placement stream as needed.
    /// </summary>
    public bool TryGetLabel(
        int routeOrdinal, int labelOrdinal, [NotNullWhen(true)] out LabelPlacement? label)
    {
        // Only a labelled edge builds label memos, so without this check the Labels! dereference
        // below would be null.
        if (!Edge.HasLabel)
            throw new InvalidOperationException("Labels are requested only for a labelled edge.");

        ArgumentOutOfRangeException.ThrowIfNegative(labelOrdinal);

        // Labels are requested for a materialized route.  A lower label
        // ordinal may already be retained from an earlier re-entry of the
        // same route.
        if ((uint)routeOrdinal >= (uint)_routes.Count)
            throw new ArgumentOutOfRangeException(
                nameof(routeOrdinal), "Labels are requested only for a materialized route.");

        RouteEntry retainedRoute = _routes[routeOrdinal];
        Memo<LabelPlacement> labels = retainedRoute.Labels!;

        while (labels.Count <= labelOrdinal)
        {
            LabelPlacementEnumerator? live = retainedRoute.LivePlacements;
            if (live is null)
                break;                        // exhausted; the stream remains gone

            // Each placement is polled before it is drawn, so a search that walks many rejected
            // placements can still be stopped.
            _ctx.Gate.Poll();
            if (!live.MoveNext())
            {
                // Clearing the live stream marks the placements exhausted for good; a later call
                // returns false at once instead of calling MoveNext again.
                retainedRoute.LivePlacements = null;
                break;
            }

            LabelPlacement candidate = live.Current;
            if (PassesStaticLabelPipeline(retainedRoute.Route, candidate))
            {
                Append(labels, candidate);
                Stats.LabelCandidates = Increment(Stats.LabelCandidates);
            }
        }

        if (labelOrdinal < labels.Count)
        {
            label = labels[labelOrdinal];
            return true;
        }

        label = null;
        return false;
    }

    /// <summary>
    /// Moves the word generator once and runs the static route checks on the
    /// word.  For a labelled edge, a surviving route is retained only once its
    /// first statically valid label placement is found.
    /// Returns <c>false</c> when the word generator yields no further word.
    /// </summary>
    private bool MaterializeNextWord(int maxSegments)
    {
        _ctx.Gate.Poll();
        if (!_words.MoveNext(maxSegments))
        {
            // A false MoveNext may mean only that the segment bound was hit, so routes are marked
            // complete only when the generator reports IsExhausted.
            _routesComplete = _words.IsExhausted;
            return false;
        }

        RouteShape route = _words.Current;
        // A rejected word still returns true, since the caller's loop keeps advancing until an
        // ordinal is filled or no word is left.
        if (!PassesStaticRoutePipeline(route))
            return true;

        Stats.RoutesStaticallyValid = Increment(Stats.RoutesStaticallyValid);
        // This counter is what ExhaustionExplainer checks to report a forward decision branch with
        // no straight route.
        if (route.SegmentCount == 1)
            Stats.SingleSegmentRoutesValid = Increment(Stats.SingleSegmentRoutesValid);

        if (!Edge.HasLabel)
        {
            // An unlabelled route takes one retained route slot without
            // label memo or placement stream.
            Append(_routes, new RouteEntry(route, null, null));
            Stats.RouteCandidates = Increment(Stats.RouteCandidates);
            return true;
        }

        // Walk the placements until the first one passes the static label
        // checks; a route without any such placement is not retained.
        LabelPlacementEnumerator live = new(_ctx, _space, route, Stats, null);
        LabelPlacement first;
        do
        {
            _ctx.Gate.Poll();
            if (!live.MoveNext())
            {
                // A route with no valid placement is counted and skipped, but the word is still
                // consumed, so the route ordinal does not advance.
                Stats.RoutesWithoutLabelRoom = Increment(Stats.RoutesWithoutLabelRoom);
                return true;
            }
            first = live.Current;
        }
        while (!PassesStaticLabelPipeline(route, first));

        // Only a statically surviving route has its stream cached; the first
        // placement, already validated, is memoized and every later placement
        // is memoized as the pool re-enters the route.
        Memo<LabelPlacement> labels = new();
        Append(labels, first);
        // The live enumerator is kept in the entry so that TryGetLabel can resume right after the
        // first placement.
        Append(_routes, new RouteEntry(route, labels, live));
        Stats.RouteCandidates = Increment(Stats.RouteCandidates);
        Stats.LabelCandidates = Increment(Stats.LabelCandidates);
        return true;
    }

    /// <summary>The complete static check of a route itself.</summary>
    private bool PassesStaticRoutePipeline(RouteShape route)
    {
        _sink.Clear();
        bool ok = RouteLocalRules.Check(_ctx, route, _sink)
               && FlowRules.CheckRoute(_ctx, route, _sink)
               && RouteSceneRules.Check(_ctx, route, _sink);
        if (ok)
            return true;

        // With a FirstOnly sink, the first violation is the one from whichever rule stage failed
        // first; a null First skips classification.
        Violation? first = _sink.First;
        if (first is not null)
        {
            if (RuleCodes.IsFixedGeometry(first.Code))
                Stats.RoutesBlockedOnlyByFixed = Increment(Stats.RoutesBlockedOnlyByFixed);
            // ??= keeps the earliest rejection seen on this edge across every route and label
            // check.
            Stats.FirstRejectionCode ??= first.Code;
        }

        return false;
    }

    /// <summary>Flow and static label checks for one placement.</summary>
    private bool PassesStaticLabelPipeline(RouteShape route, LabelPlacement label)
    {
        _sink.Clear();
        bool ok = FlowRules.CheckOwnLabel(_ctx, route, label, _sink)
               && LabelRules.Check(_ctx, route, label, _sink);
        if (ok)
        {
            Stats.LabelPlacementsValid = Increment(Stats.LabelPlacementsValid);
            return true;
        }

        Violation? first = _sink.First;
        if (first is not null)
        {
            if (RuleCodes.IsFixedGeometry(first.Code))
                Stats.LabelsBlockedOnlyByFixed = Increment(Stats.LabelsBlockedOnlyByFixed);
            Stats.FirstRejectionCode ??= first.Code;
        }

        return false;
    }

    /// <summary>
    /// Appends to a memo with doubling growth, charging the gate for every
    /// grown array and for every appended item.
    /// </summary>
    private void Append<T>(Memo<T> memo, T item)
    {
        // Count must stay a valid int ordinal, so reaching int.MaxValue is treated as a budget
        // failure rather than wrapping.
        if (memo.Count == int.MaxValue)
            throw new RoutingBudgetException(long.MaxValue); // ordinal space exhausted, keep memory bounded

        if (memo.Count == memo.Capacity)
        {
            // Capacity grows 0 -> 4 -> 8 -> 16 and so on, capped at Array.MaxLength; once the cap
            // is reached the new capacity no longer exceeds Count, and the check below throws.
            int correct = memo.Capacity == 0
                ? Memo<T>.InitialCapacity
                : (int)Math.Min((long)memo.Capacity * 2, Array.MaxLength);
            if (correct <= memo.Count)
                throw new RoutingBudgetException(long.MaxValue);

            // The charge comes before Grow, so a budget failure throws before the new array is
            // allocated.
            _ctx.Gate.Charge(correct, 1);
            memo.Grow(correct);
        }

        _ctx.Gate.Charge(1);
        memo.Add(item);
    }

    /// <summary>
    /// Overflow throws instead of wrapping, so a counter can never turn negative and describe the
    /// wrong failure.
    /// </summary>
    private static long Increment(long value)
        => value == long.MaxValue
            ? throw new RoutingBudgetException(long.MaxValue)
            : value + 1;

    /// <summary>
    /// A statically valid route, its memoized label prefix and its live
    /// placement stream; both label members are <c>null</c> for an
    /// unlabelled edge.
    /// </summary>
    private sealed class RouteEntry(
        RouteShape route, Memo<LabelPlacement>? labels, LabelPlacementEnumerator? livePlacements)
    {
        public RouteShape Route { get; } = route;
        public Memo<LabelPlacement>? Labels { get; } = labels;
        public LabelPlacementEnumerator? LivePlacements { get; set; } = livePlacements;
    }

    /// <summary>
    /// Appendable memo: a concrete doubling array standing in for
    /// List&lt;T&gt; so the charged grow is exactly the step performed.
    /// </summary>
    private sealed class Memo<T>
    {
        public const int InitialCapacity = 4;

        private T[] _items = Array.Empty<T>();

        public int Count { get; private set; }
        public int Capacity => _items.Length;

        public T this[int index] => index < Count
            ? _items[index]
            : throw new ArgumentOutOfRangeException(nameof(index));

        public void Grow(int capacity)
        {
            T[] bigger = new T[capacity];
            Array.Copy(_items, bigger, Count);
            _items = bigger;
        }

        public void Add(T item)
        {
            // The caller must have made room first; Append ensures Count < Capacity before this.
            _items[Count] = item;
            Count++;
        }
    }
}
