/*
 * Rebuilds the effective lanes of a request and verifies the context's lane reading against them.
 * Rebuild refuses when the binding text differs or the reading carries no derived lanes. It sorts
 * the lanes by id and requires each to have the authored orientation across the flow axis,
 * distinct authored orders and one header side. It then computes each headed lane's need and the
 * shared band, and compares these field by field with the reading and the header records. Each
 * refusal adds one LaneReading violation and returns null. Success returns a copy of the request
 * with reoriented lanes.
 */
using System.Collections.Generic;
using System.Numerics;

using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

/// <summary>The rebuild of the effective lanes from a request, run when a context's lane reading says they were
/// reoriented.</summary>
/// <remarks>The context's reading is verified against the rebuild field by field, so a context that claims the
/// reading but carries lanes it does not determine is refused rather than trusted.</remarks>
internal static class LaneReadingRebuild
{
    /// <summary>The binding this rebuild reads.</summary>
    private const string Binding = "lane-reorientation/1 (a coherent set of authored lanes whose orientation is "
        + "not the requested axis is read as lanes on that axis, Horizontal for LeftRight and RightLeft, Vertical "
        + "for TopDown and BottomUp, in authored order on the physical stacking axis, top to bottom for "
        + "horizontal lanes and left to right for vertical lanes in every direction; every header moves to the "
        + "flow-start side, Left for LeftRight, Right for RightLeft, Top for TopDown, Bottom for BottomUp, with "
        + "its text, font and style; every headed lane has one band thickness, the greatest of the native 32 pt "
        + "for Top and Bottom or 80 pt for Left and Right and each header's measured line height plus 8 pt "
        + "across a Top or Bottom band or 12 pt across a Left or Right band, rounded up to the quarter point; "
        + "the authored header side and headerBandPt are provenance only; a coherent set means one non-null "
        + "orientation for every lane and one authored header side for every headed lane, that side an end of "
        + "the authored lanes)";

    /// <summary>The native band of a Top or Bottom header.</summary>
    private static readonly Dyadic NativeEndBand = X.Of(32L);

    /// <summary>The native band of a Left or Right header.</summary>
    private static readonly Dyadic NativeSideBand = X.Of(80L);

    /// <summary>The check text for a context with a lane reading under the fourth capability; empty otherwise.</summary>
    internal static string TextFor(AdmittedContext context, ValidationCapability capability)
        => context.LaneReading is null || !ValidationCapabilities.Fourth(capability)
            ? ""
            : "; lane-reorientation/1: effective lanes, flow-start header side and band rebuilt from the original"
                + " request and its header measurements";

