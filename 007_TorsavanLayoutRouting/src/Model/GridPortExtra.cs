using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>
/// A fixed label box together with the edge it annotates and its exact region.
/// </summary>
internal sealed class FixedLabelBox
{
    public FixedLabelBox(int index, PlacedLabel source, ExactRect rect)
    {
        Index = index;
        Source = source;
        Rect = rect;
        // The shape is built once so distance and overlap tests reuse the same four vertices.
        Shape = ConvexShape.FromRect(rect);
    }

    public int Index { get; }

    public PlacedLabel Source { get; }

    /// <summary>
    /// The null-forgiving operator means a label without an edge id yields null here rather than
    /// throwing.
    /// </summary>
    public string EdgeId => Source.EdgeId!;

    public ExactRect Rect { get; }

    public ConvexShape Shape { get; }
}

/// <summary>One occupied half-port. Undeclared anchors occupy too.</summary>
internal readonly record struct OccupiedPortInfo(
    int NodeIndex, Side Side, string EdgeId, PortUse Use, bool Declared);
