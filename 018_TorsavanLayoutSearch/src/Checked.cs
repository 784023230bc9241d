using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Search;

/// <summary>
/// The outcome of checking one reproduction for a twin: the admitted drawing, or the reason the
/// twin cannot be drawn.
/// </summary>
/// <param name="Reference">The reproduced drawing.</param>
/// <param name="Read">The context the drawing was read under.</param>
internal sealed record Checked(
    ReferenceGeometry Reference, AdmittedContext Read)
{
    /// <summary>
    /// Why no drawing exists at this size, so the emitted row can say it was skipped rather than
    /// read as a missed search.
    /// </summary>
    public string? NoCandidate { get; init; }

    /// <summary>
    /// Whether the surviving drawing is the cleared-room twin.
    /// </summary>
    public bool CaptionedTwin { get; init; }

    /// <summary>The admitted drawing, when there is one.</summary>
    public Validated? Valid { get; init; }

    /// <summary>The reason recorded for this outcome.</summary>
    public string Why { get; init; } = "";

    /// <summary>Whether a twin is possible at all.</summary>
    public bool TwinPossible { get; init; }

    /// <summary>The effort spent on the check.</summary>
    public long Spent { get; init; }
}
