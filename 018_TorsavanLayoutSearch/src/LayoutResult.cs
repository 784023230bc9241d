using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>
/// Outcome of the two-stage search; the drawing and its materialized form are set when a stage
/// held a winner, and the stages, counts and budget are always set.
/// </summary>
public sealed class LayoutResult
{
    public required SearchStatus Status { get; init; }
    /// <summary>
    /// Optional; the search status says whether there is a valid drawing.
    /// </summary>
    public NoValidReason? NoValidReason { get; init; }
    public ValidatedDrawing? Drawing { get; init; }
    public ScoreVector? Vector { get; init; }
    public MaterializedDrawing? Materialized { get; init; }
    /// <summary>The leaf the winner came from.</summary>
    internal Leaf? WinnerLeaf { get; init; }
    public string? WinnerKey { get; init; }
    public float? DepartureLength { get; init; }
    public long? WinnerFoundAt { get; init; }
    /// <summary>Evaluations held in the shared cache at the end.</summary>
    public int CacheEntries { get; init; }
    public required ImmutableArray<StageRecord> Stages { get; init; }
    public required SearchCounts Counts { get; init; }
    public required long Budget { get; init; }
    /// <summary>
    /// Work charged against the budget.
    /// </summary>
    public required long Spent { get; init; }
    public long ElapsedMs { get; init; }
    public required SearchOptions Options { get; init; }
}
