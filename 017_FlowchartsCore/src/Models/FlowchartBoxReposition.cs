/*
 * Layout options for direction, mode and spacing; the zero default of each enum is its first
 * member: Auto, Auto and Compact.
 */
namespace Flowcharts.Core.Models
{
    public enum FlowchartLayoutDirection
    {
        Auto = 0,
        Td,
        Lr,
        Bt,
        Rl,
    }

    public enum FlowchartLayoutMode
    {
        Auto = 0,
        Manual,
    }

    public enum FlowchartLayoutSpacing
    {
        Compact = 0,
        Normal,
        Loose,
    }
}
