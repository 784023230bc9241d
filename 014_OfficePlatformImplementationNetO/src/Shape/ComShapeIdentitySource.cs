using System;
using OfficePlatform.Implementation.NetOffice.Helpers;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi;

namespace OfficePlatform.Implementation.NetOffice.Shape;

/// <summary>
/// Production source — wraps a <see cref="global::NetOffice.PowerPointApi.Shape"/> COM proxy. Each identity property and tag operation is a pure pass-through; the <see cref="IShapeIdentitySource"/> seam enables mock injection for hosts where COM Shape proxies cannot be mocked.
/// </summary>
internal sealed class ComShapeIdentitySource : IShapeIdentitySource
{
    private readonly global::NetOffice.PowerPointApi.Shape _shape;

    public ComShapeIdentitySource(global::NetOffice.PowerPointApi.Shape shape)
    {
        _shape = shape ?? throw new ArgumentNullException(nameof(shape));
    }

    public string Name { get => _shape.Name; set => _shape.Name = value; }

    public string AlternativeText { get => _shape.AlternativeText; set => _shape.AlternativeText = value; }

    public MsoTriState Visible { get => _shape.Visible; set => _shape.Visible = value; }

    public void AddTag(string key, string value) => _shape.Tags.Add(key, value);

    public void DeleteTag(string key) => _shape.Tags.Delete(key);

    public string? ReadTag(string key)
    {
        var raw = _shape.Tags[key];
        // Both null and empty results map to null, so a tag stored with an empty value cannot be
        // told apart from a missing one.
        return string.IsNullOrEmpty(raw) ? null : raw;
    }
}
