using OfficeApi = NetOffice.OfficeApi;
using Enums = NetOffice.OfficeApi.Enums;

namespace OfficePlatform.Implementation.NetOffice.Shape
{
    /// <summary>
    /// Seam over the COM calls that <see cref="Handlers.ShapeGeometryHandler"/> normally drives
    /// directly against <c>NetOffice.PowerPointApi.Shape</c>: the <c>Width</c>,
    /// <c>Height</c>, <c>Left</c>, <c>Top</c>, <c>Rotation</c>, <c>Flip</c>, <c>ZOrder</c>,
    /// and <c>Adjustments</c> members.
    /// <para>
    /// The only production implementation lives in
    /// <c>PowerPointClientSource/ShapeGeometryHandler.cs</c>; the abstraction exists purely to let
    /// the handler's non-COM logic be unit tested with a hand-written fake — no live PowerPoint
    /// instance required.
    /// </para>
    /// </summary>
    internal interface IShapeGeometrySource
    {
        /// <summary>Gets or sets <c>Shape.Left</c>, in points.</summary>
        float Left { get; set; }

        /// <summary>Gets or sets <c>Shape.Top</c>, in points.</summary>
        float Top { get; set; }

        /// <summary>Gets or sets <c>Shape.Width</c>, in points.</summary>
        float Width { get; set; }

        /// <summary>Gets or sets <c>Shape.Height</c>, in points.</summary>
        float Height { get; set; }

        /// <summary>Gets or sets <c>Shape.Rotation</c>, in degrees.</summary>
        float Rotation { get; set; }

        /// <summary>Calls <c>Shape.Flip(cmd)</c>.</summary>
        void Flip(Enums.MsoFlipCmd cmd);

        /// <summary>Calls <c>Shape.ZOrder(cmd)</c>.</summary>
        void ZOrder(Enums.MsoZOrderCmd cmd);

        /// <summary>
        /// Calls <c>Shape.Adjustments.Item(oneBasedIndex) = value</c>.
        /// </summary>
        void SetAdjustment(int oneBasedIndex, float value);

        /// <summary>
        /// Reads a single adjustment value — the inverse of <see cref="SetAdjustment"/> — for the
        /// shape-dump tool to serialize every adjustment a AutoShape carries without needing to hardcode
        /// which ones are non-default per shape.
        /// </summary>
        /// <param name="oneBasedIndex"><c>Shape.Adjustments.Item</c> index, 1-based.</param>
        float ReadAdjustment(int oneBasedIndex);

        /// <summary>
        /// Whether the shape is currently flipped along this axis. Used by the shape-dump tool
        /// to serialize <c>Flip.HorizontalFlipped</c>/<c>VerticalFlipped</c>.
        /// </summary>
        bool IsFlippedHorizontally { get; }

        /// <inheritdoc cref="IsFlippedHorizontally"/>
        bool IsFlippedVertically { get; }
    }
}
