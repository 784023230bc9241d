/*
 * Translates the platform's contract specs for fill, line, text and effects into writes on an
 * IShapePropertySource, which by default wraps a live PowerPoint shape. Each public Apply method
 * records a breadcrumb and then sets source properties in a fixed order. The static Map helpers at
 * the bottom convert contract enums to Office enums. A disabled feature is turned off with a
 * single write, and its other settings are left as they were. Opacity in the specs becomes Office
 * transparency as 1 minus opacity, and shadow placement is derived from a distance and an angle.
 */
using System;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi;
using NetOffice.PowerPointApi.Enums;
using OfficePlatform.Contracts.Enums;
using OfficePlatform.Contracts.ValueObjects;
using OfficePlatform.Implementation.NetOffice.Diagnostics;

namespace OfficePlatform.Implementation.NetOffice.Shape;

internal sealed class ShapePropertyWriter : IShapePropertyWriter
{
    private readonly IShapePropertySource _source;

    /// <summary>
    /// Public entry point for a real shape. All writes go through the IShapePropertySource that the
    /// internal constructor receives.
    /// </summary>
    public ShapePropertyWriter(global::NetOffice.PowerPointApi.Shape shape) : this(new ComShapePropertySource(shape)) { }

    internal ShapePropertyWriter(IShapePropertySource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public void ApplyFill(FillSpec spec)
    {
        // Records a breadcrumb tagged com.shape-property before any write; each Apply method does
        // the same with its own message.
        ErrorCapture.Breadcrumb("Applying fill", "com.shape-property");

        // Each case checks its required part of the spec before touching the shape, so a missing
        // Color or GradientSpec throws and leaves the fill unchanged.
        switch (spec.Type)
        {
            case FillType.None:
                _source.FillSetVisible(MsoTriState.msoFalse);
                break;

            case FillType.Solid:
                if (spec.Color == null) throw new ArgumentException("Solid fill requires a non-null Color.", nameof(spec));
                // The fill is made solid first and then given its color.
                _source.FillSolid();
                _source.FillForeColorRGB = spec.Color.Value.ToOleColor();
                break;

            case FillType.Gradient:
                if (spec.GradientSpec == null) throw new ArgumentException("Gradient fill requires a non-null GradientSpec.", nameof(spec));
                var gradient = spec.GradientSpec;
                // Variant 1 is always passed. The gradient is created first, then StartColor
                // becomes the fore color and EndColor the back color.
                _source.FillTwoColorGradient(MapGradientDirection(gradient.Direction), 1);
                _source.FillForeColorRGB = gradient.StartColor.ToOleColor();
                _source.FillBackColorRGB = gradient.EndColor.ToOleColor();
                break;
        }

        // Written after the fill type in every case, including None, and only when the spec
        // carries a value.
        if (spec.Transparency.HasValue)
            _source.FillTransparency = spec.Transparency.Value;
    }

    public void ApplyLine(LineSpec spec)
    {
        ErrorCapture.Breadcrumb("Applying line", "com.shape-property");

        // An invisible line is only hidden; weight, color, dash and arrowheads keep whatever the
        // shape already had.
        if (!spec.Visible)
        {
            _source.LineVisible = MsoTriState.msoFalse;
            return;
        }

        _source.LineVisible = MsoTriState.msoTrue;
        _source.LineWeight = spec.Weight;
        _source.LineForeColorRGB = spec.Color.ToOleColor();
        _source.LineDashStyle = MapDashStyle(spec.DashStyle);

        // Arrowheads are written only for a style other than None, always with medium length and
        // width. A None style writes nothing for that end, so an existing arrowhead stays.
        if (spec.StartArrow.Style != ArrowStyle.None)
        {
            _source.LineBeginArrowheadStyle = MapArrowStyle(spec.StartArrow.Style);
            _source.LineBeginArrowheadLength = MsoArrowheadLength.msoArrowheadLengthMedium;
            _source.LineBeginArrowheadWidth = MsoArrowheadWidth.msoArrowheadWidthMedium;
        }

        if (spec.EndArrow.Style != ArrowStyle.None)
        {
            _source.LineEndArrowheadStyle = MapArrowStyle(spec.EndArrow.Style);
            _source.LineEndArrowheadLength = MsoArrowheadLength.msoArrowheadLengthMedium;
            _source.LineEndArrowheadWidth = MsoArrowheadWidth.msoArrowheadWidthMedium;
        }
    }

    public void ApplyText(TextSpec spec)
    {
        ErrorCapture.Breadcrumb("Applying text", "com.shape-property");

        // A null Content keeps the existing text, but all font and frame settings below are still
        // applied.
        if (spec.Content != null)
            _source.TextFrameText = spec.Content;

        _source.TextFontName = spec.Font.Family;
        _source.TextFontSize = spec.Font.Size;
        _source.TextFontBold = spec.Font.Bold ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        _source.TextFontItalic = spec.Font.Italic ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        _source.TextFontUnderline = spec.Font.Underline ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        _source.TextFontColorRGB = spec.Font.Color.ToOleColor();

        _source.TextParagraphAlignment = MapTextAlignment(spec.Alignment);
        _source.TextMarginLeft = spec.Margins.Left;
        _source.TextMarginTop = spec.Margins.Top;
        _source.TextMarginRight = spec.Margins.Right;
        _source.TextMarginBottom = spec.Margins.Bottom;
        _source.TextAutoSize = MapTextAutoSize(spec.AutoSize);
        _source.TextOrientation = MapTextOrientation(spec.Orientation);
        _source.TextVerticalAnchor = MapVerticalAnchor(spec.VerticalAnchor);
        _source.TextWordWrap = spec.WordWrap ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        // Written last; the source sets this by late binding and drops any failure, so it cannot
        // interrupt the writes above.
        _source.TextFontStrikethrough = spec.Font.Strikethrough ? MsoTriState.msoTrue : MsoTriState.msoFalse;
    }

    public void ApplyEffects(EffectsSpec spec)
    {
        ErrorCapture.Breadcrumb("Applying effects", "com.shape-property");
        // Shadow, glow and soft edge are applied independently; each one is either fully set or
        // switched off.
        ApplyShadow(spec.Shadow);
        ApplyGlow(spec.Glow);
        ApplySoftEdge(spec.SoftEdge);
    }

    private void ApplyShadow(ShadowSpec shadow)
    {
        if (!shadow.Enabled) { _source.ShadowVisible = MsoTriState.msoFalse; return; }

        _source.ShadowVisible = MsoTriState.msoTrue;
        // Every enabled shadow is given the msoShadow21 type before its color, blur and offsets
        // are set.
        _source.ShadowType = MsoShadowType.msoShadow21;
        _source.ShadowForeColorRGB = shadow.Color.ToOleColor();
        _source.ShadowBlur = shadow.Blur;

        // Angle is in degrees and becomes X = Distance times cos and Y = Distance times sin. E.g.
        // Distance 10 at 90 degrees gives X ≈ 0 and Y = 10; at 45 degrees each is about 7.07.
        double angleRad = shadow.Angle * Math.PI / 180.0;
        _source.ShadowOffsetX = (float)(shadow.Distance * Math.Cos(angleRad));
        _source.ShadowOffsetY = (float)(shadow.Distance * Math.Sin(angleRad));
        // Opacity 0.8 becomes transparency 0.2; opacity 1 gives 0.
        _source.ShadowTransparency = 1f - shadow.Opacity;
    }

    private void ApplyGlow(GlowSpec glow)
    {
        // A disabled glow writes radius 0 and leaves color and transparency as they were.
        if (!glow.Enabled) { _source.GlowRadius = 0f; return; }
        _source.GlowRadius = glow.Radius;
        _source.GlowColorRGB = glow.Color.ToOleColor();
        _source.GlowTransparency = 1f - glow.Opacity;
    }

    private void ApplySoftEdge(SoftEdgeSpec softEdge)
    {
        // Radius 0 switches soft edge off; an enabled spec writes its own radius.
        _source.SoftEdgeRadius = softEdge.Enabled ? softEdge.Radius : 0f;
    }

    /// <summary>
    /// Each mapper throws ArgumentOutOfRangeException for a value it does not list, so a contract
    /// enum member missing here fails when the spec is applied.
    /// </summary>
    private static MsoGradientStyle MapGradientDirection(GradientDirection direction) => direction switch
    {
        GradientDirection.Horizontal => MsoGradientStyle.msoGradientHorizontal,
        GradientDirection.Vertical => MsoGradientStyle.msoGradientVertical,
        GradientDirection.Diagonal => MsoGradientStyle.msoGradientDiagonalUp,
        GradientDirection.Radial => MsoGradientStyle.msoGradientDiagonalDown,
        GradientDirection.FromCenter => MsoGradientStyle.msoGradientFromCenter,
        _ => throw new ArgumentOutOfRangeException(nameof(direction), direction, null)
    };

    private static MsoLineDashStyle MapDashStyle(DashStyle dashStyle) => dashStyle switch
    {
        DashStyle.Solid => MsoLineDashStyle.msoLineSolid,
        DashStyle.Dash => MsoLineDashStyle.msoLineDash,
        DashStyle.Dot => MsoLineDashStyle.msoLineRoundDot,
        DashStyle.DashDot => MsoLineDashStyle.msoLineDashDot,
        DashStyle.DashDotDot => MsoLineDashStyle.msoLineDashDotDot,
        _ => throw new ArgumentOutOfRangeException(nameof(dashStyle), dashStyle, null)
    };

    /// <summary>
    /// Each contract arrow style maps to the Office arrowhead of the same name.
    /// </summary>
    private static MsoArrowheadStyle MapArrowStyle(ArrowStyle arrowStyle) => arrowStyle switch
    {
        ArrowStyle.None => MsoArrowheadStyle.msoArrowheadNone,
        ArrowStyle.Triangle => MsoArrowheadStyle.msoArrowheadTriangle,
        ArrowStyle.Stealth => MsoArrowheadStyle.msoArrowheadStealth,
        ArrowStyle.Open => MsoArrowheadStyle.msoArrowheadOpen,
        ArrowStyle.Oval => MsoArrowheadStyle.msoArrowheadOval,
        ArrowStyle.Diamond => MsoArrowheadStyle.msoArrowheadDiamond,
        _ => throw new ArgumentOutOfRangeException(nameof(arrowStyle), arrowStyle, null)
    };

    private static PpParagraphAlignment MapTextAlignment(TextAlignment alignment) => alignment switch
    {
        TextAlignment.Left => PpParagraphAlignment.ppAlignLeft,
        TextAlignment.Center => PpParagraphAlignment.ppAlignCenter,
        TextAlignment.Right => PpParagraphAlignment.ppAlignRight,
        TextAlignment.Justify => PpParagraphAlignment.ppAlignJustify,
        _ => throw new ArgumentOutOfRangeException(nameof(alignment), alignment, null)
    };

    /// <summary>
    /// None and TextToFitShape both produce ppAutoSizeNone; only ShapeToFitText writes a different
    /// value.
    /// </summary>
    private static PpAutoSize MapTextAutoSize(TextAutoSize autoSize) => autoSize switch
    {
        TextAutoSize.None => PpAutoSize.ppAutoSizeNone,
        TextAutoSize.ShapeToFitText => PpAutoSize.ppAutoSizeShapeToFitText,
        TextAutoSize.TextToFitShape => PpAutoSize.ppAutoSizeNone,
        _ => throw new ArgumentOutOfRangeException(nameof(autoSize), autoSize, null)
    };

    /// <summary>
    /// Vertical90 maps to upward text and Vertical270 to downward text.
    /// </summary>
    private static MsoTextOrientation MapTextOrientation(TextOrientation orientation) => orientation switch
    {
        TextOrientation.Horizontal => MsoTextOrientation.msoTextOrientationHorizontal,
        TextOrientation.Vertical => MsoTextOrientation.msoTextOrientationVertical,
        TextOrientation.Vertical90 => MsoTextOrientation.msoTextOrientationUpward,
        TextOrientation.Vertical270 => MsoTextOrientation.msoTextOrientationDownward,
        _ => throw new ArgumentOutOfRangeException(nameof(orientation), orientation, null)
    };

    private static MsoVerticalAnchor MapVerticalAnchor(VerticalAnchor anchor) => anchor switch
    {
        VerticalAnchor.Top => MsoVerticalAnchor.msoAnchorTop,
        VerticalAnchor.Middle => MsoVerticalAnchor.msoAnchorMiddle,
        VerticalAnchor.Bottom => MsoVerticalAnchor.msoAnchorBottom,
        _ => throw new ArgumentOutOfRangeException(nameof(anchor), anchor, null)
    };
}
