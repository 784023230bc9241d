/*
 * Names the three diagram families: Flowchart, It and Org.
 */
namespace Flowcharts.Core.Families
{
    public enum DiagramFamily
    {
        Flowchart,
        It,
        Org
    }
}
