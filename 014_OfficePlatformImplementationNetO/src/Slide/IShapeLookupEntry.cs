namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// One shape found on the slide: its name as read and the native shape.
/// </summary>
internal interface IShapeLookupEntry
{
    string Name { get; }
    global::NetOffice.PowerPointApi.Shape? NativeShape { get; }
}
