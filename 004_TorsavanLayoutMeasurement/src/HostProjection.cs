using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Measurement;

/// <summary>A realized host placement, in integer English Metric Units.</summary>
public sealed record HostPlacement(long OffXEmu, long OffYEmu, long ExtCxEmu, long ExtCyEmu);

/// <summary>The binary32 (IEEE-754 single-precision) rounding a projection rule assumes.</summary>
public static class Binary32
{
    private const int Precision = 24;
    private const int MinNormalExponent = -126;
    private const int MaxExponent = 127;

    /// <summary>
    /// The nearest binary32 value to <paramref name="v"/>, round-ties-even, with subnormal
    /// rounding; or null when the value lies beyond the finite range. Exact and rational.
    /// </summary>
    public static Dyadic? Round(Dyadic v)
    {
        if (v.IsZero)
        {
            return Dyadic.Zero;
        }
        var magnitude = BigInteger.Abs(v.Mantissa);
        int bits = (int)magnitude.GetBitLength();
        int exponent = v.Exponent + bits - 1;
        int drop = bits - Precision;
        if (exponent < MinNormalExponent)
        {
            // Below the normal range the precision shrinks by one bit per step of exponent, so
            // extra bits are dropped; this yields subnormal rounding without a separate path.
            drop += MinNormalExponent - exponent;
        }
        if (drop > 0)
        {
            var quotient = magnitude >> drop;
            var remainder = magnitude - (quotient << drop);
            var half = BigInteger.One << (drop - 1);
            // Round half to even on the kept bits: a remainder above half rounds up, exactly half
            // rounds up only when the kept quotient is odd.
            if (remainder > half || (remainder == half && !quotient.IsEven))
            {
                quotient += 1;
            }
            magnitude = quotient;
        }
        else
        {
            // With drop not positive the value already fits in 24 bits, so the mantissa and
            // exponent are reused unchanged.
            drop = 0;
        }
        // A value far below the smallest subnormal rounds to zero here; the sign is not kept, so a
        // negative input still returns plain zero.
        if (magnitude.IsZero)
        {
            return Dyadic.Zero;
        }
        var rounded = Dyadic.Create(v.Sign < 0 ? -magnitude : magnitude, v.Exponent + drop);
        // The bit length is recomputed because rounding up can carry into a new top bit, e.g. 24
        // one-bits become 2^24, so the overflow check must see the rounded value.
        int top = rounded.Exponent + (int)BigInteger.Abs(rounded.Mantissa).GetBitLength() - 1;
        return top <= MaxExponent ? rounded : null;
    }
}

/// <summary>
/// Level 2, <c>ppt-emu/1</c>: a description of the units the host uses to place shapes.
/// Each call component is rounded to binary32; a point is 12,700 EMU, and a value converts
/// to EMU by rounding to the nearest whole EMU, ties away from zero (<c>f</c>). The host
/// realizes a call as left/top and width/height and stores the EMU tuple
/// <c>(f(L), f(T), f(L+W)-f(L), f(T+H)-f(T))</c>, where the sums are rounded to binary32 too.
/// </summary>
public sealed class PptEmuProjection : IHostProjection
{
    public const string RuleName = "ppt-emu/1";
    public const long EmuPerPoint = 12700;

    /// <summary>The measured domain of positions, in points.</summary>
    public static readonly Dyadic MinPosition = Dyadic.Create(-1351999, -3);
    public static readonly Dyadic MaxPosition = Dyadic.Create(1352007, -3);
    /// <summary>The largest measured size, in points.</summary>
    public static readonly Dyadic MaxSize = Dyadic.Create(32001, -3);

    public static PptEmuProjection Instance { get; } = new();

    public string Name => RuleName;

