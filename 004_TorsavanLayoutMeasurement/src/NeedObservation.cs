using System.Collections.Immutable;

namespace Torsavan.Layout.Measurement;

/// <summary>A need reference observation (policy.md): what the layout engine
/// computes from a task's declared Identity by the documented derivations.
/// The subject scenario needs no environment-specific answer: the declared
/// output box resolves the window width against Torsavan.Layout.Reference, and
/// the predications below are facts about those two computations.</summary>
/// <param name="ObservationId">The handle corrections address this observation by.</param>
/// <param name="Identity">The asked need, declared IN the task source: the
/// task-source input identity the computation is asked for.</param>
/// <param name="NeedHash">The SHA-256 of the need's declaration block.</param>
/// <param name="CandidateWidthMpt">The paragraph's candidate width, micropoints.</param>
/// <param name="ProbeObservationId">The record observation the measured step
/// probe resolves against.</param>
/// <param name="ProbeRetried">Whether the step probe failed once before it
/// succeeded (policy.md retries one failure).</param>
/// <param name="Steps">The finite assignment step subset, only-legal in order.</param>
/// <param name="DeclaredStatus">The observation's status, predication only.</param>
/// <param name="OtherMembers">The policy's remaining observation entries,
/// carried through unjudged (this observation judges only its named fields).</param>
public sealed record NeedObservation
{
    /// <summary>
    /// The id corrections address, so it should stay stable across rebuilds of the same
    /// observation.
    /// </summary>
    public required string ObservationId { get; init; }
    public required NeedIdentity Identity { get; init; }
    public required string NeedHash { get; init; }
    /// <summary>
    /// Whole micropoints in a long; no fractional width is representable.
    /// </summary>
    public required long CandidateWidthMpt { get; init; }
    public required string ProbeObservationId { get; init; }
    /// <summary>
    /// True only after one failure followed by success; a second failure is not recorded as a
    /// retry.
    /// </summary>
    public required bool ProbeRetried { get; init; }
    /// <summary>
    /// Order matters: steps are legal only in sequence, so callers must not sort or deduplicate
    /// this array.
    /// </summary>
    public required ImmutableArray<string> Steps { get; init; }
    public required string DeclaredStatus { get; init; }
    /// <summary>
    /// Members pass through unjudged; equality on this array is by reference, not content.
    /// </summary>
    public required ImmutableArray<string> OtherMembers { get; init; }
}
