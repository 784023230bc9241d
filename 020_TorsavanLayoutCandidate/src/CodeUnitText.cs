using System.Globalization;
using System.Text;

namespace Torsavan.Layout.Candidate;

/// <summary>The one canonical text form: ASCII, with every code unit outside printable ASCII, and a few printable characters that markup treats specially, escaped as \u plus four uppercase hex digits, and invariant numbers everywhere. Quoting is injective, and the bytes are of the UTF-16 code units rather than of a .NET string encoding, so the same text yields the same bytes on every runtime and host.</summary>
internal static class CodeUnitText
{
    public static string Quote(string value)
    {
        var s = new StringBuilder(value.Length + 2);
        s.Append('"');
        foreach (char c in value)
        {
            switch (c)
            {
                case '"': s.Append("\\\""); continue;
                case '\\': s.Append("\\\\"); continue;
            }
            if (c < ' ' || c > '~' || c == '&' || c == '<' || c == '>' || c == '\'' || c == '`' || c == '+')
                s.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
            else s.Append(c);
        }
        return s.Append('"').ToString();
    }

    /// <summary>The unambiguous byte rendering of one string: the code-unit length in four big-endian bytes, then every code unit as two. The length prefix is what makes concatenation unambiguous, which escaping alone can never be.</summary>
    public static byte[] Canonical(string value)
    {
        // A length above 2^30 code units would overflow this size computation.
        var b = new byte[4 + 2 * value.Length];
        // The prefix is big-endian: a length of 258 writes 00 00 01 02.
        b[0] = (byte)(value.Length >> 24);
        b[1] = (byte)(value.Length >> 16);
        b[2] = (byte)(value.Length >> 8);
        b[3] = (byte)value.Length;
        for (int i = 0; i < value.Length; i++)
        {
            b[4 + 2 * i] = (byte)(value[i] >> 8);
            b[5 + 2 * i] = (byte)value[i];
        }
        return b;
    }
}