    public HostPlacement? Predict(HostCall call)
    {
        ArgumentNullException.ThrowIfNull(call);
        if (Binary32.Round(call.Left) is not { } left
            || Binary32.Round(call.Top) is not { } top
            || Binary32.Round(call.Width) is not { } width
            || Binary32.Round(call.Height) is not { } height)
        {
            return null;
        }
        // Inputs that are finite binary32 but outside the measured domain give null rather than an
        // extrapolated placement.
        if (!Position(left) || !Position(top) || !Size(width) || !Size(height))
        {
            return null;
        }
        // The right and bottom edges are rounded to binary32 again before conversion, so the
        // stored extent is f(L+W)-f(L) and not f(W); the two can differ by an EMU.
        if (Binary32.Round(Sum(left, width)) is not { } right || Binary32.Round(Sum(top, height)) is not { } bottom)
        {
            return null;
        }
        long offX = Emu(left);
        long offY = Emu(top);
        return new HostPlacement(offX, offY, Emu(right) - offX, Emu(bottom) - offY);
    }

    /// <summary>
    /// Null when the measurement confirms this projection for the call; otherwise a
    /// reason — non-binary32 arguments, the call lies outside the measured domain, or
    /// the placement differs. A null verdict is evidence at EMU resolution over the
    /// measured domain; it is never an invariant.
    /// </summary>
    public static string? Guard(HostCall call, HostPlacement realized)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(realized);
        // Exact binary32 inputs are required first, so a mismatch caused by the host rounding its
        // arguments is reported as such and not as a placement mismatch.
        var exotic = call.NotBinary32().ToList();
        if (exotic.Count > 0)
        {
            return $"HostCallNotBinary32: the host call's {string.Join(", ", exotic)} is not a binary32 value";
        }
        if (Instance.Predict(call) is not { } predicted)
        {
            return "OutsideProjectionDomain: the call lies outside the measured domain of ppt-emu/1";
        }
        // Record equality compares all four EMU fields, so any one differing field gives a
        // mismatch.
        return predicted == realized ? null : $"PlacementMismatch: ppt-emu/1 predicts {predicted} and the host stored {realized}";
    }

    /// <summary>Within the measured position domain.</summary>
    private static bool Position(Dyadic value) => value >= MinPosition && value <= MaxPosition;

    /// <summary>Positive, at or below <see cref="MaxSize"/>, and at least half an EMU.</summary>
    private static bool Size(Dyadic value)
    {
        if (value.Sign <= 0 || value > MaxSize)
        {
            return false;
        }
        var halfEmus = value.Mantissa * (EmuPerPoint * 2);
        // Checks width * 12,700 * 2 >= 1, i.e. at least half an EMU, so the width cannot round to
        // zero EMU on its own; a non-negative exponent is already a whole point.
        return value.Exponent >= 0 || halfEmus >= BigInteger.One << -value.Exponent;
    }

    private static Dyadic Sum(Dyadic a, Dyadic b) =>
        Dyadic.TryAdd(a, b, out var sum) ? sum : throw new CanonException("a placement sum lies outside the dyadic domain");

    private static long Emu(Dyadic value)
    {
        var scaled = BigInteger.Abs(value.Mantissa) * EmuPerPoint;
        BigInteger rounded;
        if (value.Exponent >= 0)
        {
            rounded = scaled << value.Exponent;
        }
        else
        {
            var scale = BigInteger.One << -value.Exponent;
            rounded = BigInteger.DivRem(scaled, scale, out var remainder);
            // The comparison uses the magnitude, so a tie rounds away from zero for both signs,
            // e.g. 1/16 pt is 793.75 EMU and becomes 794, and -1/16 pt becomes -794.
            if (remainder * 2 >= scale)
            {
                rounded += 1;
            }
        }
        return (long)(value.Sign < 0 ? -rounded : rounded);
    }
}

