using System.Text.Json.Serialization;

namespace Torsavan.Product.Core.Ai.Models;

/// <summary>
/// Terminal state of one change pipeline run.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OutcomeStatus>))]
public enum OutcomeStatus
{
    /// <summary>
    /// The JSON names, not the numeric values, are the wire form; renaming them breaks readers.
    /// </summary>
    [JsonStringEnumMemberName("applied")] Applied = 0,
    [JsonStringEnumMemberName("rejected")] Rejected = 1,
    [JsonStringEnumMemberName("partially-applied")] PartiallyApplied = 2,
}

/// <summary>
/// Machine-readable rejection reason codes on <see cref="OutcomeStatus.Rejected"/> / per-beat
/// rejects.
/// </summary>
public static class RejectReasons
{
    /// <summary>
    /// Reason codes are wire strings; renaming any value breaks consumers matching on them.
    /// </summary>
    public const string StaleHash = "stale-hash";

    /// <summary>A beat touched a writable region that the USER edited mid-turn.</summary>
    public const string EditedMidTurn = "edited-mid-turn";

    /// <summary>A beat targeted an element the user removed mid-turn.</summary>
    public const string RemovedMidTurn = "removed-mid-turn";

    /// <summary>A wrap beat targeted a group the user removed mid-turn.</summary>
    public const string GroupRemovedMidTurn = "group-removed-mid-turn";

    /// <summary>An intent beat targeted an id absent from the document.</summary>
    public const string MissingId = "missing-id";

    /// <summary>Layout-validator rejected the post-delta document.</summary>
    public const string UnlayableGraph = "unlayable-graph";

    /// <summary>A move/reorder collides with an existing element id.</summary>
    public const string DuplicateId = "duplicate-id";

    /// <summary>A delta named an unknown intent.</summary>
    public const string UnknownIntent = "unknown-intent";

    /// <summary>An intent-edge overlay formed or extended a cycle.</summary>
    public const string ConstraintCycle = "constraint-cycle";

    /// <summary>
    /// Undo and redo reuse this vocabulary when the chain has no step to take.
    /// </summary>
    public const string NothingToUndo = "nothing-to-undo";
    public const string NothingToRedo = "nothing-to-redo";
}
