/*
 * Exposes a PowerPoint shape's fill, line, shadow, glow, soft edge and text settings as flat
 * properties and methods behind IShapePropertySource. Each member reads or writes straight through
 * the NetOffice shape, walking sub-objects such as Fill.ForeColor or TextFrame.TextRange.Font on
 * every access. Each get or set is therefore one or more COM calls, and nothing is cached.
 * ShapePropertyWriter turns contract specs into writes on this surface. Strikethrough is the only
 * member that leaves the typed NetOffice API and reaches the underlying COM object by late
 * binding.
 */
using System;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi;
using OfficePlatform.Implementation.NetOffice.Diagnostics;

namespace OfficePlatform.Implementation.NetOffice.Shape;

internal sealed class ComShapePropertySource : IShapePropertySource
{
    /// <summary>
    /// The only state; every member forwards to this shape and nothing is copied out of it.
    /// </summary>
    private readonly global::NetOffice.PowerPointApi.Shape _shape;

    public ComShapePropertySource(global::NetOffice.PowerPointApi.Shape shape)
    {
        // A null shape is rejected here rather than at the first property access.
        _shape = shape ?? throw new ArgumentNullException(nameof(shape));
    }

    /// <summary>
    /// ShapePropertyWriter calls this before writing FillForeColorRGB for a solid fill.
    /// </summary>
    public void FillSolid() => _shape.Fill.Solid();
    public void FillSetVisible(MsoTriState visible) => _shape.Fill.Visible = visible;
    /// <summary>
    /// Colors pass through as int RGB values as the writer produces them with ToOleColor; no
    /// conversion happens here.
    /// </summary>
    public int FillForeColorRGB
    {
        get => _shape.Fill.ForeColor.RGB;
        set => _shape.Fill.ForeColor.RGB = value;
    }
    public int FillBackColorRGB
    {
        get => _shape.Fill.BackColor.RGB;
        set => _shape.Fill.BackColor.RGB = value;
    }
    /// <summary>
    /// Passed through unchanged; the writer derives fill, shadow and glow transparency from opacity
    /// as 1 minus opacity.
    /// </summary>
    public float FillTransparency
    {
        get => _shape.Fill.Transparency;
        set => _shape.Fill.Transparency = value;
    }
    /// <summary>
    /// Creates the two-color gradient only; the caller writes the fore and back colors afterwards.
    /// </summary>
    public void FillTwoColorGradient(MsoGradientStyle style, int variant) =>
        _shape.Fill.TwoColorGradient(style, variant);

    /// <summary>
    /// Every line member goes through _shape.Line; arrowhead style, length and width are separate
    /// properties for each end.
    /// </summary>
    public MsoTriState LineVisible
    {
        get => _shape.Line.Visible;
        set => _shape.Line.Visible = value;
    }
    public float LineWeight
    {
        get => _shape.Line.Weight;
        set => _shape.Line.Weight = value;
    }
    public int LineForeColorRGB
    {
        get => _shape.Line.ForeColor.RGB;
        set => _shape.Line.ForeColor.RGB = value;
    }
    public MsoLineDashStyle LineDashStyle
    {
        get => _shape.Line.DashStyle;
        set => _shape.Line.DashStyle = value;
    }
    public float LineTransparency
    {
        get => _shape.Line.Transparency;
        set => _shape.Line.Transparency = value;
    }
    public MsoArrowheadStyle LineBeginArrowheadStyle
    {
        get => _shape.Line.BeginArrowheadStyle;
        set => _shape.Line.BeginArrowheadStyle = value;
    }
    public MsoArrowheadStyle LineEndArrowheadStyle
    {
        get => _shape.Line.EndArrowheadStyle;
        set => _shape.Line.EndArrowheadStyle = value;
    }
    public MsoArrowheadLength LineBeginArrowheadLength
    {
        get => _shape.Line.BeginArrowheadLength;
        set => _shape.Line.BeginArrowheadLength = value;
    }
    public MsoArrowheadWidth LineBeginArrowheadWidth
    {
        get => _shape.Line.BeginArrowheadWidth;
        set => _shape.Line.BeginArrowheadWidth = value;
    }
    public MsoArrowheadLength LineEndArrowheadLength
    {
        get => _shape.Line.EndArrowheadLength;
        set => _shape.Line.EndArrowheadLength = value;
    }
    public MsoArrowheadWidth LineEndArrowheadWidth
    {
        get => _shape.Line.EndArrowheadWidth;
        set => _shape.Line.EndArrowheadWidth = value;
    }

    /// <summary>
    /// Shadow offsets are separate X and Y values; the writer computes them from a distance and an
    /// angle.
    /// </summary>
    public MsoTriState ShadowVisible
    {
        get => _shape.Shadow.Visible;
        set => _shape.Shadow.Visible = value;
    }
    public MsoShadowType ShadowType
    {
        get => _shape.Shadow.Type;
        set => _shape.Shadow.Type = value;
    }
    public int ShadowForeColorRGB
    {
        get => _shape.Shadow.ForeColor.RGB;
        set => _shape.Shadow.ForeColor.RGB = value;
    }
    public float ShadowOffsetX
    {
        get => _shape.Shadow.OffsetX;
        set => _shape.Shadow.OffsetX = value;
    }
    public float ShadowOffsetY
    {
        get => _shape.Shadow.OffsetY;
        set => _shape.Shadow.OffsetY = value;
    }
    public float ShadowBlur
    {
        get => _shape.Shadow.Blur;
        set => _shape.Shadow.Blur = value;
    }
    public float ShadowTransparency
    {
        get => _shape.Shadow.Transparency;
        set => _shape.Shadow.Transparency = value;
    }

