/*
 * Checks that shapes drawn through the NetOffice slide service read back as the specs that made
 * them. Each test starts a fresh fixture app and calls ForActiveSlide on it. It adds shapes by
 * spec and reads them back through the returned wrappers or the native objects. The shape name is
 * the key across calls. The same name and kind updates the existing native shape. A different kind
 * replaces it. A polyline is kept only while its points move within a tolerance. After all of
 * these, the slide still holds one shape.
 */
using NetOffice.OfficeApi.Enums;
using OfficePlatform.Contracts.Enums;
using OfficePlatform.Contracts.Specs;
using OfficePlatform.Contracts.ValueObjects;
using OfficePlatform.Implementation.NetOffice;
using Xunit;

namespace Torsavan.Tests.OfficePlatformNetOffice;

public class ShapeFactoryTests
{
    /// <summary>
    /// Shared colour for fonts and lines; specs compare by value, so one instance serves every
    /// test.
    /// </summary>
    private static readonly OfficeColor Black = new OfficeColor(0, 0, 0);

    [Fact]
    public void AutoShapeWithFillLineTextAndEffectsReadsBack()
    {
        var (app, _) = SlideFixture.NewApp();
        var slide = new NetOfficeSlideService(app).ForActiveSlide();
        var fill = FillSpec.Solid(new OfficeColor(10, 20, 30));
        var line = new LineSpec(new OfficeColor(200, 0, 0), 2f, DashStyle.Dash, endArrow: ArrowSpec.Triangle);
        var text = new TextSpec("Start", new FontSpec("Arial", 12f, Black, bold: true), TextAlignment.Center, verticalAnchor: VerticalAnchor.Middle);

        // The trailing 0.2f is read back later as the native shape's first adjustment.
        var shape = slide.AddAutoShape(new AutoShapeSpec("node_1", AutoShapeType.RoundedRectangle,
            new ShapeGeometry(10, 20, 100, 50), fill, line, text, "meta", 0.2f));
        shape.ApplyEffects(new EffectsSpec(
            new ShadowSpec(true, Black, blur: 4f, distance: 3f, angle: 90f, opacity: 0.5f),
            new GlowSpec(true, new OfficeColor(255, 255, 0), 5f, 0.8f),
            new SoftEdgeSpec(true, 2f)));

        var back = slide.FindByName("node_1");
        Assert.Equal(new ShapeGeometry(10, 20, 100, 50), back.ReadGeometry());
        Assert.Equal((int)MsoAutoShapeType.msoShapeRoundedRectangle, back.NativeAutoShapeType);
        Assert.Equal(fill, back.ReadFill());
        Assert.Equal(line, back.ReadLine());
        Assert.Equal(text, back.ReadText());
        Assert.Equal("meta", back.MetadataTag);
        // Native adjustments are indexed from 1, so this is the first adjustment value.
        Assert.Equal(0.2f, ((NetOfficeShape)back).NativeShape.Adjustments[1]);
        var effects = back.ReadEffects();
        // Shadow and glow values are compared to three decimal places because they round-trip
        // through the native shape. Glow radius and soft edge are compared exactly.
        Assert.Equal(3f, effects.Shadow.Distance, 3);
        Assert.Equal(90f, effects.Shadow.Angle, 3);
        Assert.Equal(0.5f, effects.Shadow.Opacity, 3);
        Assert.Equal(5f, effects.Glow.Radius);
        Assert.Equal(0.8f, effects.Glow.Opacity, 3);
        Assert.Equal(new SoftEdgeSpec(true, 2f), effects.SoftEdge);
    }

    [Fact]
    public void TextBoxLinePolylineAndCurveAreDrawnFromTheirSpecs()
    {
        var (app, _) = SlideFixture.NewApp();
        var slide = new NetOfficeSlideService(app).ForActiveSlide();

        var box = slide.AddTextBox(new TextBoxSpec("label_1", new ShapeGeometry(0, 0, 80, 20), new TextSpec("yes", new FontSpec("Arial", 10f, Black))));
        var edge = slide.AddLine(new LineShapeSpec("edge_1", 10, 10, 110, 60, new LineSpec(Black, endArrow: ArrowSpec.Triangle)));
        var route = slide.AddPolyline(new PolylineSpec("route_1", new[] { (0f, 0f), (50f, 0f), (50f, 40f) }, new LineSpec(Black, dashStyle: DashStyle.Dot)));
        var curve = slide.AddBezier(new BezierSpec("curve_1", (0f, 0f), (10f, 30f), (40f, 30f), (50f, 0f), new LineSpec(Black)));

        Assert.Equal((int)MsoShapeType.msoTextBox, box.NativeShapeType);
        Assert.Equal("yes", box.ReadText().Content);
        // A straight line reads back as its two end points in spec order.
        Assert.Equal(new[] { (10f, 10f), (110f, 60f) }, edge.ReadPolylinePoints());
        Assert.Equal(ArrowStyle.Triangle, edge.ReadLine().EndArrow.Style);
        Assert.Equal((int)MsoShapeType.msoFreeform, route.NativeShapeType);
        // A polyline's geometry is the bounding box of its points: x spans 0 to 50 and y spans 0
        // to 40, giving (0, 0, 50, 40).
        Assert.Equal(new ShapeGeometry(0, 0, 50, 40), route.ReadGeometry());
        Assert.Equal(DashStyle.Dot, route.ReadLine().DashStyle);
        // A Bézier curve reads back as its four control points, start and end included.
        Assert.Equal(new[] { (0f, 0f), (10f, 30f), (40f, 30f), (50f, 0f) }, curve.ReadPolylinePoints());
        // GetAll lists shapes in the order they were added, by name.
        Assert.Equal(new[] { "label_1", "edge_1", "route_1", "curve_1" }, slide.GetAll().Select(s => s.Name));
    }

