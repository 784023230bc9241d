/*
 * Tests the flowchart planning helpers with plain values and no host: same-size resizing, no-wrap
 * width fitting, connector colour choice and line matching, lane membership, icon sizing and
 * placement, icon selection cleanup, selection topology, icon tinting and preview stroke colours.
 * Each helper returns a value or plan that the test compares directly.
 */
using System.Drawing;
using Flowcharts.Core.Models;
using Flowcharts.Core.Services;
using Flowcharts.Core.Utils;
using Torsavan.Product.Core.Connectors;
using Torsavan.Product.Core.Models;
using Xunit;

namespace Torsavan.Tests.FlowchartsCore;

public class PlansTests
{
    /// <summary>
    /// Every anchor is a Process shape; only the id and bounds vary.
    /// </summary>
    private static FlowchartShapeAnchorData Anchor(string id, float x, float y, float w, float h) =>
        new() { Id = id, ShapeType = FlowchartShapeType.Process, X = x, Y = y, Width = w, Height = h };

    [Fact]
    public void SameSize_ResizesOthersAboutTheirOwnCentres()
    {
        IReadOnlyList<FlowchartShapeAnchorData> anchors = [Anchor("ref", 0, 0, 100, 50), Anchor("a", 200, 100, 60, 30), Anchor("b", 0, 200, 100.5f, 50)];

        // The list includes the reference itself, a duplicate "a" and an unknown "ghost"; b is
        // only 0.5 wider, within the 1 pt tolerance, so only a is resized. a's centre (230, 115)
        // with size 100 × 50 gives left 180 and top 90.
        var plan = SameSizePlan.Resolve("ref", ["a", "ref", "b", "a", "ghost"], anchors, tolerancePt: 1f)!;

        var target = Assert.Single(plan.Targets);
        Assert.Equal(new SameSizeTarget("a", 180, 90, 100, 50), target);
        // An unknown reference id yields no plan.
        Assert.Null(SameSizePlan.Resolve("ghost", ["a"], anchors, 1f));
    }

    [Fact]
    public void NoWrap_WidensAnOverflowingFrameAboutItsCentre_ThenSettles()
    {
        // The 110 pt line plus 5 + 5 margins needs 120 in a 100-wide frame, so the frame grows 20
        // about its centre of 150: left 90, width 120.
        var fit = new NoWrapTextFit(Left: 100, Width: 100, LineWidth: 110, MarginLeft: 5, MarginRight: 5, TextAreaWidthFraction: 1f);

        var first = NoWrapWidthPlan.Plan(fit, null, tolerancePt: 0.5f, minWidth: 40);
        // Feeding back the widened frame and the first record produces no further target, so
        // repeated passes settle.
        var second = NoWrapWidthPlan.Plan(fit with { Left = 90, Width = 120 }, first.Record, 0.5f, 40);

        Assert.Equal(new NoWrapWidthTarget(90, 120), first.Target);
        Assert.Null(second.Target);
    }

    [Fact]
    public void NoWrap_ShrinksBackTowardTheFloorOnlyWhenTheWidthIsUnchanged()
    {
        // A 50 pt line fits easily in half of 200.
        var fit = new NoWrapTextFit(0, 200, 50, 0, 0, 0.5f);

        var fresh = NoWrapWidthPlan.Plan(fit, null, 0.5f, 40);
        // With the width unchanged since the record (200), the frame shrinks to the floor of 120
        // about centre 100, giving left 40.
        var settled = NoWrapWidthPlan.Plan(fit, new NoWrapFitRecord(Floor: 120, LastWidth: 200), 0.5f, 40);
        // The edit-end outline gets the same left 40 and width 120, passes through the frame's 10
        // and 30, and keeps the Decision type.
        var outline = NoWrapWidthPlan.EditEndOutline(new NoWrapEditFrame(10, 30, 0, 0, 0.5f, FlowchartShapeType.Decision, new NoWrapFitRecord(120, 200)),
            new NoWrapEditLine(0, 200, 50), 0.5f, 40);

        Assert.Null(fresh.Target);
        Assert.Equal(new NoWrapWidthTarget(40, 120), settled.Target);
        Assert.Equal(new NoWrapEditOutline(40, 10, 120, 30, FlowchartShapeType.Decision), outline);
    }

