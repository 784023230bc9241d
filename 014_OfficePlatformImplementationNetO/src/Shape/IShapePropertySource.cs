/*
 * Groups one native shape's formatting into flat members by area: fill, line with its arrowheads,
 * shadow, glow, soft edge, and the text frame with its font and margins. Fill mode changes are
 * method calls, while the rest are paired getters and setters of single values, typed by the
 * Office and PowerPoint enums.
 */
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi.Enums;

namespace OfficePlatform.Implementation.NetOffice.Shape;

/// <summary>
/// Seam over one shape's fill, line, effect and text properties, read and written one at a time.
/// Colours are OLE BGR integers; transparencies run from 0 (opaque) to 1.
/// </summary>
internal interface IShapePropertySource
{
    /// <summary>
    /// Switches the fill to a single uniform colour, which the fill's fore colour then gives.
    /// </summary>
    void FillSolid();
    void FillSetVisible(MsoTriState visible);
    int FillForeColorRGB { get; set; }
    int FillBackColorRGB { get; set; }
    float FillTransparency { get; set; }
    /// <summary>
    /// Sets a two-colour gradient of the given style, with variant choosing among that style's
    /// variations; the fore and back colours give its two ends.
    /// </summary>
    void FillTwoColorGradient(MsoGradientStyle style, int variant);

    MsoTriState LineVisible { get; set; }
    float LineWeight { get; set; }
    int LineForeColorRGB { get; set; }
    MsoLineDashStyle LineDashStyle { get; set; }
    MsoArrowheadStyle LineBeginArrowheadStyle { get; set; }
    MsoArrowheadStyle LineEndArrowheadStyle { get; set; }
    MsoArrowheadLength LineBeginArrowheadLength { get; set; }
    MsoArrowheadWidth LineBeginArrowheadWidth { get; set; }
    MsoArrowheadLength LineEndArrowheadLength { get; set; }
    MsoArrowheadWidth LineEndArrowheadWidth { get; set; }

    MsoTriState ShadowVisible { get; set; }
    MsoShadowType ShadowType { get; set; }
    int ShadowForeColorRGB { get; set; }
    float ShadowOffsetX { get; set; }
    float ShadowOffsetY { get; set; }
    float ShadowBlur { get; set; }
    float ShadowTransparency { get; set; }

    float GlowRadius { get; set; }
    float GlowTransparency { get; set; }
    int GlowColorRGB { get; set; }

    float SoftEdgeRadius { get; set; }

    string TextFrameText { get; set; }
    string TextFontName { get; set; }
    float TextFontSize { get; set; }
    MsoTriState TextFontBold { get; set; }
    MsoTriState TextFontItalic { get; set; }
    MsoTriState TextFontUnderline { get; set; }
    int TextFontColorRGB { get; set; }
    PpParagraphAlignment TextParagraphAlignment { get; set; }
    /// <summary>
    /// The four margins are insets, in points, between the shape's edges and its text.
    /// </summary>
    float TextMarginLeft { get; set; }
    float TextMarginTop { get; set; }
    float TextMarginRight { get; set; }
    float TextMarginBottom { get; set; }
    PpAutoSize TextAutoSize { get; set; }
    MsoTextOrientation TextOrientation { get; set; }
    MsoVerticalAnchor TextVerticalAnchor { get; set; }
    MsoTriState TextWordWrap { get; set; }
    MsoTriState TextFontStrikethrough { get; set; }
}
