/*
 * Names the three sides used by org layout: top, left and right.
 */
namespace Flowcharts.Core.Families.Org.Layout
{
    public enum OrgSide
    {
        Top,
        Left,
        Right
    }
}
