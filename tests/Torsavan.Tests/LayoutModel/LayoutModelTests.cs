/*
 * Checks the layout model's identity types, its checked factories, and the maps between slide and
 * plan coordinates. Ok unwraps a ModelOutcome and fails the test with the rejection and parameter
 * name. The identity tests cover ordinal comparison, ordering by kind across the whole model, and
 * the exact canonical bytes of simple and nested identities. The rejection tests check that each
 * factory names the argument it refused. The frame and place tests trace points, rects, sizes and
 * sides through a flow direction and flips, and back again.
 */
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;
using Xunit;

namespace Torsavan.Tests.LayoutModel;

public class LayoutModelTests
{
    /// <summary>
    /// Assert message shows why a factory refused, so a failing test names the rejection and the
    /// parameter.
    /// </summary>
    private static T Ok<T>(ModelOutcome<T> outcome)
    {
        Assert.True(outcome.TryGetValue(out var value), $"{outcome.Rejection} {outcome.Parameter}");
        return value;
    }

    private static Dyadic D(long v) => Dyadic.FromInteger(v);

    [Fact]
    public void Identities_compare_ordinally_and_write_their_canonical_bytes()
    {
        var a = Ok(NodeId.Create("a"));
        Assert.Equal(a, Ok(NodeId.Create("a")));
        Assert.NotEqual(a, Ok(NodeId.Create("A")));
        // Comparison is by UTF-16 code unit, so "B" (0x42) sorts before "a" (0x61).
        Assert.True(NodeId.Ordinal.Compare(Ok(NodeId.Create("B")), a) < 0);
        Assert.Equal(NodeId.Ordinal.GetHashCode(a), Ok(NodeId.Create("a")).GetHashCode());

        // Kind first across the model: a node sorts before any edge, whatever the text.
        var edge = Ok(EdgeId.Create("ab"));
        Assert.True(ModelIdentity.Order.Compare(Ok(NodeId.Create("z")), edge) < 0);
        // Lane boundaries compare by number, so 2 comes before 10, though as text "10" would sort
        // first.
        Assert.True(Ok(LaneBoundary.Create(2)).CompareTo(Ok(LaneBoundary.Create(10))) < 0);

        // Kind byte, big-endian UTF-16 length, big-endian units; a nested identity writes its own kind.
        Assert.Equal(new byte[] { 2, 0, 0, 0, 2, 0, (byte)'a', 0, (byte)'b' }, Ok(edge.ToCanonicalBytes()));
        var segment = Ok(SegmentRef.Create(edge, 3));
        // Kind 5, then the edge's own 9 bytes, then the index as four big-endian bytes: 1 + 9 + 4
        // gives the length of 14.
        Assert.Equal(new byte[] { 5, 2, 0, 0, 0, 2, 0, (byte)'a', 0, (byte)'b', 0, 0, 0, 3 }, Ok(segment.ToCanonicalBytes()));
        Assert.Equal(14, segment.CanonicalLength);
        Assert.Equal(Ok(SegmentRef.Create(edge, 3)), segment);
    }

    [Theory]
    [InlineData(null, ModelRejection.NullValue)]
    [InlineData("", ModelRejection.EmptyId)]
    [InlineData(" \t", ModelRejection.WhitespaceOnlyId)]
    public void A_bad_user_id_is_rejected_with_its_reason(string? value, ModelRejection expected)
    {
        // All four user id kinds refuse the same input for the same reason.
        foreach (var outcome in new[] { NodeId.Create(value!).Rejection, EdgeId.Create(value!).Rejection, LaneId.Create(value!).Rejection, ObstacleId.Create(value!).Rejection })
            Assert.Equal(expected, outcome);
        var node = NodeId.Create(value!);
        Assert.False(node.TryGetValue(out _));
        Assert.Equal("value", node.Parameter);
    }

