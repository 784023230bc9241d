using System.Drawing;

namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// Resolves a previewed connector's pen: its own style when it has one, else the fallback style,
/// with widths, corner radius and arrowhead size scaled from slide points to DIPs.
/// </summary>
public static class ConnectorPreviewPenResolver
{
    /// <summary>Corner rounding of a previewed path, in slide points.</summary>
    public const double CornerRadiusPt = 6.0;

    /// <summary>1pt in DIPs at 100% zoom (96 DPI ÷ 72).</summary>
    private const double PtToDip = 96.0 / 72.0;

    public static ConnectorPreviewPenSpec Resolve(ConnectorPreviewStyle? style, ConnectorFallbackStyle fallback, double slidePtToDip)
    {
        Color stroke;
        float weightPt;
        ConnectorDashStyle dash;
        if (style is null)
        {
            stroke = fallback.Stroke;
            weightPt = fallback.StrokeWidthPt;
            dash = fallback.Dash;
        }
        else
        {
            // Office RGB keeps red in the low byte; transparency 0..1 becomes alpha 255..0.
            var alpha = (int)Math.Round(255 * (1 - Math.Clamp(style.Transparency, 0f, 1f)));
            stroke = Color.FromArgb(alpha, style.ColorRgb & 0xFF, (style.ColorRgb >> 8) & 0xFF, (style.ColorRgb >> 16) & 0xFF);
            weightPt = style.WeightPt;
            dash = style.Dash;
        }

        // Arrowheads grow with the line weight (as Office's do) and with the zoom; a hairline
        // keeps the 1pt size so its arrow stays visible.
        var zoom = slidePtToDip / PtToDip;
        return new ConnectorPreviewPenSpec(
            stroke,
            weightPt * slidePtToDip,
            dash,
            CornerRadiusPt * slidePtToDip,
            Math.Max(1.0, weightPt) * zoom);
    }
}
