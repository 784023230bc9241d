using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The outcome of deriving the effective lane reading of a context. It holds either the context
/// with the reading attached, or a refusal with its detail, together with the budget the attempt
/// spent.
/// </summary>
public sealed class LaneDerivation
{
    internal LaneDerivation(AdmittedContext? context, string? refusal, string detail, long spent)
    {
        Context = context;
        Refusal = refusal;
        Detail = detail;
        Spent = spent;
    }

    /// <summary>
    /// The working context with the reading attached; <c>null</c> when the derivation was refused.
    /// </summary>
    public AdmittedContext? Context { get; }

    /// <summary>
    /// The family the derivation stopped on; <c>null</c> on success. This beat's own stop is
    /// <see cref="EffectiveLanes.OutsideFamily"/>.
    /// </summary>
    public string? Refusal { get; }

    /// <summary>Describes the refusal and opens with the family name; empty on success.</summary>
    public string Detail { get; }

    /// <summary>Budget units charged by this attempt alone, for the caller to account.</summary>
    public long Spent { get; }
}

/// <summary>
/// Derives the effective cross extents of the lanes on a reoriented flow. The reading is computed
/// fresh each time and attached to the context it was derived from.
///
/// Every lane must carry the orientation that the flow reads as its padded direction. Two or more
/// lanes must each have a distinct authored order. All headers must sit on one end of the lanes.
/// A header's effective extent is its measured height plus a fixed reserve, rounded up to a
/// quarter and raised to the native floor. A header record that carries a minimum cross extent is
/// refused rather than dropped.
/// </summary>
public static class EffectiveLanes
{
    /// <summary>The refusal family of this derivation.</summary>
    public const string OutsideFamily = "LaneReorientationOutsideFamily";

    /// <summary>
    /// Runs <see cref="Derive"/> and reports an exceeded budget through <paramref name="interrupted"/>
    /// instead of throwing. In that case the method returns <c>null</c>.
    /// </summary>
    public static LaneDerivation? TryDerive(AdmittedContext context, StageBudget b, out bool interrupted)
    {
        // Cleared before the call so that a normal return, including a refusal, never reports an
        // interruption.
        interrupted = false;
        try { return Derive(context, b); }
        catch (StageBudget.StopException) { interrupted = true; return null; }
    }

