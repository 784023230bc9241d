using System.Collections.Immutable;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// The queries a layout asked and the snapshot had no bound answer to, in the
/// shape the host returns as missingEvents rather than inventing coverage
/// (spec 9.4.1). Stable sorted ascending by kind, then key, under the shared
/// ordering (Canon.CompareCodePoints) — and duplicates collapse to one:
/// needs is a set, and a query that missed twice still missed once.
/// </summary>
public sealed class MissingQueries
{
    public const string Schema = "host-native-queries/2";

    /// <summary>
    /// Keyed by kind and key together, so a record and a need sharing a hash stay two entries.
    /// </summary>
    private readonly Dictionary<(string Kind, string Key), MeasurementQuery> _queries = new();

    public void Add(MeasurementQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // TryAdd keeps the first query seen for a coordinate; later duplicates are dropped, not
        // replaced.
        _queries.TryAdd((query.Kind, query.Key), query);
    }

    /// <summary>
    /// The queries asked, stable sorted ascending by kind, then key (spec 9.4.1),
    /// under the shared ordering (<see cref="Canon.CompareCodePoints"/>).
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<MeasurementQuery> Queries =>
        _queries.Values
            .OrderBy(q => q.Kind, CodePoints.Instance)
            .ThenBy(q => q.Key, CodePoints.Instance)
            .ToArray()
            .ToImmutableArray();

    /// <summary>
    /// The missingEvents sidecar, as its exact bytes (spec 9.4.1):
    /// { queries: [ each query's canonical form ], schema: "host-native-queries/2",
    /// snapshot } in the project's canonical form.
    /// </summary>
    public byte[] File(string snapshotSha256) => CanonValue.Object(
        ("queries", CanonValue.Array(Queries.Select(q => q.ToCanon()))),
        ("schema", CanonValue.Of(Schema)),
        ("snapshot", CanonValue.Of(snapshotSha256))).Encode();

    /// <summary>
    /// Wraps the shared ordinal code-point comparison so LINQ ordering matches the canonical sort,
    /// not culture order.
    /// </summary>
    private sealed class CodePoints : IComparer<string>
    {
        public static readonly CodePoints Instance = new();

        public int Compare(string? x, string? y) => Canon.CompareCodePoints(x, y);
    }
}
