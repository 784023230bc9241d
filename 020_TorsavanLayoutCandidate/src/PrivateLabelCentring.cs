using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

// Private label-marker centring on a realised private spine. One exact
// dyadic range between the start trim and the end trim; the label centre is
// the midpoint of that range.
public static class PrivateLabelCentring {
    /// <summary>Start trim: the source endpoint is exact zero; a private
    /// boundary departure is the shared bend trim (19/4).</summary>
    public enum Start { SourceEndpoint, Boundary }
    /// <summary>End trim: a target end uses the target terminal offset (14);
    /// every other end (bended) uses the shared bend trim (19/4).</summary>
    public enum End { Target, Bend }

    /// <summary>The shared leg/bend clearance (19/4).</summary>
    private static readonly Dyadic s_bendTrim = Dyadic.Create(19, -2);
    /// <summary>Target terminal offset.</summary>
    private static readonly Dyadic s_terminal = Dyadic.FromInteger(14);
    /// <summary>Minimum position (27/2) of the label's lower edge along the
    /// private spine when the range starts at a boundary.</summary>
    private static readonly Dyadic s_junction = Dyadic.Create(27, -1);

    public static Dyadic StartTrim(Start start) =>
        start == Start.Boundary ? s_bendTrim : Dyadic.Zero;

    public static Dyadic EndTrim(End end) => end == End.Target ? s_terminal : s_bendTrim;

    /// <summary>Total straight-run room the leaf must contain:
    /// trim_a + extent + trim_z, and at least the corner lower bound
    /// (extent + 27 - trim_a + trim_z on a boundary start,
    /// extent + trim_z + 2×departure on a source-endpoint start).</summary>
    public static Dyadic Room(Dyadic extent, Start start, End end, Dyadic departure)
    {
        var trimA = StartTrim(start);
        var trimZ = EndTrim(end);
        var plain = Add(Add(extent, trimA), trimZ);
        var cornerBound = start == Start.Boundary
            ? Add(Sub(Add(extent, Dyadic.FromInteger(27)), trimA), trimZ)
            : Add(Add(extent, trimZ), Add(departure, departure));
        // Room is the larger of the plain sum and the corner bound, never less than either.
        return plain >= cornerBound ? plain : cornerBound;
    }

    /// <summary>`length` has the same units as the wanted extent.</summary>
    public static Centring Centre(Dyadic length, Dyadic extent,
        Start start, End end, Dyadic departure)
    {
        var trimA = StartTrim(start);
        var trimZ = EndTrim(end);
        var low = trimA;
        var high = Sub(length, trimZ);
        // Refuses before centring, so Low and High are reported even when High falls below Low on
        // a too-short line.
        if (length < Add(Add(extent, trimA), trimZ))
            return new Centring(null, low, high, PrivateLabelCentring.CarrierTooShort);
        // The centre is the midpoint of the trimmed range, e.g. length 40, boundary start and
        // target end give low 19/4, high 26, centre 121/8.
        var centre = Half(Add(low, high));
        // This is the label's lower edge, the centre minus half the extent; with extent 10 and
        // centre 121/8 it is 81/8, below 27/2, so a junction refusal follows.
        var halfExtent = Sub(centre, Half(extent));
        if (start == Start.Boundary && halfExtent < s_junction)
            return new Centring(null, low, high, LabelNearJunction);
        // A source-endpoint start has zero trim, so the caller's departure is the only clearance
        // from the source.
        if (start == Start.SourceEndpoint && halfExtent < departure)
            return new Centring(null, low, high, LabelNearSource);
        return new Centring(centre, low, high, null);
    }

    /// <summary>
    /// Exactly one of Centre and Refusal is non-null; Low and High are always set.
    /// </summary>
    public sealed class Centring
    {
        public Dyadic? Centre { get; }
        public Dyadic Low { get; }
        public Dyadic High { get; }
        public string? Refusal { get; }
        internal Centring(Dyadic? centre, Dyadic low, Dyadic high, string? refusal)
        {
            Centre = centre; Low = low; High = high; Refusal = refusal;
        }
    }

    /// <summary>
    /// These refusal strings are returned as values, so renaming them changes what callers see.
    /// </summary>
    public const string CarrierTooShort = "MultiwayCarrierTooShort";
    public const string LabelNearJunction = "MultiwayLabelNearJunction";
    public const string LabelNearSource = "MultiwayLabelNearSource";

    /// <summary>Is an origin value finitely representable as binary32 and
    /// does it round-trip exactly back to the same dyadic value?</summary>
    public static bool OriginRepresentable(Dyadic origin)
    {
        // The double step is exact only while the mantissa fits 53 bits; the round-trip check
        // below rejects any value that rounding or overflow changed.
        var value = (float)((double)origin.Mantissa * Math.Pow(2, origin.Exponent));
        return float.IsFinite(value)
            && Dyadic.FromBinary32(value) == origin;
    }

    /// <summary>
    /// Dyadic arithmetic is exact; any result outside the domain throws instead of rounding.
    /// </summary>
    private static Dyadic Add(Dyadic a, Dyadic b) =>
        Dyadic.TryAdd(a, b, out var r) ? r
        : throw new ArithmeticException("a label centring sum left the Dyadic domain");

    private static Dyadic Sub(Dyadic a, Dyadic b) =>
        Dyadic.TrySubtract(a, b, out var r) ? r
        : throw new ArithmeticException("a label centring difference left the Dyadic domain");

    private static Dyadic Half(Dyadic a) =>
        a.TryScaleByPowerOfTwo(-1, out var r) ? r
        : throw new ArithmeticException("a label centring half left the Dyadic domain");
}
