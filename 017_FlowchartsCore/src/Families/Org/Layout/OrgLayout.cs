using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;

namespace Flowcharts.Core.Families.Org.Layout
{
    /// <summary>One drawn link of the org chart: the manager's bottom to the report's top.</summary>
    /// <param name="FromId">The manager's child id.</param>
    /// <param name="ToId">The report's child id.</param>
    /// <param name="EntersAt">Which edge of the report the link enters.</param>
    public sealed record OrgLine(string FromId, string ToId, OrgSide EntersAt);

    /// <summary>An org chart that has been fitted to one slide, ready to be written into a presentation.</summary>
    /// <param name="Rung">The scale step the chart was laid out at.</param>
    /// <param name="TextPt">The point size of the title and lines, after any font floor.</param>
    /// <param name="Scale">The scale factor applied to the hierarchy's box size and gaps.</param>
    /// <param name="Avatars">Whether each card shows a photo frame.</param>
    /// <param name="Bounds">The whole drawn chart, for the slide's render rectangle.</param>
    /// <param name="Cards">The people, with their final rectangles.</param>
    /// <param name="Lines">The manager-to-report lines, already clear of the boxes.</param>
    public sealed record OrgLayout(
        string Rung,
        float TextPt,
        float Scale,
        bool Avatars,
        RectangleF Bounds,
        IReadOnlyList<OrgCard> Cards,
        IReadOnlyList<OrgLine> Lines);

    /// <summary>One thing the checker or the presenter can do about a chart that does not fit.</summary>
    /// <param name="Code">What to do: fold the largest team, turn photos off, or shorten titles.</param>
    /// <param name="Label">The sentence the presenter sees.</param>
    public sealed record OrgFitOption(string Code, string Label);

    /// <summary>Why a chart could not be fitted, and what the presenter can do about it.</summary>
    /// <param name="Reason">One of <see cref="OrgLayoutTexts"/>'s fit reasons.</param>
    /// <param name="NeededPt">The smallest text size that would have fitted, when the text was the only problem.</param>
    /// <param name="Message">The sentence to open the refusal with.</param>
    /// <param name="Options">What can be done about it, most useful first.</param>
    public sealed record OrgFitRefusal(
        string Reason,
        float? NeededPt,
        string Message,
        IReadOnlyList<OrgFitOption> Options);

    /// <summary>What the presenter has agreed to give up to make a chart fit, in the order the folds are applied.</summary>
    /// <param name="ShortenTitles">Abbreviate the job titles and say which were shortened.</param>
    /// <param name="PhotosOff">Draw the chart without its photo frames.</param>
    public sealed record OrgFitChoices(bool ShortenTitles = false, bool PhotosOff = false)
    {
        /// <summary>Give up nothing: the whole chart, or an honest refusal.</summary>
        public static readonly OrgFitChoices None = new OrgFitChoices(false, false);
    }

    /// <summary>The outcome of fitting a chart: the layout, or the reason there is none.</summary>
    /// <param name="Layout">The drawn layout, or none.</param>
    /// <param name="Refusal">Why nothing was drawn, or none.</param>
    public sealed record OrgFitResult(OrgLayout? Layout, OrgFitRefusal? Refusal)
    {
        /// <summary>Whether there is a layout to write.</summary>
        public bool Drawn => Layout is not null;
    }

    /// <summary>The authored words of the fit, and the fixed corrections the checker names.</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "MA0048:File name should match type name",
        Justification = "The types belong together; splitting the file would split what a reader needs.")]
    public static class OrgLayoutTexts
    {
        /// <summary>Why the text could not be made small enough.</summary>
        public static readonly string TextTooSmall = "text_too_small";

        /// <summary>Why there is nowhere on the slide to draw the chart.</summary>
        public static readonly string NoRoom = "no_room";

        /// <summary>The correction that re-roots the largest team onto itself.</summary>
        public static readonly string FoldLargestTeam = "fold_largest_team";

        /// <summary>The correction that draws the chart without its photo frames.</summary>
        public static readonly string PhotosOff = "photos_off";

        /// <summary>The correction that abbreviates the job titles.</summary>
        public static readonly string ShortenTitles = "shorten_titles";

        /// <summary>The refusal when there is no free room on the slide.</summary>
        public static readonly string NoRoomRefusal =
            "There is no free room on this slide for an org chart. Move what covers the slide, or add the chart to a new slide.";

        /// <summary>The fold, as the presenter sees it.</summary>
        public static readonly OrgFitOption FoldLargestTeamOption =
            new OrgFitOption(FoldLargestTeam, "Fold the largest team");

        /// <summary>The photos, as the presenter sees them.</summary>
        public static readonly OrgFitOption PhotosOffOption = new OrgFitOption(PhotosOff, "Turn the photos off");

        /// <summary>The titles, as the presenter sees them.</summary>
        public static readonly OrgFitOption ShortenTitlesOption =
            new OrgFitOption(ShortenTitles, "Shorten the job titles");

        /// <summary>The mark a shortened title ends with; the checker exempts a title that ends with it.</summary>
        public static readonly string Ellipsis = "…";

        /// <summary>The refusal when the text cannot be made small enough, naming the size it would have needed.</summary>
        /// <param name="neededPt">The smallest text size that would have fitted.</param>
        /// <returns>The sentence to present.</returns>
        public static string Refusal(float neededPt)
        {
            // The size is written with one decimal and the invariant culture, so the sentence
            // reads the same on every machine; 7.25 becomes "7.3", never "7,3".
            return "This org chart would need " + neededPt.ToString("0.0", CultureInfo.InvariantCulture)
                + " pt text to fit one slide.";
        }
    }
}
