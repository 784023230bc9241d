using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Validation;

/// <summary>The ECMAScript values carried in the JSON of a submitted drawing.</summary>
internal static class JsonCodeUnits
{
    /// <summary>A decoded copy of a JSON string value; charged, and therefore bounded by the zone budget.</summary>
    public static string Value(JsonElement stringValue, ValidationMeter meter)
    {
        // The raw token of a string element includes its quotes; the slice drops the first and
        // last byte so only the escaped body is decoded.
        var raw = JsonMarshal.GetRawUtf8Value(stringValue);
        return Decode(raw[1..^1], meter, "JsonCodeUnits.value", "JsonCodeUnits.value.text");
    }

    /// <summary>Starts a reader over the property names of a JSON object.</summary>
    public static Utf8JsonReader Names(JsonElement obj)
    {
        // The first Read consumes the object's opening brace so NextName starts at the first
        // property.
        var reader = new Utf8JsonReader(JsonMarshal.GetRawUtf8Value(obj));
        reader.Read();
        return reader;
    }

    /// <summary>Advances a name reader to the next ECMAScript property name.</summary>
    public static string NextName(ref Utf8JsonReader reader, ValidationMeter meter)
    {
        // The first Read moves onto the next property name; Skip then passes over that property's
        // value so the next call lands on the following name.
        reader.Read();
        var name = Decode(reader.ValueSpan, meter, "JsonCodeUnits.name", "JsonCodeUnits.name.text");
        reader.Skip();
        return name;
    }

    /// <summary>Decodes any JSON token's raw text — for a value whose kind is not yet known.</summary>
    public static string Raw(JsonElement element, ValidationMeter meter) =>
        Decode(JsonMarshal.GetRawUtf8Value(element), meter, "JsonCodeUnits.raw", "JsonCodeUnits.raw.text");

    /// <summary>Renders ECMAScript values for a violation message, never emitting a surrogate on its own.</summary>
    public static string Shown(string s, ValidationMeter meter)
    {
        var shown = InputSized.Text(meter, 6 * s.Length, "JsonCodeUnits.shown");
        meter.Charge(s.Length);
        foreach (var c in s)
        {
            meter.Poll();
            // Surrogates and control characters are escaped so the message never holds a lone
            // surrogate or an invisible character.
            if (char.IsSurrogate(c) || char.IsControl(c))
            {
                InputSized.Append(shown, '\\');
                InputSized.Append(shown, 'u');
                var code = (int)c;
                // Four hex digits, high nibble first, e.g. 0xD800 renders as D800.
                for (var shift = 12; shift >= 0; shift -= 4)
                    InputSized.Append(shown, "0123456789ABCDEF"[(code >> shift) & 0xF]);
            }
            else
            {
                InputSized.Append(shown, c);
            }
        }
        return InputSized.Seal(meter, shown, "JsonCodeUnits.shown.text");
    }

    /// <summary>The code-unit bytes of a well-formed string, for a fingerprint: each unit as two big-endian
    /// bytes, after its count.</summary>
    public static byte[] Canonical(string value)
    {
        // A four-byte big-endian length prefix, then two bytes per unit, so "ab" takes 8 bytes and
        // no two different strings share an encoding.
        var canonical = new byte[4 + (2 * value.Length)];
        BinaryPrimitives.WriteInt32BigEndian(canonical, value.Length);
        for (var i = 0; i < value.Length; i++)
            BinaryPrimitives.WriteUInt16BigEndian(canonical.AsSpan(4 + (2 * i)), value[i]);
        return canonical;
    }

    private static string Decode(ReadOnlySpan<byte> raw, ValidationMeter meter, string site, string textSite)
    {
        // A code unit is at most three bytes, so this never grows the buffer.
        var text = InputSized.Text(meter, raw.Length, site);
        meter.Charge(raw.Length);
        var i = 0;
        while (i < raw.Length)
        {
            meter.Poll();
            var b = raw[i];
            if (b == '\\')
            {
                var e = raw[i + 1];
                if (e == 'u')
                {
                    ushort.TryParse(raw.Slice(i + 2, 4), NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out var unit);
                    InputSized.Append(text, (char)unit);
                    i += 6;
                }
                else
                {
                    InputSized.Append(text, e switch
                    {
                        (byte)'b' => '\b',
                        (byte)'f' => '\f',
                        (byte)'n' => '\n',
                        (byte)'r' => '\r',
                        (byte)'t' => '\t',
                        _ => (char)e,
                    });
                    i += 2;
                }
            }
            else if (b < 0x80)
            {
                InputSized.Append(text, (char)b);
                i++;
            }
            else
            {
                // Bytes of 0x80 and above start a multi-byte UTF-8 sequence; a scalar above the
                // BMP becomes a surrogate pair, e.g. U+1F600 gives offset 0xF600, high 0xD83D and
                // low 0xDE00.
                Rune.DecodeFromUtf8(raw[i..], out var rune, out var length);
                if (rune.IsBmp)
                    InputSized.Append(text, (char)rune.Value);
                else
                {
                    var offset = rune.Value - 0x10000;
                    InputSized.Append(text, (char)(0xD800 + (offset >> 10)));
                    InputSized.Append(text, (char)(0xDC00 + (offset & 0x3FF)));
                }
                i += length;
            }
        }
        return InputSized.Seal(meter, text, textSite);
    }
}
