using System.Collections.Immutable;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// The host's answering side of the port, backed by one content-addressed
/// snapshot. Answering a query is a replay of a recorded observation — a
/// lookup, not a run (spec 3.3) — so each call is metered at a standing rate
/// (spec 17: CU_MeasurementCall); a need query, which composes states and
/// elections, is charged a larger standing constant instead. An
/// unanswered query is not a leak: it is
/// recorded as a missingMeasurements entry while the layout carries on
/// (spec 9.4.1), which is the whole of the availability pillar's obligation
/// on this path (spec 5).
/// </summary>
public sealed class SnapshotProvider
{
    /// <summary>The standing CU charge for one measurement call (spec 17.1: CU_MeasurementCall).</summary>
    public const long MeasurementCallUnits = 64;

    /// <summary>The standing CU charge for one need query (spec 17.1: CU_NeedQuery).</summary>
    public const long NeedQueryUnits = 1024;

    /// <summary>
    /// Grows with every unanswered call and is never cleared, so it covers the provider's whole
    /// lifetime.
    /// </summary>
    private readonly MissingQueries _missing = new();

    public SnapshotProvider(Snapshot snapshot)
    {
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
    }

    public Snapshot Snapshot { get; }

    /// <summary>The queries with no bound answer, sorted by kind, then key.</summary>
    public ImmutableArray<MeasurementQuery> Missing => _missing.Queries;

    /// <summary>The standing charge for a query's kind (spec 17.1), named against
    /// <paramref name="query"/> alone so it is the same to every decision unit that
    /// answers it (spec 3.6).</summary>
    public static long UnitsOf(MeasurementQuery query) =>
        query is NeedQuery ? NeedQueryUnits : MeasurementCallUnits;

    /// <summary>
    /// Answers a query, or — with no bound observation for it — answers nothing
    /// and records the query's coordinate in <see cref="Missing"/>.
    /// </summary>
    public MeasurementAnswer Answer(MeasurementQuery query, IMeasurementMeter meter)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(meter);
        // Charging comes before the lookup, so a miss costs exactly as much as a hit.
        meter.Charge(UnitsOf(query));
        // A key present in Current is not enough: Owns also requires the id to belong to the
        // query's own plane.
        if (Snapshot.Current.TryGetValue(query.Key, out var id) && Owns(query, id))
            return new MeasurementAnswer(query, id, Snapshot.Verdicts[id]);
        _missing.Add(query);
        return new MeasurementAnswer(query, null, null);
    }

    /// <summary>
    /// True when the binding is of the query's own plane: a pair keys both
    /// planes by a hash over disjoint canonicalizations, and a record hash
    /// that names no record of the snapshot, or one that names a need, must
    /// not answer a record query as a measurement of a need.
    /// </summary>
    private bool Owns(MeasurementQuery query, string id) => query is NeedQuery
        ? Snapshot.Needs.ContainsKey(id)
        : Snapshot.Records.ContainsKey(id);

    /// <summary>
    /// The queries with no bound answer, as the missingEvents sidecar's exact
    /// bytes (spec 9.4.1).
    /// </summary>
    public byte[] MissingFile() => _missing.File(Snapshot.Sha256);
}
