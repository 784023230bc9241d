/*
 * Sizes org-chart cards one level at a time. People are grouped by level, and each level gets one
 * shared card width taken from its widest name, title and field text. Every card's text is then
 * wrapped by words into the room inside that width, and lines that are still too wide are cut with
 * an ellipsis. Each level's height comes from the tallest wrapped content across its cards. All
 * widths come from the injected measurer.
 */
namespace Flowcharts.Core.Families.Org.Layout;

/// <summary>Wraps card text and sizes each level's zone.</summary>
public sealed class OrgCardSizer
{
    /// <summary>
    /// These whitespace characters separate words, and runs of them collapse because Words drops
    /// empty entries.
    /// </summary>
    private static readonly char[] WordBreaks = [' ', '\t', '\r', '\n'];

    private readonly OrgMeasurer _measure;

    public OrgCardSizer(OrgMeasurer measure) => _measure = measure ?? throw new ArgumentNullException(nameof(measure));

    /// <summary>Name point size.</summary>
    public float NamePt => OrgLayoutConstants.BaseTextPt;

    /// <summary>Title point size.</summary>
    public float TitlePt => OrgLayoutConstants.BaseTextPt * OrgLayoutConstants.TitleTextRatio;

    /// <summary>One name line's height.</summary>
    public float NameLineHeight => NamePt * OrgLayoutConstants.LineHeightRatio;

    /// <summary>One title/field line's height.</summary>
    public float TitleLineHeight => TitlePt * OrgLayoutConstants.LineHeightRatio;

    /// <summary>Wraps each card's text and sizes each level.</summary>
    public IReadOnlyList<OrgLevelSize> Size(IReadOnlyList<(Model.OrgPerson Person, int Level)> people,
                                            Model.OrgDiagramSettings settings, bool avatars, OrgFitChoices choices)
    {
        ArgumentNullException.ThrowIfNull(people);
        ArgumentNullException.ThrowIfNull(settings);

        // The avatar is as tall as one name line plus one title line. Its reservation adds the gap
        // and widens the unclamped card.
        var avatarHeight       = avatars ? NameLineHeight + TitleLineHeight : 0;
        var avatarReservation  = avatars ? avatarHeight      + OrgLayoutConstants.AvatarGap : 0;
        var sizes              = new List<OrgLevelSize>();

        foreach (var level in people.GroupBy(p => p.Level).OrderBy(g => g.Key))
        {
            var onLevel    = level.Select(p => p.Person).ToList();
            // The name ideal is the widest single-line name, capped at NameWrapWidth so that
            // longer names wrap instead of widening the card.
            var nameIdeal  = Math.Min(onLevel.Max(p => Measure(OneLine(p.Name), NamePt, true).Width), OrgLayoutConstants.NameWrapWidth);
            // When ShortenTitles is set, titles add no width, because they are later forced onto
            // one cut line.
            var titleIdeal = choices.ShortenTitles ? 0 : onLevel.Max(p => TwoLineWidth(p.Title, TitlePt, bold: false));
            // DefaultIfEmpty lets Max run for a person who shows no fields, and the empty string
            // measures zero.
            var fieldIdeal = onLevel.Max(p => Fields(p, settings).DefaultIfEmpty("").Max(f => Measure(OneLine(f), TitlePt, false).Width));
            var ideal      = Math.Max(Math.Max(nameIdeal, titleIdeal), fieldIdeal);

            var unclamped  = ideal + (2 * OrgLayoutConstants.CardPadX) + avatarReservation;
            var cardWidth  = Math.Clamp(unclamped, OrgLayoutConstants.MinCardWidth, OrgLayoutConstants.MaxCardWidth);
            // Clamping moves the text room by the same amount it moves the card. For example,
            // ideal 100 plus 16 of padding gives 116; a maximum of 110 leaves text room 94.
            var textRoom   = ideal + (cardWidth - unclamped);

            var cards = onLevel.Select(p => new OrgCardText(
                    p.Id,
                    Wrap(p.Name,  NamePt,  true,  textRoom, OrgLayoutConstants.MaxNameLines),
                    choices.ShortenTitles ? Wrap(p.Title, TitlePt, false, textRoom, 1) : Wrap(p.Title, TitlePt, false, textRoom, OrgLayoutConstants.MaxTitleLines),
                    Fields(p, settings).Select(f => Wrap(f, TitlePt, false, textRoom, 1)[0]).ToList()))
                .ToList();

            // Counts are taken across the level so that every card on it shares one height, never
            // less than the avatar's.
            var maxNameLines  = cards.Max(c => c.NameLines.Count);
            var maxTitleLines = cards.Max(c => c.TitleLines.Count);
            var maxFieldLines = cards.Max(c => c.FieldLines.Count);
            var contentHeight = (maxNameLines * NameLineHeight) + (maxTitleLines * TitleLineHeight) + (maxFieldLines * TitleLineHeight);
            var cardHeight    = (2 * OrgLayoutConstants.CardPadY) + Math.Max(contentHeight, avatarHeight);

            sizes.Add(new OrgLevelSize(level.Key, cardWidth, cardHeight, avatarHeight, cards));
        }

        return sizes;
    }

