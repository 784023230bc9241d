using System.Collections.Generic;
using System.Linq;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The scripted-texts reference, `scripted-texts/1`: the session's wrap rule as a pure
/// function, kept as the derivation record and cross-check behind the table in `wrap_table.py` and the
/// allowed derivation in the conformance driver. <see cref="Paragraphs"/> reads a node's signs; <see cref="Wrap"/>
/// picks its activation lines.
/// </summary>
public static class ScriptedText
{
    /// <summary>
    /// Splits a node's signs into paragraphs of authored-word lengths, the ground's rules applied to
    /// the text: a newline (LF, VT, CR, CRLF counted once) the start of a paragraph, any other
    /// whitespace except the non-breaking spaces separating words, every other character (non-breaking
    /// spaces included) inside a word (`scripted-texts/1` re-derivation).
    /// </summary>
    public static List<List<int>> Paragraphs(string text)
    {
        // Starts with one empty paragraph, so empty text gives one paragraph with no words, and a
        // trailing newline leaves a final empty paragraph.
        var paragraphs = new List<List<int>> { new List<int>() };
        var word = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '\n' or '\v' or '\r')
            {
                if (word > 0) paragraphs[paragraphs.Count - 1].Add(word);
                word = 0;
                // CRLF is consumed as a single break, so it opens one paragraph and not two; a
                // lone CR or LF, or a VT, each open one.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                paragraphs.Add(new List<int>());
            }
            else if (char.IsWhiteSpace(c) && c is not ('\u00A0' or '\u2007' or '\u202F'))
            {
                if (word > 0) paragraphs[paragraphs.Count - 1].Add(word);
                word = 0;
            }
            else
            {
                // Word length counts UTF-16 chars, so a character outside the BMP adds 2.
                word += 1;
            }
        }
        // Flushes the last word, because the text may end without a separator.
        if (word > 0) paragraphs[paragraphs.Count - 1].Add(word);
        return paragraphs;
    }

    /// <summary>
    /// Returns the first break fitting <paramref name="allowed"/> characters per output line (break 0,
    /// the natural width, always qualifies), with that break and the wrapped line count: the paragraphs
    /// wrapped the ground's way, words longer than the allowance on their own lines, taken by the
    /// ascending candidate sweep DDD-002's degradation rule gives (`scripted-texts/1`).
    /// </summary>
    public static (int BreakChars, int Lines) Wrap(List<List<int>> paragraphs, int allowed)
    {
        // Candidate widths start with 0, then add the width of every contiguous run of words
        // within a paragraph. With words 3,4 the runs give 3, 4 and 3+1+4=8, so the sorted set is
        // {0,3,4,8}.
        var candidates = new SortedSet<int>(Comparer<int>.Create((x, y) => x.CompareTo(y))) { 0 };
        foreach (var paragraph in paragraphs)
        {
            for (var i = 0; i < paragraph.Count; i++)
            {
                // Starts at -1 so the first word adds no leading space: 3 gives -1+3+1=3.
                var total = -1;
                for (var j = i; j < paragraph.Count; j++)
                {
                    total += paragraph[j] + 1;
                    candidates.Add(total);
                }
            }
        }
        // The sweep is ascending, so the narrowest candidate whose wrapped line count fits the
        // allowance is returned.
        foreach (var candidate in candidates)
        {
            var lines = 0;
            var fits = true;
            foreach (var paragraph in paragraphs)
            {
                var lineCount = 1;
                var current = -1;
                foreach (var word in paragraph)
                {
                    // A word wider than the candidate rejects the whole candidate, so 0 fits only
                    // when there are no words at all.
                    if (word > candidate)
                    {
                        fits = false;
                        break;
                    }
                    // A negative value marks an empty line; the first word is placed with no
                    // space.
                    if (current < 0)
                    {
                        current = word;
                    }
                    else if (current + 1 + word <= candidate)
                    {
                        current += 1 + word;
                    }
                    else
                    {
                        lineCount += 1;
                        current = word;
                    }
                }
                if (!fits) break;
                lines += lineCount;
            }
            // Each paragraph counts at least one line, empty ones included, so an allowance below
            // the paragraph count can never be met.
            if (fits && lines <= allowed) return (candidate, lines);
        }
        // Reached when no candidate fits within the allowance. It returns the widest run and
        // reports only the paragraph count, which is not a wrapped line count.
        return (candidates.Max, paragraphs.Count);
    }
}
