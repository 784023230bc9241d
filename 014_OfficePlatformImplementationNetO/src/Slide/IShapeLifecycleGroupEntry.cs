namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// A group shape on the slide, which can also be taken apart.
/// </summary>
internal interface IShapeLifecycleGroupEntry : IShapeLifecycleEntry
{
    /// <summary>Ungroups the shape and returns its former members.</summary>
    IReadOnlyList<IShapeLifecycleEntry> Ungroup();
}
