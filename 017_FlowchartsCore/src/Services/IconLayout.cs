using System;
using Flowcharts.Core.Models;

namespace Flowcharts.Core.Services;

/// <summary>
/// 图标绘制区域计算结果：用于 GM-01 图标模式。
/// <para>设计要点：</para>
/// <list type="bullet">
///   <item><description>GM-01（Icon-only）：图标居中于形状，边距归零。</description></item>
///   <item><description>GM-01（Text-only）：图标区为零（无图标），仅绘制文本。</description></item>
///   <item><description>GM-01（Icon + Text）：按 <see cref="IconPosition"/> 切出边距 + 图标矩形；文本区为剩余内容区。</description></item>
/// </list>
/// </summary>
public readonly record struct IconLayoutResult(
    bool HasIcon,
    float IconX,
    float IconY,
    float IconW,
    float IconH,
    float MarginLeft,
    float MarginTop,
    float MarginRight,
    float MarginBottom
)
{
    /// <summary>未启用图标 / 形状非白名单 / 点击。</summary>
    public static readonly IconLayoutResult None = new(false, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
}

/// <summary>
/// 图标绘制区域计算工具类。纯 C#（无 UI 依赖），便于在测试中隔离。
/// <para>注意：本类不知道任何形状白名单；白名单判定由调用方守门。</para>
/// <para>容差回退：<see cref="IsAtPlacement"/> 用于判定当前图标是否仍在原始位置，
/// 决定是否走 geom-only 快路径——避免容差内的浮点噪声触发整对象重绘。</para>
/// <para>容量封顶：<see cref="CapIconSizePt"/> 在 <see cref="Compute"/> 之前 clamp requestedPt，
/// 杜绝小形状 + 大图标必然文本溢出。</para>
/// </summary>
public static class IconLayout
{
    /// <summary>
    /// Margins and the icon's main-axis capacity are capped at 90% of the shape side so some room
    /// always remains for text.
    /// </summary>
    private const float MaxMarginFraction = 0.9f;

    /// <summary>
    /// 容量封顶 clamp。
    /// <list type="bullet">
    ///   <item><see cref="ShapeContentMode.IconText"/>：图标占「主轴」（IconPosition Left / Right → W；Above / Below → H）；
    ///         容量 = min(主轴长 × 0.9, 主轴 textArea) − gap − 最小标签尺寸，且不超过交叉轴长度；
    ///         下限为 min(minIconPt, 交叉轴长度)。</item>
    ///   <item><see cref="ShapeContentMode.Icon"/>：单轴约束 min(W, H)，符合「形状不可变大」。</item>
    /// </list>
    /// 取 requestedPt 与容量上限的较小值；最小不低于 1pt（avoid 零尺寸渲染）。
    /// </summary>
    public static float CapIconSizePt(
        float requestedPt,
        ShapeContentMode contentMode,
        IconPosition position,
        float shapeW,
        float shapeH,
        float textAreaW,
        float textAreaH,
        float gapPt,
        float minLabelHeightPt,
        float minLabelWidthPt,
        float minIconPt)
    {
        // With no icon there is nothing to cap, so the request is returned unchanged.
        if (contentMode == ShapeContentMode.None) return requestedPt;
        // Icon-only fits inside the shorter side, e.g. request 80 on 120 x 60 gives 60; never
        // below 1pt.
        if (contentMode == ShapeContentMode.Icon) return Math.Max(1f, Math.Min(requestedPt, Math.Min(shapeW, shapeH)));

        // IconText：Above / Below 之外均按水平主轴处理
        var isHorizontal = !(position == IconPosition.Above || position == IconPosition.Below);
        var mainSide = isHorizontal ? shapeW : shapeH;
        var mainTextArea = isHorizontal ? textAreaW : textAreaH;
        var crossAxis = isHorizontal ? shapeH : shapeW;
        var crossMinLabel = isHorizontal ? minLabelWidthPt : minLabelHeightPt;

        // capacity = min(mainSide × 0.9, mainTextArea) − gap − minLabelCross，且不超过交叉轴长度
        var capacity = Math.Min(Math.Min(mainSide * MaxMarginFraction, mainTextArea) - gapPt - crossMinLabel, crossAxis);
        // The minimum icon size wins over a small capacity, but never exceeds the cross axis.
        var maxApparent = Math.Min(minIconPt, crossAxis);

        // Request 40 with capacity 80 and floor 16 gives 40; if capacity falls to 10 the floor of
        // 16 is used instead.
        return Math.Max(1f, Math.Min(requestedPt, Math.Max(maxApparent, capacity)));
    }

    /// <summary>
    /// 计算图标的物理字号（pt）。优先使用 <paramref name="absoluteSizePt"/>，否则 = 字号 × sizeRatio × scale。
    /// </summary>
    public static float IconSizePt(float fontSizePt, float ratio, float? scale, float defaultScale, float? absoluteSizePt = null)
    {
        // A positive absolute size overrides the font-based size; zero or negative is ignored.
        if (absoluteSizePt is float abs && abs > 0f)
            return abs;
        // The font product is rounded before scaling, e.g. 18 x 0.8 = 14.4 rounds to 14, then x
        // 1.5 gives 21.
        return Math.Max(1f, MathF.Round(fontSizePt * ratio) * (scale ?? defaultScale));
    }

    /// <summary>
    /// 判断指定图标 frame 是否仍在原始布局坐标上（容差回退）。
    /// 用于决定 <c>geomOnly</c> 快路径。容差覆盖浮点噪声；用户极少会以亚容差精度
    /// 手动修改图标位置。<paramref name="layout"/> 不含图标（HasIcon=false）时返回 false，
    /// 由调用方走"清除图标"分支。
    /// </summary>
    public static bool IsAtPlacement(float iconX, float iconY, float iconW, float iconH,
        IconLayoutResult layout, float tolerancePt)
    {
        // Every edge must lie within the tolerance; a result without an icon never matches.
        return layout.HasIcon
            && MathF.Abs(iconX - layout.IconX) <= tolerancePt
            && MathF.Abs(iconY - layout.IconY) <= tolerancePt
            && MathF.Abs(iconW - layout.IconW) <= tolerancePt
            && MathF.Abs(iconH - layout.IconH) <= tolerancePt;
    }

    /// <summary>
    /// 根据形状与配置计算实际 IconRect（绝对坐标）及文本区域边距。
    /// </summary>
    /// <param name="shapeX">形状左上角 X（pt）。</param>
    /// <param name="shapeY">形状左上角 Y（pt）。</param>
    /// <param name="shapeW">形状宽度。</param>
    /// <param name="shapeH">形状高度。</param>
    /// <param name="contentMode">绘制模式。</param>
    /// <param name="position">图标位置（<see cref="ShapeContentMode.IconText"/> 模式有效）。</param>
    /// <param name="iconSizePt">图标物理尺寸（已由 <see cref="IconSizePt"/> 解析绝对字号）。</param>
    /// <param name="textWidthPt">文本实际渲染宽度（pt）。</param>
    /// <param name="textHeightPt">文本实际渲染高度（pt）。</param>
    /// <param name="gapPt">文本与图标之间的留白（pt）。</param>
    /// <param name="measuredTextLeft">文本实际渲染左边缘（pt）。
    /// 为 null 时回退到 shape bbox 估算（向后兼容不依赖文本布局的调用方）。</param>
    /// <param name="measuredTextTop">文本实际渲染上边缘（pt）。</param>
    /// <remarks>
    /// 当 <paramref name="measuredTextLeft"/> / <paramref name="measuredTextTop"/> 都有值时，
    /// 图标按 <b>文本实际渲染位置</b> 对齐，并夹回 shape bbox 内。
    /// 此时图标 gap 在文本实际占位外侧，「视觉间距」= 真实间距（用户语义）。
    /// </remarks>
    public static IconLayoutResult Compute(
        float shapeX, float shapeY, float shapeW, float shapeH,
        ShapeContentMode contentMode, IconPosition position,
        float iconSizePt, float textWidthPt, float textHeightPt, float gapPt,
        float? measuredTextLeft = null, float? measuredTextTop = null)
    {
        if (contentMode == ShapeContentMode.None)
            return IconLayoutResult.None;

        // Centred position, used by the icon-only mode and as the cross-axis value in the fallback
        // path.
        var iconX = shapeX + (shapeW - iconSizePt) / 2f;
        var iconY = shapeY + (shapeH - iconSizePt) / 2f;

        if (contentMode == ShapeContentMode.Icon)
        {
            // 纯图标模式：边距归零，图标居中于形状，调用方不绘制文本。
            return new IconLayoutResult(
                HasIcon: true,
                IconX: iconX,
                IconY: iconY,
                IconW: iconSizePt,
                IconH: iconSizePt,
                MarginLeft: 0f,
                MarginTop: 0f,
                MarginRight: 0f,
                MarginBottom: 0f);
        }

        // GM-01（Icon + Text）：图标 + 文本组合模式。
        var needed = iconSizePt + gapPt;
        // Only the side holding the icon gets a margin; unknown positions are treated as Left.
        var (marginLeft, marginTop, marginRight, marginBottom) = position switch
        {
            IconPosition.Above => (0f, ClampMargin(needed, shapeH), 0f, 0f),
            IconPosition.Below => (0f, 0f, 0f, ClampMargin(needed, shapeH)),
            IconPosition.Right => (0f, 0f, ClampMargin(needed, shapeW), 0f),
            _                  => (ClampMargin(needed, shapeW), 0f, 0f, 0f),
        };

        // 按文本实际渲染位置对齐。当提供了 measuredTextLeft/Top 时，
        // 图标与文本在同一行/列以 gap 紧贴文本，cross-axis 中心对齐。
        //   Left  : iconX = measuredTextLeft - gap - iconSize;        iconY = measuredTextTop + (textHeight - iconSize) / 2
        //   Right : iconX = measuredTextLeft + textWidth + gap;        iconY = measuredTextTop + (textHeight - iconSize) / 2
        //   Above : iconY = measuredTextTop - gap - iconSize;          iconX = measuredTextLeft + (textWidth - iconSize) / 2
        //   Below : iconY = measuredTextTop + textHeight + gap;        iconX = measuredTextLeft + (textWidth - iconSize) / 2
        if (measuredTextLeft is { } m && measuredTextTop is { } mt)
        {
            // Cross-axis centring on the measured text, e.g. text 100 wide at m=50 with a 20pt
            // icon gives tx=90.
            var tx = m + (textWidthPt - iconSizePt) / 2f;
            var ty = mt + (textHeightPt - iconSizePt) / 2f;
            var alignedX = position switch
            {
                IconPosition.Above => tx,
                IconPosition.Below => tx,
                IconPosition.Right => m + textWidthPt + gapPt,
                _                  => m - gapPt - iconSizePt,
            };
            var alignedY = position switch
            {
                IconPosition.Above => mt - gapPt - iconSizePt,
                IconPosition.Below => mt + textHeightPt + gapPt,
                _                  => ty,
            };
            // 容量兜底（度量可能落到 shape bbox 之外 → 图标浮空飞出）：按 axis-aligned clamp
            // 把图标夹回 shape bbox 内。未提供度量时走下方 bbox 中垂线 + 边距分支。
            var clampedX = ClampToAxis(alignedX, shapeX, shapeW, iconSizePt);
            // Aligning to the text can push the icon outside the shape, so both axes are clamped
            // back into the box.
            var clampedY = ClampToAxis(alignedY, shapeY, shapeH, iconSizePt);
            return new IconLayoutResult(
                HasIcon: true,
                IconX: clampedX,
                IconY: clampedY,
                IconW: iconSizePt,
                IconH: iconSizePt,
                MarginLeft: marginLeft,
                MarginTop: marginTop,
                MarginRight: marginRight,
                MarginBottom: marginBottom);
        }

        // 退化路径（向后兼容）：未提供度量时按 shape bbox 中垂线 + 边距分支计算。
        //   Left  : txStart = shapeX + Max(0, (shapeW - (iconSize + gap + textW)) / 2); iconX = txStart
        //   Right : txStart = shapeX + Max(0, (shapeW - (iconSize + gap + textW)) / 2); iconX = txStart + textW + gap
        //   Above : txStart = shapeY + Max(0, (shapeH - (iconSize + gap + textH)) / 2); iconY = txStart
        //   Below : txStart = shapeY + Max(0, (shapeH - (iconSize + gap + textH)) / 2); iconY = txStart + textH + gap
        float fallbackX, fallbackY;
        // The icon, gap and text block is centred in the shape, and its start never goes before
        // the shape edge when the block is too big.
        switch (position)
        {
            case IconPosition.Above:
                fallbackX = iconX;
                fallbackY = shapeY + Math.Max(0f, (shapeH - (iconSizePt + gapPt + textHeightPt)) / 2f);
                break;
            case IconPosition.Below:
                fallbackX = iconX;
                fallbackY = shapeY + Math.Max(0f, (shapeH - (iconSizePt + gapPt + textHeightPt)) / 2f) + textHeightPt + gapPt;
                break;
            case IconPosition.Right:
                fallbackX = shapeX + Math.Max(0f, (shapeW - (iconSizePt + gapPt + textWidthPt)) / 2f) + textWidthPt + gapPt;
                fallbackY = iconY;
                break;
            default:
                fallbackX = shapeX + Math.Max(0f, (shapeW - (iconSizePt + gapPt + textWidthPt)) / 2f);
                fallbackY = iconY;
                break;
        }

        return new IconLayoutResult(
            HasIcon: true,
            IconX: fallbackX,
            IconY: fallbackY,
            IconW: iconSizePt,
            IconH: iconSizePt,
            MarginLeft: marginLeft,
            MarginTop: marginTop,
            MarginRight: marginRight,
            MarginBottom: marginBottom);
    }

    /// <summary>
    /// Example: needed 50 on a 40pt side caps at 36; negative values become 0.
    /// </summary>
    private static float ClampMargin(float margin, float axisLengthPt)
        => Math.Max(0f, Math.Min(margin, axisLengthPt * MaxMarginFraction));

    /// <summary>
    /// 把图标左上角夹回 shape bbox 内——按 <c>[originPt, originPt + axisLengthPt - iconSizePt]</c> 区间 clamp。
    /// 当 iconSize 不小于 axisLength 时退化返回 origin。
    /// </summary>
    private static float ClampToAxis(float value, float originPt, float axisLengthPt, float iconSizePt)
    {
        // When the icon is at least as long as the axis, no valid range exists and the origin is
        // returned.
        var maxCoord = originPt + axisLengthPt - iconSizePt;
        return maxCoord <= originPt
            ? originPt
            : Math.Clamp(value, originPt, maxCoord);
    }
}