    public static LaneDerivation Derive(AdmittedContext context, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(b);

        // Only a context that is bound to the lane-reorientation protocol, and that does not yet
        // carry a derived reading, can be read.
        if (context.LaneReading is null || context.LaneReading.Derived)
            throw new InvalidOperationException(
                "effective lanes are derived from a context bound to lane-reorientation/1 alone");

        // Spent is read here so that a refusal and a success both report only what this attempt
        // charged, not what the budget held before.
        long before = b.Spent;
        LaneDerivation Refuse(string detail)
            => new(null, OutsideFamily, $"{OutsideFamily}: {detail}",
                   b.Spent - before);

        var request = context.Request;
        var map = request.Map;
        bool vertical = map.Direction is FlowDirection.BottomUp or FlowDirection.TopDown;

        // The padded orientation is the one the flow direction reads, and each lane must be
        // authored in the crossing native orientation. For example, an Up flow reads lanes as
        // Vertical, so every lane must be Horizontal.
        string paddedOrientation = vertical ? "Vertical" : "Horizontal";
        string nativeOrientation = vertical ? "Horizontal" : "Vertical";

        // A request whose lanes disagree on orientation, or lack one, is not read.
        var lanes = InputSized.List<RequestLane>(
            b, request.Lanes.Count, "lanes.reading.lanes");
        foreach (var lane in request.Lanes.Values)
        {
            b.Step();
            lanes.Add(lane);
        }

        // Sorting by id fixes the order of the checks, so with several faulty lanes the refusal
        // always names the same lane whatever order the dictionary yields.
        lanes.Sort((p, q) => LaneId.Ordinal.Compare(p.Id, q.Id));
        foreach (var lane in lanes)
        {
            b.Step();
            if (!string.Equals(lane.Orientation, nativeOrientation, StringComparison.Ordinal))
                return Refuse($"lane {lane.Id.Value} is " +
                              $"{lane.Orientation ?? "(no orientation)"} where every lane must be " +
                              $"{nativeOrientation} to be read as {paddedOrientation} in a " +
                              $"{map.Direction} request; mixed or missing orientations are not read");
        }

        // Two or more lanes are read only when each carries a distinct authored order. A single lane
        // has nothing to order.
        if (lanes.Count > 1)
        {
            HashSet<long> orders = InputSized.Set<long>(b, lanes.Count, "lanes.reading.orders");
            foreach (var lane in lanes)
            {
                b.Step();
                // This refuses both a lane with no authored order and a lane whose order repeats
                // one already seen. A single lane skips the check entirely.
                if (lane.AuthoredOrder is { } order && orders.Add(order)) continue;
                return Refuse("the lanes have no complete, distinct authored order, so their order " +
                              "on the stacking axis is not determined");
            }
        }

        // Every header must sit on an end of the native lanes, and all headers on the same one.
        string? headerSide = null;
        foreach (var lane in lanes)
        {
            b.Step();
            // A lane without header text places no constraint on the shared side.
            if (lane.HeaderText is null) continue;
            bool onEnd = vertical ? lane.HeaderSide is "Left" or "Right"
                                  : lane.HeaderSide is "Top" or "Bottom";
            if (!onEnd)
                return Refuse($"lane {lane.Id.Value} has its header on " +
                              $"'{lane.HeaderSide ?? "(none)"}', which is not an end of " +
                              $"{nativeOrientation} lanes");
            // The first lane with a header sets the side, and every later header must match it
            // exactly under ordinal comparison.
            if (headerSide is not null && !string.Equals(headerSide, lane.HeaderSide, StringComparison.Ordinal))
                return Refuse($"lane {lane.Id.Value} has its header on {lane.HeaderSide} and another " +
                              $"lane on {headerSide}; mixed header sides are not read");
            headerSide = lane.HeaderSide;
        }

        // The effective header side is the physical place the flow maps the header side to.
        PlaceMap.ToPhysical(map, Side.Top).TryGetValue(out var place);
        string effectiveSide = place switch
        {
            PhysicalPlace.Left => "Left",
            PhysicalPlace.Right => "Right",
            PhysicalPlace.Top => "Top",
            _ => "Bottom",
        };

        // This is taken from the effective physical place, not from the flow direction above, so
        // the floor and reserve follow the side the header actually lands on.
        bool vertical_ = place is PhysicalPlace.Top or PhysicalPlace.Bottom;
        var nativeFloor = vertical_
            ? LaneReorientation.NativeTopBottom : LaneReorientation.NativeLeftRight;
        // The reserve added to a header's measured height along the effective side.
        var effectiveHeight = Dyadic.FromInteger(vertical_ ? 8 : 12);

        var built = InputSized.Builder<EffectiveLane>(
            b, lanes.Count, "lanes.reading.effective");
        Dyadic? extent = null;
        foreach (var lane in lanes)
        {
            b.Step();
            if (lane.HeaderText is null)
            {
                // An absent header reserves nothing.
                built.Add(new EffectiveLane(
                    lane.Id.Value, lane.Orientation, lane.HeaderSide, lane.HeaderBandPt,
                    paddedOrientation, null, null, null));
                continue;
            }

            // The indexer throws if a lane with header text has no record in the context.
            var record = context.Headers[lane.Id.Value];
            // A minimum tied to the authored side has no meaning once the header moves, so it is
            // refused rather than silently ignored.
            if (record.MinimumCrossExtent is not null)
                return Refuse($"the header record of lane {lane.Id.Value} carries an " +
                              $"assigned minimum along its authored {lane.HeaderSide} side, " +
                              $"which has no reading on the effective {effectiveSide} side");
            Dyadic sum = default;
            if (!Dyadic.TryAdd(record.MeasuredHeight, effectiveHeight, out sum))
                throw new InvalidOperationException(
                    "a header's measured height left the Dyadic domain");
            // Worked example: a measured height of 9.3 on the top side plus 8 gives 17.3, which
            // rounds up to 17.5. If the native floor is larger, the floor wins.
            Dyadic atLeastOnePoint = SizePolicy.RoundUpToQuarter(sum);
            Dyadic effective = atLeastOnePoint > nativeFloor ? atLeastOnePoint : nativeFloor;
            // The extent stays null when no lane has a header, so stack records then get a null
            // thickness.
            if (extent is null || effective > extent) extent = effective;
            built.Add(new EffectiveLane(
                lane.Id.Value, lane.Orientation, lane.HeaderSide, lane.HeaderBandPt,
                paddedOrientation, effectiveSide, nativeFloor, atLeastOnePoint));
        }

        // Stack records take the largest effective extent as their thickness.
        var records = InputSized.Builder<MeasurementRecord>(b, context.Records.Length, "lanes.reading.records");
        foreach (var record in context.Records)
        {
            b.Step();
            // Only stack records are rewritten; every other kind passes through unchanged.
            records.Add(record.Kind == CarrierKind.LaneHeader
                ? record with { Thickness = extent }
                : record);
        }

        // This flat charge is added on top of the per-item steps, and the trailing 1 makes it
        // nonzero even for an empty request.
        b.Charge((long)request.Nodes.Count + request.Edges.Count + request.Lanes.Count
                 + context.Records.Length + built.Count + 1);

        var reading = LaneReading.Of(built.MoveToImmutable(), extent);
        // When the budget started at zero, Spent already equals this attempt's cost.
        return new(context.WithLaneReading(reading, records.MoveToImmutable()), null, detail: "",
                   before == 0 ? b.Spent : b.Spent - before);
    }
}
