using System.Collections.Immutable;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// A solved DrawingInstance: its κ layout solved into explicit geometry.
/// Node σ-cells; Route coin-chain polylines; Label resolved τ
/// placements; Lane extents; the departure length (longest route in
/// σ-cells); and the serialized geometry + departure JSON (ADR-E052/053).
/// </summary>
public sealed record MaterializedDrawing(
    ImmutableArray<DrawnNode32> Nodes,
    ImmutableArray<DrawnRoute32> Routes,
    ImmutableArray<DrawnLabel32> Labels,
    ImmutableArray<DrawnLane32> Lanes,
    Dyadic DepartureLength,
    string GeometryJson,
    string DepartureJson)
{
    /// <summary>
    /// Optional captions shared with the model — the same identified causal-path captions a
    /// WholeGraphAssembly carries. Populated when materialization has the solved compiled
    /// model available (absent rows omitted); empty by default so bare-assembly callers are
    /// unchanged. Captions are deliberately NOT part of serialized geometry/departure JSON.
    /// </summary>
    public ImmutableArray<SharedCaption32> Captions { get; init; } = ImmutableArray<SharedCaption32>.Empty;
}

/// <summary>Outcome of the later materialization stage.</summary>
public sealed class MaterializeOutcome
{
    /// <summary>
    /// Only Ok and Refuse reach this constructor, so either Drawing is set with no refusal, or
    /// Refusal is set with no drawing. Detail is never null, and it is empty on success.
    /// </summary>
    private MaterializeOutcome(MaterializedDrawing? drawing, MaterializeRefusal? refusal, string detail,
                               StageStop? stop = null)
    { Drawing = drawing; Refusal = refusal; Detail = detail; Stop = stop; }

    /// <summary>Why materialization stopped when no drawing or refusal was produced
    /// ("unavailable" — Stage-7 unsolved/over-ceiling, or the ADR-E054 size cap;
    /// "deadline", "preempted"); null on success and on a Stage-7 Case refusal.</summary>
    public StageStop? Stop { get; }
    /// <summary>
    /// Non-null only for an outcome made by Ok, and then Refusal and Stop are both null.
    /// </summary>
    public MaterializedDrawing? Drawing { get; }
    /// <summary>
    /// Every outcome from Refuse has a non-null refusal, even when Stop is also set. So callers
    /// should test Drawing, not Refusal, to tell success from failure.
    /// </summary>
    public MaterializeRefusal? Refusal { get; }
    public string Detail { get; }

    internal static MaterializeOutcome Ok(MaterializedDrawing d) => new(d, null, "");
    /// <summary>
    /// Stop defaults to null. Pass it only when the refusal comes from a stage stop and not a case
    /// refusal.
    /// </summary>
    internal static MaterializeOutcome Refuse(MaterializeRefusal r, string d,
                                              StageStop? stop = null) => new(null, r, d, stop);
}
