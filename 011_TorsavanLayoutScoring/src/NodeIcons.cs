using System;
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>L2.12's deterministic icon sizing and placement.</summary>
public static class NodeIcons
{
    /// <summary>The version directive bound by rendering.</summary>
    public const string Version = "node-icons/1";
    /// <summary>The binding text of the version directive.</summary>
    public const string Binding = "node-icons/1 (a node's icon member {mode iconText|iconOnly, position above|right|below|left for iconText only, size {fontRatio, scale} or {fixedPt}, gapPt, fontPt for iconOnly only}; an iconOnly node has no text member and an empty measurement record or none; the icon's size is fixedPt, or max(1, round half to even(font x fontRatio) x scale) in binary32 at the drawn font, capped against the box above 16 pt as the product caps it; an iconText node's content is its label, the gap and the icon along the icon's axis and the larger of the two across it, an iconOnly node's the icon alone, in the size classes of its kind; the icon side's text margin is min(size + gap, 0.9 of that axis) and the other three are 0)";
    /// <summary>The size above which the icon is capped against its box.</summary>
    public const float DefaultSizePt = 16f;
    /// <summary>The smallest label width the cap preserves.</summary>
    public const float MinLabelWidth = 33f;
    /// <summary>The smallest label height the cap preserves.</summary>
    public const float MinLabelHeight = 13.2f;
    /// <summary>The icon side's text-margin sizing factor.</summary>
    public const float MarginShare = 0.9f;

    /// <summary>The requested icon size before the containment cap.</summary>
    public static float Requested(NodeIcon icon, float fontPt)
    {
        ArgumentNullException.ThrowIfNull(icon);
        if (icon.FixedPt.HasValue)
        {
            // A fixed size bypasses the font ratio, the scale and the floor of 1 entirely.
            return icon.FixedPt.GetValueOrDefault();
        }

        // The font product is rounded half to even before scaling, so a 13 pt font at ratio 1.5
        // gives 19.5, which rounds to 20, and at scale 0.5 that yields 10. A missing scale counts
        // as 1.
        float basis = MathF.Round(fontPt * icon.FontRatio!.Value, MidpointRounding.ToEven) * icon.Scale.GetValueOrDefault(1f);
        // The floor of 1 keeps a tiny font or a zero scale from producing a zero or negative icon.
        return MathF.Max(1f, basis);
    }

    // The icon's drawn size and gap in a component frame at `rung`: the binary32 truthful
    // size and the dyadic size and gap, the latter two already enlarged across `rung` when one is in force.
    /// <summary>The icon's truthful size and its frame size and gap.</summary>
    public static (float truthful, Dyadic size, Dyadic gap) InFrame(
        NodeIcon icon, Dyadic frameFontPt, UniformScale? rung)
    {
        ArgumentNullException.ThrowIfNull(icon);
        // The dyadic frame font is turned into its double value before narrowing, so the font
        // ratio applies to the same binary32 the drawn text uses.
        float fontPt = (float)Math.ScaleB((double)frameFontPt.Mantissa, frameFontPt.Exponent);
        // Under a rung the size is computed at the shrunk font, so the truthful size matches what
        // is drawn, and only the dyadic copies are enlarged back to the frame.
        float truthful = Requested(icon, rung == null ? fontPt : rung.Shrink(fontPt));
        Dyadic size = Dyadic.FromBinary32(truthful);
        Dyadic gap = Dyadic.FromBinary32(icon.GapPt);
        return rung == null ? (truthful, size, gap) : (truthful, rung.Enlarge(size), rung.Enlarge(gap));
    }

    // The text-content fraction pair (width, height) of a kind's box; unlisted kinds contain their text
    // to the whole box.
    /// <summary>Text content area as a fraction of the drawn box.</summary>
    public static (float width, float height) TextAreaFraction(string kind) => kind switch
    {
        "2" => (0.5f, 0.5f),
        "3" => (0.906f, 0.707f),
        "4" => (1f, 0.802f),
        "5" => (0.6f, 1f),
        "17" => (1f, 0.5f),
        "12" or "15" or "6" => (1f, 0.8f),
        "10" => (0.952f, 0.902f),
        "11" => (0.75f, 1f),
        "13" or "23" => (0.6f, 1f),
        "22" or "14" => (0.707f, 0.707f),
        "16" => (0.875f, 0.875f),
        "18" => (1f, 0.6f),
        "20" or "19" => (0.667f, 1f),
        "21" => (0.854f, 0.707f),
        _ => (1f, 1f),
    };