    [Fact]
    public void SameNameUpdatesInPlaceAndOtherTypeReplaces()
    {
        var (app, native) = SlideFixture.NewApp();
        var slide = new NetOfficeSlideService(app).ForActiveSlide();
        var first = slide.AddAutoShape(new AutoShapeSpec("n", AutoShapeType.Rectangle, new ShapeGeometry(0, 0, 10, 10)));

        // Same name and same kind: the first native shape is kept and only its geometry changes.
        var moved = slide.AddAutoShape(new AutoShapeSpec("n", AutoShapeType.Rectangle, new ShapeGeometry(5, 6, 20, 30)));
        Assert.Same(((NetOfficeShape)first).NativeShape, ((NetOfficeShape)moved).NativeShape);
        Assert.Equal(new ShapeGeometry(5, 6, 20, 30), moved.ReadGeometry());

        // Same name with a different auto-shape kind gives a new native shape.
        var oval = slide.AddAutoShape(new AutoShapeSpec("n", AutoShapeType.Oval, new ShapeGeometry(5, 6, 20, 30)));
        Assert.NotSame(((NetOfficeShape)first).NativeShape, ((NetOfficeShape)oval).NativeShape);
        Assert.Equal((int)MsoAutoShapeType.msoShapeOval, oval.NativeAutoShapeType);

        // A text box under the same name replaces the oval too. The count of 1 shows each replaced
        // shape is removed, not left beside the new one.
        var box = slide.AddTextBox(new TextBoxSpec("n", new ShapeGeometry(0, 0, 10, 10), new TextSpec("t", new FontSpec("Arial", 10f, Black))));
        Assert.Equal((int)MsoShapeType.msoTextBox, box.NativeShapeType);
        Assert.Equal(1, native.Shapes.Count);
    }

    [Theory]
    [InlineData(0.2f, true)]
    [InlineData(5f, false)]
    public void PolylineIsKeptWithinToleranceAndRebuiltWhenPathMoves(float shift, bool kept)
    {
        var (app, native) = SlideFixture.NewApp();
        var slide = new NetOfficeSlideService(app).ForActiveSlide();
        var line = new LineSpec(Black);
        var first = slide.AddPolyline(new PolylineSpec("p", new[] { (0f, 0f), (50f, 40f) }, line));

        // A shift of 0.2 on both points stays within tolerance and keeps the native shape. A shift
        // of 5 rebuilds it. Either way the slide ends with one shape.
        var second = slide.AddPolyline(new PolylineSpec("p", new[] { (shift, 0f), (50f + shift, 40f) }, line));

        Assert.Equal(kept, ReferenceEquals(((NetOfficeShape)first).NativeShape, ((NetOfficeShape)second).NativeShape));
        Assert.Equal(1, native.Shapes.Count);
    }

    [Fact]
    public void PolylineWithoutLineIsRedrawnInPlace()
    {
        var (app, native) = SlideFixture.NewApp();
        var slide = new NetOfficeSlideService(app).ForActiveSlide();
        var points = new[] { (0f, 0f), (50f, 40f) };
        // A polyline may have no line spec; redrawing it with the same points still reuses the
        // shape.
        var first = slide.AddPolyline(new PolylineSpec("p", points, null));

        var second = slide.AddPolyline(new PolylineSpec("p", points, null));

        Assert.Same(((NetOfficeShape)first).NativeShape, ((NetOfficeShape)second).NativeShape);
        Assert.Equal(1, native.Shapes.Count);
    }

    [Fact]
    public void PolylineNeedsTwoPoints()
    {
        var (app, _) = SlideFixture.NewApp();
        var slide = new NetOfficeSlideService(app).ForActiveSlide();
        // A single point is rejected with ArgumentException before anything is drawn.
        Assert.Throws<ArgumentException>(() => slide.AddPolyline(new PolylineSpec("p", new[] { (0f, 0f) }, new LineSpec(Black))));
    }
}
