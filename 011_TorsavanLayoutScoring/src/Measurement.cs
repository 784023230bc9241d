using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Model;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// What a host MEASURED, admitted at the border for the HostTextFit basis
/// (the \S5.1\F solve running over the host's own measurement). A rung is one FONT the
/// host actually measured -- never a font the kernel invents.
/// </summary>
public sealed record RungMeasurementInput
{
    public required float FontPt { get; init; }

    public required LineFitInput NoWrap { get; init; }

    public required IReadOnlyList<LineFitInput> Lines { get; init; }
}

/// <summary>
/// One ADMITTED wrap fit: the rectangle, at a dyadic font and a dyadic advance.
/// Carries what the solve may read off a fit -- never the host's rendering.
/// </summary>
public sealed record LineFit(Dyadic Width, int LineCount, Dyadic LongestLine, Dyadic BlockHeight, bool BreaksWord);

/// <summary>One admitted rung: what a host measured at one font (\S5.1 item 3).</summary>
public sealed record RungMeasurement(Dyadic FontPt, LineFit NoWrap, ImmutableArray<LineFit> Lines);

/// <summary>
/// The host-measurement admission for the HostTextFit basis (\S5.1\F, item 3 of the
/// refusal list): a missing, non-finite, negative or malformed measurement refuses,
/// never rounds or clones.
/// </summary>
public static class HostMeasurement
{
    /// <summary>
    /// The measurement convention, carried as CLOSED-VOCABULARY provenance
    /// (conformance-frame section 6.1): the solve reads only what a host measured, and
    /// the NAME of the measurer is what separates one rendering from another. WPF's
    /// <c>FormattedText</c> is this repository's one admitted reference rendering --
    /// baseline per \S5.1\F (<c>flowcharts-wpf-formattedtext/1</c>); a host renderer
    /// \S2.3 footnote 10 also admits by name (CoreGraphics, HarfBuzz+Skia) would carry
    /// its OWN provenance and \S5 extends only through a new W-Packet (\S16.2).
    /// </summary>
    public const string Convention = "flowcharts-wpf-formattedtext/1";

    // \S5.1 item 2's weight scale: 1 the lightest, 1000 the heaviest.
    private const int LightestWeight = 1;
    private const int HeaviestWeight = 1000;

    /// <summary>
    /// The \P256 tolerance: a rung FontPt and a projected font are EQUAL iff their
    /// difference is no more than one part in \P256 of the font.
    /// </summary>
    public const int FontTolerance = 256;

    /// <summary>
    /// Admits the host's measurements, refusing a missing, non-finite, negative or
    /// malformed one -- never substituting, rounding, or cloning one.
    /// </summary>
    internal static bool TryAdmit(
        IReadOnlyList<RungMeasurementInput>? rungs, string who, Refusal refusal,
        out ImmutableArray<RungMeasurement> admitted)
    {
        admitted = ImmutableArray<RungMeasurement>.Empty;
        // Both a null list and an empty one refuse as missing, so an admitted result always holds
        // at least one rung.
        if (rungs is null || rungs.Count == 0)
            return refusal.Set(ScoreRejection.MeasurementMissing, who + " has no host measurement (Rungs) under the HostTextFit basis");
        var builder = ImmutableArray.CreateBuilder<RungMeasurement>(rungs.Count);
        foreach (var rung in rungs)
        {
            // The first bad rung refuses the whole input; nothing admitted so far is returned, and
            // admitted stays empty.
            if (rung is null)
                return refusal.Set(ScoreRejection.MalformedMeasurementInput, who + " has a null rung measurement");
            // Zero refuses along with negatives, since a font must be a positive size for the
            // tolerance in At to hold.
            if (!float.IsFinite(rung.FontPt) || rung.FontPt <= 0)
                return refusal.Set(ScoreRejection.MalformedMeasurementInput, $"{who} has a rung measurement at font {rung.FontPt}, not a finite positive size");
            var at = $"{who} at {rung.FontPt} pt";
            if (rung.NoWrap is null)
                return refusal.Set(ScoreRejection.MeasurementMissing, at + " has no one-line extent (NoWrap)");
            if (!TryAdmit(rung.NoWrap, at + " NoWrap", refusal, out var noWrap))
                return false;
            // A one-line extent that the host reports as wrapping onto several lines refuses
            // instead of being taken as a wrap.
            if (noWrap.LineCount != 1)
                return refusal.Set(ScoreRejection.MalformedMeasurementInput, $"{at} NoWrap has {noWrap.LineCount} lines, not one");
            if (rung.Lines is null)
                return refusal.Set(ScoreRejection.MeasurementMissing, at + " has no wraps (Lines)");
            var fits = ImmutableArray.CreateBuilder<LineFit>(rung.Lines.Count);
            foreach (var wrap in rung.Lines)
            {
                if (wrap is null)
                    return refusal.Set(ScoreRejection.MalformedMeasurementInput, at + " has a null wrap");
                // The wrap's message context is the rung label alone, unlike NoWrap, which appends
                // " NoWrap".
                if (!TryAdmit(wrap, at, refusal, out var fit))
                    return false;
                fits.Add(fit);
            }
            // The font is kept as an exact dyadic of its binary32 value, not rounded.
            builder.Add(new RungMeasurement(Dyadic.FromBinary32(rung.FontPt), noWrap, fits.MoveToImmutable()));
        }
        admitted = builder.MoveToImmutable();
        return true;
    }

