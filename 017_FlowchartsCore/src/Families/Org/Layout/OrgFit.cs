using System.Drawing;
using Flowcharts.Core.Families.Org.Model;
using Flowcharts.Core.Layout;
using Flowcharts.Core.Models;

namespace Flowcharts.Core.Families.Org.Layout;

/// <summary>
/// The org fit — turns the measured card sizes into a laid-out picture that fits the room the slide's other shapes leave.
/// Attempt one is the preferred picture with the requested (or automatic) avatars, tried rung by rung on the arrangement
/// ladder against the maximal empty rectangles; when automatic avatars were on, a second attempt drops them. When neither
/// fits, the fit refuses with the text size it reached and the choices that could still help.
/// </summary>
public sealed class OrgFit
{
    private readonly OrgCardSizer _sizer;

    /// <summary>
    /// Configure the org fit with the deck's text-measuring service.
    /// </summary>
    public OrgFit(OrgMeasurer measure)
    {
        _sizer = new OrgCardSizer(measure);
    }

    /// <summary>
    /// Fit the tree into the room: the preferred attempt first, then, with automatic avatars, one attempt without them.
    /// A tree with people but no free room is refused as having no room; a tree that fits nowhere is refused with the
    /// text size reached, rounded to a tenth of a point, and the options that could still make room.
    /// </summary>
    public OrgFitResult Fit(OrgTree tree, OrgDiagramSettings settings, SlideRoom room, OrgFitChoices? choices = null)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(room);
        choices ??= OrgFitChoices.None;

        var visible = OrgVisibleTree.From(tree);
        // Each obstacle is grown by ObstacleGap on every side before the free room is computed, so
        // the chart keeps that distance. With a 6pt gap, a 100×40 shape at (50,50) blocks 112×52
        // from (44,44).
        var obstacles = room.Obstacles
            .Select(o => new SlideShapeBounds(o.Name, o.X - OrgLayoutConstants.ObstacleGap, o.Y - OrgLayoutConstants.ObstacleGap,
                o.Width + 2 * OrgLayoutConstants.ObstacleGap, o.Height + 2 * OrgLayoutConstants.ObstacleGap))
            .ToList();
        var free = OrgFreeRoom.Maximal(room.Inner, obstacles);
        // An empty tree skips this refusal and goes on to draw a caption, even when no free room
        // is left.
        if (visible.All.Count > 0 && free.Count == 0)
            return new OrgFitResult(null, new OrgFitRefusal(
                OrgLayoutTexts.NoRoom, null, OrgLayoutTexts.NoRoomRefusal, []));

        // This reads the setting itself, not whether avatars end up showing, so the photos-off
        // option is offered only when photos were asked for.
        var wantPhotos = settings.Avatars == OrgDiagramSettings.AvatarModes.Photos && !choices.PhotosOff;
        var avatars = AvatarsShow(settings, choices, visible);
        // The preferred picture: the requested avatars, or automatic ones when any person has a photo.
        var preferred = Attempt(visible, settings, free, avatars, choices);
        if (preferred.Layout is not null)
            return new OrgFitResult(preferred.Layout, null);
        // Only automatic avatars, where Avatars is null, earn a second attempt; avatars the
        // settings ask for explicitly are never dropped here.
        var avatarsAuto = avatars && settings.Avatars is null; // automatic avatars are the first thing given up
        var lastChosen = preferred.Chosen;
        // A picture with automatic avatars that fails retries without them; the better text size of the two is reported.
        if (avatarsAuto)
        {
            var plain = Attempt(visible, settings, free, false, choices);
            if (plain.Layout is not null)
                return new OrgFitResult(plain.Layout, null);
            // The higher of the two text sizes is reported, so the refusal shows the best either
            // attempt reached.
            lastChosen = Math.Max(lastChosen, plain.Chosen);
        }

