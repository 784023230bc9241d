using OfficeApi = NetOffice.OfficeApi;
using Enums = NetOffice.OfficeApi.Enums;

namespace OfficePlatform.Implementation.NetOffice.Shape
{
    /// <summary>
    /// Seam over the <c>Shape</c> properties and methods that
    /// <see cref="Handlers.ShapeIdentityHandler"/> normally drives directly against
    /// <c>NetOffice.PowerPointApi.Shape</c>: identity (<c>Name</c>, <c>AlternativeText</c>),
    /// state (<c>Visible</c>), and the tag storage API (<c>Tags.Add</c>, <c>Tags.Delete</c>,
    /// <c>Tags.Item</c>).
    /// <para>
    /// The only production implementation lives in
    /// <c>PowerPointClientSource/ShapeIdentityHandler.cs</c>; the abstraction exists purely to let
    /// the handler's non-COM logic be unit tested with a hand-written fake — no live PowerPoint
    /// instance required.
    /// </para>
    /// </summary>
    internal interface IShapeIdentitySource
    {
        /// <summary>Gets or sets <c>Shape.Name</c>.</summary>
        string Name { get; set; }

        /// <summary>Gets or sets <c>Shape.AlternativeText</c>.</summary>
        string AlternativeText { get; set; }

        /// <summary>Gets or sets <c>Shape.Visible</c>.</summary>
        Enums.MsoTriState Visible { get; set; }

        /// <summary>Calls <c>Shape.Tags.Add(key, value)</c>.</summary>
        void AddTag(string key, string value);

        /// <summary>
        /// Calls <c>Shape.Tags.Delete(key)</c>. Deleting a tag that does not exist raises in
        /// PowerPoint — callers guard with <see cref="ReadTag"/> when that distinction matters.
        /// </summary>
        void DeleteTag(string key);

        /// <summary>
        /// Calls <c>Shape.Tags.Item(key)</c> and returns the stored value, or <c>null</c> if the tag
        /// does not exist.
        /// </summary>
        string ReadTag(string key);
    }
}
