/*
 * Tests NetOfficeSlideService: picking a slide from the active window or by 1-based index, the
 * errors for an index out of range or a missing presentation, slide size, and the selection
 * wrapper's align, distribute, group and ungroup commands. In the selection tests the shapes are
 * selected through the native Shapes.Range(...).Select() before GetCurrentSelection, and geometry
 * is then read back through the slide wrapper.
 */
using NetOffice.PowerPointApi;
using NetOffice.PowerPointApi.Enums;
using OfficePlatform.Contracts.Enums;
using OfficePlatform.Contracts.Specs;
using OfficePlatform.Contracts.ValueObjects;
using OfficePlatform.Implementation.NetOffice;
using Xunit;

namespace Torsavan.Tests.OfficePlatformNetOffice;

public class SlideServiceTests
{
    [Fact]
    public void ForSlideAndForActiveSlideFollowThePresentation()
    {
        var (app, _) = SlideFixture.NewApp();
        // Adds a second slide so that index 2 exists for the checks that follow.
        app.ActivePresentation.Slides.Add(2, PpSlideLayout.ppLayoutBlank);
        var service = new NetOfficeSlideService(app);

        Assert.Equal(1, service.ForActiveSlide().SlideIndex);
        app.ActiveWindow.View.GotoSlide(2);
        // After GotoSlide(2), ForActiveSlide returns slide 2, so the active slide is looked up
        // again on each call rather than fixed when the service is built.
        Assert.Equal(2, service.ForActiveSlide().SlideIndex);
        var second = service.ForSlide(2);
        Assert.True(second.IsAvailable);
        // A new presentation here measures 960 by 540 points.
        Assert.Equal(960f, second.GetSlideSize().Width);
        Assert.Equal(540f, second.GetSlideSize().Height);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(3)]
    public void ForSlideOutsideTheSlidesThrows(int index)
    {
        var (app, _) = SlideFixture.NewApp();
        app.ActivePresentation.Slides.Add(2, PpSlideLayout.ppLayoutBlank);
        Assert.Throws<ArgumentOutOfRangeException>(() => new NetOfficeSlideService(app).ForSlide(index));
    }

    [Fact]
    public void NoPresentationGivesInvalidOperation()
    {
        // A new Application with no open presentation makes both ways of getting a slide throw.
        var service = new NetOfficeSlideService(new Application());
        Assert.Throws<InvalidOperationException>(() => service.ForActiveSlide());
        Assert.Throws<InvalidOperationException>(() => service.ForSlide(1));
    }

    [Fact]
    public void SelectionAlignsDistributesGroupsAndUngroups()
    {
        var (app, native) = SlideFixture.NewApp();
        var service = new NetOfficeSlideService(app);
        var slide = service.ForActiveSlide();
        slide.AddAutoShape(new AutoShapeSpec("a", AutoShapeType.Rectangle, new ShapeGeometry(0, 10, 10, 10)));
        slide.AddAutoShape(new AutoShapeSpec("b", AutoShapeType.Rectangle, new ShapeGeometry(50, 30, 20, 20)));
        slide.AddAutoShape(new AutoShapeSpec("c", AutoShapeType.Rectangle, new ShapeGeometry(200, 100, 10, 10)));
        // The native range takes 1-based positions, so this selects all three shapes.
        native.Shapes.Range(new[] { 1, 2, 3 }).Select();
        var selection = service.GetCurrentSelection();

        Assert.Equal(3, selection.GetCount());
        Assert.Equal(new[] { "a", "b", "c" }, selection.GetShapeNames());
        // Aligning to the top of the selection moves every shape to the smallest top, which is 10
        // from a, so b moves up from 30.
        selection.Align(AlignCommand.Top, relativeToSlide: false);
        selection.Distribute(DistributeCommand.Horizontal, relativeToSlide: false);
        Assert.Equal(new[] { 10f, 10f, 10f }, slide.GetAll().Select(s => s.ReadGeometry().Top));
        // Span 0..210 holds 40 of width, so the two gaps are 85 each.
        Assert.Equal(new[] { 0f, 95f, 200f }, slide.GetAll().Select(s => s.ReadGeometry().Left));

        var group = selection.Group();
        Assert.Equal(1, native.Shapes.Count);
        // The group spans left 0 to 210. Its tops are all 10 and b is 20 tall, so its height is
        // 20.
        Assert.Equal(new ShapeGeometry(0, 10, 210, 20), group.ReadGeometry());
        // UngroupAll returns how many shapes it released from groups, here all three.
        Assert.Equal(3, selection.UngroupAll());
        Assert.Equal(new[] { "a", "b", "c" }, slide.GetAll().Select(s => s.Name));
    }

    [Theory]
    [InlineData(AlignCommand.Right, false, 210f)]
    [InlineData(AlignCommand.Center, false, 105f)]
    [InlineData(AlignCommand.Right, true, 960f)]
    public void AlignUsesTheSelectionBoundsOrTheSlide(AlignCommand command, bool relativeToSlide, float expectedEdge)
    {
        var (app, native) = SlideFixture.NewApp();
        var service = new NetOfficeSlideService(app);
        var slide = service.ForActiveSlide();
        slide.AddAutoShape(new AutoShapeSpec("a", AutoShapeType.Rectangle, new ShapeGeometry(0, 0, 10, 10)));
        slide.AddAutoShape(new AutoShapeSpec("b", AutoShapeType.Rectangle, new ShapeGeometry(190, 0, 20, 10)));
        native.Shapes.Range(new[] { 1, 2 }).Select();

        service.GetCurrentSelection().Align(command, relativeToSlide);

        // Measures each shape's centre for Center and its right edge otherwise, matching the edge
        // the command aligns.
        var edges = slide.GetAll().Select(s => s.ReadGeometry()).Select(g => command == AlignCommand.Center ? g.Left + g.Width / 2 : g.Left + g.Width);
        Assert.All(edges, e => Assert.Equal(expectedEdge, e));
    }

    [Fact]
    public void GroupingFewerThanTwoSelectedGivesNull()
    {
        var (app, native) = SlideFixture.NewApp();
        var service = new NetOfficeSlideService(app);
        service.ForActiveSlide().AddAutoShape(new AutoShapeSpec("a", AutoShapeType.Rectangle, new ShapeGeometry(0, 0, 10, 10)));
        native.Shapes.Range(new[] { 1 }).Select();

        // With one shape selected there is nothing to group, so Group returns null, and with no
        // group in the selection UngroupAll returns 0.
        Assert.Null(service.GetCurrentSelection().Group());
        Assert.Equal(0, service.GetCurrentSelection().UngroupAll());
    }
}
