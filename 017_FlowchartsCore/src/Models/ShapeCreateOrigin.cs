/*
 * Names two values: Template is 0 and is what an unset value reads as, and Duplicate is 1.
 */
namespace Flowcharts.Core.Models
{
    public enum ShapeCreateOrigin
    {
        Template,
        Duplicate
    }
}
