using System;
using System.Text.Json;
using Torsavan.Product.Core.Connectors;

namespace Flowcharts.Core.Services;

/// <summary>
/// 连接线线条色写入计划（<see cref="ConnectorLineColorPlan.Resolve"/>）。
///
/// theme 分支携带 brightness 传递。
/// <para>
/// 三态语义：
/// <list type="bullet">
/// <item><description><c>Rgb != null</c>：用户从 hex 输入框输入
///   → 透传 RGB，brightness 不参与，host 端写 <c>ColorType.RGB</c>。</description></item>
/// <item><description><c>Rgb == null &amp;&amp; Brightness == null</c>：用户点选某主题色
///   （<c>Accent3</c> 原色）→ 写 <c>ColorType.Theme</c>，<c>Brightness</c> 缺省。</description></item>
/// <item><description><c>Rgb == null &amp;&amp; Brightness != null</c>：用户点选带亮度修饰的主题色
///   （<c>Accent3 lighter 40%</c>）→ 写 <c>ColorType.Theme</c> + <c>LineColor.Brightness</c>，
///   让 PowerPoint 在 schemeClr 上保留 lumMod / lumOff，跟随主题切换。</description></item>
/// </list>
/// </para>
/// Brightness 取值范围沿用 ECMA-376 <c>a:lumMod.val</c> 百分比语义（-1.0..1.0）——
/// <c>0</c> 视作哨兵「无修饰」直接写 null（避免 <c>&lt;a:lumMod val="0"/&gt;</c> 这种
/// ppt 打开会报「修复」的退化 XML）；<c>|Brightness| &lt; 1e-4f</c> 也归作「无修饰」。
/// </summary>
public readonly record struct ConnectorLineColorPlan(int? Rgb, int ThemeIndex, float? Brightness)
{
    /// <summary><c>Brightness</c> 哨兵判定容差：当 Brightness 落在 <c>(-1e-4f, +1e-4f)</c> 时
    /// 视作 0，整体 Plan 走「无 brightness 修饰」分支直接写 ColorType.Theme 不带 LineColor.Brightness。</summary>
    private const float ZeroBrightnessEpsilon = 1e-4f;

    /// <summary>
    /// 把选择状态解析成一个写入计划。
    /// </summary>
    /// <param name="rgbOverride">用户通过 hex 输入框显式给出的 rgb；
    ///   <c>null</c> 表示用户没显式覆盖（保留 schemeClr）。</param>
    /// <param name="lineStyle">当前解析到的「线条样式」（色板选中项）；
    ///   <see cref="ConnectorLineStyle.ThemeColorIndex"/> 为正整数时作为主题索引写入，
    ///   同时带上 <see cref="ConnectorLineStyle.ThemeColorBrightness"/>（接近 0 时丢弃）。</param>
    /// <param name="defaultThemeIndex">回退用的主题索引（写到 <c>ThemeIndex</c>）。</param>
    public static ConnectorLineColorPlan Resolve(
        int? rgbOverride,
        ConnectorLineStyle? lineStyle,
        int defaultThemeIndex)
    {
        // 优先级：用户显式 hex > 色板主题索引（正整数）> 默认主题索引
        if (rgbOverride.HasValue)
        {
            // hex 输入框显式覆盖：保留 RGB，Brightness 为 null。
            return new ConnectorLineColorPlan(rgbOverride.Value, defaultThemeIndex, null);
        }

        // Only a positive palette index counts as a theme choice; null, zero or negative falls
        // through to the default index.
        var themeIndex = lineStyle?.ThemeColorIndex;
        if (themeIndex is { } ti && ti > 0)
        {
            // Brightness is taken only on this branch, so the RGB and default plans always carry a
            // null brightness.
            var brightness = lineStyle?.ThemeColorBrightness;
            // 哨兵判定：brightness 接近 0 视作「无修饰」(ColorType.Theme 单纯 schemeClr)，
            // 否则 host 端会写 <a:lumMod val="0"/> 强制把像素槽改黑
            Single? safeBrightness = (brightness is { } b && MathF.Abs(b) >= ZeroBrightnessEpsilon) ? b : (Single?)null;
            // For example 0.00005 becomes null, while -0.25 is kept as it is.
            return new ConnectorLineColorPlan(null, ti, safeBrightness);
        }
        // The default branch never carries a brightness, even if the line style has one.
        return new ConnectorLineColorPlan(null, defaultThemeIndex, null);
    }
}
