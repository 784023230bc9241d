/*
 * Builds an immutable label placement for one edge through Create, deriving its exact rectangle
 * and convex shape from a float box.
 */
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;

namespace Torsavan.Layout.Routing.Model;

/// <summary>The chosen placement of one edge's label.</summary>
internal sealed class LabelPlacement
{
    private LabelPlacement(SceneEdge edge, Box box, ExactRect rect, int intendedCarrier)
    {
        Edge = edge;
        Box = box;
        Rect = rect;
        Shape = ConvexShape.FromRect(rect);
        IntendedCarrier = intendedCarrier;
    }

    public SceneEdge Edge { get; }
    public int EdgeIndex => Edge.Index;
    public string EdgeId => Edge.Id;
    public Box Box { get; }
    public ExactRect Rect { get; }
    public ConvexShape Shape { get; }
    public int IntendedCarrier { get; }

    public static LabelPlacement Create(MeterGate gate, SceneEdge edge, Box box, int intendedCarrier)
    {
        gate.Charge(32);
        // Adding 0f leaves every value unchanged except negative zero, which becomes positive zero
        // before the exact rectangle is derived.
        var nudged = new Box(box.X + 0f, box.Y + 0f, box.Width + 0f, box.Height + 0f);
        return new LabelPlacement(edge, nudged, ExactRect.FromBox(nudged), intendedCarrier);
    }
}
