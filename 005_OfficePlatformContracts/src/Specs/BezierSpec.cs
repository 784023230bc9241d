/*
 * Immutable description of a cubic Bezier curve: start and end points, two control points as float
 * pairs, the LineSpec that strokes it, and an optional tag.
 */
using OfficePlatform.Contracts.ValueObjects;

namespace OfficePlatform.Contracts.Specs
{
    public sealed class BezierSpec
    {
        /// <summary>
        /// Unlike LineShapeSpec, line has no default value, so callers must pass one; only
        /// metadataTag may be omitted. There are no With methods, so any change means building a
        /// new instance.
        /// </summary>
        public BezierSpec(
            string name,
            (float X, float Y) start,
            (float X, float Y) controlPoint1,
            (float X, float Y) controlPoint2,
            (float X, float Y) end,
            LineSpec line,
            string metadataTag = null)
        {
            Name = name;
            Start = start;
            ControlPoint1 = controlPoint1;
            ControlPoint2 = controlPoint2;
            End = end;
            Line = line;
            MetadataTag = metadataTag;
        }

        public string Name { get; }
        public (float X, float Y) Start { get; }
        public (float X, float Y) ControlPoint1 { get; }
        public (float X, float Y) ControlPoint2 { get; }
        public (float X, float Y) End { get; }
        public LineSpec Line { get; }
        public string MetadataTag { get; }
    }
}
