using System.Globalization;
using System.Numerics;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// The reading side of the canonical JSON: a profile arrives as the reader's own
/// shape — a live object tree (spec 10) — and this is its vocabulary. A profile is
/// given as typed access with the shape violation type-directed: a missing member,
/// a wrong kind, an out-of-range index — all <see cref="RecordShapeException"/>,
/// and none of it silently defaulted, since a layout's bytes hang off it.
/// </summary>
public abstract class JNode
{
    /// <summary>The member, or a shape violation when absent; for profiles.</summary>
    public JNode this[string name] => this is JObj o
        ? o.TryGet(name, out var m)
            ? m
            : throw new RecordShapeException("no member '" + name + "'")
        : throw new RecordShapeException("'" + name + "' read from a value that is not an object");

    /// <summary>The element, or a shape violation when absent; for profiles.</summary>
    public JNode this[int index] => this is JArr a && index >= 0 && index < a.Count
        ? a[index]
        : throw new RecordShapeException("element " + index.ToString(CultureInfo.InvariantCulture) + " read from a value that is not an array that long");

    /// <summary>The member if present; a profile distinguishes absent from null.</summary>
    public JNode? Get(string name) => this is JObj o
        ? o.TryGet(name, out var m) ? m : null
        : throw new RecordShapeException("'" + name + "' looked up in a value that is not an object");

    public bool IsNull => this is JNull;

    /// <summary>The text; null when this is not a text — the caller decides.</summary>
    public string? Str => (this as JStr)?.Value;

    public bool IsInt => this is JInt;

    /// <summary>
    /// False for null, false, zero, an empty text, an empty array and an empty
    /// object; true for everything else.
    /// </summary>
    public bool Truthy => this switch
    {
        JNull => false,
        JBool b => b.Value,
        JInt i => !i.Value.IsZero,
        JFloat f => f.Value != 0d,
        JStr s => s.Value.Length > 0,
        JArr a => a.Count > 0,
        JObj o => o.Count > 0,
        _ => true,
    };

    /// <summary>
    /// The same value, node for node — what record equality is (the "restatement"
    /// rule): the one exception is NaN, equal to no other node.
    /// </summary>
    public static bool Same(JNode a, JNode b)
    {
        if (ReferenceEquals(a, b)) return true;
        // Reached only when a null node is passed; two nulls already matched by reference.
        if (a is null || b is null) return false;
        // Booleans count as numbers here, so true equals the integer 1 and false equals 0.
        if (a.IsNumeric && b.IsNumeric)
            return a is JFloat fa && double.IsNaN(fa.Value) || b is JFloat fb && double.IsNaN(fb.Value)
                ? false
                : a is JFloat fo && double.IsInfinity(fo.Value) || b is JFloat fe && double.IsInfinity(fe.Value)
                    ? a is JFloat ia && b is JFloat ib && ia.Value == ib.Value
                    : a.Number() == b.Number();
        // Objects compare as sets: member order is ignored, since counts match and every member is
        // looked up by name.
        return a switch
        {
            JNull => b is JNull,
            JStr ta => b is JStr tb && string.Equals(ta.Value, tb.Value, StringComparison.Ordinal),
            JArr aa when b is JArr ab =>
                aa.Count == ab.Count && Enumerable.Range(0, aa.Count).All(i => Same(aa[i], ab[i])),
            JObj oa when b is JObj ob =>
                oa.Count == ob.Count
                && oa.Members.All(m => ob.TryGet(m.Key, out var mb) && Same(m.Value, mb)),
            _ => false,
        };
    }

    /// <summary>
    /// Booleans are included so that Number and Same treat them as 1 and 0.
    /// </summary>
    public bool IsNumeric => this is JInt or JBool or JFloat;

    /// <returns>
    /// The number, exactly; a value that is not a number, or a float that is not
    /// finite, is a shape violation.
    /// </returns>
    public Exact Number() => this switch
    {
        JInt i => Exact.Of(i.Value),
        // `true`/`false` enter as 1/0 wherever a number is read.
        JBool b => Exact.Of(b.Value ? 1 : 0),
        JFloat f when double.IsFinite(f.Value) => Exact.FromBinary64(f.Value),
        _ => throw new RecordShapeException("a number was expected"),
    };

    /// <returns>
    /// The binary64 nearest the number, for machinery that is defined over
    /// doubles anyway.
    /// </returns>
    public double Binary64() => this switch
    {
        JInt i => (double)i.Value,
        JBool b => b.Value ? 1 : 0,
        JFloat f => f.Value,
        _ => throw new RecordShapeException("a number was expected"),
    };

    public static JNode Of(string s) => new JStr(s);

