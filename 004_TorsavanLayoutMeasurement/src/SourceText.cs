using System.Text;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// The source normalization: a pure function of its input text, with no trimming, collapsing or
/// case folding. Authored whitespace is part of the paragraph's text.
/// </summary>
public static class SourceText
{
    public const string Normalization = "ppt-breaks/1";

    /// <summary>The source with every line ending written as a single carriage return: a carriage
    /// return followed by a line feed, and a lone line feed, both become one carriage return.</summary>
    public static string Written(string source)
    {
        var sb = new StringBuilder(source.Length);
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            // The line feed of a CR LF pair is skipped so the pair yields one carriage return.
            // "\r\n\n" still gives two.
            if (c == '\r') { sb.Append('\r'); if (i + 1 < source.Length && source[i + 1] == '\n') i++; }
            else if (c == '\n') sb.Append('\r');
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// There is always one more paragraph than breaks: the empty string counts as 1, and "a\r\nb"
    /// counts as 2.
    /// </summary>
    public static int Paragraphs(string source) => Written(source).Count(c => c == '\r') + 1;

    // White space, less the three no-break spaces U+00A0, U+2007 and U+202F.
    public static bool IsBreakSpace(char c) => char.IsWhiteSpace(c)
        && c is not ('\u00A0' or '\u2007' or '\u202F');

    /// <summary>
    /// What a source is: the empty string, a run built only of white-space characters, or anything
    /// else (visible).
    /// </summary>
    public static string ClassOf(string source)
    {
        if (source.Length == 0) return "empty";
        // This uses char.IsWhiteSpace, so the no-break spaces that IsBreakSpace leaves out still
        // count as whitespace here.
        return source.All(char.IsWhiteSpace) ? "whitespace" : "visible";
    }
}
