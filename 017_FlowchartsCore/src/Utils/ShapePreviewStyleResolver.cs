/*
 * Turns a flowchart shape type into a preview stroke. The type's theme spec gives a theme index
 * and a brightness, and the index is mapped to a named slot in the presentation theme. That slot's
 * hex string is parsed into RGB, then the brightness is applied. A missing theme, an empty color
 * map, an unmapped index, an absent slot or a bad hex string each end in the fixed gray fallback.
 * The width is always the constant.
 */
using System.Drawing;
using Flowcharts.Core.Models;
using Torsavan.Product.Core.Helpers;
using Torsavan.Product.Core.Models;

namespace Flowcharts.Core.Utils;

/// <summary>
/// 将 <see cref="ShapePreviewStrokeStyle"/> 落为 UI 可直接渲染的 <see cref="Color"/>。
///
/// 线条色取自形状类型对应的主题槽 + 亮度修饰；主题缺失或槽位无法解析时回退到
/// <see cref="FallbackStrokeColor"/>。线条粗细固定为 <see cref="LineWeightPt"/>。
/// </summary>
public static class ShapePreviewStyleResolver
{
    /// <summary>线条权重（磅）。与模板 <c>p:spPr/a:ln w</c> 一致，避免用户看到的预览和真实
    /// 落地的形状描边粗细不一致。</summary>
    public const float LineWeightPt = 1.5f;

    /// <summary>线条色 fallback：theme 缺失像素槽时取「近黑」灰避免反白。</summary>
    public static readonly Color FallbackStrokeColor = Color.FromArgb(0x60, 0x60, 0x60);

    public static ShapePreviewStrokeStyle Resolve(FlowchartShapeType type, PresentationTheme theme)
    {
        var spec = FlowchartShapeThemeSpec.GetSpec(type);
        var stroke = ResolveColor(spec.LineThemeIndex, spec.LineBrightness, theme);
        return new ShapePreviewStrokeStyle(stroke, LineWeightPt);
    }

    public static Color ResolveColor(int themeIndex, float brightness, PresentationTheme? theme)
    {
        if (theme is null || theme.Colors.Count == 0)
            return FallbackStrokeColor;

        // Only indices 1 through 10 map to slots; 0, negative values and anything above 10 give
        // null and therefore the fallback color.
        var slotName = SlotName(themeIndex);
        if (slotName is null || !theme.Colors.TryGetValue(slotName, out var hex))
            return FallbackStrokeColor;

        if (!TryParseHex(hex, out var r, out var g, out var b))
            return FallbackStrokeColor;

        (r, g, b) = ThemeColorGridHelper.ApplyBrightness(r, g, b, brightness);
        return Color.FromArgb(r, g, b);
    }

    private static string? SlotName(int themeIndex) => themeIndex switch
    {
        1 => "Dark1",
        2 => "Light1",
        3 => "Dark2",
        4 => "Light2",
        5 => "Accent1",
        6 => "Accent2",
        7 => "Accent3",
        8 => "Accent4",
        9 => "Accent5",
        10 => "Accent6",
        _ => null
    };

    private static bool TryParseHex(string hex, out int r, out int g, out int b)
    {
        r = g = b = 0;
        if (string.IsNullOrEmpty(hex))
            return false;
        // A leading '#' is optional, and after it is removed exactly six hex digits must remain:
        // '#1A2B3C' gives r=26, g=43, b=60, while a three- or eight-digit value returns false.
        var h = hex.StartsWith('#') ? hex[1..] : hex;
        if (h.Length != 6)
            return false;
        return int.TryParse(h.AsSpan(0, 2), System.Globalization.NumberStyles.HexNumber, null, out r)
            && int.TryParse(h.AsSpan(2, 2), System.Globalization.NumberStyles.HexNumber, null, out g)
            && int.TryParse(h.AsSpan(4, 2), System.Globalization.NumberStyles.HexNumber, null, out b);
    }
}
