using System;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The per-node size origin attestation: <c>size-origin/1 (sizePolicy kind userMinimum: the floor is a
/// hard minimum; sizeHint or an undeclared authoredFloor: provenance only)</c>. A read-only
/// aggregation read over pairs already present in the work request: the adapter attaches the per-node
/// size reading (value/unit/policyKind/modality), this module classifies the floor as a hard minimum
/// or a hint/authoredFloor.
/// </summary>
public static class SizeOrigin
{
    /// <summary>The version tag of this surface.</summary>
    public const string Version = "size-origin/1";

    /// <summary>The kind whose reading is a hard floor.</summary>
    public const string UserMinimum = "userMinimum";

    /// <summary>The kind whose reading is a hint (provenance only).</summary>
    public const string SizeHint = "sizeHint";

    /// <summary>A reading whose kind is absent (provenance only).</summary>
    public const string Undeclared = "authoredFloor";

    /// <summary>The composition-binding string for this surface.</summary>
    public const string Binding = "size-origin/1 (sizePolicy kind userMinimum: the floor is a hard minimum; sizeHint or an undeclared authoredFloor: provenance only)";

    /// <summary>True iff the floor is a hard minimum: an absent reading, or the userMinimum kind, imposes a floor; a sizeHint or the undeclared authoredFloor does not.</summary>
    public static bool IsMinimum(string reading, string policyKind)
    {
        // A null reading counts as a hard minimum whatever its kind. Otherwise only an exact,
        // case-sensitive userMinimum counts, so sizeHint, authoredFloor, null and any other kind
        // do not.
        return reading == null || string.Equals(policyKind, UserMinimum, StringComparison.Ordinal);
    }

    /// <summary>True iff the policy kind is the recognized minimum kind.</summary>
    public static bool IsUserMinimum(string policyKind)
    {
        // Ordinal and case-sensitive; a null kind gives false.
        return string.Equals(policyKind, UserMinimum, StringComparison.Ordinal);
    }
}