        // The choices that could still make room.
        var options = new List<OrgFitOption>();
        // Folding needs a team of at least two to fold, so the option is offered only when someone
        // has two or more children.
        if (visible.All.Any(n => n.Children.Count >= 2))
            options.Add(OrgLayoutTexts.FoldLargestTeamOption);
        if (wantPhotos)
            options.Add(OrgLayoutTexts.PhotosOffOption);
        if (!choices.ShortenTitles)
            options.Add(OrgLayoutTexts.ShortenTitlesOption);
        // Rounded to a tenth of a point for the message. An attempt reaching 7.84pt reports 7.8.
        var reached = (float)Math.Round(lastChosen, 1);
        return new OrgFitResult(null, new OrgFitRefusal(
            OrgLayoutTexts.TextTooSmall, reached, OrgLayoutTexts.Refusal(reached), options));
    }

    /// <summary>
    /// Whether cards carry avatars: with photos turned off only initials show; photos and initials always show; none never;
    /// automatic avatars show when any visible person has a photo.
    /// </summary>
    private static bool AvatarsShow(OrgDiagramSettings settings, OrgFitChoices choices, OrgVisibleTree visible)
    {
        // With photos turned off, Photos mode loses its avatars and only Initials mode keeps them.
        if (choices.PhotosOff)
            return settings.Avatars == OrgDiagramSettings.AvatarModes.Initials;
        if (settings.Avatars == OrgDiagramSettings.AvatarModes.Photos || settings.Avatars == OrgDiagramSettings.AvatarModes.Initials)
            return true;
        if (settings.Avatars == OrgDiagramSettings.AvatarModes.None)
            return false;
        // Automatic mode: any visible person with a non-empty photo turns avatars on for every
        // card.
        return visible.All.Any(n => !string.IsNullOrEmpty(n.Person.Photo));
    }

    private (OrgLayout? Layout, float Chosen) Attempt(OrgVisibleTree visible, OrgDiagramSettings settings, IReadOnlyList<RectangleF> free, bool avatars, OrgFitChoices choices)
    {
        if (visible.All.Count == 0) // no one visible: a caption, nothing to fit
        {
            // With nothing to fit, the caption sits at the top-left of the largest free rectangle,
            // or at the origin when there is none.
            var place = free.Count > 0 ? free[0].Location : PointF.Empty;
            return (new OrgLayout("tree", OrgLayoutConstants.BaseTextPt, 1f, avatars,
                new RectangleF(place, SizeF.Empty), [], []), OrgLayoutConstants.BaseTextPt);
        }
        var levels = _sizer.Size(visible.All.Select(n => (n.Person, n.Level)).ToList(), settings, avatars,
            choices).ToDictionary(l => l.Level);
        var all = levels.Values.SelectMany(l => l.Cards).ToDictionary(c => c.Id, StringComparer.Ordinal);
        // When any card carries a title or fields, the smallest text on the picture is that text at its reduced ratio.
        var identified = all.Values.Any(t => t.TitleLines.Any(l => l.Length > 0) || t.FieldLines.Count > 0);
        // The text checked against the floor is the smallest on the card. With titles present,
        // 12pt base at scale 0.8 gives 9.6pt names but 8.16pt titles.
        var fold = identified ? OrgLayoutConstants.TitleTextRatio : 1f;
        OrgPlacement? best = null;
        var bestFree = RectangleF.Empty;
        var bestScale = 0f;
        foreach (var rung in OrgArrangement.Ladder(visible)) // the preferred rung first
        {
            var p = OrgArrangement.Arrange(visible, levels, rung);
            var (room, scale) = Roomiest(p.Size, free); // the free rectangle that lets the chart draw largest
            var textOut = OrgLayoutConstants.BaseTextPt * scale;
            // A rung is taken at once only when the base text reaches the stop and the smallest
            // text holds the floor, so an earlier rung wins over a later, larger one.
            if (textOut >= OrgLayoutConstants.StopTextPt && textOut * fold >= OrgLayoutConstants.FloorPt)
                return (Realize(p, levels, all, room, scale, avatars), textOut * fold);
            // A rung replaces the best only at a strictly larger scale, so the earlier rung wins
            // ties.
            if (scale > bestScale)
                (best, bestFree, bestScale) = (p, room, scale);
        }
        // No rung reached the stop: the largest-scale rung is still drawn when its smallest text holds the floor.
        var chosen = OrgLayoutConstants.BaseTextPt * bestScale * fold;
        // best stays null only when every rung scored zero, so chosen is then 0 and the attempt
        // fails.
        if (best is not null && chosen >= OrgLayoutConstants.FloorPt)
            return (Realize(best, levels, all, bestFree, bestScale, avatars), chosen);
        return (null, chosen);
    }

    private static (RectangleF Room, float Scale) Roomiest(SizeF chart, IReadOnlyList<RectangleF> free)
    {
        var rooms = free; // the maximal empty rectangles, largest first (OrgFreeRoom.Maximal)
        // Callers pass at least one rectangle: Fit refuses when people are visible and the free
        // room is empty.
        var best = (Room: rooms[0], Scale: 0f); // strictly larger scales win, so the first of tied rooms is kept
        foreach (var room in rooms)
        {
            // Scale is the tighter of the two axis ratios, capped at MaxScale. A 200×100 chart in
            // a 500×120 room gets min(2.5, 1.2) = 1.2.
            var scale = Math.Min(OrgLayoutConstants.MaxScale, Math.Min(room.Width / chart.Width, room.Height / chart.Height));
            if (scale > best.Scale)
                best = (room, scale);
        }
        return best;
    }

    private static OrgLayout Realize(OrgPlacement placement, IReadOnlyDictionary<int, OrgLevelSize> levels,
        IReadOnlyDictionary<string, OrgCardText> texts, RectangleF free, float scale, bool avatars)
    {
        var store = placement.Size.Width * scale;
        var height = placement.Size.Height * scale;
        // The scaled chart is centred in its free rectangle on both axes.
        var originX = free.X + (free.Width - store) / 2;
        var originY = free.Y + (free.Height - height) / 2;
        var cards = placement.Cards.Select(c =>
        {
            var size = levels[c.Level];
            var text = texts[c.Id];
            // Layout speaks positions; nothing is dropped.
            return new OrgCard(c.Id, c.Level, new RectangleF(originX + c.X * scale, originY + c.Y * scale,
                size.Width * scale, size.Height * scale), size.AvatarDiameter * scale,
                text.NameLines, text.TitleLines, text.FieldLines);
        }).ToList();
        return new OrgLayout(placement.Rung.Name, OrgLayoutConstants.BaseTextPt * scale, scale, avatars,
            new RectangleF(originX, originY, store, height), cards, placement.Lines);
    }
}
