namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Seam that lists a slide's shapes, in slide order, for lookups.
/// </summary>
internal interface IShapeLookupSource
{
    IReadOnlyList<IShapeLookupEntry> GetAll();
}
