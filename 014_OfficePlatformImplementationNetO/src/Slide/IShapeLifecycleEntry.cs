namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// One shape on the slide that can be deleted or moved in the stacking order.
/// </summary>
internal interface IShapeLifecycleEntry
{
    string Name { get; }
    global::NetOffice.PowerPointApi.Shape NativeShape { get; }
    void Delete();
    /// <summary>The value is an MsoZOrderCmd code.</summary>
    void SetZOrder(int order);
}
