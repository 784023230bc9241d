using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// Decodes a string the source file wrote from its raw JSON text: a string value's raw token or
/// a <see cref="JsonProperty"/>'s quoted name. Escapes are taken through, each <c>\u</c> escape
/// becoming one UTF-16 unit, so a pair of surrogate escapes yields the one character they name.
/// </summary>
internal static class JsonText
{
    public static string Unescape(JsonElement stringValue)
    {
        // GetRawText returns the token with its quotes, which UnescapeToken skips by starting at
        // index 1.
        return UnescapeToken(stringValue.GetRawText());
    }

    public static string PropertyName(JsonProperty property)
    {
        return UnescapeToken(property.ToString());
    }

    /// <summary>
    /// Expects a quoted token: index 0 is the opening quote, and an unescaped quote ends the walk,
    /// so text after it is ignored.
    /// </summary>
    private static string UnescapeToken(string raw)
    {
        StringBuilder names = new(raw.Length);
        for (int index = 1; index < raw.Length && raw[index] != '"'; index++)
        {
            char character = raw[index];
            if (character != '\\')
            {
                names.Append(character);
                continue;
            }

            // An escape takes the next character as its code; because that index is consumed here,
            // an escaped quote never ends the loop.
            switch (raw[++index])
            {
                case 'b':
                    names.Append('\b');
                    break;
                case 'f':
                    names.Append('\f');
                    break;
                case 'n':
                    names.Append('\n');
                    break;
                case 'r':
                    names.Append('\r');
                    break;
                case 't':
                    names.Append('\t');
                    break;
                case 'u':
                    names.Append((char)int.Parse(raw.AsSpan(index + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    // This skips the four hex digits; the loop's own increment then moves past the
                    // last one.
                    index += 4;
                    break;
                default:
                    // Escapes such as \", \\ and \/ stand for the character itself.
                    names.Append(raw[index]);
                    break;
            }
        }

        return names.ToString();
    }
}
