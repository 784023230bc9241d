/*
 * Names two values: Horizontal is 0 and is what an unset value reads as, and Vertical is 1.
 */
namespace Flowcharts.Core.Models
{
    public enum SwimlaneOrient
    {
        Horizontal,
        Vertical
    }
}
