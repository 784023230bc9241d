/*
 * Tests the slide wrapper's shape operations: exact and prefix lookup, single and batch delete,
 * grouping and ungrouping, and batch z-order changes. Each test starts from a fresh application
 * with one blank slide from SlideFixture, adds shapes through the wrapper or the native shape
 * collection, then reads names back through GetAll. The expected name orders show that GetAll
 * lists shapes back to front, so a shape brought to the front comes last.
 */
using NetOffice.OfficeApi.Enums;
using OfficePlatform.Contracts;
using OfficePlatform.Contracts.Enums;
using OfficePlatform.Contracts.Specs;
using OfficePlatform.Contracts.ValueObjects;
using OfficePlatform.Implementation.NetOffice;
using Xunit;

namespace Torsavan.Tests.OfficePlatformNetOffice;

public class ShapeLifecycleTests
{
    /// <summary>
    /// Places 10 by 10 rectangles in one row along the top edge, 20 apart (left 0, 20, 40 and so
    /// on), so the bounds of any two are easy to work out.
    /// </summary>
    private static ISlide SlideWith(params string[] names)
    {
        var (app, _) = SlideFixture.NewApp();
        var slide = new NetOfficeSlideService(app).ForActiveSlide();
        var left = 0f;
        foreach (var name in names)
        {
            slide.AddAutoShape(new AutoShapeSpec(name, AutoShapeType.Rectangle, new ShapeGeometry(left, 0, 10, 10)));
            left += 20f;
        }
        return slide;
    }

    private static string[] Names(ISlide slide) => slide.GetAll().Select(s => s.Name).ToArray();

    [Fact]
    public void FindsAndDeletesByName()
    {
        var slide = SlideWith("node_a", "node_b", "edge_a", "other");

        Assert.Equal("node_a", slide.FindFirstByPrefix("node_").Name);
        Assert.Equal(new[] { "node_a", "node_b" }, slide.FindAllByPrefix("node_").Select(s => s.Name));
        // Lookup by exact name is case-sensitive, so "Node_a" matches nothing.
        Assert.Null(slide.FindByName("Node_a"));

        // Batch delete does not throw on an unknown name; it counts what it removed and returns
        // the names it could not find.
        var result = slide.Delete(new[] { "node_b", "missing" });
        Assert.Equal(1, result.DeletedCount);
        Assert.Equal(new[] { "missing" }, result.NotFound);
        Assert.False(slide.Exists("node_b"));
        // Single delete returns true once, then false when the name is already gone.
        Assert.True(slide.Delete("edge_a"));
        Assert.False(slide.Delete("edge_a"));
        // Only node_a still has the prefix at this point, so the count is 1.
        Assert.Equal(1, slide.DeleteAllByPrefix("node_"));
        Assert.Equal(new[] { "other" }, Names(slide));
    }

    [Fact]
    public void GroupsAndUngroupsByName()
    {
        var slide = SlideWith("n_1", "n_2", "n_3");

        var group = slide.Group(new[] { "n_1", "n_2" }, "grp");
        Assert.Equal("grp", group.Name);
        Assert.Equal((int)MsoShapeType.msoGroup, group.NativeShapeType);
        // n_1 spans 0 to 10 and n_2 spans 20 to 30, so the group's bounds are left 0, width 30.
        Assert.Equal(new ShapeGeometry(0, 0, 30, 10), group.ReadGeometry());
        Assert.Equal(new[] { "grp", "n_3" }, Names(slide));

        var parts = slide.Ungroup("grp");
        Assert.Equal(new[] { "n_1", "n_2" }, parts.Select(s => s.Name));
        Assert.Equal(new[] { "n_1", "n_2", "n_3" }, Names(slide));
        // Ungrouping a shape that is not a group gives an empty result instead of throwing.
        Assert.Empty(slide.Ungroup("n_3"));
    }

    [Fact]
    public void GroupNeedsTwoMatchingShapes()
    {
        var slide = SlideWith("n_1", "n_2");
        // Only one of the two names matches, and grouping needs at least two shapes, so the call
        // throws.
        Assert.Throws<InvalidOperationException>(() => slide.Group(new[] { "n_1", "missing" }, "grp"));
    }

    [Fact]
    public void AppliesZOrdersAndListsMissingNames()
    {
        var slide = SlideWith("a", "b", "c");

        var result = slide.ApplyZOrders(new Dictionary<string, int>
        {
            ["a"] = (int)MsoZOrderCmd.msoBringToFront,
            ["c"] = (int)MsoZOrderCmd.msoSendBackward,
            ["x"] = (int)MsoZOrderCmd.msoSendToBack,
        });

        // x is not on the slide, so only two commands apply and x is reported missing.
        Assert.Equal(2, result.AppliedCount);
        Assert.Equal(new[] { "x" }, result.Missing);
        // a to the front gives b, c, a; c one step back gives c, b, a.
        Assert.Equal(new[] { "c", "b", "a" }, Names(slide));
    }

    [Fact]
    public void DuplicateNamesTakeTheFirstShapeInBatchDeleteAndZOrders()
    {
        // The shapes are added through the native collection so that two of them share the name
        // dup.
        var (app, native) = SlideFixture.NewApp();
        foreach (var name in new[] { "dup", "dup", "other" })
            native.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 0, 0, 10, 10).Name = name;
        var slide = new NetOfficeSlideService(app).ForActiveSlide();

        var orders = slide.ApplyZOrders(new Dictionary<string, int> { ["dup"] = (int)MsoZOrderCmd.msoBringToFront });
        Assert.Equal(1, orders.AppliedCount);
        // Only the first dup (the backmost) moves to the front, and batch delete then removes the
        // first dup in the list, which is the one that moved.
        Assert.Equal(new[] { "dup", "other", "dup" }, Names(slide));
        Assert.Equal(1, slide.Delete(new[] { "dup" }).DeletedCount);
        Assert.Equal(new[] { "other", "dup" }, Names(slide));
    }
}