    /// <summary>
    /// Yields department then location, each only when the settings show it and it is non-empty.
    /// </summary>
    private static IEnumerable<string> Fields(Model.OrgPerson p, Model.OrgDiagramSettings s)
    {
        if (s.Shows(Model.OrgDiagramSettings.FieldNames.Department) && p.Department.Length > 0) yield return p.Department;
        if (s.Shows(Model.OrgDiagramSettings.FieldNames.Location)   && p.Location.Length   > 0) yield return p.Location;
    }

    /// <summary>
    /// Empty text measures zero without calling the measurer.
    /// </summary>
    private OrgTextSize Measure(string text, float pt, bool bold) => text.Length == 0 ? new OrgTextSize(0, 0) : _measure.Invoke(text, pt, bold);

    private static string[] Words(string text) => text.Split(WordBreaks, StringSplitOptions.RemoveEmptyEntries);

    private static string OneLine(string text) => string.Join(' ', Words(text));

    // Narrowest two-line split by word measure.
    private float TwoLineWidth(string text, float pt, bool bold)
    {
        var words = Words(text);
        if (words.Length == 0) return 0;

        // The full single line is the fallback, and it is the answer for a one-word text.
        var oneLine = _measure.Invoke(string.Join(' ', words), pt, bold).Width;

        // For the words Head of Sales, the loop tries Head / of Sales, then Head of / Sales. It
        // stops once the first line is at least as wide as the second.
        for (var end = 1; end < words.Length; end++)
        {
            var line1 = _measure.Invoke(string.Join(' ', words[..end]), pt, bold).Width;
            var line2 = _measure.Invoke(string.Join(' ', words[end..]), pt, bold).Width;
            oneLine = Math.Min(oneLine, Math.Max(line1, line2));
            if (line1 >= line2) break;                                  // line1 only grows from here
        }

        return oneLine;
    }

    /// <summary>Wraps on words, at most max lines; leftover words join the last line.</summary>
    public IReadOnlyList<string> Wrap(string text, float pt, bool bold, float width, int maxLines)
    {
        var lines = new List<string>();
        var words = Words(text);
        // Blank text still yields one empty line, so every card has at least one name and one
        // title line.
        if (words.Length == 0) { lines.Add(""); return lines; }

        var current = "";
        foreach (var word in words)
        {
            var candidate = current.Length == 0 ? word : current + " " + word;
            // The first word of a line is always taken, even if it is too wide; Cut trims it
            // later.
            if (current.Length == 0 || _measure.Invoke(candidate, pt, bold).Width <= width) { current = candidate; continue; }

            lines.Add(current);
            current = word;
            // When the limit is reached, current holds the unplaced word, and the leftover count
            // below picks it up again.
            if (lines.Count == maxLines) break;                         // overflow word stays aside
        }

        // The last line takes the leftover whole, so it may overflow.
        if (lines.Count < maxLines) lines.Add(current);
        else
        {
            // Placed words are counted by splitting lines on single spaces. For example, maxLines
            // 1 with words A B C gives lines [A B], so the leftover is C and the line becomes A B
            // C.
            var leftover = string.Join(" ", words.Skip(lines.Sum(l => l.Split(' ').Length)));
            lines[^1] = leftover.Length == 0 ? lines[^1] : lines[^1] + " " + leftover;
        }

        // Every line, including an overflowing last line, is cut to the width.
        for (var i = 0; i < lines.Count; i++) lines[i] = Cut(lines[i], pt, bold, width);
        return lines;
    }

    // Shortens a line with an ellipsis until it fits.
    private string Cut(string line, float pt, bool bold, float width)
    {
        if (_measure.Invoke(line, pt, bold).Width <= width) return line;

        // The cut shrinks one character at a time but stops at one character, even if that still
        // does not fit. TrimEnd drops a trailing space before the ellipsis.
        var cut = line.Length;
        while (cut > 1 && _measure.Invoke(line[..cut] + OrgLayoutTexts.Ellipsis, pt, bold).Width > width) cut--;

        return line[..cut].TrimEnd() + OrgLayoutTexts.Ellipsis;
    }
}
