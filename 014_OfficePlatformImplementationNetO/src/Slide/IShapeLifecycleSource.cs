namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Seam over a slide's shapes for the lifecycle manager.
/// </summary>
internal interface IShapeLifecycleSource
{
    IReadOnlyList<IShapeLifecycleEntry> GetAll();
    /// <summary>Groups the shapes with the given names; null when fewer than two match.</summary>
    IShapeLifecycleGroupEntry? Group(IEnumerable<string> names, string groupName);
}
