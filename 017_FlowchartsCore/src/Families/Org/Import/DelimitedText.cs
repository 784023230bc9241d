using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Flowcharts.Core.Families.Org.Import
{
    /// <summary>
    /// Tab, comma, and semicolon separated text, as the HR systems and spreadsheets write it, tolerant of
    /// the quirks a saved export carries: a byte-order mark, quoted cells holding the separator, tab, or a
    /// line break, a doubled quote inside a quoted cell, and Windows, Unix, or classic Mac line breaks.
    /// </summary>
    /// <remarks>Purely textual; the column names are the caller's concern.</remarks>
    [SuppressMessage("Maintainability", "MA0048:File name should match type name",
        Justification = "The types belong together; splitting the file would split what a reader needs.")]
    public static class DelimitedText
    {
        /// <summary>
        /// These four are the only characters the reader treats specially; a separator that is none
        /// of them still works through ReadRows, but DetectSeparator never returns one.
        /// </summary>
        private const char Tab = '\t';
        private const char Semicolon = ';';
        private const char Comma = ',';
        private const char Quote = '"';
        private const char ByteOrderMark = '\uFEFF';

        /// <summary>Work out which separator a spreadsheet or an export was saved with.</summary>
        /// <param name="text">The whole file, as text.</param>
        /// <returns>The separator; a tab when none of the three appears.</returns>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="text"/> is null.</exception>
        public static char DetectSeparator(string text)
        {
            ArgumentNullException.ThrowIfNull(text);

            // Only the first non-blank record is counted, and a quoted line break inside it does
            // not end it, so a header cell holding a newline does not cut the count short.
            var firstLine = FirstLine(text);
            var tabs = 0;
            var semicolons = 0;
            var commas = 0;
            // A quote flips the state wherever it appears, so a doubled quote flips twice and
            // leaves it unchanged; separators inside quoted cells are not counted.
            var inQuotes = false;
            foreach (var ch in firstLine)
            {
                switch (ch)
                {
                    case Quote:
                        inQuotes = !inQuotes;
                        break;
                    case Tab when !inQuotes:
                        tabs++;
                        break;
                    case Semicolon when !inQuotes:
                        semicolons++;
                        break;
                    case Comma when !inQuotes:
                        commas++;
                        break;
                }
            }

            // Ties go to the tab, then the semicolon, then the comma: a header with two tabs and
            // two commas is read as tab separated.
            if (tabs > 0 && tabs >= semicolons && tabs >= commas)
            {
                return Tab;
            }

            // A semicolon beats an equal number of commas, which suits exports where the comma is
            // the decimal mark and the semicolon the separator.
            if (semicolons > 0 && semicolons >= commas)
            {
                return ';';
            }

            // With no separator at all, a single-column file is read as tab separated, so any
            // commas inside its cells stay part of the text.
            return commas > 0 ? ',' : Tab;
        }

        /// <summary>Read every row of a CSV file, honouring quotes and embedded line breaks.</summary>
        /// <param name="text">The whole file, as text.</param>
        /// <param name="separator">The character between cells.</param>
        /// <returns>The rows, each a list of trimmed cells; blank rows are dropped.</returns>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="text"/> is null.</exception>
        public static List<List<string>> ReadRows(string text, char separator)
        {
            ArgumentNullException.ThrowIfNull(text);

            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            var inQuotes = false;
            // Remembers that the cell opened with a quote, so a later quote in the same cell is
            // kept as text instead of opening a second quoted run.
            var cellWasQuoted = false;

            void EndCell()
            {
                // Trimming happens after quotes are removed, so spaces inside a quoted cell at its
                // edges are dropped too.
                row.Add(cell.ToString().Trim());
                cell.Clear();
                cellWasQuoted = false;
            }

            void EndRow()
            {
                EndCell();
                // A row whose cells are all empty after trimming, such as ",,," or a blank line,
                // is dropped; a row with one filled cell keeps its empty cells.
                if (row.Any(f => f.Length > 0))
                {
                    rows.Add(row);
                }

                row = new List<string>();
            }

            // A byte-order mark is skipped only as the very first character; one anywhere else
            // stays in the cell.
            var i = text.Length > 0 && text[0] == ByteOrderMark ? 1 : 0;
            while (i < text.Length)
            {
                var ch = text[i];
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        // Two quotes in a row inside a quoted cell stand for one literal quote;
                        // the second is consumed here.
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            cell.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else if (ch == '\r')
                    {
                        // A CRLF inside a quoted cell becomes one line break, and a lone CR
                        // becomes LF, so embedded breaks read the same from any platform.
                        if (i + 1 < text.Length && text[i + 1] == '\n')
                        {
                            i++;
                        }

                        cell.Append('\n');
                    }
                    else
                    {
                        cell.Append(ch);
                    }
                }
                else if (ch == '"' && cell.Length == 0 && !cellWasQuoted)
                {
                    inQuotes = true;
                    cellWasQuoted = true;
                }
                else if (ch == separator)
                {
                    EndCell();
                }
                else if (ch == '\r')
                {
                    // CRLF ends one row, not two; a lone CR, the classic Mac break, also ends a
                    // row.
                    if (i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }

                    EndRow();
                }
                else if (ch == '\n')
                {
                    EndRow();
                }
                else
                {
                    cell.Append(ch);
                }

                i++;
            }

            // The last row is kept even without a trailing line break; when the text ends in a
            // break, nothing is pending and no empty row is added.
            if (cell.Length > 0 || row.Count > 0)
            {
                EndRow();
            }

            return rows;
        }

        /// <summary>
        /// Returns the empty string when the text is empty or holds only blank lines, which leaves
        /// every count at zero and the separator a tab.
        /// </summary>
        private static string FirstLine(string text)
        {
            var i = text.Length > 0 && text[0] == ByteOrderMark ? 1 : 0;
            while (i < text.Length)
            {
                var end = EndOfRecord(text, i);
                var line = text[i..end];
                if (!string.IsNullOrWhiteSpace(line))
                {
                    return line;
                }

                // Skips one break character only; the second half of a CRLF is then read as an
                // empty line and passed over as blank.
                i = end + 1;
            }

            return string.Empty;
        }

        // Where the current record ends, ignoring any line break inside a quoted cell.
        private static int EndOfRecord(string text, int start)
        {
            var inQuotes = false;
            for (var i = start; i < text.Length; i++)
            {
                var ch = text[i];
                if (ch == '"')
                {
                    // Each quote flips the state, so an unbalanced quote runs the record to the
                    // end of the text.
                    inQuotes = !inQuotes;
                }
                else if (!inQuotes && (ch == '\r' || ch == '\n'))
                {
                    return i;
                }
            }

            return text.Length;
        }
    }
}
