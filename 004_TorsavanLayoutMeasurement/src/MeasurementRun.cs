/*
 * Declares enums that classify canonical value kinds, observation statuses, native verdicts and
 * the reasons a snapshot is refused.
 */
namespace Torsavan.Layout.Measurement;

public enum CanonKind { Null, Bool, Integer, String, Array, Object }

public enum ObservationStatus { Invalid, Unverified }
public enum NativeVerdict
{
    Complete, CompleteNoInk, Unverified, Invalid, MissingMeasurement,
    QueryRefused, UnsupportedContext, SnapshotRefused, Answered,
}

/// A typed snapshot refusal at the trusted-snapshot boundary.
public enum SnapshotRefusal
{
    /// <summary>
    /// Members take implicit values in declaration order from zero, so inserting a member shifts
    /// every later numeric value.
    /// </summary>
    Malformed, SnapshotHashMismatch, UnknownSchema, HostIdMismatch,
    FaceMapIdMismatch, TextHashMismatch, InvalidIdentity, IdentityHashMismatch,
    ObservationIdMismatch, DuplicateObservation, AmbiguousKey,
    BrokenCorrectionChain, DependencyCycle, RunIdentityMismatch,
    PreviousVersionMismatch,
}
