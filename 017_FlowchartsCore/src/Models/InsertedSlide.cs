namespace Flowcharts.Core.Models;

/// <summary>
/// Slide-insert atom (Slice 74). The addressing material a host needs to load the new slide with an
/// <see cref="Interop.IFlowchartIntegration.ActivateSlide"/> call — neither integration can hold a
/// slide object across the add / insert filmstrip operations, only a durable id. Both fields are
/// durable in either host: PowerPoint slide ids are later list entries (256+) never reused, Impress
/// page ids are uid-backed in the current LibreOffice source. An index is included for sibling hosts
/// whose ids cannot survive the operation.
/// </summary>
public sealed record InsertedSlide
{
    /// <summary>
    /// Durable id of the slide the new one was copied from (the active slide on entry).
    /// PowerPoint: the filmstrip id at call time (256+, immutable and never reused). Impress: the
    /// page id present when the command was dispatched.
    /// </summary>
    public required string OriginSlideId { get; init; }

    /// <summary>
    /// Durable id of the new slide. PowerPoint: the filmstrip id (256+, never reused).
    /// Impress: the page id is the current
    /// <c>SdrPageObj::GetUniqueID()</c>, while clone-specific page properties may repeat the source
    /// page id/name in the same document.
    /// </summary>
    public required string SlideId { get; init; }

    /// <summary>
    /// 0-based slide index at insertion time — stable while the add neighbours filmstrip, best-effort
    /// after an insert, and recorded for hosts whose ids cannot survive the operation.
    /// </summary>
    public required int SlideIndex { get; init; }

    /// <summary>
    /// Host's presentation token (Impress URL / PowerPoint full name) — pins the id to one
    /// presentation, so a token mismatch is a loud fail rather than a wrong slide coincidentally
    /// sharing the index.
    /// </summary>
    public required string PresentationToken { get; init; }
}
