using Flowcharts.Core.Models;

namespace Flowcharts.Core.Services;

/// <summary>
/// 文本区域分数表（M1 重构 §0.1.4 / §8.1.5.14）。
///
/// 表中分数参考 ECMA-376 Part 1 §20.1 Annex D「Autoshape Adjustment Values」。
///
/// 比例语义：<c>Fraction.w</c> / <c>Fraction.h</c> 单位为 0..1 之间的浮点分数
/// （与 DrawingML <c>gd val</c> 千分值通过「<c>val / 1000.0</c>」换算）。
/// </summary>
public static class FlowchartTextArea
{
    /// <summary>
    /// 取给定 <paramref name="type"/> 的文本区域分数（相对于形状自身尺寸的占比）。
    /// 未列出的形状类型（以及 <c>null</c>）回退 <c>(1.0, 1.0)</c>（即整形 inset）。
    /// </summary>
    public static (float Width, float Height) Fraction(FlowchartShapeType? type)
    {
        // Null has no geometry to look up, so the whole shape is the text area.
        if (type is null)
            return (1.0f, 1.0f);

        // Both values are fractions of the shape's own size, e.g. Decision at 0.5 x 0.5 on a 200 x
        // 100 shape leaves a 100 x 50 text area centred in the diamond.
        return type.Value switch
        {
            // M1 语义：Width × Height 矩形区（相对形状自身尺寸的占比）。
            // AlternateProcess：圆角处留白，比例 0.952 × 0.902。
            // Document：底部正弦带吃掉部分高度，可见文本区 Height = 0.802。
            // Terminator：两端圆弧留白，比例 0.906 × 0.707。
            // Data = 平行四边形：区域 2/5~3/5，比例 0.6 × 1.0。
            // Preparation = 六边形：区域 1/5~4/5，比例 0.6 × 1.0。
            // ManualOperation = 倒梯形（等腰梯形翻转）：区域 1/6~5/6，比例 0.6 × 1.0。
            // ManualInput = 梯形：比例 1.0 × 0.8。
            // OffpageConnector = 向下五边形：比例 1.0 × 0.8。
            // Card = 折角矩形：比例 1.0 × 0.8。
            // PunchedTape = 波浪带 ref=0.2：区域 20%~80%，比例 1.0 × 0.6。
            // 详见 §0.1.4 / ECMA-376 Part 1 §20.1 Annex D。
            FlowchartShapeType.AlternateProcess => (0.952f, 0.902f),
            FlowchartShapeType.Process => (1.0f, 1.0f),
            FlowchartShapeType.Decision => (0.5f, 0.5f),
            FlowchartShapeType.Data => (0.6f, 1.0f),
            FlowchartShapeType.PredefinedProcess => (0.75f, 1.0f),
            FlowchartShapeType.InternalStorage => (0.875f, 0.875f),
            FlowchartShapeType.Document => (1.0f, 0.802f),
            FlowchartShapeType.Terminator => (0.906f, 0.707f),
            FlowchartShapeType.Preparation => (0.6f, 1.0f),
            FlowchartShapeType.ManualInput => (1.0f, 0.8f),
            FlowchartShapeType.ManualOperation => (0.6f, 1.0f),
            FlowchartShapeType.Connector => (0.707f, 0.707f),
            FlowchartShapeType.OffpageConnector => (1.0f, 0.8f),
            FlowchartShapeType.Card => (1.0f, 0.8f),
            FlowchartShapeType.PunchedTape => (1.0f, 0.6f),
            FlowchartShapeType.SummingJunction => (0.707f, 0.707f),
            FlowchartShapeType.StoredData => (0.667f, 1.0f),
            FlowchartShapeType.Delay => (0.854f, 0.707f),
            FlowchartShapeType.MagneticDisk => (1.0f, 0.5f),
            FlowchartShapeType.Display => (0.667f, 1.0f),
            _ => (1.0f, 1.0f),
        };
    }
}