    /// <summary>
    /// Glow and soft edge are sized by radius, and the writer switches each one off by writing a
    /// radius of 0.
    /// </summary>
    public float GlowRadius
    {
        get => _shape.Glow.Radius;
        set => _shape.Glow.Radius = value;
    }
    public float GlowTransparency
    {
        get => _shape.Glow.Transparency;
        set => _shape.Glow.Transparency = value;
    }
    public int GlowColorRGB
    {
        get => _shape.Glow.Color.RGB;
        set => _shape.Glow.Color.RGB = value;
    }

    public float SoftEdgeRadius
    {
        get => _shape.SoftEdge.Radius;
        set => _shape.SoftEdge.Radius = value;
    }

    /// <summary>
    /// A null text from COM is reported as an empty string, so callers never see null here.
    /// </summary>
    public string TextFrameText
    {
        get => _shape.TextFrame.TextRange.Text ?? string.Empty;
        set => _shape.TextFrame.TextRange.Text = value;
    }
    /// <summary>
    /// The font name follows the same null-to-empty rule as the text.
    /// </summary>
    public string TextFontName
    {
        get => _shape.TextFrame.TextRange.Font.Name ?? string.Empty;
        set => _shape.TextFrame.TextRange.Font.Name = value;
    }
    /// <summary>
    /// Font members act on the frame's whole text range, so one write covers all of the shape's
    /// text.
    /// </summary>
    public float TextFontSize
    {
        get => _shape.TextFrame.TextRange.Font.Size;
        set => _shape.TextFrame.TextRange.Font.Size = value;
    }
    public MsoTriState TextFontBold
    {
        get => _shape.TextFrame.TextRange.Font.Bold;
        set => _shape.TextFrame.TextRange.Font.Bold = value;
    }
    public MsoTriState TextFontItalic
    {
        get => _shape.TextFrame.TextRange.Font.Italic;
        set => _shape.TextFrame.TextRange.Font.Italic = value;
    }
    public MsoTriState TextFontUnderline
    {
        get => _shape.TextFrame.TextRange.Font.Underline;
        set => _shape.TextFrame.TextRange.Font.Underline = value;
    }
    public int TextFontColorRGB
    {
        get => _shape.TextFrame.TextRange.Font.Color.RGB;
        set => _shape.TextFrame.TextRange.Font.Color.RGB = value;
    }
    /// <summary>
    /// Alignment goes through the ParagraphFormat of the whole range, so it applies to every
    /// paragraph at once.
    /// </summary>
    public global::NetOffice.PowerPointApi.Enums.PpParagraphAlignment TextParagraphAlignment
    {
        get => _shape.TextFrame.TextRange.ParagraphFormat.Alignment;
        set => _shape.TextFrame.TextRange.ParagraphFormat.Alignment = value;
    }
    /// <summary>
    /// Margins, autosize, orientation, vertical anchor and word wrap are properties of TextFrame
    /// itself, not of its text range.
    /// </summary>
    public float TextMarginLeft
    {
        get => _shape.TextFrame.MarginLeft;
        set => _shape.TextFrame.MarginLeft = value;
    }
    public float TextMarginTop
    {
        get => _shape.TextFrame.MarginTop;
        set => _shape.TextFrame.MarginTop = value;
    }
    public float TextMarginRight
    {
        get => _shape.TextFrame.MarginRight;
        set => _shape.TextFrame.MarginRight = value;
    }
    public float TextMarginBottom
    {
        get => _shape.TextFrame.MarginBottom;
        set => _shape.TextFrame.MarginBottom = value;
    }
    public global::NetOffice.PowerPointApi.Enums.PpAutoSize TextAutoSize
    {
        get => _shape.TextFrame.AutoSize;
        set => _shape.TextFrame.AutoSize = value;
    }
    public MsoTextOrientation TextOrientation
    {
        get => _shape.TextFrame.Orientation;
        set => _shape.TextFrame.Orientation = value;
    }
    public MsoVerticalAnchor TextVerticalAnchor
    {
        get => _shape.TextFrame.VerticalAnchor;
        set => _shape.TextFrame.VerticalAnchor = value;
    }
    public MsoTriState TextWordWrap
    {
        get => _shape.TextFrame.WordWrap;
        set => _shape.TextFrame.WordWrap = value;
    }
    public MsoTriState TextFontStrikethrough
    {
        get => MsoTriState.msoFalse;
        // Any exception along this chain is swallowed, so a failed write leaves the shape
        // unchanged and raises nothing to the caller.
        set
        {
            // Strikethrough is set on TextFrame2 through UnderlyingObject reflection.
            try
            {
                // Walks UnderlyingObject, TextFrame2, TextRange and Font by late-bound property
                // gets, then sets Strikethrough on that font to the given value.
                var tf = _shape.UnderlyingObject;
                var frame = tf.GetType()
                    .InvokeMember("TextFrame2", System.Reflection.BindingFlags.GetProperty, null, tf, null);
                var range = frame.GetType()
                    .InvokeMember("TextRange", System.Reflection.BindingFlags.GetProperty, null, frame, null);
                var font = range.GetType()
                    .InvokeMember("Font", System.Reflection.BindingFlags.GetProperty, null, range, null);
                font.GetType()
                    .InvokeMember("Strikethrough", System.Reflection.BindingFlags.SetProperty, null, font, new object[] { value });
            }
            catch
            {
                // Suppress — font may not support strikethrough in older PowerPoint
            }
        }
    }
}
