/*
 * Produces, one at a time, candidate boxes for an edge's label along the segments of its route,
 * each segment being a carrier tried in order. For each carrier, StartCarrier fixes the axis, the
 * cross position and the eligible interval. TryNextStart then offers starts: three computed
 * positions (midpoint, low end, high end), then the search space's precomputed starts that fit the
 * interval, skipping any already offered. MoveNext boxes each start and returns it only if the
 * hooks map that box back to the same carrier. Edges with a source offset get a single carrier and
 * a single start.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Rules;

namespace Torsavan.Layout.Routing.Search;

internal sealed class LabelPlacementEnumerator
{
    private const long StepUnits = 4;
    private const long DerivedValueUnits = 6;
    /// <summary>
    /// Order in which TryNextStart works through a carrier's candidate starts; reset to
    /// PhaseMidpoint for each new carrier.
    /// </summary>
    private const int PhaseMidpoint = 0;
    private const int PhaseLow = 1;
    private const int PhaseHigh = 2;
    private const int PhaseStatic = 3;
    private const int PhaseDone = 4;

    private readonly RuleContext _ctx;
    private readonly SearchSpace _space;
    private readonly RouteShape _route;
    private readonly SceneEdge _edge;
    private readonly EdgeSearchStats _stats;
    private readonly ISearchRuleHooks _hooks;
    /// <summary>
    /// No label gives no carriers; a source offset restricts placement to the first segment;
    /// otherwise every segment is a carrier.
    /// </summary>
    private readonly int _carrierCount;

    private bool _carrierActive;
    private int _carrier = -1;
    private int _phase;
    private Axis _alongAxis;
    private RouterDyadic _size;
    private float _crossOrigin;
    private RouterDyadic _low;
    private RouterDyadic _high;
    private ImmutableArray<float> _staticStarts;
    private int _staticIndex;
    /// <summary>
    /// Bit patterns of the computed starts already offered for this carrier; three slots suffice
    /// because there are only three computed phases.
    /// </summary>
    private readonly int[] _kept = new int[3];
    private int _keptCount;
    private LabelPlacement? _current;

    public LabelPlacementEnumerator(RuleContext ctx, SearchSpace space, RouteShape route,
        EdgeSearchStats stats, ISearchRuleHooks? hooks = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(space);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(stats);

        _ctx = ctx;
        _space = space;
        _route = route;
        _edge = route.Edge;
        _stats = stats;
        _hooks = hooks ?? ProductionSearchRuleHooks.Instance;
        _carrierCount = !_edge.HasLabel ? 0 : _edge.HasLabelSourceOffset ? 1 : route.SegmentCount;
    }

    /// <summary>
    /// MoveNext clears this on entry, so it holds a value only after the latest MoveNext call
    /// returned true.
    /// </summary>
    public LabelPlacement Current => _current ?? throw new InvalidOperationException(
        "MoveNext has not returned true.");

    public bool MoveNext()
    {
        _current = null;
        while (true)
        {
            if (!_carrierActive)
            {
                // Checked before charging so that calls after exhaustion return false without
                // further meter charges; _carrier starts at -1, so the first increment selects
                // carrier 0.
                if (_carrier >= _carrierCount) return false;
                _ctx.Gate.Charge(StepUnits);
                _carrier++;
                if (_carrier >= _carrierCount) return false;
                _carrierActive = StartCarrier();
                continue;
            }

            if (!TryNextStart(out float start))
            {
                _carrierActive = false;
                continue;
            }

            Box box = _alongAxis == Axis.X
                ? new Box(start, _crossOrigin, _edge.Label.Width, _edge.Label.Height)
                : new Box(_crossOrigin, start, _edge.Label.Width, _edge.Label.Height);
            LabelPlacement candidate = LabelPlacement.Create(_ctx.Gate, _edge, box, _carrier);
            // A box whose position the hooks attribute to a different carrier is dropped without
            // counting it as tried.
            if (_hooks.FindCarrier(_ctx.Gate, _route, candidate.Rect) != _carrier) continue;

            _stats.LabelPlacementsTried = checked(_stats.LabelPlacementsTried + 1);
            _current = candidate;
            return true;
        }
    }

    private bool StartCarrier()
    {
        _ctx.Gate.Charge(DerivedValueUnits);
        RouteSegment segment = _route.Segments[_carrier];
        _alongAxis = segment.Axis;
        _size = _alongAxis == Axis.X ? _edge.LabelWidth : _edge.LabelHeight;
        RouterDyadic leg = _alongAxis == Axis.X ? _edge.LabelHeight : _edge.LabelWidth;
        // Centres the label across the segment's track; the float cross coordinate must equal this
        // exactly or the carrier is skipped.
        RouterDyadic origin = segment.Track - leg.Half();
        if (!origin.TryToFloatExact(out _crossOrigin))
        {
            _stats.LabelCarriersNotCentrable = checked(_stats.LabelCarriersNotCentrable + 1);
            return false;
        }
        if (!_hooks.TryGetEligibleInterval(_ctx, _route, _carrier, out ExactInterval eligible))
            return false;
        _low = eligible.Low;
        _high = eligible.High;
        // An interval shorter than the label cannot hold it at any start.
        if (_high - _low < _size) return false;
        _keptCount = 0;
        _staticStarts = default;
        _staticIndex = 0;
        _phase = PhaseMidpoint;
        return true;
    }

    private bool TryNextStart(out float start)
    {
        if (_edge.HasLabelSourceOffset) return TryOffsetStart(out start);

        while (_phase < PhaseStatic)
        {
            _ctx.Gate.Charge(10);
            (RouterDyadic value, RoundingDirection direction) = _phase++ switch
            {
                // Example: low 0, high 10, size 4 gives midpoint 3 (box 3..7), low start 0 and
                // high start 6; rounding toward the interior keeps the low and high starts inside
                // the interval.
                PhaseMidpoint => ((_low + _high - _size).Half(), RoundingDirection.NearestEven),
                PhaseLow => (_low, RoundingDirection.TowardPositive),
                _ => (_high - _size, RoundingDirection.TowardNegative)
            };
            if (value.TryRoundToFloat(direction, out start) && Fits(start) && KeepDynamic(start))
                return true;
        }

        if (_phase == PhaseStatic)
        {
            if (_staticStarts.IsDefault)
            {
                _staticStarts = _space.ForEdge(_edge.Index).LabelStarts(_alongAxis);
                // Skips stored starts below _low in the sorted list.
                _staticIndex = LowerBound(_staticStarts, _low);
            }
            while (_staticIndex < _staticStarts.Length)
            {
                _ctx.Gate.Charge(StepUnits);
                start = _staticStarts[_staticIndex++];
                // The list is sorted, so once one start overruns _high, every later one does too.
                if (!Fits(start)) break;
                if (!IsKept(start)) return true;
            }
            _phase = PhaseDone;
        }
        start = 0f;
        return false;
    }

    private bool TryOffsetStart(out float start)
    {
        start = 0f;
        // Only one start per carrier: the first call marks the phase done.
        if (_phase != PhaseMidpoint) return false;
        _phase = PhaseDone;
        _ctx.Gate.Charge(10);
        RouterDyadic center = _route.FirstSegment.AlongStart;
        RouterDyadic clearance = _ctx.Scene.D;
        // Places the label clearance beyond the first segment's start in its travel direction; for
        // a negative sign the label's far end sits clearance before the start.
        RouterDyadic value = _route.Segments[0].Sign > 0
            ? center + clearance
            : center - clearance - _size;
        return value.TryToFloatExact(out start) && Fits(start);
    }

    private bool Fits(float start)
    {
        RouterDyadic exact = RouterDyadic.FromFloat(start);
        // Compares in exact dyadic arithmetic so float rounding cannot let a box extend past the
        // interval.
        return _low <= exact && exact + _size <= _high;
    }

    private bool KeepDynamic(float start)
    {
        if (IsKept(start)) return false;
        _kept[_keptCount++] = BitConverter.SingleToInt32Bits(start);
        return true;
    }

    private bool IsKept(float start)
    {
        int bits = BitConverter.SingleToInt32Bits(start);
        for (int i = 0; i < _keptCount; i++) if (_kept[i] == bits) return true;
        return false;
    }

    /// <summary>
    /// Returns the first index whose value is not below value, or the length when there is none.
    /// </summary>
    private int LowerBound(ImmutableArray<float> sorted, RouterDyadic value)
    {
        _ctx.Gate.Charge(WorkUnits.BinarySearch(sorted.Length, StepUnits - 1));
        int low = 0, high = sorted.Length;
        while (low < high)
        {
            int mid = low + ((high - low) / 2);
            if (RouterDyadic.FromFloat(sorted[mid]).CompareTo(value) < 0) low = mid + 1;
            else high = mid;
        }
        return low;
    }
}