    /// <summary>The icon size admitted by content containment for the score path's kind.</summary>
    public static float Capped(NodeIcon icon, string kind, float requested, float width, float height)
    {
        ArgumentNullException.ThrowIfNull(icon);
        // Requests at or below 16 pt are never capped, even when the box is smaller than the icon.
        if (requested <= DefaultSizePt)
        {
            return requested;
        }

        if (icon.Mode == NodeIconMode.IconOnly)
        {
            // An icon-only node has no label to protect, so the icon only has to fit the shorter
            // side of the box.
            return MathF.Min(requested, MathF.Min(width, height));
        }

        (float fw, float fh) = TextAreaFraction(kind);
        bool beside = icon.Beside;
        float contentWidth = width * fw;
        float contentHeight = height * fh;
        // The space on the icon's axis is the smaller of 0.9 of that axis and the kind's text
        // area, less the gap. For example, a beside icon in a 100 wide box of kind "2" gets
        // min(90, 50) minus gap 4, which is 46.
        float margin = (beside ? MathF.Min(MarginShare * width, contentWidth) : MathF.Min(MarginShare * height, contentHeight))
            - icon.GapPt;
        // This is what remains for the icon after a minimum label, bounded by the cross extent. It
        // can be negative, and then the 16 pt or capacity floor wins.
        float labelMinimum = beside
            ? MathF.Min(margin - MinLabelWidth, height)
            : MathF.Min(margin - MinLabelHeight, width);
        float capacity = beside ? height : width;
        // The result is never below 16 pt, or the capacity when that is smaller, even if this
        // squeezes the label minimum. It is also never above the request, and never below 1.
        return MathF.Max(1f, MathF.Min(requested, MathF.Max(MathF.Min(DefaultSizePt, capacity), labelMinimum)));
    }

    /// <summary>The resulting one-sided text margin set.</summary>
    public static (float left, float right, float above, float below) Margins(NodeIcon icon, float size, float width, float height)
    {
        ArgumentNullException.ThrowIfNull(icon);
        if (icon.Mode == NodeIconMode.IconOnly)
        {
            return (0f, 0f, 0f, 0f);
        }

        // The margin is capped at 0.9 of the icon's axis, so at least a tenth of that axis is
        // always left for text.
        float inset = MathF.Min(size + icon.GapPt, MarginShare * (icon.Beside ? width : height));

        return icon.Position switch
        {
            NodeIconPosition.Left => (inset, 0f, 0f, 0f),
            NodeIconPosition.Right => (0f, inset, 0f, 0f),
            NodeIconPosition.Above => (0f, 0f, inset, 0f),
            _ => (0f, 0f, 0f, inset),
        };
    }

    /// <summary>The icon's position within an occupied box.</summary>
    public static (float iconX, float iconY) Place(
        NodeIcon icon, float size, float boxX, float boxY, float width, float height, float labelWidth, float labelHeight)
    {
        ArgumentNullException.ThrowIfNull(icon);
        float centerX = boxX + (width - size) / 2f;
        float centerY = boxY + (height - size) / 2f;
        if (icon.Mode == NodeIconMode.IconOnly)
        {
            return (centerX, centerY);
        }

        float content = size + icon.GapPt + (icon.Beside ? labelWidth : labelHeight);
        // The icon and label block is centred on the icon's axis. When the content overflows the
        // box, the excess is clamped to 0, so the icon sits flush to its side instead of moving
        // outside.
        float excessHalf = MathF.Max(0f, ((icon.Beside ? width : height) - content) / 2f);
        return icon.Position switch
        {
            NodeIconPosition.Left => (boxX + excessHalf, centerY),
            NodeIconPosition.Right => (boxX + width - excessHalf - size, centerY),
            NodeIconPosition.Above => (centerX, boxY + excessHalf),
            _ => (centerX, boxY + height - excessHalf - size),
        };
    }

    /// <summary>Expected icon geometry from box and measured text extents.</summary>
    public static IconLayout Expected(
        NodeIcon icon, string kind, float drawnFont, float x, float y, float width, float height,
        float labelWidth, float labelHeight)
    {
        ArgumentNullException.ThrowIfNull(icon);
        float size = Capped(icon, kind, Requested(icon, drawnFont), width, height);
        (float iconX, float iconY) = Place(icon, size, x, y, width, height, labelWidth, labelHeight);
        (float left, float right, float above, float below) = Margins(icon, size, width, height);
        return new IconLayout(size, iconX, iconY, left, right, above, below);
    }

    // The icon label's extent in its frame at `rung`: under host text fit from the host's measurement at
    // the drawn size, rescaled to the frame, otherwise from the scripted text wrap. `iconOnly` has no
    // label and measures zero.
    /// <summary>The measured text extents for the icon's label.</summary>
    public static (float width, float height) LabelExtent(
        AdmittedContext context, string id, NodeIcon icon, long? lineCount)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(icon);
        if (icon.Mode == NodeIconMode.IconOnly)
        {
            return (0f, 0f);
        }

        // This throws when no node record has this id, so the caller must supply a record for
        // every iconText node.
        MeasurementRecord record = context.Records.First(r => r.Kind == CarrierKind.Node && string.Equals(r.Id, id, StringComparison.Ordinal));
        // A host fit without a measurement at the drawn size falls back to the scripted estimate
        // below, rather than failing.
        if (context.Comparison.Basis.GetValueOrDefault() == MeasurementBasis.HostTextFit
            && HostLabelExtent(context, record, lineCount) is { } hosted)
        {
            return hosted;
        }

