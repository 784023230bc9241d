using System.Collections.Generic;
using OfficePlatform.Contracts.ValueObjects;

namespace OfficePlatform.Contracts
{
    /// <summary>
    /// One shape on a slide: its identity, geometry and look, read and written live.
    /// </summary>
    public interface IShape
    {
        string Name { get; }

        /// <summary>
        /// Free text the add-in stores on the shape; null when none was stored.
        /// </summary>
        string MetadataTag { get; set; }

        /// <summary>
        /// The host's raw shape type and auto-shape type codes; null where the host has none.
        /// </summary>
        int? NativeShapeType { get; }
        int? NativeAutoShapeType { get; }

        ShapeGeometry ReadGeometry();
        void SetPosition(float left, float top);
        void SetSize(float width, float height);
        void SetAdjustment(int oneBasedIndex, float value);

        void ApplyFill(FillSpec spec);
        void ApplyLine(LineSpec spec);
        void ApplyText(TextSpec spec);
        void ApplyEffects(EffectsSpec spec);

        FillSpec ReadFill();
        LineSpec ReadLine();
        /// <summary>
        /// Null for a shape that has no text frame.
        /// </summary>
        TextSpec ReadText();
        EffectsSpec ReadEffects();
        IReadOnlyList<(float X, float Y)> ReadPolylinePoints();
    }
}
