using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public sealed record ProposalFamily(string Name, int Version)
{
    /// <summary>
    /// Formats as "name/version", matching the form of the checker tags.
    /// </summary>
    public override string ToString() => Name + "/" + Inv.S(Version);
}

public static class ProposalFamilies
{
    public static readonly ProposalFamily Reproduction = new("reproduction", 1);
    public static readonly ProposalFamily Structural = new("structural", 2);

    /// <summary>
    /// Matches by name only, ordinally, so a known name with an unknown version still passes here.
    /// </summary>
    public static bool IsKnownName(string? name) =>
        name != null && (string.Equals(name, Reproduction.Name, StringComparison.Ordinal)
            || string.Equals(name, Structural.Name, StringComparison.Ordinal));

    /// <summary>
    /// Record equality compares both name and version, so a family with a known name but another
    /// version is unknown.
    /// </summary>
    public static bool IsKnown(ProposalFamily f) =>
        f == Reproduction || f == Structural;
}

/// <summary>Closed checker-tag vocabulary a family is permitted to emit.</summary>
public static class Checkers
{
    public const string FirstDomain = "first-domain/1";
    public const string NaturalReturns = "natural-returns/1";
    public const string LinkCompactLanes = "link-compact-lanes/1";
    public const string LinkCompactLanes2 = "link-compact-lanes/2";
    public const string LinkCompactLanes3 = "link-compact-lanes/3";
    public const string LinkCompactLanes4 = "link-compact-lanes/4";
    /// <summary>
    /// A single combined tag, matched as one whole string rather than as two tags.
    /// </summary>
    public const string LinkCompactLanes4Structural = "link-compact-lanes/4+structural/1";

    /// <summary>
    /// Tags are matched as exact strings; a new tag must be added here as well as declared above.
    /// </summary>
    public static bool IsKnown(string c) => c is FirstDomain or NaturalReturns
        or LinkCompactLanes or LinkCompactLanes2 or LinkCompactLanes3
        or LinkCompactLanes4 or LinkCompactLanes4Structural;

    /// <summary>
    /// Every family other than structural, unknown ones included, falls back to the first-domain
    /// tag.
    /// </summary>
    public static string DefaultFor(ProposalFamily f) =>
        f == ProposalFamilies.Structural ? LinkCompactLanes
        : FirstDomain;
}

/// <summary>One edge's locked orientation and whether the whole edge is
/// routed straight.</summary>
public sealed record EdgeCommitment(EdgeId Edge, EdgeRelation Relation, bool WholeEdgeStraight);

/// <summary>Return evidence: the edge, its header node and the evidence
/// scope.</summary>
public sealed record ReturnEvidence(EdgeId Edge, NodeId Header, string Scope);

/// <summary>One pin input: a node's centre coordinates.</summary>
public sealed record PinInput(NodeId Node, Dyadic CentreX, Dyadic CentreY);

/// <summary>One obstacle rectangle: optional id, position and size.</summary>
public sealed record ObstacleInput(string? Id, Dyadic X, Dyadic Y, Dyadic Width, Dyadic Height);
