using System.Collections.Immutable;
using System.Text;

namespace Torsavan.Layout.Validation;

internal static class InputSized
{
    /// <summary>
    /// AsyncLocal keeps an observer set in one async flow from seeing reports from another.
    /// </summary>
    private static readonly AsyncLocal<Action<AllocationReport>?> s_observer = new();

    internal static Action<AllocationReport>? Observer
    {
        get => s_observer.Value;
        set => s_observer.Value = value;
    }

    /// Pays `elements` to the ledger, then tells the observer. The site tags the report;
    /// the elements are the unit (one per (key, slot) record, one per array cell), so an
    /// absurd length is the typed refusal and no report exists for it.
    private static void Pay(ValidationMeter meter, int elements, string site)
    {
        meter.Reserve(elements);
        // The report is sent only after Reserve succeeds, so a refused reservation produces none.
        if (elements > 0) Observer?.Invoke(new AllocationReport(site, elements, meter.Reserved, meter.Spent));
    }

    /// Pays for storage consumed outside <see cref="InputSized"/> on behalf of a site.
    public static void External(ValidationMeter meter, int elements, string site) => Pay(meter, elements, site);

    public static T[] Array<T>(ValidationMeter meter, int length, string site)
    {
        Pay(meter, length, site);
        // An empty request returns an empty array yet still charges nothing, since Reserve skips
        // zero.
        return length == 0 ? [] : new T[length];
    }

    public static List<T> List<T>(ValidationMeter meter, int capacity, string site)
    {
        Pay(meter, capacity, site);
        return new List<T>(capacity);
    }

    public static ImmutableArray<T>.Builder Builder<T>(ValidationMeter meter, int count, string site)
    {
        Pay(meter, count, site);
        return ImmutableArray.CreateBuilder<T>(count);
    }

    public static Dictionary<string, T> Map<T>(ValidationMeter meter, int capacity, string site)
    {
        Pay(meter, capacity, site);
        // Ordinal comparison keeps key identity independent of the current culture.
        return new Dictionary<string, T>(capacity, OrdinalIds.Instance);
    }

    public static Dictionary<TKey, T> Map<T, TKey>(ValidationMeter meter, int capacity, string site, IEqualityComparer<TKey> comparer) where TKey : notnull
    {
        Pay(meter, capacity, site);
        return new Dictionary<TKey, T>(capacity, comparer);
    }

    public static HashSet<string> Set(ValidationMeter meter, int capacity, string site)
    {
        Pay(meter, capacity, site);
        return new HashSet<string>(capacity, OrdinalIds.Instance);
    }

    /// <summary>
    /// Replaces the value of an existing key or adds a new key within the capacity the map
    /// was sized to. Growing .NET's hash table past that ceiling would be unpaid storage
    /// behind an input-sized receipt.
    /// </summary>
    public static void Put<T>(Dictionary<string, T> map, string key, T value)
    {
        // EnsureCapacity(0) reads the current capacity without growing, so a new key past the paid
        // size is refused. Replacing an existing key is always allowed.
        if (!map.ContainsKey(key) && map.Count >= map.EnsureCapacity(0)) throw new SeamCapacityExceeded("map at " + map.Count);
        map[key] = value;
    }

    public static void Put<TKey, T>(Dictionary<TKey, T> map, TKey key, T value) where TKey : notnull
    {
        if (!map.ContainsKey(key) && map.Count >= map.EnsureCapacity(0)) throw new SeamCapacityExceeded("map at " + map.Count);
        map[key] = value;
    }

    public static bool PutNew<TKey, T>(Dictionary<TKey, T> map, TKey key, T value) where TKey : notnull
    {
        if (map.ContainsKey(key)) return false;
        // Unlike Put, a duplicate key returns false and leaves the stored value unchanged.
        if (map.Count >= map.EnsureCapacity(0)) throw new SeamCapacityExceeded("map at " + map.Count);
        map.Add(key, value);
        return true;
    }

    public static bool PutNew<T>(Dictionary<string, T> map, string key, T value)
    {
        if (map.ContainsKey(key)) return false;
        if (map.Count >= map.EnsureCapacity(0)) throw new SeamCapacityExceeded("map at " + map.Count);
        map.Add(key, value);
        return true;
    }

    public static bool Add(HashSet<string> set, string item)
    {
        if (set.Contains(item)) return false;
        // The Contains check comes first so a duplicate at full capacity returns false rather than
        // throwing.
        if (set.Count >= set.EnsureCapacity(0)) throw new SeamCapacityExceeded("set at " + set.Count);
        return set.Add(item);
    }

    public static void Append<T>(List<T> list, T item)
    {
        // List.Add would silently double its capacity; refusing keeps storage within what was
        // paid.
        if (list.Count >= list.Capacity) throw new SeamCapacityExceeded("list at " + list.Count);
        list.Add(item);
    }

    public static void Append<T>(ImmutableArray<T>.Builder builder, T item)
    {
        if (builder.Count >= builder.Capacity) throw new SeamCapacityExceeded("builder at " + builder.Count);
        builder.Add(item);
    }

    /// <summary>
    /// MoveToImmutable requires Count to equal Capacity, so the builder must be filled exactly to
    /// its paid size.
    /// </summary>
    public static ImmutableArray<T> Freeze<T>(ImmutableArray<T>.Builder builder) => builder.MoveToImmutable();

    public static StringBuilder Text(ValidationMeter meter, int capacity, string site)
    {
        Pay(meter, capacity, site);
        // The maximum capacity equals the paid size, with a floor of 1 because StringBuilder
        // rejects a zero maximum.
        return new StringBuilder(capacity, Math.Max(capacity, 1));
    }

    public static void Append(StringBuilder sb, char c)
    {
        if (sb.Length >= sb.Capacity) throw new SeamCapacityExceeded("text at " + sb.Length);
        sb.Append(c);
    }

    /// Pays for the characters the builder holds, then builds. The cost is the output, so an
    /// absurd length is the typed refusal and no report exists for it.
    public static string Seal(ValidationMeter meter, StringBuilder sb, string site)
    {
        // Payment is taken only when text is built, one element per character held.
        Pay(meter, sb.Length, site);
        return sb.ToString();
    }

    /// <summary>
    /// Grow is used only for GrowthList's doubling, separate from the input-sized allocations.
    /// </summary>
    public static T[] Grow<T>(ValidationMeter meter, int capacity, string site) => Array<T>(meter, capacity, site);
}
