using Flowcharts.Core.Models;

namespace Flowcharts.Core.Services;

/// <summary>
/// 外形为参考阻碍物矩形检测的扩张延伸策略：判断给定 <see cref="ForeignShapeKind"/> 的实际可见
/// 区域是否含未计入 bbox 的文本带——若是，碰撞检测需把障碍物延伸到该高度（<c>config.ObstacleExpandedHeight</c>）。
///
/// 本方法使用框架无关的 <see cref="ForeignShapeKind"/>，由调用方在边界把具体形状类型翻译过来。
/// </summary>
public static class ForeignObstacleExtent
{
    /// <summary>
    /// 给定未计入 bbox 的文本带存在性与形状类型，返回是否需要把该形状当作文本带高度的障碍物。
    ///
    /// <para>判定规则：
    /// <list type="bullet">
    ///   <item><description>文本占位符族（<see cref="ForeignShapeKind.TitlePlaceholder"/> /
    ///       <see cref="ForeignShapeKind.BodyPlaceholder"/> /
    ///       <see cref="ForeignShapeKind.SubtitlePlaceholder"/> /
    ///       <see cref="ForeignShapeKind.TextBox"/>）→ 实际可见区域可达 bbox 底沿下方，需延伸</description></item>
    ///   <item><description>通用形状（<see cref="ForeignShapeKind.Other"/>）→ 仅当
    ///       <paramref name="isPlaceholder"/> = <c>true</c> 且 <paramref name="hasText"/> = <c>true</c>
    ///       时延伸</description></item>
    ///   <item><description>其他形状（如 <see cref="ForeignShapeKind.Picture"/> /
    ///       <see cref="ForeignShapeKind.Table"/> /
    ///       <see cref="ForeignShapeKind.ChartOrGroup"/>）→ 不延伸（自然覆盖 bbox 全域）</description></item>
    /// </list>
    /// <paramref name="hasText"/> = <c>false</c> 时一律不延伸。</para>
    /// </summary>
    public static bool UsesTextBand(ForeignShapeKind kind, bool isPlaceholder, bool hasText)
    {
        // Without text there is no band below the box, so no kind extends.
        if (!hasText)
            return false;

        // Placeholders and text boxes always extend; Other extends only when it is a placeholder;
        // every remaining kind keeps its plain box.
        return kind switch
        {
            ForeignShapeKind.TitlePlaceholder or
            ForeignShapeKind.BodyPlaceholder or
            ForeignShapeKind.SubtitlePlaceholder or
            ForeignShapeKind.TextBox => true,
            ForeignShapeKind.Other => isPlaceholder,
            _ => false
        };
    }

}
