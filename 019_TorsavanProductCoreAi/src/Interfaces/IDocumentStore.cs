using Torsavan.Product.Core.Ai.Models.Document;

namespace Torsavan.Product.Core.Ai.Interfaces;

/// <summary>
/// Per-slide <see cref="TorsavanDocument"/> persistence used by the change pipeline to rebase deltas
/// and overlay overrides. <see cref="GetAsync"/> returns <c>null</c> for new or unreadable docs.
/// </summary>
/// <remarks>
/// <see cref="PatchOverridesAsync(string, System.Action{MutableOverrides}, string, string, CancellationToken)"/>
/// is the deep-change entry point: it performs the canonical read-modify-write of ONLY the
/// document's overrides. New deep-change call sites should use it rather than reimplementing
/// the loop.
/// </remarks>
public interface IDocumentStore
{
    Task<TorsavanDocument?> GetAsync(string slideId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The pre-rewrite document passed as <paramref name="priorDoc"/> is what a diff-patching
    /// (change-pipeline) store rebases its patch against; full-document stores ignore it.
    /// </summary>
    Task SaveAsync(string slideId, TorsavanDocument document, TorsavanDocument? priorDoc = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Read-modify-write of only the overrides onto the slide's current document; the header
    /// (revision++, updatedAt) is updated and the body is preserved. The mutation sees the
    /// slide's current overrides as <see cref="MutableOverrides"/> (<see
    /// cref="MutableOverrides.From"/>); changed fields are stamped with the actor and intent,
    /// and the result is saved with the read document as <c>priorDoc</c>.
    /// </summary>
    /// <returns>False when the slide has no readable document.</returns>
    async Task<bool> PatchOverridesAsync(
        string slideId,
        Action<MutableOverrides> mutate,
        string actor = "user",
        string intent = "patch",
        CancellationToken cancellationToken = default)
    {
        // Null and empty ids are both rejected before any read.
        if (string.IsNullOrEmpty(slideId)) throw new ArgumentException("slideId required", nameof(slideId));
        ArgumentNullException.ThrowIfNull(mutate);

        var doc = await GetAsync(slideId, cancellationToken).ConfigureAwait(false);
        // A slide with no readable document is reported as false, not as an exception, and nothing
        // is written.
        if (doc is null) return false;

        var overrides = MutableOverrides.From(doc.Overrides);
        // The mutation works on a mutable copy; the read document's overrides stay intact for
        // stamping and as the diff base.
        mutate(overrides);
        // Stamp changed fields with the editing actor (server-side; a hand-authored field starts
        // unstamped and is stamped now) — pins keep their original stamps.
        var stamped = Services.OverrideProvenance.StampChangedFields(doc.Overrides, overrides.ToImmutable(), actor, intent);

        // Only the header and overrides are replaced; the body is carried over unchanged from the
        // read document.
        var updated = doc with
        {
            Header = doc.Header with
            {
                Revision = doc.Header.Revision + 1,
                UpdatedAt = DateTimeOffset.UtcNow,
            },
            Overrides = stamped,
        };

        // The read document is passed as priorDoc so a diff-patching store rebases against exactly
        // what was mutated.
        await SaveAsync(
            slideId,
            updated,
            priorDoc: doc,
            cancellationToken).ConfigureAwait(false);
        return true;
    }
}
