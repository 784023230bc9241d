/*
 * Immutable description of one auto shape: a name, its shape type, its position and size as a
 * ShapeGeometry, and an optional fill, line, text, tag and corner adjustment, all fixed at
 * construction and read back through getters.
 */
using OfficePlatform.Contracts.ValueObjects;

namespace OfficePlatform.Contracts.Specs
{
    public sealed class AutoShapeSpec
    {
        /// <summary>
        /// Fill, line, text, tag and corner adjustment may be left null, and nothing here
        /// substitutes a default for them.
        /// </summary>
        public AutoShapeSpec(
            string name,
            Enums.AutoShapeType shapeType,
            ShapeGeometry geometry,
            FillSpec fill = null,
            LineSpec line = null,
            TextSpec text = null,
            string metadataTag = null,
            float? cornerRadiusAdjustment = null)
        {
            Name = name;
            ShapeType = shapeType;
            Geometry = geometry;
            Fill = fill;
            Line = line;
            Text = text;
            MetadataTag = metadataTag;
            CornerRadiusAdjustment = cornerRadiusAdjustment;
        }

        public string Name { get; }
        public Enums.AutoShapeType ShapeType { get; }
        public ShapeGeometry Geometry { get; }
        public FillSpec Fill { get; }
        public LineSpec Line { get; }
        public TextSpec Text { get; }
        public string MetadataTag { get; }
        public float? CornerRadiusAdjustment { get; }

        /// <summary>
        /// Returns a copy that differs only in geometry; every other member is passed through
        /// unchanged, so the Fill, Line and Text objects are shared by reference between the two
        /// specs.
        /// </summary>
        public AutoShapeSpec WithGeometry(ShapeGeometry geometry) =>
            new AutoShapeSpec(Name, ShapeType, geometry, Fill, Line, Text, MetadataTag, CornerRadiusAdjustment);
    }
}
