/*
 * Lists refusal and decline reasons for each stage: adaptation, candidate, compilation,
 * materialization, offers, proposals, requests and solving. Each enum is a distinct type, so a
 * name such as Interrupted or NullInput that appears in several enums has a separate value in
 * each. Members take implicit values from 0 in order.
 */
namespace Torsavan.Layout.Candidate;

/// <summary>
/// Twenty-eight reasons; appending a new one at the end keeps the existing values unchanged.
/// </summary>
public enum AdaptRefusal
{
    NullInput,
    UnsupportedPin,
    UnsupportedObstacle,
    HeaderBandWithoutText,
    UnsupportedLaneOrientation,
    UndeterminedLaneOrder,
    MissingInnerRect,
    UnsupportedNodeKind,
    UnsupportedCycle,
    UnsupportedHeaderSide,
    OutgoingCapacityExceeded,
    UnsupportedMerge,
    AuthoredPlaceShared,
    RequestRefused,
    Interrupted,
    UndefinedProfile,
    UnsupportedIrreducibleCycle,
    NodeDegreeOutsideFamily,
    LooseComponentOutsideFamily,
    LooseRunNotDirected,
    LooseAttachmentOutsideFamily,
    LooseAttachmentNotAdjacent,
    LooseAttachmentConflict,
    LooseBandExhausted,
    LooseAttachmentCapacity,
    LooseParallelLinkNotConstructed,
    LooseLabelledAttachmentNotConstructed,
    OuterBandSpaceShortage,
}

public enum CandidateRefusal
{
    NullRequest,
    NullCollection,
    NullEntry,
    Interrupted,
    UndefinedProfile,
    UnsupportedNodeKind,
    ContradictoryChoice,
}

/// <summary>
/// Thirty-four reasons, with NullInput at 0, so an unset field reads as a null-input refusal.
/// </summary>
public enum CompileRefusal
{
    NullInput,
    MissingChoice,
    DuplicateChoice,
    UnknownObject,
    ArrangementInconsistent,
    RankOrderViolated,
    AuthoredSideOverridden,
    WordNotInCatalogue,
    SignDisagreement,
    IncompleteTrackOrder,
    PairRelationMissing,
    PairRelationDuplicated,
    PairRelationIneligible,
    MissingSize,
    DomainExceeded,
    LabelOffsetTooShort,
    LabelAcrossNotZero,
    PlaceShared,
    OutgoingCapacityExceeded,
    NeighbouringPlaceClearance,
    CapacityExceeded,
    UnsupportedDepartureLength,
    Interrupted,
    FoldPlanMalformed,
    BandOrderViolated,
    CommitmentMissing,
    ReturnEvidenceMismatch,
    StraightCommitmentBroken,
    HardInputNotHonoured,
    ObjectiveVersionMismatch,
    TreeOutsideCapability,
    TreeMalformed,
    LaneColumnsMalformed,
    LaneColumnOrderViolated,
}

public enum MaterializeRefusal
{
    NullInput,
    IncompleteSizes,
    IncompleteFacts,
    SizesNotCompiled,
    AxesExchanged,
    AxisNotOfCandidate,
    MaterializationFailed,
    Interrupted,
    NotRemergeable,
}

/// <summary>
/// Holds a single member, so any value of this type, including the default, is
/// AuthoredSideHasNoWord.
/// </summary>
public enum OfferDecline
{
    AuthoredSideHasNoWord,
}

public enum ProposalRefusal
{
    NullInput,
    UnknownFamily,
    UnknownFamilyVersion,
    FamilyCapabilityMismatch,
    Malformed,
    UnknownChecker,
}

public enum RequestRefusal
{
    UnsupportedCycle,
    NullInput,
    UnknownDirection,
    NullEntry,
    NullId,
    NullEndpoint,
    UnknownEnumValue,
    EmptyRequest,
    UnsupportedHeaderSide,
    DuplicateId,
    UnknownNode,
    UnknownLane,
    LaneAssignmentMixed,
    OutgoingCapacityExceeded,
    UnsupportedMerge,
    AuthoredPlaceShared,
    Interrupted,
    UnsupportedIrreducibleCycle,
    NodeDegreeOutsideFamily,
}

/// <summary>
/// NotOptimal is 1 and CertificateMismatch is 2.
/// </summary>
public enum SolveRefusal
{
    NullInput,
    NotOptimal,
    CertificateMismatch,
    Interrupted,
}
