/*
 * Names four values, numbered 0 to 3, so an unset value reads as WholeDiagramScale.
 */
namespace Flowcharts.Core.Models
{
    public enum ShapeResizeKind
    {
        WholeDiagramScale,
        LaneResize,
        SingleShapeResize,
        MultiShapeResize
    }
}