    /// <summary>Rebuild the effective lanes of a context's request and verify the context against them.</summary>
    /// <returns>The treated request, or <c>null</c> after recording why there is none.</returns>
    internal static ScoringRequest Rebuild(
        AdmittedContext context,
        ScoringRequest request,
        ValidationMeter meter,
        GrowthList<Violation> found)
    {
        // The reading is dereferenced below without a null check, so it must be present when
        // Rebuild is called.
        var reading = context.LaneReading;

        meter.Read();
        // The comparison is ordinal against the whole binding text, so any change to that text
        // refuses every context built with the old one.
        if (!string.Equals(reading.Binding, Binding, StringComparison.Ordinal))
        {
            Refuse("the context's lane reading is not lane-reorientation/1 with its declared parameters", [], found);
            return null;
        }

        if (!reading.Derived)
        {
            Refuse("the context is bound to lane-reorientation/1 but carries no effective lanes", [], found);
            return null;
        }

        // A vertical flow wants Vertical effective lanes and admits only Horizontal authored
        // lanes. LeftRight, for example, wants Horizontal and admits only Vertical.
        var direction = request.Map.Direction;
        var vertical = direction is FlowDirection.TopDown or FlowDirection.BottomUp;
        var effective = vertical ? "Vertical" : "Horizontal";
        var authored = vertical ? "Horizontal" : "Vertical";

        // Lanes are copied and sorted by ordinal id, for example "L10" before "L2". This makes
        // index i here line up with reading.Lanes[i] in the comparison loop below.
        var lanes = InputSized.Array<RequestLane>(meter, request.Lanes.Count, "Run.laneReading.lanes");
        var count = 0;
        foreach (var lane in request.Lanes.Values)
        {
            meter.Read();
            lanes[count++] = lane;
        }
        Sorting.Sort(meter, lanes,
            Comparer<RequestLane>.Create((a, b) => StringComparer.Ordinal.Compare(a.Id.Value, b.Id.Value)));

        // The map serves as a set of authored orders already seen.
        var orders = InputSized.Map<int, long>(meter, lanes.Length, "Run.laneReading.orders",
            EqualityComparer<long>.Default);
        string authoredSide = null;
        foreach (var lane in lanes)
        {
            meter.Charge(1);
            if (!string.Equals(lane.Orientation, authored, StringComparison.Ordinal))
            {
                Refuse(
                    "lane " + lane.Id.Value + " is " + (lane.Orientation ?? "(no orientation)")
                    + "; the reading admits only lanes that all run " + authored + " in a "
                    + direction + " request",
                    [lane.Id.Value], found);
                return null;
            }

            // A single lane needs no authored order. With two or more lanes, each must have one,
            // and a repeat such as two lanes at order 1 fails PutNew.
            if (lanes.Length > 1
                && (lane.AuthoredOrder is not { } order || !InputSized.PutNew(orders, order, 0)))
            {
                Refuse("the lanes have no complete, distinct authored order", [lane.Id.Value], found);
                return null;
            }

            if (lane.HeaderText is not null)
            {
                // In a vertical flow the authored Horizontal lanes must have their header Left or
                // Right; in a horizontal flow, Top or Bottom.
                var atEnd = vertical
                    ? lane.HeaderSide is "Left" or "Right"
                    : lane.HeaderSide is "Top" or "Bottom";
                // The first headed lane fixes authoredSide, and every later headed lane must match
                // it. Lanes without a header are not checked here.
                if (!atEnd
                    || (authoredSide != null && !string.Equals(authoredSide, lane.HeaderSide, StringComparison.Ordinal)))
                {
                    Refuse(
                        "lane " + lane.Id.Value + " has its header on '" + (lane.HeaderSide ?? "(none)")
                        + "'; the reading admits one header side for every headed lane, an end of the lanes",
                        [lane.Id.Value], found);
                    return null;
                }
                authoredSide = lane.HeaderSide;
            }
        }

        // The default arm covers RightLeft and any other direction value.
        var flowStart = direction switch
        {
            FlowDirection.TopDown => "Top",
            FlowDirection.BottomUp => "Bottom",
            FlowDirection.LeftRight => "Left",
            _ => "Right",
        };
        // A Top or Bottom flow start uses a 32 pt native band with an 8 pt gap; Left or Right uses
        // 80 pt with 12 pt.
        var endBand = flowStart is "Top" or "Bottom";
        var native = endBand ? NativeEndBand : NativeSideBand;
        var gap = X.Of(endBand ? 8 : 12);
        var needs = InputSized.Array<Dyadic?>(meter, lanes.Length, "Run.laneReading.needs");
        Dyadic? band = null;
        for (var index = 0; index < lanes.Length; index++)
        {
            meter.Charge(1);
            var lane = lanes[index];
            if (lane.HeaderText is null)
            {
                continue;
            }

            // Every headed lane needs a header record without a MinimumCrossExtent. This also
            // ensures the indexer reads further down find their record.
            if (!context.Headers.TryGetValue(lane.Id.Value, out var record) || record.MinimumCrossExtent.HasValue)
            {
                Refuse("the header record of lane " + lane.Id.Value + " is missing or carries an assigned minimum"
                    + " along its authored side, which has no reading on the effective side", [lane.Id.Value],
                    found);
                return null;
            }

            // For example, in a TopDown flow a measured height of 27.125 plus 8 gives 35.125,
            // which rounds up to 35.25. That exceeds 32, so the thickness is 35.25.
            var need = RoundUpQuarter(X.Add(record.MeasuredHeight, gap));
            needs[index] = need;
            var thickness = X.Max(native, need);
            // band keeps the greatest thickness over the headed lanes and stays null when no lane
            // has a header.
            band = band is { } current && current >= thickness ? current : thickness;
        }

        // A null band equals a null reading thickness, so a set with no headers can pass this
        // comparison.
        if (reading.Lanes.Length != lanes.Length || reading.Thickness != band)
        {
            Refuse(
                "the context's effective lanes hold " + reading.Lanes.Length + " lane(s) and band "
                + (reading.Thickness is { } held ? X.S(held) : "(none)") + "; rebuilt from the request: "
                + lanes.Length + " lane(s) and band " + (band is { } rebuilt ? X.S(rebuilt) : "(none)"),
                [], found);
            return null;
        }

        for (var index = 0; index < lanes.Length; index++)
        {
            meter.Charge(1);
            var lane = lanes[index];
            var effectiveLane = reading.Lanes[index];
            var headed = lane.HeaderText is not null;
            // Unheaded lanes must show a null Side, Native and Need. Headed lanes must show the
            // flow-start side, the native band and their own rounded need.
            if (!string.Equals(effectiveLane.Id, lane.Id.Value, StringComparison.Ordinal)
                || !string.Equals(effectiveLane.Orientation, effective, StringComparison.Ordinal)
                || !string.Equals(effectiveLane.Side, headed ? flowStart : null, StringComparison.Ordinal)
                || effectiveLane.Native != (headed ? native : (Dyadic?)null)
                || effectiveLane.Need != needs[index])
            {
                Refuse(
                    "the context's effective lane " + effectiveLane.Id + " (" + effectiveLane.Orientation + ", "
                    + (effectiveLane.Side ?? "(none)") + ") differs from the one rebuilt from the request: lane "
                    + lane.Id.Value + " " + effective + ", " + (headed ? flowStart : "(none)"),
                    [lane.Id.Value], found);
                return null;
            }

            // Each headed lane's own header record must carry the single shared band, not only the
            // reading.
            if (headed && context.Headers[lane.Id.Value].Thickness != band)
            {
                var recorded = context.Headers[lane.Id.Value].Thickness;
                Refuse(
                    "the header record of lane " + lane.Id.Value + " carries band "
                    + (recorded is { } value ? X.S(value) : "(none)")
                    + "; the reading's band is " + X.S(band.Value),
                    [lane.Id.Value], found);
                return null;
            }
        }

        // The rebuilt lanes are keyed by LaneId. Headed lanes take the flow-start side and shared
        // band, and unheaded lanes change only their orientation.
        var effectiveLanes = InputSized.Map<RequestLane, LaneId>(meter, lanes.Length, "Run.laneReading.effective",
            LaneId.Ordinal);
        foreach (var lane in lanes)
        {
            meter.Charge(1);
            InputSized.Put(effectiveLanes, lane.Id, lane.HeaderText is not null
                ? lane with { Orientation = effective, HeaderSide = flowStart, HeaderBandPt = band }
                : lane with { Orientation = effective });
        }

        // Only Lanes is replaced; every other part of the request stays as given.
        return request with { Lanes = effectiveLanes };
    }

    /// <summary>Round a magnitude up to the next quarter point.</summary>
    private static Dyadic RoundUpQuarter(Dyadic value)
    {
        // The value is mantissa times 2^exponent, so an exponent of -2 or more is already a whole
        // number of quarters.
        if (value.Exponent >= -2)
        {
            return value;
        }

        // For example, 12.625 is 101 x 2^-3: unit is 2, DivRem gives 50 remainder 1, and the
        // result is 51 x 2^-2 = 12.75. DivRem truncates toward zero, so a negative value with a
        // negative remainder is left truncated, which also rounds upward.
        var unit = BigInteger.One << (-2 - value.Exponent);
        var quotient = BigInteger.DivRem(value.Mantissa, unit, out var remainder);
        if (remainder.Sign > 0)
        {
            quotient += 1;
        }
        return Dyadic.Create(quotient, -2);
    }

    /// <summary>Record a refusal.</summary>
    private static void Refuse(string detail, string[] objects, GrowthList<Violation> found) => found.Add(new(
        ValidationRule.LaneReading,
        [.. objects],
        detail));
}
