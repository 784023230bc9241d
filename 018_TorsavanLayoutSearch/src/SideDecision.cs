using System.Collections.Immutable;
using Torsavan.Layout.Candidate;

namespace Torsavan.Layout.Search;

/// <summary>
/// One decision on one pair: which order it takes on an axis, its basis, and the proof term.
/// </summary>
internal sealed record SideDecision(
    ObjRef A, ObjRef B, Axis Axis, bool ABeforeB, SideBasis Basis, string Proof)
{
    /// <summary>
    /// True when the decision rests on the sketch.
    /// </summary>
    public bool IsSketchTie => Basis is SideBasis.Sketch or SideBasis.Fallback;

    /// <summary>
    /// The proof term is appended in parentheses only when it is not empty.
    /// </summary>
    public override string ToString() =>
        $"{Basis} {A} {B} {Axis} {(ABeforeB ? "A before B" : "B before A")}{(Proof.Length > 0 ? $" ({Proof})" : "")}";
}

/// <summary>A forced order contradiction: the candidate is rejected.</summary>
internal sealed record Contradiction(ObjRef A, ObjRef B, Axis Axis, string First, string Second)
{
    public override string ToString() =>
        $"ForcedSideContradiction {A} {B} on {Axis}: {First} | {Second}";
}

/// <summary>
/// A built candidate with its key, the contradiction that rejected it if any, and the decisions in
/// the order taken.
/// </summary>
internal sealed record Built(
    Torsavan.Layout.Candidate.Candidate Candidate,
    string Key,
    Contradiction? Contradiction,
    ImmutableArray<SideDecision> Trace)
{
    /// <summary>
    /// Forced and SketchTies each filter the trace again on every enumeration.
    /// </summary>
    public IEnumerable<SideDecision> Forced => Trace.Where(t => t.Basis == SideBasis.Forced);
    public IEnumerable<SideDecision> SketchTies => Trace.Where(t => t.IsSketchTie);
}
