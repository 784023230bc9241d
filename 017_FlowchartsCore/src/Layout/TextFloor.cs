/*
 * Holds the minimum text size of 8 points as a shared constant.
 */
namespace Flowcharts.Core.Layout
{
    public static class TextFloor
    {
        public const float MinPt = 8f;
    }
}
