/*
 * Lists candidate orthogonal routes for one edge lazily, in rising segment count k. For each k it
 * cycles through the edge's distinct free port pairs, and for k of three or more it searches depth
 * first over the interior tracks nearest the midpoint between the ports. MoveNext drives Advance,
 * which takes from AdvancePair the next pair whose end axes fit k, then picks tracks level by
 * level and prunes each new prefix segment before going deeper. A complete word must pass the
 * final checks and RouteShape.TryCreate to become Current. All work is charged to the scene's
 * meter gate, and a caller's segment bound pauses the search between counts until a later call
 * raises the bound.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Rules;

namespace Torsavan.Layout.Routing.Search;

internal sealed class RouteWordEnumerator
{
    /// <summary>
    /// Unchecked pairs have not yet been tested by CheckPairEnds and Live pairs passed it. Dead
    /// pairs failed it, or had no viable prefix at some k, and are skipped at every later count.
    /// </summary>
    private enum PairState : byte { Unchecked, Live, Dead }

    /// <summary>
    /// The result of AdvancePair: a pair is set up for the current k, the caller's segment bound
    /// stops the search for now, or no further route can be produced.
    /// </summary>
    private enum PairStep { Pair, Paused, Exhausted }

    private const long StepUnits = 4;
    private const long SegmentPruneUnits = 4;
    private const long ReachPruneUnits = 2;
    private const long LevelSetupUnits = 2;
    private const int InitialCapacity = 8;
    /// <summary>
    /// The number of per-level arrays that EnterSegmentCount reallocates, used to size the charge
    /// for growing them.
    /// </summary>
    private const int LevelArrays = 8;

    private readonly RuleContext _ctx;
    private readonly SearchSpace _space;
    private readonly SceneEdge _edge;
    private readonly EdgeSearchStats _stats;
    private readonly ISearchRuleHooks _hooks;
    private readonly ViolationSink _sink;
    private readonly SearchDiagnostics _diagnostics;
    private readonly PortPair[] _pairs;
    private readonly PairState[] _pairState;
    private readonly bool _singleSegmentOnly;
    private int _livePairs;
    /// <summary>
    /// The current segment count, which stays zero until the first MoveNext enters count one.
    /// </summary>
    private int _k;
    /// <summary>
    /// The highest segment count whose words have all been produced; MoveNext returns false at once
    /// for any bound at or below it.
    /// </summary>
    private int _completedThrough;
    private bool _pairActive;
    /// <summary>
    /// Set once any prefix reaches the last interior level for the current pair and k; if it stays
    /// false the pair is killed.
    /// </summary>
    private bool _pairHasLivePrefix;
    /// <summary>
    /// The interior level being chosen, from 1 to k-2; falling to zero ends the pair's search at
    /// this k.
    /// </summary>
    private int _depth;
    /// <summary>
    /// Per-level state. _tracks[i] is segment i's coordinate across its axis, _axes[i] is its
    /// direction and _points[i] is its start, so _points holds k+1 entries. _below and _above are
    /// the next candidate indices on either side of the preferred value, and _insertion and
    /// _preferred keep that value and position for resets.
    /// </summary>
    private float[] _tracks = [];
    private Axis[] _axes = [];
    private ExactPoint[] _points = [];
    private int[] _below = [];
    private int[] _above = [];
    private int[] _insertion = [];
    private RouterDyadic[] _preferred = [];
    private ImmutableArray<float>[] _candidates = [];
    /// <summary>
    /// Index into _pairs of the pair being worked on; starting at -1 makes the first step land on
    /// zero.
    /// </summary>
    private int _pairIndex = -1;
    private bool _exhausted;
    private Side _from;
    private Side _to;
    private RouteShape? _current;
    /// <summary>
    /// Reach pruning state filled by SetUpReach: whether reach applies to this edge, whether the
    /// target port makes every prefix fail, and the highest signed flow coordinate a prefix bend
    /// may have.
    /// </summary>
    private bool _reachApplies;
    private bool _reachImpossible;
    private RouterDyadic _reachBound;

    public RouteWordEnumerator(
        RuleContext ctx,
        SearchSpace space,
        SceneEdge edge,
        EdgeSearchStats stats,
        ISearchRuleHooks? hooks = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(space);
        ArgumentNullException.ThrowIfNull(edge);
        ArgumentNullException.ThrowIfNull(stats);
        _ctx = ctx;
        _space = space;
        _edge = edge;
        _stats = stats;
        _hooks = hooks ?? ProductionSearchRuleHooks.Instance;
        // The sink keeps only the first violation, which is all that PassesHook inspects.
        _sink = ViolationSink.FirstOnly(ctx.Gate);
        _diagnostics = space.Diagnostics;
        ctx.Gate.Charge(WorkUnits.StringScan(edge.Id.Length));
        _singleSegmentOnly = edge.RequiresSingleSegment;
        // Duplicates and pairs with an occupied port are dropped here, and _pairs does not change
        // after construction.
        _pairs = DistinctFreePairs(ctx, edge, stats);
        ctx.Gate.Charge(_pairs.Length, 1);
        _pairState = new PairState[_pairs.Length];
        _livePairs = _pairs.Length;
        // With no free pair the enumerator is exhausted before any call.
        _exhausted = _pairs.Length == 0;
    }

    /// <summary>
    /// MoveNext clears this at its start, so it throws after a false result as well as before the
    /// first call.
    /// </summary>
    public RouteShape Current => _current ?? throw new InvalidOperationException("MoveNext has not returned true.");

    public bool IsExhausted => _exhausted;

    public int SegmentCount => _k;

    public bool MoveNext() => MoveNext(int.MaxValue);

    public bool MoveNext(int maxSegments)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSegments, 1);
        _current = null;
        // Example: with counts 1 through 4 done and a bound of 4, _completedThrough is 4, so
        // MoveNext(4) returns false at once while MoveNext(5) goes on at count 5.
        if (_exhausted || maxSegments <= _completedThrough) return false;
        // Marks this edge as extending at its current count (or at one before the first call)
        // until Idle clears it below.
        _diagnostics.Extending(_edge.Index, Math.Max(_k, 1));
        if (_k == 0) EnterSegmentCount(1);
        var found = Advance(maxSegments);
        _diagnostics.Idle();
        return found;
    }

    /// <summary>
    /// Resumes from the saved pair, depth and per-level cursors, so each call carries on exactly
    /// where the last word found left off.
    /// </summary>
    private bool Advance(int maxSegments)
    {
        while (true)
        {
            if (!_pairActive)
            {
                var step = AdvancePair(maxSegments);
                if (step == PairStep.Paused) return false;
                if (step == PairStep.Exhausted)
                {
                    _exhausted = true;
                    _stats.DomainClosedAtSegmentCount = _k;
                    return false;
                }
                // With one or two segments there is no interior track to choose, because the ends
                // fix every track. The single word is checked from segment 0 and built, and the
                // loop moves to the next pair whether or not it passes.
                if (_k <= 2)
                {
                    if (!CheckFinalSegments(0)) continue;
                    if (!TryBuild()) continue;
                    return true;
                }
                _pairActive = true;
                _pairHasLivePrefix = false;
                _depth = 1;
                ResetLevel(1);
            }

            // When a level runs out of candidates, step back and draw the next track at the level
            // above; at depth zero the pair is done for this k.
            if (!TryNextTrack(_depth, out var track))
            {
                _depth--;
                if (_depth == 0)
                {
                    _pairActive = false;
                    // A pair with no prefix reaching the last interior level at this k is marked
                    // dead and is skipped at all larger counts.
                    if (!_pairHasLivePrefix) KillPair(_pairIndex);
                }
                continue;
            }
            _tracks[_depth] = track;
            // Places the bend where segment _depth-1 meets the segment on this new track, so the
            // segment ending there can be checked.
            SetBend(_depth);
            if (!CheckPrefixSegment(_depth - 1)) continue;
            // At the last interior level the remaining bend is fixed by the end track, which
            // leaves segments k-2 and k-1 to check; the prefix counts as live even if they fail.
            if (_depth == _k - 2)
            {
                _pairHasLivePrefix = true;
                SetBend(_depth + 1);
                if (!CheckFinalSegments(_depth)) continue;
                if (!TryBuild()) continue;
                return true;
            }
            _depth++;
            ResetLevel(_depth);
        }
    }

    /// <summary>
    /// Keeps the first occurrence of each port pair in input order, then keeps only pairs whose
    /// ports on the source and target nodes are both unoccupied. The duplicate scan compares
    /// against every pair kept so far, and its charge grows with that count. The stats counters are
    /// added to and not reset.
    /// </summary>
    private static PortPair[] DistinctFreePairs(RuleContext ctx, SceneEdge edge, EdgeSearchStats stats)
    {
        var pairs = edge.PortPairs;
        var seen = new List<PortPair>(pairs.Length);
        var free = new List<PortPair>(pairs.Length);
        var duplicates = 0;
        foreach (var pair in pairs)
        {
            ctx.Gate.Charge(MeterGate.Add(1, MeterGate.Add(seen.Count, 1)));
            var duplicate = false;
            foreach (var existing in seen)
            {
                if (existing == pair)
                {
                    duplicate = true;
                    break;
                }
            }
            if (duplicate)
            {
                duplicates = checked(duplicates + 1);
                continue;
            }
            seen.Add(pair);
            if (!ctx.Scene.IsPortOccupied(edge.FromNode, pair.From) && !ctx.Scene.IsPortOccupied(edge.ToNode, pair.To))
                free.Add(pair);
        }
        stats.PortPairsConsidered = checked(stats.PortPairsConsidered + seen.Count);
        stats.PortPairsWithFreePorts = checked(stats.PortPairsWithFreePorts + free.Count);
        stats.DuplicatePortPairs = checked(stats.DuplicatePortPairs + duplicates);
        return [.. free];
    }

    private void KillPair(int index)
    {
        // Idempotent, so _livePairs drops once per pair.
        if (_pairState[index] == PairState.Dead) return;
        _pairState[index] = PairState.Dead;
        _livePairs--;
        _stats.DeadPortPairs = checked(_stats.DeadPortPairs + 1);
    }

    /// <summary>
    /// Scans pairs from the one after the current pair and wraps to the next segment count at the
    /// end of the list.
    /// </summary>
    private PairStep AdvancePair(int maxSegments)
    {
        while (true)
        {
            _ctx.Gate.Charge(StepUnits);
            var next = _pairIndex + 1;
            if (next >= _pairs.Length)
            {
                // Single-segment edges stop after count one; other edges stop once every pair is
                // dead.
                if (_singleSegmentOnly || _livePairs == 0)
                {
                    _pairIndex = _pairs.Length;
                    return PairStep.Exhausted;
                }
                // The bound forbids a higher count, so the current count is recorded as complete
                // and the search pauses.
                if (_k >= maxSegments)
                {
                    _completedThrough = _k;
                    return PairStep.Paused;
                }
                if (_k == int.MaxValue - 1) throw new RoutingBudgetException(long.MaxValue);
                EnterSegmentCount(_k + 1);
                next = 0;
            }

            _pairIndex = next;
            if (_pairState[_pairIndex] == PairState.Dead) continue;
            var pair = _pairs[_pairIndex];
            // Each pair's end check runs once, at the first count that reaches it.
            if (_pairState[_pairIndex] == PairState.Unchecked && !PairEndsPass(_pairIndex, pair)) continue;
            // Segment axes alternate from the source port's normal, so the last of k segments lies
            // on that axis when k is odd and on the other axis when k is even, and it must match
            // the target port's normal. Example: with both normals on X only k = 1, 3, 5 and so on
            // take the pair, while X to Y takes k = 2, 4 and so on.
            var from = pair.From.NormalAxis();
            var firstAxis = (_k - 1) % 2 == 0 ? from : from.Other();
            if (firstAxis == pair.To.NormalAxis()) break;
        }
        SetUpPair(_pairs[_pairIndex]);
        return PairStep.Pair;
    }

    /// <summary>
    /// Grows the level arrays by doubling from 8 when k exceeds their size and charges for the new
    /// arrays. Old contents are not copied because counts change only between pairs, and SetUpPair
    /// and the track search refill the arrays.
    /// </summary>
    private void EnterSegmentCount(int k)
    {
        _diagnostics.Extending(_edge.Index, k);
        if (k > _tracks.Length)
        {
            var capacity = _tracks.Length == 0 ? InitialCapacity : (int)Math.Min(_tracks.Length * 2L, Array.MaxLength - 1);
            // Capacity is capped near Array.MaxLength, and a count beyond it is treated as an
            // exhausted budget.
            if (capacity < k) throw new RoutingBudgetException(long.MaxValue);
            _ctx.Gate.Charge(MeterGate.Multiply(MeterGate.Add(capacity, 1), LevelArrays), 1);
            _tracks = new float[capacity];
            _axes = new Axis[capacity];
            _points = new ExactPoint[capacity + 1];
            _below = new int[capacity];
            _above = new int[capacity];
            _insertion = new int[capacity];
            _preferred = new RouterDyadic[capacity];
            _candidates = new ImmutableArray<float>[capacity];
        }
        _k = k;
        // Entering count k means every count below k is complete.
        _completedThrough = k - 1;
        if (k > _stats.SegmentCountReached) _stats.SegmentCountReached = k;
    }

    /// <summary>
    /// Fixes everything that depends only on the pair and k: the alternating axes, the end tracks
    /// and points from the two ports, the reach bounds, and for k of three or more each interior
    /// level's candidate tracks and the midpoint it starts from.
    /// </summary>
    private void SetUpPair(PortPair pair)
    {
        _from = pair.From;
        _to = pair.To;
        var scene = _ctx.Scene;
        var from = scene.Nodes[_edge.FromNode];
        var to = scene.Nodes[_edge.ToNode];
        var start = from.Port(_from);
        var end = to.Port(_to);
        var fromAxis = _from.NormalAxis();
        _ctx.Gate.Charge(_k, 1);
        for (var i = 0; i < _k; i++) _axes[i] = (i % 2 == 0 ? fromAxis : fromAxis.Other());
        // The end tracks are the ports' coordinates across their segments' axes, so the first and
        // last segments lie on the ports' lines; for k = 1 the second assignment overwrites the
        // first.
        _tracks[0] = ToFloat(start.Get(_axes[0].Other()));
        _tracks[_k - 1] = ToFloat(end.Get(_axes[_k - 1].Other()));
        _points[0] = start;
        _points[_k] = end;
        SetUpReach(end);
        // For two segments the only bend follows from the two end tracks.
        if (_k == 2) SetBend(1);
        if (_k < 3) return;
        var space = _space.ForEdge(_edge.Index);
        for (var level = 1; level <= _k - 2; level++)
        {
            _ctx.Gate.Charge(LevelSetupUnits);
            var axis = _axes[level].Other();
            var candidates = space.Tracks(axis);
            // Example: ports at 0 and 10 on this axis give a preferred value of 5.
            var preferred = (start.Get(axis) + end.Get(axis)).Half();
            _candidates[level] = candidates;
            _preferred[level] = preferred;
            _insertion[level] = LowerBound(candidates, preferred);
        }
    }

    /// <summary>
    /// Sets the bound WithinReach uses for edges that are not natural returns. Flow coordinates are
    /// negated when the local sign is not positive, so the bound is always an upper one. If the
    /// target port is entered along the flow axis, the final segment must run in the local sign's
    /// direction or no route can reach it, and the bound leaves FinalSegmentMinimum of room for
    /// that segment. Example: local sign -1, target flow coordinate 40 and a port across the flow
    /// give a bound of -40.
    /// </summary>
    private void SetUpReach(ExactPoint targetPort)
    {
        _ctx.Gate.Charge(ReachPruneUnits);
        _reachApplies = !_edge.NaturalReturn;
        _reachImpossible = false;
        if (!_reachApplies) return;
        var flow = _ctx.Scene.Frame.FlowAxis;
        var sign = _edge.LocalSign;
        var targetFlow = targetPort.Get(flow);
        var signedTarget = sign > 0 ? targetFlow : -targetFlow;
        if (_to.NormalAxis() == flow)
        {
            if (-_to.OutwardSign() != sign)
            {
                _reachImpossible = true;
                return;
            }
            _reachBound = signedTarget - GeometryConstants.FinalSegmentMinimum;
        }
        else
        {
            _reachBound = signedTarget;
        }
    }

    /// <summary>
    /// Binary search for the first candidate not less than the value, comparing in exact dyadic
    /// form; it returns the length when all candidates are smaller. Example: candidates 2, 4, 6, 9
    /// and value 5 give index 2.
    /// </summary>
    private int LowerBound(ImmutableArray<float> sorted, RouterDyadic value)
    {
        _ctx.Gate.Charge(WorkUnits.BinarySearch(sorted.Length, 3));
        var low = 0;
        var high = sorted.Length;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (RouterDyadic.FromFloat(sorted[middle]).CompareTo(value) < 0) low = middle + 1;
            else high = middle;
        }
        return low;
    }

    /// <summary>
    /// Puts the level's two cursors on either side of the insertion point, so the search over that
    /// level restarts from the values nearest the preferred one.
    /// </summary>
    private void ResetLevel(int level)
    {
        _below[level] = _insertion[level] - 1;
        _above[level] = _insertion[level];
    }

    /// <summary>
    /// Yields the level's candidates in order of distance from the preferred value, walking outward
    /// both ways and taking the lower side on a tie. Example: candidates 2, 4, 6, 9 around 5 come
    /// out as 4, 6, 2, 9. It returns false once both sides are used up.
    /// </summary>
    private bool TryNextTrack(int level, out float track)
    {
        _ctx.Gate.Charge(StepUnits);
        var sorted = _candidates[level];
        var below = _below[level];
        var above = _above[level];
        var hasBelow = below >= 0;
        var hasAbove = above < sorted.Length;
        if (!hasBelow && !hasAbove)
        {
            track = default;
            return false;
        }
        bool useBelow;
        if (!hasBelow) useBelow = false;
        else if (!hasAbove) useBelow = true;
        else
        {
            var preferred = _preferred[level];
            var belowDistance = preferred - RouterDyadic.FromFloat(sorted[below]);
            var aboveDistance = RouterDyadic.FromFloat(sorted[above]) - preferred;
            useBelow = belowDistance <= aboveDistance;
        }
        if (useBelow)
        {
            track = sorted[below];
            _below[level] = below - 1;
        }
        else
        {
            track = sorted[above];
            _above[level] = above + 1;
        }
        return true;
    }

    /// <summary>
    /// Computes the point where segment bend-1 meets segment bend: each segment's track gives the
    /// coordinate across its own axis.
    /// </summary>
    private void SetBend(int bend)
    {
        var x = _axes[bend] == Axis.X ? _tracks[bend - 1] : _tracks[bend];
        var y = _axes[bend] == Axis.Y ? _tracks[bend - 1] : _tracks[bend];
        _points[bend] = new ExactPoint(RouterDyadic.FromFloat(x), RouterDyadic.FromFloat(y));
    }

    /// <summary>
    /// Checks a new prefix segment, cheapest test first; the reach test covers only its end bend,
    /// because its start was tested with the previous segment or is the port.
    /// </summary>
    private bool CheckPrefixSegment(int i)
    {
        if (!PassesWordPrunes(i)) return false;
        if (!WithinReach(_points[i + 1])) return false;
        if (TouchesEarlierSegment(i)) return false;
        return PassesHook(i);
    }

    /// <summary>
    /// Each kind of check runs over all final segments before the next kind, so a failing cheap
    /// test saves every hook call.
    /// </summary>
    private bool CheckFinalSegments(int first)
    {
        var last = _k - 1;
        for (var i = first; i <= last; i++) if (!PassesWordPrunes(i)) return false;
        for (var i = first; i <= last; i++) if (TouchesEarlierSegment(i)) return false;
        for (var i = first; i <= last; i++) if (!PassesHook(i)) return false;
        return true;
    }

    private bool PassesHook(int i)
    {
        // The sink is cleared first so First reflects this call alone; rejections by
        // fixed-geometry rules are also counted on their own.
        _sink.Clear();
        if (_hooks.CheckSegment(_ctx, _edge, _from, _to, i, _k, _points[i], _points[i + 1], _sink)) return true;
        _stats.PrefixRejections = checked(_stats.PrefixRejections + 1);
        if (_sink.First is { } first && RuleCodes.IsFixedGeometry(first.Code))
            _stats.PrefixRejectionsByFixed = checked(_stats.PrefixRejectionsByFixed + 1);
        return false;
    }

    private bool WithinReach(ExactPoint point)
    {
        if (!_reachApplies) return true;
        if (_reachImpossible) return false;
        _ctx.Gate.Charge(ReachPruneUnits);
        var flow = point.Get(_ctx.Scene.Frame.FlowAxis);
        var signed = _edge.LocalSign > 0 ? flow : -flow;
        return signed <= _reachBound;
    }

    /// <summary>
    /// Segment i-1 shares a bend with segment i, so only segments 0 to i-2 are compared. Closed
    /// bounding rectangles are used, which for axis-aligned segments are the segments themselves,
    /// so touching at an endpoint also counts.
    /// </summary>
    private bool TouchesEarlierSegment(int i)
    {
        if (i < 2) return false;
        var earlier = _ctx.Gate.AdmitBulk(i - 1, SegmentPruneUnits);
        var current = ExactRect.FromPoints(_points[i], _points[i + 1]);
        for (var older = 0; older <= i - 2; older++)
        {
            earlier.Tick();
            if (current.IntersectsClosed(ExactRect.FromPoints(_points[older], _points[older + 1]))) return true;
        }
        return false;
    }

    /// <summary>
    /// Geometric tests on one segment: it must lie on its axis with nonzero length, leave the
    /// source port outward, enter the target port from outside, meet a minimum length, and follow
    /// the edge's local sign on the flow axis unless the edge is a natural return.
    /// </summary>
    private bool PassesWordPrunes(int i)
    {
        _ctx.Gate.Charge(StepUnits);
        var axis = _axes[i];
        var start = _points[i];
        var end = _points[i + 1];
        if (start.Get(axis.Other()) != end.Get(axis.Other())) return false;
        var admittedSigned = end.Get(axis) - start.Get(axis);
        var sign = admittedSigned.Sign;
        if (sign == 0) return false;
        if (i == 0 && sign != _from.OutwardSign()) return false;
        if (i == _k - 1 && sign != -_to.OutwardSign()) return false;
        var length = admittedSigned.Abs();
        // The last segment needs FinalSegmentMinimum, the first needs the scene's D, and the
        // others need InteriorSegmentMinimum; a single segment is both first and last and gets the
        // final minimum.
        var threshold = i == _k - 1 ? GeometryConstants.FinalSegmentMinimum : i == 0 ? _ctx.Scene.D : GeometryConstants.InteriorSegmentMinimum;
        if (length < threshold) return false;
        var flow = _ctx.Scene.Frame.FlowAxis;
        if (!_edge.NaturalReturn && axis == flow && sign != _edge.LocalSign) return false;
        return true;
    }

    /// <summary>
    /// Converts the exact points to floats and lets RouteShape.TryCreate decide; a null shape
    /// rejects the word and the search goes on.
    /// </summary>
    private bool TryBuild()
    {
        var count = _k + 1;
        _ctx.Gate.Charge(count, 1);
        var points = ImmutableArray.CreateBuilder<Point>(count);
        for (var i = 0; i < count; i++)
            points.Add(new Point(ToFloat(_points[i].X), ToFloat(_points[i].Y)));
        var shape = RouteShape.TryCreate(_ctx.Gate, _ctx.Scene, _edge, _from, _to, points.MoveToImmutable(), out _, out _);
        if (shape is null) return false;
        _stats.RouteWords = checked(_stats.RouteWords + 1);
        if (_k == 1) _stats.SingleSegmentWords = checked(_stats.SingleSegmentWords + 1);
        _current = shape;
        return true;
    }

    /// <summary>
    /// Runs the pair-level hook once per pair and marks the pair live or dead.
    /// </summary>
    private bool PairEndsPass(int index, PortPair pair)
    {
        _sink.Clear();
        if (_hooks.CheckPairEnds(_ctx, _edge, pair.From, pair.To, _sink))
        {
            _pairState[index] = PairState.Live;
            return true;
        }
        _stats.PrefixRejections = checked(_stats.PrefixRejections + 1);
        KillPair(index);
        return false;
    }

    private static float ToFloat(RouterDyadic value)
    {
        // Throws when a coordinate has no exact float form.
        if (!value.TryToFloatExact(out var result)) throw new InvalidOperationException("A route word coordinate is not binary32.");
        return result;
    }
}
