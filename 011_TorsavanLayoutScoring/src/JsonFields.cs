/*
 * Reads a JSON request into typed values, checking every member against an admitted schema and
 * naming each fault by its path from the root. A caller opens an object with Obj.Open, which
 * refuses non-objects, unknown members and repeated members. A body callback then reads members
 * through JsonFields, where every reader marks its member as taken, and Obj.Close refuses any
 * present member that no reader took. Each failure goes through Refusal.Set, which keeps only the
 * first reason and returns false, so reads chain with && and stop at the first fault. Numbers are
 * read as binary32 floats and then converted to Dyadic.
 */
using System.Globalization;
using System.Text.Json;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// One object under read: the element and its readable path. Paths name a member from the document root, so
/// a caller can tell which member is wrong without re-walking the document.
/// </summary>
internal sealed class Obj
{
    /// <summary>
    /// Supplies the Refusal and the Unknown code that Close reports with.
    /// </summary>
    private readonly JsonFields _j;
    /// <summary>
    /// Names passed to Take, compared ordinally by Close; a name taken twice is harmless.
    /// </summary>
    private readonly List<string> _taken = new();

    private Obj(JsonFields j, JsonElement element, string path) { _j = j; Element = element; Path = path; }

    public JsonElement Element { get; }

    public string Path { get; }

    /// <summary>
    /// Builds the readable path: an empty root path plus "box" gives "box", and "items[0]" plus "x"
    /// gives "items[0].x".
    /// </summary>
    public string Child(string name) => Path.Length == 0 ? name : Path + "." + name;

    /// <summary>
    /// Open on an object value: refused when it is anything else, and refused when a member outside
    /// <paramref name="known"/> is present or a known member repeats. Matching is ordinal.
    /// Admitted-but-unread members are refused by <see cref="Close"/>.
    /// </summary>
    public static bool Open(JsonFields j, JsonElement element, string path, string[] known, out Obj obj)
    {
        // Assigned before the kind check so the out value exists, with its path, even when the
        // open is refused.
        obj = new Obj(j, element, path);
        if (element.ValueKind != JsonValueKind.Object)
        {
            return j.Refusal.Set(j.Malformed, $"'{Shown(path)}' is not an object");
        }
        // Holds the matching entry from known, so a name that appears twice in the JSON text is
        // caught here.
        var seen = new List<string>();
        foreach (var property in element.EnumerateObject())
        {
            var text = JsonText.PropertyName(property);
            // Null means the name has no ordinal match in known, which is reported as Unknown
            // rather than Malformed.
            var name = known.FirstOrDefault(k => string.Equals(k, text, StringComparison.Ordinal));
            if (name is null)
            {
                return j.Refusal.Set(j.Unknown, $"member '{obj.Child(text)}' is not part of the admitted schema");
            }
            if (seen.Contains(name, StringComparer.Ordinal))
            {
                return j.Refusal.Set(j.Malformed, $"member '{obj.Child(name)}' appears more than once");
            }
            seen.Add(name);
        }
        return true;
    }

    /// <summary>
    /// Declare a member as read. Close rejects every member that was never declared.
    /// </summary>
    public void Take(string name) => _taken.Add(name);

    /// <summary>
    /// Refuse any member that was present but never declared and read.
    /// </summary>
    public bool Close()
    {
        // Walks every present member, including null-valued ones, and refuses the first that the
        // body never passed to Take.
        foreach (var property in Element.EnumerateObject())
        {
            var name = JsonText.PropertyName(property);
            if (!_taken.Any(t => string.Equals(t, name, StringComparison.Ordinal)))
            {
                return _j.Refusal.Set(_j.Unknown, $"member '{Child(name)}' was not decoded");
            }
        }
        return true;
    }

    private static string Shown(string path) => path.Length == 0 ? "(root)" : path;
}

/// <summary>
/// Typed extraction with readable paths. Every method first declares the member as taken, then exposes whether
/// it was present and whether it was null; present-but-null is treated as absent. A number that is not
/// binary32-finite is refused as non-finite and every other unsupported number is refused as malformed.
/// </summary>
internal sealed class JsonFields
{
    public static readonly string[] BoxMembers = ["x", "y", "width", "height"];

    public JsonFields(Refusal refusal, ScoreRejection malformed, ScoreRejection unknown)
    {
        Refusal = refusal;
        Malformed = malformed;
        Unknown = unknown;
    }

    public Refusal Refusal { get; }

    public ScoreRejection Malformed { get; }

    public ScoreRejection Unknown { get; }

