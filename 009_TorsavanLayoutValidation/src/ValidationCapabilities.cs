using System.Collections.Immutable;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

/// <summary>The validator's capability classes and their texts.</summary>
public static class ValidationCapabilities
{
    /// <summary>
    /// Capability texts are assembled from these parts; the empty parts add nothing.
    /// </summary>
    internal const string StructuralChecker = "link-compact-lanes/4+structural/1";
    internal const string MultiwayPart = "; multiway-split/1 trees and multiway-partition/1 partitions, rebuilt from the routes; approach track family multiway-tracks/1";
    internal const string RegionsPart = "";
    internal const string ReturnsPart = "";
    internal const string PairingPart = "";

    /// <summary>The labels class: link-compact-lanes/4 and its structural variant.</summary>
    public static bool Fourth(this ValidationCapability value)
    {
        // Both link-compact-lanes/4 variants count as the labels class; only the structural one is
        // Structural as well.
        return value is ValidationCapability.LinkCompactLanes4 or ValidationCapability.LinkCompactLanes4Structural;
    }

    /// <summary>The structural class.</summary>
    public static bool Structural(this ValidationCapability value)
    {
        return value == ValidationCapability.LinkCompactLanes4Structural;
    }

    /// <summary>Its vocabulary text, forwarded to the checker's own text.</summary>
    public static string TextOf(ValidationCapability value)
    {
        return Run.CapabilityText(value);
    }
}