    [Fact]
    public void Bad_references_and_shapes_are_rejected_with_the_parameter()
    {
        var edge = Ok(EdgeId.Create("e"));
        // Size with both sides negative reports width, and the rect with min Y 5 above max Y 4
        // reports "min".
        Assert.Equal((ModelRejection.NegativeIndex, "k"), Pair(SegmentRef.Create(edge, -1)));
        Assert.Equal((ModelRejection.NullValue, "edge"), Pair(ArrowRef.Create(null!)));
        Assert.Equal((ModelRejection.UnknownEnumValue, "place"), Pair(PlaceRef.Create(Ok(NodeId.Create("n")), (PhysicalPlace)9)));
        Assert.Equal((ModelRejection.NegativeWidth, "width"), Pair(Size<Slide>.Create(D(-1), D(-1))));
        Assert.Equal((ModelRejection.MinExceedsMaxY, "min"), Pair(Rect<Slide>.Create(new(D(0), D(5)), new(D(1), D(4)))));
        Assert.Equal((ModelRejection.UnknownEnumValue, "direction"), Pair(FrameMap.Create((FlowDirection)7)));
        Assert.Equal((ModelRejection.UnknownEnumValue, "side"), Pair(PlaceMap.Outward((Side)7)));

        static (ModelRejection, string?) Pair<T>(ModelOutcome<T> o) => (o.Rejection, o.Parameter);
    }

    [Fact]
    public void Frame_maps_carry_coordinates_between_slide_and_plan()
    {
        var map = Ok(FrameMap.Create(FlowDirection.RightLeft));
        // Under RightLeft, plan x is slide y and plan y is minus slide x: slide (3, 5) becomes
        // plan (5, -3), and ToSlide undoes it.
        Assert.Equal(new Pt<Plan>(D(5), D(-3)), map.ToPlan(new Pt<Slide>(D(3), D(5))));
        Assert.Equal(new Pt<Slide>(D(3), D(5)), map.ToSlide(new Pt<Plan>(D(5), D(-3))));

        var rect = Ok(Rect<Slide>.Create(new(D(1), D(2)), new(D(4), D(6))));
        var plan = map.ToPlan(rect);
        // Slide rect x 1..4, y 2..6 maps to plan x 2..6 and y -4..-1; after negation the min and
        // max are swapped so min stays below max.
        Assert.Equal((D(2), D(-4), D(6), D(-1)), (plan.MinX, plan.MinY, plan.MaxX, plan.MaxY));
        Assert.Equal(rect, map.ToSlide(plan));

        // LeftRight swaps the axes, so a 3 by 2 slide size becomes 2 by 3 in the plan.
        var size = FrameMap.LeftRight.ToPlan(Ok(Size<Slide>.Create(D(3), D(2))));
        Assert.Equal((D(2), D(3)), (size.Width, size.Height));
    }

    [Theory]
    [InlineData(FlowDirection.TopDown, NativePlace.Top, false, false, PhysicalPlace.Top, Side.Top)]
    [InlineData(FlowDirection.BottomUp, NativePlace.Top, false, false, PhysicalPlace.Top, Side.Bottom)]
    [InlineData(FlowDirection.LeftRight, NativePlace.Left, true, false, PhysicalPlace.Right, Side.Bottom)]
    [InlineData(FlowDirection.RightLeft, NativePlace.Bottom, false, true, PhysicalPlace.Top, Side.Left)]
    public void Place_maps_apply_flips_then_the_flow(FlowDirection direction, NativePlace native, bool flipH, bool flipV, PhysicalPlace physical, Side side)
    {
        var map = Ok(FrameMap.Create(direction));
        var flips = new Flips(flipH, flipV);
        // For example, with LeftRight and a horizontal flip, native Left becomes physical Right
        // and plan side Bottom, and ToNative takes Bottom back to Left.
        Assert.Equal(physical, Ok(PlaceMap.ToPhysical(native, flips)));
        Assert.Equal(side, Ok(PlaceMap.ToPlan(map, native, flips)));
        Assert.Equal(native, Ok(PlaceMap.ToNative(map, side, flips)));
        Assert.Equal(physical, Ok(PlaceMap.ToPhysical(map, side)));

        // The outward normal of the plan side is the physical normal carried into the plan.
        Assert.Equal(map.ToPlan(Ok(PlaceMap.Outward(native, flips))), Ok(PlaceMap.Outward(side)));
        // Carrying a native place through the flips gives the same outward normal as the physical
        // place it maps to.
        Assert.Equal(Ok(PlaceMap.Outward(physical)), Ok(PlaceMap.Outward(native, flips)));
    }
}
