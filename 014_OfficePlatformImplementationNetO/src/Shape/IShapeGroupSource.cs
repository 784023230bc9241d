using System;
using OfficeApi = NetOffice.OfficeApi;
using Enums = NetOffice.OfficeApi.Enums;

namespace OfficePlatform.Implementation.NetOffice.Shape
{
    /// <summary>
    /// Seam over the COM calls that <see cref="Handlers.ShapeGroupHandler"/> normally drives
    /// directly against <c>NetOffice.PowerPointApi.Shape</c>: <c>Child</c>,
    /// <c>ParentGroup.Name</c>, <c>Type</c>, and the <c>GroupItems</c> enumeration.
    /// <para>
    /// The only production implementation lives in
    /// <c>PowerPointClientSource/ShapeGroupHandler.cs</c>; the abstraction exists purely to let
    /// the handler's non-COM logic be unit tested with a hand-written fake — no live PowerPoint
    /// instance required.
    /// </para>
    /// </summary>
    internal interface IShapeGroupSource
    {
        /// <summary>
        /// Raw <c>Shape.Child</c> value — <c>msoTrue</c> for a shape nested inside another
        /// group, <c>msoFalse</c> otherwise. Consumed by the shape-dump tool to serialize
        /// <c>IsChild</c> alongside <see cref="ParentGroupName"/>, which only exposes this flag
        /// transitively (non-null implies a true child).
        /// </summary>
        Enums.MsoTriState Child { get; }

        /// <summary>
        /// Name of this shape's immediate parent group, or <c>null</c> if the shape is not a
        /// child of any group. Mirrors the COM behavior of <c>Shape.ParentGroup</c> raising when
        /// the shape is not nested.
        /// </summary>
        string ParentGroupName { get; }

        /// <summary>
        /// Raw <c>Shape.Type</c> value. The shape-dump tool maps this into its own
        /// <c>GeometryType</c> contract vocabulary.
        /// </summary>
        Enums.MsoShapeType ShapeType { get; }

        /// <summary>
        /// Count of leaf items inside a group (<c>GroupItems.Count</c>) — the tool's
        /// <c>GroupChildCount</c>. Only called when the shape's <c>Type</c> is group; non-grouped
        /// and child-inside-a-group shapes never reach this member on the implementation side.
        /// </summary>
        int GroupItemCount { get; }

        /// <summary>
        /// Returns the group item at the 1-based <paramref name="oneBasedIndex"/> as an opaque
        /// boxed handle, letting a caller recurse into nested children without the source
        /// interface itself being generic.
        /// </summary>
        object GetGroupItem(int oneBasedIndex);
    }
}
