using OfficePlatform.Contracts.ValueObjects;

namespace OfficePlatform.Contracts.Specs
{
    /// <summary>
    /// Build specification for a text box. Text may be null and is stored as null. It has no
    /// equality override.
    /// </summary>
    public sealed class TextBoxSpec
    {
        public TextBoxSpec(
            string name,
            ShapeGeometry geometry,
            TextSpec text = null,
            string metadataTag = null)
        {
            Name = name;
            Geometry = geometry;
            Text = text;
            MetadataTag = metadataTag;
        }

        public string Name { get; }
        public ShapeGeometry Geometry { get; }
        public TextSpec Text { get; }
        public string MetadataTag { get; }
    }
}
