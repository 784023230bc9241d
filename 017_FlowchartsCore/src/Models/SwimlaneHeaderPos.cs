/*
 * Names four sides, Top, Bottom, Left and Right, numbered 0 to 3, so an unset value reads as Top.
 */
namespace Flowcharts.Core.Models
{
    public enum SwimlaneHeaderPos
    {
        Top,
        Bottom,
        Left,
        Right
    }
}
