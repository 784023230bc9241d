/*
 * Delegate that measures text at a given point size and weight and returns an OrgTextSize.
 */
namespace Flowcharts.Core.Families.Org.Layout
{
    public delegate OrgTextSize OrgMeasurer(string text, float sizePt, bool bold);
}