/// <summary>
/// A measured capture context: the pixels per point the captures use, the projection that
/// produced them, and the phase of the placement's offset within a pixel, in EMU. Only
/// 4 px per pt under a recognized projection has an exact pixel rule; any other context is
/// unsupported and is stated as such rather than guessed.
/// </summary>
public sealed record CaptureContext(long PxPerPt, string Projection, long PhaseXemu, long PhaseYemu)
{
    /// <summary>The only scale, in px per pt, that has an exact pixel rule.</summary>
    public const long ScaleWithRule = 4;
    /// <summary>EMU per pixel at 4 px per pt: 12,700 / 4.</summary>
    public const long EmuPerPixel = 3175;
    /// <summary>Rules this release recognizes.</summary>
    public static readonly ImmutableArray<string> KnownProjections = ImmutableArray.Create(PptEmuProjection.RuleName);

    /// <summary>
    /// Keys are listed in ordinal order, matching the order the serialized form expects.
    /// </summary>
    public CanonValue ToCanon() => CanonValue.Object(
        ("phaseXemu", CanonValue.Of(PhaseXemu)),
        ("phaseYemu", CanonValue.Of(PhaseYemu)),
        ("projection", CanonValue.Of(Projection)),
        ("pxPerPt", CanonValue.Of(PxPerPt)));

    /// <summary>True exactly when this context has a declared pixel rule: an exact 4 px per pt, a projection this release recognizes, and a phase in range.</summary>
    public bool IsSupported =>
        PxPerPt == ScaleWithRule
        && KnownProjections.Contains(Projection, StringComparer.Ordinal)
        && PhaseXemu is >= 0 and < EmuPerPixel
        && PhaseYemu is >= 0 and < EmuPerPixel;

    /// <summary>Realize a call as a capture context under a projection: the phase of its placement's offset within a pixel. Null when the call lies outside the projection's domain; throws when the scale is not <see cref="ScaleWithRule"/>.</summary>
    public static CaptureContext? Realize(IHostProjection projection, HostCall call, long pxPerPt = ScaleWithRule)
    {
        ArgumentNullException.ThrowIfNull(projection);
        // The scale is checked before prediction so an unsupported scale always throws, even for a
        // call outside the domain.
        if (pxPerPt != ScaleWithRule)
        {
            throw new CanonException($"UnsupportedCaptureContext: only {ScaleWithRule.ToString(CultureInfo.InvariantCulture)} px per pt has an exact pixel rule");
        }
        if (projection.Predict(call) is not { } placement)
        {
            return null;
        }
        return new CaptureContext(pxPerPt, projection.Name, Mod(placement.OffXEmu), Mod(placement.OffYEmu));
    }

    /// <summary>
    /// A plain % keeps the sign of a negative offset; adding EmuPerPixel and taking % again gives a
    /// phase in [0, 3175), e.g. -1 becomes 3174.
    /// </summary>
    private static long Mod(long emu) => ((emu % EmuPerPixel) + EmuPerPixel) % EmuPerPixel;

    internal static CaptureContext From(CanonValue v, string path)
    {
        // Exactly these four keys are accepted; the values are not range-checked here, so a read
        // context may still report IsSupported as false.
        Fields.ExactKeys(v, ["phaseXemu", "phaseYemu", "projection", "pxPerPt"], path);
        return new CaptureContext(Fields.Int(v, "pxPerPt", path), Fields.Str(v, "projection", path),
            Fields.Int(v, "phaseXemu", path), Fields.Int(v, "phaseYemu", path));
    }
}

/// <summary>Left, right, top and bottom margins.</summary>
public sealed record Margins(long L, long R, long T, long B)
{
    public CanonValue ToCanon() => CanonValue.Object(
        ("b", CanonValue.Of(B)),
        ("l", CanonValue.Of(L)),
        ("r", CanonValue.Of(R)),
        ("t", CanonValue.Of(T)));

    /// <summary>
    /// Unlike CaptureContext.From, keys are not checked for an exact set here.
    /// </summary>
    internal static Margins From(CanonValue v, string path) =>
        new(Fields.Int(v, "l", path), Fields.Int(v, "r", path), Fields.Int(v, "t", path), Fields.Int(v, "b", path));
}
