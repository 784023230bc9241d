using System.Collections.Immutable;

namespace Torsavan.Layout.Measurement;

/// <summary>A record reference observation (policy.md): the record's Identity,
/// its ReadBack, the artefact, and the frozen measured outcome. Every field is
/// a PREDICATE: what the quantity MUST be, not what one environment reports.</summary>
/// <param name="ObservationId">The handle corrections address this observation by.</param>
/// <param name="Identity">The asked record, VERBATIM from the attested block: the
/// task-source input identity that IS the source meaning the task was asked from.</param>
/// <param name="IdentityHash">The SHA-256 of the artefact's declared record block.</param>
/// <param name="ReadBack">What reading the emitted artefact's declaration back
/// yields; the record must match the Identity under the common normalisation.</param>
/// <param name="WrittenSha256">SHA-256 of the exact written artefact bytes.</param>
/// <param name="Normalization">The normalisation named in the record.</param>
/// <param name="TextClass">The declared drawing text class.</param>
/// <param name="Lines">Each measured line's baseline, extent and ink.</param>
/// <param name="PermittedRegion">The declared content extent every drawn line
/// must lie within (window.inner).</param>
/// <param name="Ink">Whole-page ink bounds, or null where ink was not measured.</param>
/// <param name="InkTouchesWindowEdge">True where ink touches a window edge.</param>
/// <param name="Bound">The measured paragraph bound, (l, t, r, b) micropoints.</param>
/// <param name="GuardMpt">The exclusion/shape guard during flow.</param>
/// <param name="NativeParagraphs">The discovered native line count P0.</param>
/// <param name="OutsideWindowInk">Ink outside the page window.</param>
/// <param name="ExportExtent">The exported PDF media box.</param>
/// <param name="ReferenceObservationId">The reference observation for the
/// same frozen case.</param>
/// <param name="RenderSha256">SHA-256 of the render: the byte identity the accepted
/// reference windows pin, so a later re-render of different bytes cannot ride this
/// observation's judgement.</param>
/// <param name="DeclaredStatus">The observation's status, predication only --
/// the verdict is computed from the other predications, not a measurement.</param>
/// <param name="OtherMembers">The policy's remaining observation entries,
/// carried through unjudged (this observation judges only its named fields).</param>
public sealed record RecordObservation
{
    /// <summary>
    /// Required init-only members make every observation fully populated at construction;
    /// with-expressions yield new records and never change this one.
    /// </summary>
    public required string ObservationId { get; init; }
    public required RecordIdentity Identity { get; init; }
    public required string IdentityHash { get; init; }
    public required CanonValue ReadBack { get; init; }
    public required string WrittenSha256 { get; init; }
    public required string Normalization { get; init; }
    public required string TextClass { get; init; }
    /// <summary>
    /// ImmutableArray is a struct, so a default value passes the required check yet throws on
    /// enumeration; assign an empty array, not default.
    /// </summary>
    public required ImmutableArray<RecordLine> Lines { get; init; }
    public required Box PermittedRegion { get; init; }
    /// <summary>
    /// Null here means ink was not measured, which differs from measuring no ink; keep the two
    /// apart when judging.
    /// </summary>
    public required Box? Ink { get; init; }
    public required bool InkTouchesWindowEdge { get; init; }
    /// <summary>
    /// Tuple order is left, top, right, bottom in micropoints, matching the declared bound.
    /// </summary>
    public required (long L, long T, long R, long B) Bound { get; init; }
    public required long GuardMpt { get; init; }
    public required long NativeParagraphs { get; init; }
    public required bool OutsideWindowInk { get; init; }
    public required Box ExportExtent { get; init; }
    public required string ReferenceObservationId { get; init; }
    /// <summary>
    /// Equality compares this hash as a plain string, so hex case and length must match how the
    /// render hash was written.
    /// </summary>
    public required string RenderSha256 { get; init; }
    /// <summary>
    /// Status is carried as text and never parsed into ObservationStatus here; the verdict is
    /// computed from the other fields.
    /// </summary>
    public required string DeclaredStatus { get; init; }
    /// <summary>
    /// Record equality compares ImmutableArray by reference, so two observations holding equal but
    /// separate member lists are not equal.
    /// </summary>
    public required ImmutableArray<string> OtherMembers { get; init; }
}
