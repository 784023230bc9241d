using System;
using System.Collections.Generic;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>The fold unit's exact arithmetic, its lengths and its refusals.</summary>
public sealed partial class FoldUnit
{
    internal static readonly Dyadic Zero = Dyadic.Zero;
    internal static readonly Dyadic HalfStroke = Convention.HalfStroke;          // 3/4
    internal static readonly Dyadic ArrowHalf = Convention.ArrowHalfBase;        // 3
    internal static readonly Dyadic NodeGap = Dyadic.FromInteger(16);
    internal static readonly Dyadic Inset = Dyadic.FromInteger(8);
    /// <summary>The shortest interior segment a turn may have.</summary>
    internal static readonly Dyadic Interior = Convention.InteriorSegment;       // 2
    /// <summary>The length a turn keeps straight before it lands on its entry.</summary>
    internal static readonly Dyadic Terminal = Convention.ProtectedArrival;      // 14
    internal static readonly Comparer<int> IntOrder = Comparer<int>.Create((p, q) => p.CompareTo(q));
    /// <summary>The join forms in the order a composition's base-3 code reads them.</summary>
    private static readonly string[] FormOrder = [Serpentine, Staircase, Newspaper];

    /// <summary>A sum outside the dyadic domain refuses the composition as DomainExceeded.</summary>
    internal static Dyadic Add(Dyadic a, Dyadic b)
    {
        if (!Dyadic.TryAdd(a, b, out var s)) throw new Refused("DomainExceeded", a + " + " + b);
        return s;
    }

    internal static Dyadic Sub(Dyadic a, Dyadic b) => Add(a, -b);

    internal static Dyadic Half(Dyadic a)
    {
        if (!a.TryScaleByPowerOfTwo(-1, out var h)) throw new Refused("DomainExceeded", "half of " + a);
        return h;
    }

    internal static Dyadic Max(params Dyadic[] values)
    {
        var m = values[0];
        foreach (var v in values) if (v > m) m = v;
        return m;
    }

    internal static Dyadic Min(params Dyadic[] values)
    {
        var m = values[0];
        foreach (var v in values) if (v < m) m = v;
        return m;
    }

    /// <summary>True only when v converts to a finite float that converts back to exactly v.</summary>
    private static bool IsBinary32(Dyadic v)
    {
        float value = (float)((double)v.Mantissa * Math.Pow(2, v.Exponent));
        return float.IsFinite(value) && Dyadic.FromBinary32(value) == v;
    }

    /// <summary>A composition refused by name, with its detail as the message.</summary>
    private sealed class Refused : Exception
    {
        public Refused(string outcome, string detail) : base(detail) { Outcome = outcome; }
        public string Outcome { get; }
    }

    /// <summary>Band <see cref="Band"/> has no retained proposal at its index in the band tuple;
    /// the reason is set when retained proposals were skipped under the near-side check.</summary>
    private sealed class Beyond : Exception
    {
        public Beyond(int band, string? reason) : base(reason ?? "band " + Inv.S(band) + " has no further retained band proposal")
        {
            Band = band;
            Reason = reason;
        }
        public int Band { get; }
        public string? Reason { get; }
    }
}