    /// <summary>
    /// An explicit RGB wins, with the index falling back to the default 2 and no brightness.
    /// Without RGB, palette index 7 keeps brightness 0.4. A near-zero brightness is dropped to
    /// null. Index 0 falls back to index 2 with no brightness.
    /// </summary>
    [Theory]
    [InlineData(0x112233, 7, 0.4f, 0x112233, 2, null)]
    [InlineData(null, 7, 0.4f, null, 7, 0.4f)]
    [InlineData(null, 7, 0.00005f, null, 7, null)]
    [InlineData(null, 0, 0.4f, null, 2, null)]
    public void ConnectorLineColour_PicksHexThenPaletteThenDefault(int? rgb, int paletteIndex, float brightness, int? planRgb, int planIndex, float? planBrightness)
    {
        var style = new ConnectorLineStyle(1f, ConnectorDashStyle.Dash, 0f, ArrowheadLength.Medium, ArrowheadWidth.Medium,
            ArrowheadLength.Medium, ArrowheadWidth.Medium, paletteIndex, brightness);

        Assert.Equal(new ConnectorLineColorPlan(planRgb, planIndex, planBrightness), ConnectorLineColorPlan.Resolve(rgb, style, defaultThemeIndex: 2));
    }

    [Fact]
    public void ConnectorLineSnapshot_MatchesWithinTolerance()
    {
        var line = new ConnectorLineSnapshot(0, 1, 1f, ConnectorDashStyle.Solid, 0.5f, ArrowheadLength.Short, ArrowheadWidth.Narrow,
            ArrowheadLength.Long, ArrowheadWidth.Wide, null, 5, 0.25f);

        // A weight difference of 0.005 is within tolerance and 0.02 is not; a missing brightness
        // never matches a set one.
        Assert.True(line.Matches(line with { WeightPt = 1.005f, ThemeBrightness = 0.2505f }));
        Assert.False(line.Matches(line with { WeightPt = 1.02f }));
        Assert.False(line.Matches(line with { ThemeBrightness = null }));
        Assert.Equal(ArrowheadWidth.Wide, line.Style.EndWidth);
    }

    [Fact]
    public void Lanes_HoldTheShapesWhoseCentresTheyContain()
    {
        // Each lane spans x 0 to 500 and is 100 tall from the given y.
        ExistingSwimlaneInfo Lane(string id, float y) => new(id, id, id, "", "", default, default, 0, y, 500, 100);
        IReadOnlyList<ExistingSwimlaneInfo> lanes = [Lane("l0", 0), Lane("l1", 100)];

        // Membership is decided by centre: a's centre (35, 20) lies in lane 0, b starts at y 80
        // but its centre y 110 lies in lane 1, and c's centre x 625 lies outside every lane.
        var membership = LaneMembership.Compute(
            [new ExistingShapeInfo("a", 10, 10, 50, 20), new ExistingShapeInfo("b", 10, 80, 50, 60), new ExistingShapeInfo("c", 600, 10, 50, 20)], lanes);

        Assert.Equal(0, membership["a"]);
        Assert.Equal(1, membership["b"]);
        Assert.Equal(LaneMembership.None, membership["c"]);
        // A centre exactly on the boundary at y 100 resolves to lane 0.
        Assert.Equal(0, LaneMembership.IndexForCentre(250, 100, lanes));
    }

    /// <summary>
    /// Mode None leaves 80 as requested, Icon caps 80 at 60, IconText caps it at 48, and a small 10
    /// passes untouched.
    /// </summary>
    [Theory]
    [InlineData(ShapeContentMode.None, 80f, 80f)]
    [InlineData(ShapeContentMode.Icon, 80f, 60f)]
    [InlineData(ShapeContentMode.IconText, 80f, 48f)]
    [InlineData(ShapeContentMode.IconText, 10f, 10f)]
    public void IconSize_IsCappedToTheShape(ShapeContentMode mode, float requested, float expected) =>
        Assert.Equal(expected, IconLayout.CapIconSizePt(requested, mode, IconPosition.Left, 120, 60, 100, 60, 4, 10, 48, 16), 3);

