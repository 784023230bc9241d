/*
 * Low-level JSON writers shared by every member. Strings are emitted as raw literals from
 * CodeUnitText.Quote. Floats are printed with the round-trip "R" format in the invariant culture.
 * Dyadic numbers pass through double to float, so a value with more precision than binary32 is
 * rounded here.
 */
using System.Globalization;
using System.Text.Json;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class Materializer
{
    private static void Str(Utf8JsonWriter w, string name, string value)
    {
        w.WritePropertyName(name);
        w.WriteRawValue(CodeUnitText.Quote(value), skipInputValidation: true);
    }

    private static void WriteBox(Utf8JsonWriter w, string name, Box32 b)
    {
        w.WriteStartObject(name);
        Float(w, "x", b.X);
        Float(w, "y", b.Y);
        Float(w, "width", b.Width);
        Float(w, "height", b.Height);
        w.WriteEndObject();
    }

    private static void Float(Utf8JsonWriter w, string name, float f)
    {
        w.WritePropertyName(name);
        // The text is not passed unchecked: the writer validates it, so a non-finite float's text
        // is not accepted as a JSON number.
        w.WriteRawValue(f.ToString("R", CultureInfo.InvariantCulture), skipInputValidation: false);
    }

    private static void Number(Utf8JsonWriter w, string name, Dyadic d)
    {
        double value = Math.ScaleB((double)d.Mantissa, d.Exponent);
        Float(w, name, (float)value);
    }
}
