using System;

namespace Torsavan.Product.Core.Ai.Models.Document
{
    /// <summary>
    /// Envelope header — identifies the document, schema version, and revision.
    /// <para>
    /// <c>Revision</c> is a JSON Patch integer bumped on every save. Strict get-and-bump
    /// concurrency: a PATCH with <c>revision &lt; server.revision</c> returns 409 Conflict.
    /// </para>
    /// <para>
    /// <c>LogicalHash</c> is a stable hash of the meaningful content (nodes, shapes, edges,
    /// connections, groups, textAreas, canvas). DeterministicLayout regenerates <c>layout</c>,
    /// which would otherwise change the document hash on every save against identical user
    /// content. Use <c>LogicalHash</c> for cache keys and "did the user's content change?"
    /// comparisons; <c>revision</c> remains the strict save-ordering guard.
    /// </para>
    /// </summary>
    /// <param name="DocumentId">Stable identifier (typically a GUID string).</param>
    /// <param name="SchemaVersion">Integer schema version — bumped on breaking schema changes.</param>
    /// <param name="Revision">Monotonic revision for strict optimistic concurrency.</param>
    /// <param name="LogicalHash">Stable hash of meaningful content; ignores layout.</param>
    /// <param name="CreatedAt">Creation timestamp.</param>
    /// <param name="UpdatedAt">Last-modified timestamp — bumped on every save.</param>
    /// <param name="DiagramType">
    /// Diagram type tag (e.g. "intent", "block-diagram") that drives the client's UI mode. Optional
    /// so existing image-derived docs without a business intent stay valid.
    /// </param>
    public sealed record DocumentHeader(
        string DocumentId,
        int SchemaVersion,
        int Revision,
        string LogicalHash,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt,
        string? DiagramType = null);
}
