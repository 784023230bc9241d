/*
 * Lists the outline kinds a shape preview can draw; members take implicit values from 0, so the
 * default is Rectangle and reordering the members changes their numbers.
 */
namespace Flowcharts.Core.Models
{
    public enum FlowchartShapePreviewKind
    {
        Rectangle,
        RoundedRectangle,
        Diamond,
        Stadium,
        Parallelogram,
        Ellipse,
        Hexagon,
        Document,
        ManualInput,
        Trapezoid,
        Cylinder,
        Card,
        Pentagon,
        PunchedTape,
        SummingJunction,
        PredefinedProcess,
        InternalStorage,
        MagneticDisk,
        Delay,
        StoredData,
        Display,
        OffpageConnector,
    }
}
