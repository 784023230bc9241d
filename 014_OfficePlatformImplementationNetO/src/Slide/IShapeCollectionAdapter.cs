using NetOffice.OfficeApi.Enums;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Seam over a slide's Shapes collection: each Add creates a shape and names it.
/// </summary>
internal interface IShapeCollectionAdapter
{
    global::NetOffice.PowerPointApi.Shape AddShape(MsoAutoShapeType type, string name, float left, float top, float width, float height);
    global::NetOffice.PowerPointApi.Shape AddTextbox(string name, float left, float top, float width, float height);
    global::NetOffice.PowerPointApi.Shape AddPolyline(string name, float[,] safeArrayOfPoints);
    global::NetOffice.PowerPointApi.Shape AddLine(string name, float x1, float y1, float x2, float y2);
    /// <summary>Sets an adjustment on the auto shape added last.</summary>
    void ApplyAdjustment(int oneBasedIndex, float value);
}