        List<List<int>> paragraphs = ScriptedText.Paragraphs(record.Text ?? "");
        (int widest, int breakCount) = ScriptedText.Wrap(paragraphs, (int)Math.Max(lineCount ?? 1L, paragraphs.Count));
        double font = Math.ScaleB((double)record.FontSizePt.Mantissa, record.FontSizePt.Exponent);
        const double LineHeight = 5d / 4d;
        // Bold glyphs are estimated at 5/8 of the font size and regular glyphs at 9/16, with lines
        // at 5/4 of the font. For example, 16 pt regular text gives 9 pt per character and 20 pt
        // per line.
        double bold = record.Bold == true ? 5d / 8d : 9d / 16d;
        return ((float)(font * bold * widest), (float)(font * LineHeight * breakCount));
    }

    private static (float width, float height)? HostLabelExtent(
        AdmittedContext context, MeasurementRecord record, long? lineCount)
    {
        static double D(Dyadic v) => Math.ScaleB((double)v.Mantissa, v.Exponent);
        UniformScale? rung = context.Rung;
        double Frame(Dyadic v) => D(rung == null ? v : rung.Enlarge(v));
        float drawn = (float)Math.ScaleB((double)record.FontSizePt.Mantissa, record.FontSizePt.Exponent);
        if (rung != null)
        {
            drawn = rung.Shrink(drawn);
        }

        RungMeasurement? measured = HostMeasurement.At(record.Rungs, drawn);
        if (measured == null)
        {
            return null;
        }

        // A missing or non-positive line count still permits one line.
        long cap = Math.Max(lineCount ?? 1L, 1L);
        LineFit chosen = measured.NoWrap;
        foreach (LineFit line in measured.Lines)
        {
            // The no-wrap fit is the default. A wrapped fit replaces it only when it breaks no
            // word, stays within the line cap, and is strictly narrower, so ties keep the earlier
            // choice.
            if (!line.BreaksWord && line.LineCount <= cap && line.Width < chosen.Width)
            {
                chosen = line;
            }
        }

        // The measurement scales to the drawn size by the ratio of the two font sizes.
        double ratio = D(Dyadic.FromBinary32(drawn)) / D(measured.FontPt);
        return ((float)(Frame(chosen.LongestLine) * ratio), (float)(Frame(chosen.BlockHeight) * ratio));
    }

    /// <summary>The unscaled font size whose shrink on the rung lands on the drawn size, or null.</summary>
    public static float? Unscaled(float drawn, UniformScale? rung)
    {
        // With no rung, or at zero, the drawn size is already unscaled.
        if (rung == null || drawn == 0f)
        {
            return drawn;
        }

        // Enlarge the drawn size's own binary32, round to nearest, and keep the product when shrinking
        // lands on the drawn size, otherwise probe up to four neighbouring binary32 values on either side.
        // `null` means no size on the rung shrinks to the drawn size.
        Dyadic enlarged = rung.Enlarge(Dyadic.FromBinary32(drawn));
        float centre = (float)Math.ScaleB((double)enlarged.Mantissa, enlarged.Exponent);
        if (rung.Shrink(centre) == drawn)
        {
            return centre;
        }

        float up = centre, down = centre;
        // Each round checks above before below, so an upward neighbour wins a tie at equal
        // distance.
        for (int depth = 0; depth < 4; ++depth)
        {
            up = MathF.BitIncrement(up);
            down = MathF.BitDecrement(down);
            if (rung.Shrink(up) == drawn)
            {
                return up;
            }

            if (rung.Shrink(down) == drawn)
            {
                return down;
            }
        }

        return null;
    }

    internal static Dyadic Add(Dyadic a, Dyadic b, Dyadic c)
        => Dyadic.TryAdd(a, b, out Dyadic ab) && Dyadic.TryAdd(ab, c, out Dyadic abc)
            ? abc : throw new OverflowException("an icon content extent is out of range");

    internal static Dyadic Max(Dyadic a, Dyadic b) => a < b ? b : a;

    /// <summary>The resulting icon-plus-label content extent pair.</summary>
    public static (Dyadic width, Dyadic height) Content(NodeIcon icon, Dyadic size, Dyadic labelWidth, Dyadic labelHeight)
    {
        ArgumentNullException.ThrowIfNull(icon);
        if (icon.Mode == NodeIconMode.IconOnly)
        {
            return (size, size);
        }

        Dyadic gap = Dyadic.FromBinary32(icon.GapPt);
        // Beside icons add along the width and take the larger height; stacked icons do the
        // reverse. The gap is counted once, between the label and the icon.
        return icon.Beside ? (Add(labelWidth, gap, size), Max(labelHeight, size)) : (Max(labelWidth, size), Add(labelHeight, gap, size));
    }
}
