namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Seam over a slide's shape collection for name-based search; indexes are 1-based.
/// </summary>
internal interface IComSlideShapes
{
    int Count { get; }
    string GetName(int oneBasedIndex);
    global::NetOffice.PowerPointApi.Shape GetShape(int oneBasedIndex);
}