    public static JNode Of(long v) => new JInt(v);

    public static JNode Of(BigInteger v) => new JInt(v);

    public static JNode Of(bool b) => b ? JBool.True : JBool.False;
}

/// <summary>
/// A singleton; JNull equality in Same is checked by type, not by reference.
/// </summary>
public sealed class JNull : JNode
{
    private JNull()
    {
    }

    public static readonly JNull Instance = new();
}

public sealed class JBool : JNode
{
    private JBool(bool value) => Value = value;

    public bool Value { get; }

    public static readonly JBool True = new(true);
    public static readonly JBool False = new(false);
}

public sealed class JInt : JNode
{
    public JInt(BigInteger value) => Value = value;

    public BigInteger Value { get; }
}

public sealed class JFloat : JNode
{
    public JFloat(double value) => Value = value;

    public double Value { get; }
}

public sealed class JStr : JNode
{
    public JStr(string value) => Value = value;

    public string Value { get; }
}

public sealed class JArr : JNode
{
    private readonly List<JNode> _items;

    /// <summary>
    /// Copies the items, so later changes to the source sequence do not reach this array.
    /// </summary>
    public JArr(IEnumerable<JNode> items) => _items = items.ToList();

    public int Count => _items.Count;

    public JNode this[int i] => _items[i];

    public IReadOnlyList<JNode> Items => _items;

    /// <summary>
    /// Returns a new array and leaves this one unchanged; an index equal to Count appends, and
    /// anything further out throws.
    /// </summary>
    public JArr With(int i, JNode value)
    {
        // Copying through the constructor is what keeps the original list unshared.
        var copy = new JArr(_items);
        if (i == copy._items.Count)
            copy._items.Add(value);
        else
            copy._items[i] = value;
        return copy;
    }

    /// <summary>
    /// Also copy-on-write; an out-of-range index throws from List.RemoveAt.
    /// </summary>
    public JArr Without(int i)
    {
        var copy = new JArr(_items);
        copy._items.RemoveAt(i);
        return copy;
    }
}

public sealed class JObj : JNode
{
    private readonly List<string> _order;
    private readonly Dictionary<string, JNode> _members;

    /// <summary>
    /// On a duplicate name the last value wins, but the name keeps its first position in the order.
    /// </summary>
    public JObj(IEnumerable<KeyValuePair<string, JNode>> members)
    {
        _order = new List<string>();
        _members = new Dictionary<string, JNode>(StringComparer.Ordinal);
        foreach (var (name, value) in members)
        {
            if (!_members.ContainsKey(name))
                _order.Add(name);
            _members[name] = value;
        }
    }

    public JObj(params (string Key, JNode Value)[] members) : this(members.Select(
        m => new KeyValuePair<string, JNode>(m.Key, m.Value)))
    {
    }

    /// <summary>
    /// Takes the lists without copying; only With and Without call it, and they always pass fresh
    /// copies.
    /// </summary>
    private JObj(List<string> order, Dictionary<string, JNode> members)
    {
        _order = order;
        _members = members;
    }

    public int Count => _order.Count;

    /// <summary>
    /// The member names in source order — the canonical form sorts the set,
    /// a locator spells it; both read the same members.
    /// </summary>
    public IEnumerable<string> Keys => _order;

    public IEnumerable<KeyValuePair<string, JNode>> Members =>
        _order.Select(k => new KeyValuePair<string, JNode>(k, _members[k]));

    public bool Has(string name) => _members.ContainsKey(name);

    public bool TryGet(string name, out JNode value) => _members.TryGetValue(name, out value!);

    /// <summary>
    /// Replacing an existing member keeps its position; a new name goes at the end.
    /// </summary>
    public JObj With(string name, JNode value)
    {
        var order = new List<string>(_order);
        var map = new Dictionary<string, JNode>(_members, StringComparer.Ordinal);
        if (!map.ContainsKey(name))
            order.Add(name);
        map[name] = value;
        return new JObj(order, map);
    }

    public JObj Without(string name)
    {
        var order = new List<string>(_order);
        var map = new Dictionary<string, JNode>(_members, StringComparer.Ordinal);
        // The order list changes only when the name was present, so removing an absent name leaves
        // an unchanged copy.
        if (map.Remove(name))
            order.Remove(name);
        return new JObj(order, map);
    }

    /// <returns>The member names sorted ascending (the canonical form).</returns>
    public List<string> SortedKeys()
    {
        var keys = new List<string>(_order);
        // Sorted by code point, not by culture, so the canonical key order is the same on every
        // host.
        keys.Sort(Canon.CompareCodePoints);
        return keys;
    }
}
