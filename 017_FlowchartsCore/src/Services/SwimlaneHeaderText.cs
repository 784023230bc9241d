/*
 * Collapses each whitespace run in a header string to one space and trims the ends; null or empty
 * input yields empty.
 */
namespace Flowcharts.Core.Services;

using System.Text;

public static class SwimlaneHeaderText
{
    public static string Normalize(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(raw.Length);
        var pendingSpace = false;
        foreach (var ch in raw)
        {
            if (char.IsWhiteSpace(ch))
            {
                // Only a run's first whitespace emits a space, so "a \t\n b" becomes "a b".
                if (!pendingSpace)
                {
                    sb.Append(' ');
                }
                pendingSpace = true;
                continue;
            }
            sb.Append(ch);
            pendingSpace = false;
        }

        // Trim drops the single space left by a leading or trailing run.
        return sb.ToString().Trim();
    }
}