    /// <summary>
    /// Take runs before the lookup, so an absent or null member still counts as read for Close; a
    /// null value is reported like an absent one.
    /// </summary>
    private bool TryMember(Obj o, string name, out JsonElement value)
    {
        o.Take(name);
        if (o.Element.TryGetProperty(name, out value) && value.ValueKind != JsonValueKind.Null)
        {
            return true;
        }
        value = default;
        return false;
    }

    public bool Object(Obj o, string name, string[] known, Func<Obj, bool> body)
    {
        if (!TryMember(o, name, out var v))
        {
            return Refusal.Set(Malformed, $"member '{o.Child(name)}' is missing or null");
        }
        // Open, body and Close short-circuit in that order, so Close runs only after the body has
        // read successfully.
        return Obj.Open(this, v, o.Child(name), known, out var child) && body(child) && child.Close();
    }

    public bool OptionalObject(Obj o, string name, string[] known, Func<Obj, bool> body, out bool present)
    {
        present = TryMember(o, name, out var v);
        if (!present)
        {
            // An absent or null optional object succeeds, with present set to false so the caller
            // can tell it was not there.
            return true;
        }
        return Obj.Open(this, v, o.Child(name), known, out var child) && body(child) && child.Close();
    }

    public bool Array(Obj o, string name, string[] known, Func<Obj, bool> body)
    {
        if (!TryMember(o, name, out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return Refusal.Set(Malformed, $"member '{o.Child(name)}' is missing or is not an array");
        }
        return Elements(o, name, array, known, body);
    }

    public bool OptionalArray(Obj o, string name, string[] known, Func<Obj, bool> body, out bool present)
    {
        present = TryMember(o, name, out var array);
        if (!present)
        {
            return true;
        }
        if (array.ValueKind != JsonValueKind.Array)
        {
            return Refusal.Set(Malformed, $"member '{o.Child(name)}' is not an array");
        }
        return Elements(o, name, array, known, body);
    }

    private bool Elements(Obj o, string name, JsonElement array, string[] known, Func<Obj, bool> body)
    {
        var i = 0;
        foreach (var element in array.EnumerateArray())
        {
            // Each element gets an indexed path such as "items[2]" and must open, read and close
            // before the next one; the first failing element ends the walk.
            if (!Obj.Open(this, element, o.Child(name) + "[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                    known, out var entry) || !body(entry) || !entry.Close())
            {
                return false;
            }
            i++;
        }
        return true;
    }

    public bool EmptyArrayOnly(Obj o, string name, out bool present)
    {
        present = TryMember(o, name, out var v);
        if (!present)
        {
            return true;
        }
        if (v.ValueKind != JsonValueKind.Array)
        {
            return Refusal.Set(Malformed, $"member '{o.Child(name)}' is not an array");
        }
        // An empty array is accepted. A non-empty array is refused as an unsupported member rather
        // than as malformed, and the path names its first element.
        if (v.GetArrayLength() == 0)
        {
            return true;
        }
        return Refusal.Set(ScoreRejection.UnsupportedRequestMember,
            $"member '{o.Child(name)}[0]' is an element scoring does not decode");
    }

    public bool NullOnly(Obj o, string name)
    {
        // Absent or null passes. Any other value, including false, 0 or an empty string, is
        // refused.
        if (!TryMember(o, name, out _))
        {
            return true;
        }
        return Refusal.Set(ScoreRejection.UnsupportedRequestMember,
            $"member '{o.Child(name)}' is not null; scoring is fresh mode and decodes no reference");
    }

    public bool String(Obj o, string name, out string value)
    {
        // Set so the out value is assigned even when the read is refused.
        value = "";
        if (!TryMember(o, name, out var v) || v.ValueKind != JsonValueKind.String)
        {
            return Refusal.Set(Malformed, $"member '{o.Child(name)}' is missing or is not a string");
        }
        value = JsonText.Unescape(v);
        return true;
    }

    public bool OptionalString(Obj o, string name, out string? value)
    {
        value = null;
        if (!TryMember(o, name, out var v))
        {
            return true;
        }
        if (v.ValueKind != JsonValueKind.String)
        {
            return Refusal.Set(Malformed, $"member '{o.Child(name)}' is neither null nor a string");
        }
        value = JsonText.Unescape(v);
        return true;
    }

    public bool OptionalBool(Obj o, string name, out bool? value)
    {
        value = null;
        if (!TryMember(o, name, out var v))
        {
            return true;
        }
        // Only JSON true or false is accepted; strings such as "true" are refused.
        if (v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return Refusal.Set(Malformed, $"member '{o.Child(name)}' is neither null nor a boolean");
        }
        value = v.ValueKind == JsonValueKind.True;
        return true;
    }

    public bool Number(Obj o, string name, out Dyadic value)
    {
        value = Dyadic.Zero;
        if (!TryMember(o, name, out var v) || v.ValueKind != JsonValueKind.Number)
        {
            return Refusal.Set(Malformed, $"member '{o.Child(name)}' is missing or is not a number");
        }
        return Binary32(v, o.Child(name), out value);
    }

    public bool OptionalNumber(Obj o, string name, out Dyadic? value)
    {
        value = null;
        if (!TryMember(o, name, out var v))
        {
            return true;
        }
        if (v.ValueKind != JsonValueKind.Number)
        {
            return Refusal.Set(Malformed, $"member '{o.Child(name)}' is neither null nor a number");
        }
        if (!Binary32(v, o.Child(name), out var number))
        {
            return false;
        }
        value = number;
        return true;
    }

    public bool Integer(Obj o, string name, out long value)
    {
        value = 0;
        // && binds tighter than ||, so a member that is missing, not a number, fractional like
        // 1.5, or outside the long range falls through to Refusal.Set, which returns false.
        return TryMember(o, name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out value)
            || Refusal.Set(Malformed, $"member '{o.Child(name)}' is missing or is not an integer");
    }

    public bool OptionalInteger(Obj o, string name, out long? value)
    {
        value = null;
        if (!TryMember(o, name, out var v))
        {
            return true;
        }
        // The same integer test as Integer, except that absence and null are allowed.
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var number))
        {
            return Refusal.Set(Malformed, $"member '{o.Child(name)}' is not an integer");
        }
        value = number;
        return true;
    }

    private bool Binary32(JsonElement v, string path, out Dyadic value)
    {
        value = Dyadic.Zero;
        // The raw JSON text is parsed as a float, so the Dyadic receives the nearest binary32
        // value and not the exact decimal text; 0.1, for example, becomes the binary32 value
        // closest to 0.1.
        if (!float.TryParse(v.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
        {
            return Refusal.Set(Malformed, $"member '{path}' is not a readable number");
        }
        // A number past the float range, such as 1e39, parses as infinity and is refused here with
        // NonFiniteNumber rather than Malformed.
        if (!float.IsFinite(f))
        {
            return Refusal.Set(ScoreRejection.NonFiniteNumber, $"member '{path}' ({v.GetRawText()}) is not a finite binary32 value");
        }
        value = Dyadic.FromBinary32(f);
        return true;
    }

    /// <summary>A required four-number box; negative width or height is the size rejection, not merely
    /// malformed. Members outside <see cref="BoxMembers"/> are refused.</summary>
    public bool Box(Obj o, string name, out SlideBox box)
    {
        // Filled by the lambda only when ReadBox succeeds, so box is meaningful only when the
        // method returns true.
        SlideBox? read = null;
        var ok = Object(o, name, BoxMembers, b => ReadBox(b, out read));
        box = read!;
        return ok;
    }

    public bool OptionalBox(Obj o, string name, out SlideBox? box)
    {
        SlideBox? read = null;
        // The assignment inside the condition stores read2 in the captured read. ReadBox always
        // assigns a non-null box, so the comparison leaves ReadBox's result unchanged. Whether the
        // member was present is discarded.
        var ok = OptionalObject(o, name, BoxMembers, (Obj b) => ReadBox(b, out var read2) && (read = read2) != null, out var _);
        box = read;
        return ok;
    }

    private bool ReadBox(Obj b, out SlideBox box)
    {
        // Placeholder so the out value is assigned on every early return.
        box = new SlideBox(Dyadic.Zero, Dyadic.Zero, Dyadic.Zero, Dyadic.Zero);
        // Short-circuit reading stops at the first missing or bad number and names that member.
        // The later members stay untaken, but Close is never reached because the body returns
        // false.
        if (!Number(b, "x", out var x) || !Number(b, "y", out var y) || !Number(b, "width", out var width) || !Number(b, "height", out var height))
        {
            return false;
        }
        // A width or height of zero is allowed. Only a negative size is refused, and it uses
        // NegativeSize rather than Malformed.
        if (width.Sign < 0 || height.Sign < 0)
        {
            return Refusal.Set(ScoreRejection.NegativeSize, $"box '{b.Path}' has negative width or height");
        }
        box = new SlideBox(x, y, width, height);
        return true;
    }
}
