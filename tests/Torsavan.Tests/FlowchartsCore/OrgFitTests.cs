/*
 * Tests the org chart fitter: it places cards in the free room left around slide obstacles, and it
 * refuses when there is no room or when the text would have to shrink below the floor. The tests
 * also check that folded teams are skipped, and they exercise the free-room and arrangement-ladder
 * helpers on their own. The fake measurer makes every card size depend only on string length and
 * point size, so expected geometry needs no renderer.
 */
using System.Drawing;
using Flowcharts.Core.Families.Org.Layout;
using Flowcharts.Core.Families.Org.Model;
using Flowcharts.Core.Layout;
using Flowcharts.Core.Models;
using Xunit;

namespace Torsavan.Tests.FlowchartsCore;

public class OrgFitTests
{
    // Half an em per character, 1.2 lines high: enough to size cards without a renderer.
    private static readonly OrgMeasurer Measure = (text, pt, bold) => new OrgTextSize(text.Length * pt * (bold ? 0.55f : 0.5f), pt * 1.2f);

    /// <summary>
    /// Every report names "boss" as manager and gets Order i, which keeps siblings in creation
    /// order; no loop is possible, so the non-null Tree is taken directly.
    /// </summary>
    private static OrgTree Team(int reports)
    {
        var people = new List<OrgPerson> { new() { Id = "boss", Name = "Boss", Title = "Chief" } };
        for (var i = 0; i < reports; i++)
            people.Add(new OrgPerson { Id = "r" + i, Name = "Report " + i, Title = "Engineer", ManagerId = "boss", Order = i });
        return OrgTree.Build(people).Tree!;
    }

    /// <summary>
    /// The usable rectangle is the whole slide, so any shrinkage comes only from the obstacles
    /// passed in.
    /// </summary>
    private static SlideRoom Room(float w, float h, params SlideShapeBounds[] obstacles) =>
        new(new SizeF(w, h), new RectangleF(0, 0, w, h), obstacles);

    [Fact]
    public void SmallTeam_FitsBesideAnObstacle()
    {
        // A full-width title band 80 pt tall; cards must start at least ObstacleGap below its
        // bottom edge.
        var obstacle = new SlideShapeBounds("title", 0, 0, 960, 80);

        var result = new OrgFit(Measure).Fit(Team(3), new OrgDiagramSettings(), Room(960, 540, obstacle));

        Assert.True(result.Drawn);
        var layout = result.Layout!;
        // Four cards are the boss plus three reports; three lines are one connector for each
        // report.
        Assert.Equal(4, layout.Cards.Count);
        Assert.Equal(3, layout.Lines.Count);
        Assert.All(layout.Cards, c => Assert.True(c.Box.Top >= 80 + OrgLayoutConstants.ObstacleGap));
        var boss = layout.Cards.Single(c => c.Id == "boss");
        Assert.All(layout.Cards.Where(c => c.Id != "boss"), c => Assert.True(c.Box.Top > boss.Box.Bottom));
    }

    [Fact]
    public void CoveredSlide_IsRefusedForRoom()
    {
        // The obstacle covers the entire 400 × 300 slide, so the refusal is NoRoom rather than a
        // text-size complaint.
        var result = new OrgFit(Measure).Fit(Team(2), new OrgDiagramSettings(), Room(400, 300, new SlideShapeBounds("bg", 0, 0, 400, 300)));

        Assert.False(result.Drawn);
        Assert.Equal(OrgLayoutTexts.NoRoom, result.Refusal!.Reason);
    }

    [Fact]
    public void TeamTooBigForTheRoom_IsRefusedWithTheTextSizeAndOptions()
    {
        var settings = new OrgDiagramSettings { Avatars = OrgDiagramSettings.AvatarModes.Photos };

        // Forty reports with photos in a 200 × 120 room need text below FloorPt, and the remedies
        // are expected in this fixed order.
        var result = new OrgFit(Measure).Fit(Team(40), settings, Room(200, 120));

        var refusal = result.Refusal!;
        Assert.Equal(OrgLayoutTexts.TextTooSmall, refusal.Reason);
        Assert.True(refusal.NeededPt < OrgLayoutConstants.FloorPt);
        Assert.Equal([OrgLayoutTexts.FoldLargestTeam, OrgLayoutTexts.PhotosOff, OrgLayoutTexts.ShortenTitles],
            refusal.Options.Select(o => o.Code));
    }

    [Fact]
    public void FoldedTeam_IsNotLaidOut()
    {
        var tree = Team(3);
        // Folding the boss hides all three reports, so only the boss card is laid out.
        tree.Fold("boss");

        var layout = new OrgFit(Measure).Fit(tree, new OrgDiagramSettings(), Room(960, 540)).Layout!;

        Assert.Equal("boss", Assert.Single(layout.Cards).Id);
    }

    [Fact]
    public void FreeRoom_AroundACentralBlock_IsFourMaximalRectangles()
    {
        // A 100 × 100 block centred in 300 × 300 leaves four overlapping maximal strips (top,
        // bottom, left, right), each 300 × 100 or 100 × 300, hence 30000 each.
        var free = OrgFreeRoom.Maximal(new RectangleF(0, 0, 300, 300), [new SlideShapeBounds("x", 100, 100, 100, 100)]);

        Assert.Equal(4, free.Count);
        Assert.All(free, r => Assert.Equal(30000, r.Width * r.Height));
        Assert.Contains(new RectangleF(0, 0, 300, 100), free);
        Assert.Contains(new RectangleF(200, 0, 100, 300), free);
    }

    [Fact]
    public void Ladder_EndsInColumnsFromTheTop()
    {
        // The ladder is the ordered list of arrangements, from the plain tree down to columns
        // starting at level 0.
        var ladder = OrgArrangement.Ladder(OrgVisibleTree.From(Team(2)));

        Assert.Equal(["tree", "stack-large", "stack-all", "columns-from-0"], ladder.Select(r => r.Name));
    }
}
