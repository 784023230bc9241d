/*
 * Immutable straight-line shape running from (X1, Y1) to (X2, Y2), with an optional LineSpec for
 * its stroke and an optional tag.
 */
using OfficePlatform.Contracts.ValueObjects;

namespace OfficePlatform.Contracts.Specs
{
    public sealed class LineShapeSpec
    {
        /// <summary>
        /// No order is imposed on the two points, so the line may run in any direction, and a null
        /// line is stored as null rather than replaced.
        /// </summary>
        public LineShapeSpec(
            string name,
            float x1,
            float y1,
            float x2,
            float y2,
            LineSpec line = null,
            string metadataTag = null)
        {
            Name = name;
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
            Line = line;
            MetadataTag = metadataTag;
        }

        public string Name { get; }
        public float X1 { get; }
        public float Y1 { get; }
        public float X2 { get; }
        public float Y2 { get; }
        public LineSpec Line { get; }
        public string MetadataTag { get; }
    }
}
