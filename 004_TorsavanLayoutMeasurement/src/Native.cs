using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// One row of the Java source-status cross-check: a provenance observation paired with the recomputed reading of
/// its own record, and the reasons the two diverge (device I1). Pure cross-check — nothing here is written back.
/// </summary>
public sealed record NativeStatusRow(string ObservationId, string File, string RecordId, string Declared,
    string Recomputed, string Effective, bool CertifiesFinalBox, IReadOnlyList<string> Reasons);

/// <summary>
/// State for the effective-status recomputation (device I1): the records already verified, the reading derived per
/// observation and reference, and the records already checked. Every map keys records by identity, and the
/// per-observation caches are concurrent maps.
/// </summary>
public sealed class NativeBaseline
{
    // Reference-equality set — the image's seen-map keys by identity (F-028).
    internal readonly HashSet<JNode> Verified = new(ReferenceEqualityComparer.Instance);

    // The verdict of checking one certificate atom's reference against its remaining segment (device F2): the
    // effective reading, and the reasons recorded for it.
    internal readonly record struct FieldKey(JNode Observation, string ReferenceEffective, JNode Reference, bool Declared, JNode Texts)
    {
        /// <summary>
        /// Compares the three node fields by reference and ReferenceEffective by string value, so
        /// two structurally equal nodes never share a cache entry; a null Reference matches only
        /// another null.
        /// </summary>
        public bool Equals(FieldKey other) =>
            ReferenceEquals(Observation, other.Observation) && ReferenceEffective == other.ReferenceEffective &&
            ReferenceEquals(Reference, other.Reference) && Declared == other.Declared && ReferenceEquals(Texts, other.Texts);

        /// <summary>
        /// Texts is left out of the hash, which is allowed because it only narrows Equals: keys
        /// differing only in Texts share a bucket but stay distinct entries. A null Reference
        /// hashes to zero to match the null-to-null equality.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(RuntimeHelpers.GetHashCode(Observation), ReferenceEffective,
                Reference == null ? 0 : RuntimeHelpers.GetHashCode(Reference), Declared);
    }
    /// <summary>
    /// The cached List is shared by every caller that hits the same key, so a stored list is read
    /// by all later lookups of that key.
    /// </summary>
    internal readonly ConcurrentDictionary<FieldKey, (string Effective, List<string> Open)> Fields = new();

    // Master's verifier verifies the artifact with source-view validation on structured records, so an id painted
    // beyond a fragment's recorded shape — or a trailing fragment segment with no value — is an integrity failure of
    // the containing record, outside any anchor a certificate could carry (device F1). Dedup by record identity: the
    // one certificate any given record yields, first fragment segment undressed.
    internal readonly ConcurrentDictionary<JNode, bool> Checked = new(ReferenceEqualityComparer.Instance);
}
