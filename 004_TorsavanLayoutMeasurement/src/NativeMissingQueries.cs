/*
 * Collects acquisition queries under a (query kind, profile key) pair; the first query stored
 * under a pair is kept and later ones are dropped. Reads sort the pairs by code points, first by
 * kind and then by key, so Queries and the emitted file do not depend on the order in which
 * queries were added.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Measurement;

// The acquisition object of an analysis run: an ordered collection of
// requests unique by (query, key), iterated in deterministic order, and
// emitted as host-native-queries/2.
public sealed class NativeMissingQueries  {
  public const string Form = "acquisition-intent/1";

  private readonly Dictionary<(string Kind, string Key), JNode> _queries = new();

  public int Count => _queries.Count;

  public void Add(JNode query) {
    ArgumentNullException.ThrowIfNull(query);
    // The key hashes only the query's identity object, so a later query whose identity hashes the
    // same is ignored even if its other fields differ.
    _queries.TryAdd((query["query"].Str, NativeQueries.KeyOf(query)), query);
  }

  public void AddAll(NativeMissingQueries other) {
    ArgumentNullException.ThrowIfNull(other);
    // Entries from other are merged with the same first-wins rule, so queries already held here
    // take precedence over other's.
    foreach (var (k, v) in other._queries) {
      _queries.TryAdd(k, v);
    }
  }

  public ImmutableArray<(string Kind, string Key)> Keys =>
    _queries.Keys
      .OrderBy(k => k.Kind, CodePoints.Instance)
      .ThenBy(k => k.Key, CodePoints.Instance)
      .ToArray()
      .ToImmutableArray();

  public ImmutableArray<JNode> Queries => Keys.Select(k => _queries[k]).ToArray().ToImmutableArray();

  /// <summary>
  /// The snapshot hash is written as given, and Canonical turns the object into the returned bytes.
  /// </summary>
  public byte[] File(string recordSetSha256) {
    return RecordJson.Canonical(
      new JObj(
        [
          ("form", JNode.Of(Form)),
          ("queries", new JArr(Queries)),
          ("schema", JNode.Of("host-native-queries/2")),
          ("snapshot", JNode.Of(recordSetSha256)),
        ]));
  }

  private sealed class CodePoints : IComparer<string> {
    public static readonly CodePoints Instance = new();

    public int Compare(string x, string y) {
      return Canon.CompareCodePoints(x, y);
    }
  }
}
