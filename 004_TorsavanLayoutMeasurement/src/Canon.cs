using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Torsavan.Layout.Measurement;

/// <summary>The canonical JSON encoding and its SHA-256 — the foundation every digest is taken over.</summary>
/// <remarks>One value has exactly one octet
/// form — no insignificant whitespace, object members in ascending code-point order of their
/// names, strings in the minimal escaping, numbers as integers only; the value fixes the text, the
/// text fixes the octets, the octets fix the digest. A number with a fraction or a power cannot be
/// written (the shape carries only integers). A string is carried as .NET <see cref="string"/> —
/// UTF-16 — and the encoder renders non-ASCII as UTF-8, exactly what is digested; a string holding
/// an unpaired surrogate cannot have been constructed
/// (<see cref="CanonValue.Of(string)"/>) nor parsed (the reader refuses a lone surrogate).</remarks>
public static class Canon
{
    // ── the SHA-256 digests ──

    /// <summary>The lower-case hexadecimal SHA-256 of “bytes”.</summary>
    public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>The lower-case hexadecimal SHA-256 of the UTF-8 octets of “text” — the identity of a text
    /// field.</summary>
    /// <exception cref="CanonException">The text holds an unpaired surrogate (a text the encoder could not encode).</exception>
    public static string TextSha256(string text)
    {
        // Encoding.UTF8 replaces a lone surrogate with U+FFFD rather than throwing, so without
        // this check two different texts could share a digest.
        if (!IsValidUnicode(text)) throw new CanonException("a text holds a lone surrogate");
        return Sha256(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>Whether “s” is well-formed UTF-16.</summary>
    public static bool IsValidUnicode(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A high surrogate counts only with a low one right after it, and the pair is skipped
            // as one code point. The empty string is valid.
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1])) return false;
                i++;
            }
            else if (char.IsLowSurrogate(c)) return false;
        }
        return true;
    }

    // ── the canonical order ──

    /// <summary>The canonical order of two strings: compared code point by code point, not by culture or
    /// collation. This is the same order as comparing their UTF-8 octets byte-for-byte.</summary>
    /// <returns>A negative number when <paramref name="a"/> precedes <paramref name="b"/> in canonical order; zero when they are equal; a positive number when <paramref name="a"/> follows <paramref name="b"/>.</returns>
    public static int CompareCodePoints(string a, string b)
    {
        // This is not string.CompareOrdinal, which compares UTF-16 code units and so puts U+1F600
        // (lead unit D83D) before U+FF61; by code point U+FF61 comes first. Both strings must be
        // well-formed, since ConvertToUtf32 throws on a lone surrogate.
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            int x = char.ConvertToUtf32(a, i), y = char.ConvertToUtf32(b, j);
            if (x != y) return x < y ? -1 : 1;
            i += char.IsHighSurrogate(a[i]) ? 2 : 1;
            j += char.IsHighSurrogate(b[j]) ? 2 : 1;
        }
        // The loop stops when either string runs out, so a proper prefix sorts first: "ab"
        // precedes "abc".
        return (a.Length - i).CompareTo(b.Length - j) switch { < 0 => -1, > 0 => 1, _ => 0 };
    }

    // ── the encoder ──

    /// <summary>The canonical JSON octets of “v”. Deterministic — equal values give equal octets.</summary>
    public static byte[] Encode(CanonValue v)
    {
        List<byte> w = [];
        Write(w, v);
        return [.. w];
    }

    private static void Write(List<byte> w, CanonValue v)
    {
        switch (v.Kind)
        {
            case CanonKind.Null: Ascii(w, "null"); break;
            case CanonKind.Bool: Ascii(w, v.Flag ? "true" : "false"); break;
            // The integer lies within ±(2^53 − 1), so the invariant form is plain digits with an
            // optional minus sign, never an exponent.
            case CanonKind.Integer: Ascii(w, v.Number.ToString(CultureInfo.InvariantCulture)); break;
            case CanonKind.String: WriteString(w, v.Text!); break;
            case CanonKind.Array:
                w.Add((byte)'[');
                for (int i = 0; i < v.Items.Length; i++)
                {
                    if (i > 0) w.Add((byte)',');
                    Write(w, v.Items[i]);
                }
                w.Add((byte)']');
                break;
            case CanonKind.Object:
                w.Add((byte)'{');
                for (int i = 0; i < v.Members.Length; i++)
                {
                    if (i > 0) w.Add((byte)',');
                    WriteString(w, v.Members[i].Key);
                    w.Add((byte)':');
                    Write(w, v.Members[i].Value);
                }
                w.Add((byte)'}');
                break;
        }
    }

    private static void Ascii(List<byte> w, string s) { foreach (char c in s) w.Add((byte)c); }

    private static void WriteString(List<byte> w, string s)
    {
        w.Add((byte)'"');
        StringBuilder literal = new();
        // Literal chars are buffered and encoded together, so a surrogate pair reaches the UTF-8
        // encoder whole. Encoding one char at a time would turn each half into U+FFFD.
        void Flush()
        {
            if (literal.Length == 0) return;
            w.AddRange(Encoding.UTF8.GetBytes(literal.ToString()));
            literal.Clear();
        }
        foreach (char c in s)
        {
            string? escape = c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\b' => "\\b",
                '\f' => "\\f",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                < ' ' => "\\u00" + ((int)c).ToString("x2", CultureInfo.InvariantCulture),
                _ => null
            };
            if (escape is null) literal.Append(c);
            else { Flush(); Ascii(w, escape); }
        }
        // This writes any literal run left after the last escape.
        Flush();
        w.Add((byte)'"');
    }

    // ── the reader ──

    /// <summary>Reads exactly one value of the declared shape from “utf8” — a well-formed JSON document whose
    /// numbers are integers only. Does not check the octets are in the canonical form; a caller that needs
    /// that re-encodes the value and compares the octets.</summary>
    /// <exception cref="CanonException">The bytes are not well-formed UTF-8-consistent JSON, hold a fraction or power, an integer out of range, an unpaired surrogate, a duplicated member name, or extra content after the value.</exception>
    public static CanonValue Parse(ReadOnlySpan<byte> utf8)
    {
        // MaxDepth 64 bounds the recursion in ReadValue. Deeper nesting, or any comment, makes the
        // reader throw, which surfaces as CanonException.
        Utf8JsonReader r = new(utf8, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false, MaxDepth = 64
        });
        try
        {
            // Empty or whitespace-only input ends in CanonException, either here or through the
            // JsonException catch.
            if (!r.Read()) throw new CanonException("the document is empty");
            CanonValue value = ReadValue(ref r, "$");
            // Anything after the first value is refused, whether Read reports it or throws.
            if (r.Read()) throw new CanonException("the document holds more than one value");
            return value;
        }
        catch (JsonException e)
        {
            // Only reader errors are wrapped; a CanonException thrown within passes through with
            // its path.
            throw new CanonException("the document is not well-formed JSON: " + e.Message);
        }
    }

    private static CanonValue ReadValue(ref Utf8JsonReader r, string path)
    {
        switch (r.TokenType)
        {
            case JsonTokenType.Null: return CanonValue.Null;
            case JsonTokenType.True: return CanonValue.True;
            case JsonTokenType.False: return CanonValue.False;
            case JsonTokenType.Number: return CanonValue.Of(Integer(r.ValueSpan, path));
            case JsonTokenType.String: return CanonValue.Of(Text(ref r, path));
            case JsonTokenType.StartArray:
            {
                List<CanonValue> items = [];
                int i = 0;
                // ReadValue leaves the reader on a value's last token, so the next Read lands on
                // the following element or the closing bracket.
                while (r.Read() && r.TokenType != JsonTokenType.EndArray)
                    items.Add(ReadValue(ref r, path + "[" + i++.ToString(CultureInfo.InvariantCulture) + "]"));
                return CanonValue.Array(items);
            }
            case JsonTokenType.StartObject:
            {
                List<KeyValuePair<string, CanonValue>> members = [];
                // Duplicates are caught here, before Object's own check, so the error names the
                // path, e.g. "$.a[2]".
                HashSet<string> names = new(StringComparer.Ordinal);
                while (r.Read() && r.TokenType != JsonTokenType.EndObject)
                {
                    string name = Text(ref r, path);
                    if (!names.Add(name)) throw new CanonException(path + ": the member '" + name + "' is given twice");
                    // This steps from the property name to its value.
                    r.Read();
                    members.Add(new KeyValuePair<string, CanonValue>(name, ReadValue(ref r, path + "." + name)));
                }
                // Object re-sorts the members, so the document's member order is not kept.
                return CanonValue.Object(members);
            }
            default: throw new CanonException(path + ": unexpected " + r.TokenType);
        }
    }

    private static string Text(ref Utf8JsonReader r, string path)
    {
        string s;
        try { s = r.GetString()!; }
        catch (InvalidOperationException e) { throw new CanonException(path + ": a string is not valid Unicode: " + e.Message); }
        // The string is checked again, so a lone surrogate is refused whatever GetString returned
        // for it.
        if (!IsValidUnicode(s)) throw new CanonException(path + ": a string holds a lone surrogate");
        return s;
    }

    /// <summary>The raw UTF-8 octets of a JSON number — an integer with no fraction and no exponent, it
    /// lies within ±(2^53 − 1). Shortest decimal form: a JSON integer has no leading zero and no
    /// leading plus sign, and negative zero is not admitted.</summary>
    /// <exception cref="CanonException">The number is not an integer in shortest decimal form or lies outside the range.</exception>
    private static long Integer(ReadOnlySpan<byte> raw, string path)
    {
        string text = Encoding.ASCII.GetString(raw);
        int sign = raw.Length > 0 && raw[0] == '-' ? 1 : 0;
        int digits = raw.Length - sign;
        // The number needs at least one digit after the sign, and a leading zero only when it is
        // the whole number. "0" passes and "007" fails; "-0" passes here and is refused by the
        // next check.
        bool shortest = raw.Length > sign && (raw[sign] != '0' || raw.Length == sign + 1);
        // Every byte after the sign must be a digit, so 1.0 and 1e3 are refused even though their
        // values are integers.
        for (int i = sign; shortest && i < raw.Length; i++) shortest = raw[i] is >= (byte)'0' and <= (byte)'9';
        if (!shortest) throw new CanonException(path + ": the number " + text + " is not an integer in shortest form");
        if (text == "-0") throw new CanonException(path + ": negative zero is not admitted");
        // 2^53 − 1 = 9007199254740991 has 16 digits, so a longer digit run is out of range and
        // never reaches TryParse. A 16-digit value such as 9007199254740992 fails the range test
        // instead.
        if (digits > 16 || !long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long n)
            || n > CanonValue.MaxMagnitude || n < -CanonValue.MaxMagnitude)
            throw new CanonException(path + ": the integer " + text + " lies outside minus (2^53 - 1) to 2^53 - 1");
        return n;
    }
}
