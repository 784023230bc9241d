/*
 * Validates members of CanonValue objects by name and turns each mismatch into a CanonException
 * whose message names the offending path. Every typed accessor goes through Get, which checks that
 * the container is an object and that the member is present, and then checks the member's kind.
 * OneOf, Hash and Fixed build on Str, Int and Bool, adding a value check after the type check.
 * ExactKeys compares an object's key set with a given list in both directions, which readers such
 * as NeedIdentity.Read use before pulling individual fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// Hand-rolled validation of canon values: exact key sets, typed values, closed
/// enumerations. Paths accumulate so a rejection names the field.
/// </summary>
internal static class Fields
{
    public static CanonValue Get(CanonValue o, string name, string path)
    {
        // The container is checked before the member, so this message carries only the path and
        // not the member name.
        if (o.Kind != CanonKind.Object) throw new CanonException(path + " is not an object");
        // An absent member becomes an exception here, so no accessor returns a missing value
        // silently. NullableStr and NullableObj rely on a present null member arriving as a value
        // of kind Null rather than as this missing case.
        return o.Get(name) ?? throw new CanonException(path + " has no '" + name + "'");
    }

    public static string Str(CanonValue o, string name, string path)
    {
        var v = Get(o, name, path);
        // Messages join path and name, for example "need.sizeCpt is not an integer" for a path of
        // "need".
        if (v.Kind is not CanonKind.String) throw new CanonException(path + "." + name + " is not a string");
        return v.Text;
    }

    public static string? NullableStr(CanonValue o, string name, string path)
    {
        var v = Get(o, name, path);
        // Null is accepted only for a member that is present; an absent key has already thrown in
        // Get.
        return v.Kind switch
        {
            CanonKind.Null => null,
            CanonKind.String => v.Text,
            _ => throw new CanonException(path + "." + name + " is not a string or null")
        };
    }

    public static long Int(CanonValue o, string name, string path)
    {
        var v = Get(o, name, path);
        if (v.Kind is not CanonKind.Integer) throw new CanonException(path + "." + name + " is not an integer");
        return v.Number;
    }

    public static bool Bool(CanonValue o, string name, string path)
    {
        var v = Get(o, name, path);
        if (v.Kind is not CanonKind.Bool) throw new CanonException(path + "." + name + " is not a boolean");
        return v.Flag;
    }

    public static CanonValue Obj(CanonValue o, string name, string path)
    {
        var v = Get(o, name, path);
        if (v.Kind is not CanonKind.Object) throw new CanonException(path + "." + name + " is not an object");
        return v;
    }

    public static CanonValue? NullableObj(CanonValue o, string name, string path)
    {
        var v = Get(o, name, path);
        return v.Kind switch
        {
            CanonKind.Null => null,
            CanonKind.Object => v,
            _ => throw new CanonException(path + "." + name + " is not an object or null")
        };
    }

    public static ImmutableArray<CanonValue> Arr(CanonValue o, string name, string path)
    {
        var v = Get(o, name, path);
        if (v.Kind is not CanonKind.Array) throw new CanonException(path + "." + name + " is not an array");
        return v.Items;
    }

    /// <summary>
    /// The indexed Select overload puts the position into the message, for example
    /// "need.adjustments[2] is not an integer". ToImmutableArray runs the lazy query, so the
    /// exception is raised inside this call.
    /// </summary>
    public static ImmutableArray<long> Ints(CanonValue o, string name, string path)
        => Arr(o, name, path)
            .Select((x, i) => x.Kind is CanonKind.Integer
                ? x.Number
                : throw new CanonException(path + "." + name + "[" + i.ToString(CultureInfo.InvariantCulture) + "] is not an integer"))
            .ToImmutableArray();

    /// <summary>A closed enumeration: the schema names exactly these members.</summary>
    public static string OneOf(CanonValue o, string name, string path, params string[] allowed)
    {
        var s = Str(o, name, path);
        // The comparison is ordinal and case-sensitive, so "Slot:body" is rejected where
        // "slot:body" is allowed.
        if (!allowed.Contains(s, StringComparer.Ordinal))
            throw new CanonException(path + "." + name + " is '" + s + "', not one of " + string.Join(", ", allowed));
        return s;
    }

    public static string Hash(CanonValue o, string name, string path)
    {
        var s = Str(o, name, path);
        if (!IsHash(s)) throw new CanonException(path + "." + name + " is not 64 lowercase hex characters");
        return s;
    }

    /// <summary>
    /// Uppercase hex fails because only 'a' to 'f' are accepted, so a 64-character "ABC…" string is
    /// rejected.
    /// </summary>
    public static bool IsHash(string s) => s.Length == 64 && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>A determined field: the record must carry exactly this value.</summary>
    public static void Fixed(CanonValue o, string name, string value, string path)
    {
        // The type is checked by Str first, so a number in place of a string throws the "is not a
        // string" message instead of this one.
        if (Str(o, name, path) != value) throw new CanonException(path + "." + name + " must be '" + value + "'");
    }

    /// <summary>See <c>Fixed</c> (string).</summary>
    public static void Fixed(CanonValue o, string name, long value, string path)
    {
        if (Int(o, name, path) != value) throw new CanonException(path + "." + name + " must be " + value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>See <c>Fixed</c> (string).</summary>
    public static void Fixed(CanonValue o, string name, bool value, string path)
    {
        if (Bool(o, name, path) != value) throw new CanonException(path + "." + name + " must be " + (value ? "true" : "false"));
    }

    /// <summary>
    /// The schema's "additionalProperties": false — exactly these keys, no more.
    /// </summary>
    public static void ExactKeys(CanonValue o, IReadOnlyCollection<string> keys, string path)
    {
        if (o.Kind != CanonKind.Object) throw new CanonException(path + " is not an object");
        // This first pass rejects extra keys and the second pass rejects missing ones, so together
        // they require the same key set. The order of the members is not checked.
        foreach (var (k, _) in o.Members)
            if (!keys.Contains(k, StringComparer.Ordinal))
                throw new CanonException(path + " has the member '" + k + "', which the schema does not name");
        foreach (var k in keys)
            if (!o.Has(k)) throw new CanonException(path + " has no '" + k + "'");
    }
}