    [Fact]
    public void IconLayout_PutsTheIconBesideTheTextAndReservesItsMargin()
    {
        // Icon 20 + gap 5 + text 60 = 85, centred in 200, puts the icon at 57.5; the 20-tall icon
        // centred in 100 sits at 40; 25 = 20 + 5 is the reserved margin.
        var left = IconLayout.Compute(0, 0, 200, 100, ShapeContentMode.IconText, IconPosition.Left, 20, 60, 20, 5);
        // With the icon above the text, it is centred over the measured text: 70 + (60 − 20) / 2 =
        // 90.
        var aligned = IconLayout.Compute(0, 0, 200, 100, ShapeContentMode.IconText, IconPosition.Above, 20, 60, 20, 5, measuredTextLeft: 70, measuredTextTop: 2);

        Assert.Equal(new IconLayoutResult(true, 57.5f, 40, 20, 20, 25, 0, 0, 0), left);
        Assert.Equal((90f, 0f), (aligned.IconX, aligned.IconY));
        Assert.False(IconLayout.Compute(0, 0, 200, 100, ShapeContentMode.Text, IconPosition.Left, 20, 60, 20, 5).HasIcon);
        // 57.6 is within 0.2 of the computed 57.5, so the icon counts as still in place.
        Assert.True(IconLayout.IsAtPlacement(57.6f, 40, 20, 20, left, 0.2f));
        Assert.Equal(21f, IconLayout.IconSizePt(18, 0.8f, 1.5f, 1f));
    }

    [Fact]
    public void IconSelection_SplitsIconMembersFromRealShapes()
    {
        // Prefixed names are icon members, named by their parent before "|": both n1 entries give
        // one parent and the entry with an empty parent is dropped. Real shapes keep their order.
        var decision = IconSelectionSanitizer.Compute(["__fci__n1|icon", "n2", "__fci__n1|x", "__fci__|bad", "n3"], "__fci__");

        Assert.True(decision.NeedsSanitize);
        Assert.Equal(["n2", "n3"], decision.KeepNames);
        Assert.Equal(["n1"], decision.IconParentIds);
        Assert.Equal(IconSanitizeDecision.None, IconSelectionSanitizer.Compute(["n2"], "__fci__"));
    }

    [Fact]
    public void Topology_SplitsASelectionIntoComponents()
    {
        // The duplicate "a" counts once, the edge to the unselected x is ignored, and d's
        // self-edge leaves d alone, so {a, b, c} and {d} are the two components.
        var topology = SlideDiagramTopology.Build(["a", "b", "c", "d", "a"], [("c", "a"), ("b", "x"), ("d", "d"), ("a", "b")]);

        Assert.Equal(2, topology.Components.Count);
        Assert.True(topology.AreConnected("b", "c"));
        Assert.Equal(1, topology.ComponentSize("d"));
        // Removing a–b within {a, b, c} leaves {a, c} and {b}.
        Assert.Equal(2, topology.Within(["a", "b", "c"]).WithoutEdge("a", "b").Components.Count);
        Assert.Equal(0, SlideDiagramTopology.Empty.ComponentSize("a"));
    }

    [Fact]
    public void LucideIcon_TakesTheTintColour() =>
        Assert.Equal("<svg stroke=\"#FF0000\"/>", LucideSvg.WithColor("<svg stroke=\"currentColor\"/>", "#FF0000"));

    [Fact]
    public void PreviewStroke_FollowsTheThemeSlotAndBrightness()
    {
        // This theme defines only Accent2, and index 6 resolves to it.
        var theme = new PresentationTheme { Colors = new Dictionary<string, string> { ["Accent2"] = "#336699" } };

        Assert.Equal(Color.FromArgb(0x33, 0x66, 0x99), ShapePreviewStyleResolver.ResolveColor(6, 0f, theme));
        // Positive brightness mixes toward white: 0x33 + (0xFF − 0x33) × 0.5 = 0x99, and 0x66
        // becomes 0xB3 after rounding 178.5 up.
        Assert.Equal(Color.FromArgb(0x99, 0xB3, 0xCC), ShapePreviewStyleResolver.ResolveColor(6, 0.5f, theme));
        // Negative brightness scales toward black: 0x33 × 0.5 = 25.5, which rounds to 0x1A.
        Assert.Equal(Color.FromArgb(0x1A, 0x33, 0x4D), ShapePreviewStyleResolver.ResolveColor(6, -0.5f, theme));
        // An index missing from the theme, or no theme at all, falls back to the fixed stroke
        // colour.
        Assert.Equal(ShapePreviewStyleResolver.FallbackStrokeColor, ShapePreviewStyleResolver.ResolveColor(7, 0f, theme));
        Assert.Equal(ShapePreviewStyleResolver.FallbackStrokeColor, ShapePreviewStyleResolver.ResolveColor(6, 0f, null));
    }
}
