/*
 * Pairs a host id with theme ids, and models an outcome holding either a loaded snapshot or a
 * refusal with its cause, created only through two internal factories.
 */
using System.Collections.Immutable;
namespace Torsavan.Layout.Measurement;
public sealed record ProviderRun(string HostId, ImmutableArray<string> ThemeIds);
public sealed class SnapshotOutcome
{
    private SnapshotOutcome(Snapshot? s, SnapshotRefusal? r, string detail)
    { Snapshot = s; Refusal = r; Detail = detail; }
    /// <summary>Non-null on success.</summary>
    public Snapshot? Snapshot { get; }
    /// <summary>Non-null on refusal.</summary>
    public SnapshotRefusal? Refusal { get; }
    /// <summary>Human-readable refusal cause. Empty on success.</summary>
    public string Detail { get; }
    internal static SnapshotOutcome Ok(Snapshot s) => new(s, null, "");
    internal static SnapshotOutcome Refuse(SnapshotRefusal r, string detail)
        => new(null, r, detail);
    /// <summary>
    /// Refusal decides the text; otherwise Snapshot is assumed non-null, which holds because only
    /// Ok leaves Refusal null.
    /// </summary>
    public override string ToString() => Refusal is { } r
        ? $"refused {r}: {Detail}"
        : $"loaded {Snapshot!.Sha256}";
}