    private static bool TryAdmit(LineFitInput line, string at, Refusal refusal, out LineFit fit)
    {
        fit = null!;
        // Each of the three extents is checked for finiteness before sign, so a NaN reports
        // NonFiniteNumber rather than NegativeSize; zero passes both checks.
        foreach (var value in new (string What, float Size)[]
        {
            ("width", line.Width), ("longest line", line.LongestLine), ("block height", line.BlockHeight),
        })
        {
            if (!float.IsFinite(value.Size))
                return refusal.Set(ScoreRejection.NonFiniteNumber, at + " wrap " + value.What + " is not a finite binary32 value");
            if (value.Size < 0)
                return refusal.Set(ScoreRejection.NegativeSize, at + " wrap " + value.What + " is negative");
        }
        // LineCount has no upper bound here; only zero and negative counts refuse.
        if (line.LineCount < 1)
            return refusal.Set(ScoreRejection.MalformedMeasurementInput, $"{at} has a wrap of {line.LineCount} lines");
        fit = new LineFit(
            Dyadic.FromBinary32(line.Width), line.LineCount,
            Dyadic.FromBinary32(line.LongestLine), Dyadic.FromBinary32(line.BlockHeight), line.BreaksWord);
        return true;
    }

    /// <summary>Whether an integer is one the weight scale admits: 1..1000 (\S5.1 item 2).</summary>
    internal static bool IsWeight(int weight) =>
        weight >= LightestWeight && weight <= HeaviestWeight;

    /// <summary>
    /// Every font the reference solve may ask a host to measure (\S5.1\F): the element's
    /// own size, then, for each scale on the ladder, that size shrunk by the scale -- or
    /// the size itself when it already lies under the floor.
    /// </summary>
    internal static IEnumerable<float> Fonts(float size, ImmutableArray<UniformScale> ladder, Dyadic floor)
    {
        var font = size;
        // The element's own size always comes first, so Missing names an unmeasured own size
        // before any ladder rung.
        yield return font;
        foreach (var scale in ladder)
        {
            // Each ladder font is shrunk from the element's own size, never from the previous
            // rung, and a size already under the floor is repeated unshrunk, so the same font may
            // be yielded more than once.
            font = Dyadic.FromBinary32(size) < floor ? size : scale.Shrink(size);
            yield return font;
        }
    }

    /// <summary>
    /// The admitted rung that measured at this font, by the \P256 tolerance; null when the
    /// host never measured it -- and a font is never interpolated between two rungs.
    /// </summary>
    public static RungMeasurement? At(ImmutableArray<RungMeasurement> rungs, float font)
    {
        RungMeasurement? best = null;
        var bestError = double.MaxValue;
        foreach (var rung in rungs)
        {
            // The dyadic font is rebuilt as a double, Mantissa × 2^Exponent, so the comparison
            // with the requested binary32 font is made in double precision.
            var measured = Math.ScaleB((double)rung.FontPt.Mantissa, rung.FontPt.Exponent);
            var error = Math.Abs(measured - font);
            if (error < bestError)
            {
                best = rung;
                bestError = error;
            }
        }
        // A rung is accepted only when its distance is at most font/256; for a 12 pt request that
        // is 0.046875 pt, so a rung at 12.04 matches and one at 12.05 does not. The nearest rung
        // alone is tested, so a farther rung inside the tolerance is never chosen over it.
        return best is not null && bestError * FontTolerance <= font ? best : null;
    }

    /// <summary>
    /// The first measurement an element needs and its host did not make, named for the
    /// refusal; null when the host measured every font the solve may ask for.
    /// </summary>
    internal static string? Missing(AdmittedContext context)
    {
        var (node, edge) = context.MeasuredScales();
        foreach (var record in context.Records)
        {
            // An element without text needs no measurement and is skipped.
            if (record.Text is null)
                continue;
            // The record's dyadic size is narrowed to binary32 so the fonts asked for match those
            // Fonts would produce from a float size.
            var size = (float)Math.ScaleB((double)record.FontSizePt.Mantissa, record.FontSizePt.Exponent);
            var ladder = record.Kind == CarrierKind.Node ? node : edge;
            foreach (var font in Fonts(size, ladder, context.FloorPt))
            {
                if (At(record.Rungs, font) is not null)
                    continue;
                // The invariant culture and the round-trip format keep the named font exact and
                // independent of the machine's locale.
                return $"{record.Kind} '{record.Id}' has no host measurement at "
                    + font.ToString("R", CultureInfo.InvariantCulture) + " pt"
                    + (font == size ? " (its own size)" : " (a rung of the ladder)");
            }
        }
        return null;
    }
}
