using System.Collections.Generic;
using OfficePlatform.Contracts.ValueObjects;

namespace OfficePlatform.Contracts.Specs
{
    /// <summary>
    /// Open path through Points in slide coordinates. Line is stored without a null check. It has
    /// no equality override.
    /// </summary>
    public sealed class PolylineSpec
    {
        public PolylineSpec(
            string name,
            IReadOnlyList<(float X, float Y)> points,
            LineSpec line,
            string metadataTag = null)
        {
            Name = name;
            Points = points;
            Line = line;
            MetadataTag = metadataTag;
        }

        public string Name { get; }
        public IReadOnlyList<(float X, float Y)> Points { get; }
        public LineSpec Line { get; }
        public string MetadataTag { get; }
    }
}
