/*
 * Creates shapes on one slide's Shapes collection and names each one straight after it is created.
 * Only AddShape records the shape it creates, so ApplyAdjustment acts on the most recent AddShape
 * result, and textboxes, polylines or lines added later do not change that target.
 */
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Thin COM adapter around PowerPoint Shapes.
/// </summary>
internal sealed class ComShapeCollectionAdapter : IShapeCollectionAdapter
{
    private readonly Shapes _shapes;
    /// <summary>
    /// Null until the first AddShape call; each later AddShape call replaces it.
    /// </summary>
    private global::NetOffice.PowerPointApi.Shape? _lastCreatedShape;

    public ComShapeCollectionAdapter(global::NetOffice.PowerPointApi.Slide slide)
    {
        if (slide is null)
            throw new ArgumentNullException(nameof(slide));

        _shapes = slide.Shapes;
    }

    public global::NetOffice.PowerPointApi.Shape AddShape(MsoAutoShapeType type, string name, float left, float top, float width, float height)
    {
        var shape = _shapes.AddShape(type, left, top, width, height);
        // The name is set on the returned shape right after creation, so the shape can later be
        // found by name.
        shape.Name = name;
        _lastCreatedShape = shape;
        return shape;
    }

    public global::NetOffice.PowerPointApi.Shape AddTextbox(string name, float left, float top, float width, float height)
    {
        var shape = _shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, left, top, width, height);
        shape.Name = name;
        return shape;
    }

    public global::NetOffice.PowerPointApi.Shape AddPolyline(string name, float[,] safeArrayOfPoints)
    {
        var shape = _shapes.AddPolyline(safeArrayOfPoints);
        shape.Name = name;
        return shape;
    }

    public global::NetOffice.PowerPointApi.Shape AddLine(string name, float x1, float y1, float x2, float y2)
    {
        var shape = _shapes.AddLine(x1, y1, x2, y2);
        shape.Name = name;
        return shape;
    }

    /// <summary>
    /// Must follow at least one AddShape call, and throws InvalidOperationException otherwise; the
    /// index is passed unchanged to the shape's Adjustments indexer.
    /// </summary>
    public void ApplyAdjustment(int oneBasedIndex, float value)
    {
        if (_lastCreatedShape is null)
        {
            throw new InvalidOperationException("No shape has been created yet.");
        }

        // Writes to the last AddShape result even when other kinds of shapes were added after it.
        _lastCreatedShape.Adjustments[oneBasedIndex] = value;
    }
}
