using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

/// <summary>
/// A chosen vertical connection pair, expressed in chart terms:
/// sides of edges and the rule, with concrete vertices.
/// </summary>
/// <param name="Rule">The verticalFlow rule.</param>
/// <param name="First">First edge (incoming, or the split).</param>
/// <param name="Second">Second edge (outgoing, or a join).</param>
/// <param name="FirstSide">Side of the first edge: <c>incoming</c>/<c>outgoing</c>.</param>
/// <param name="SecondSide">Side of the second edge.</param>
public sealed record DrawnPairChoice(
    string Rule,
    string First,
    string Second,
    string FirstSide,
    string SecondSide);

/// <summary>A chosen sideways role assignment: ports with sides.</summary>
/// <param name="Rule">The sideways pass.</param>
/// <param name="Decision">Decision node, or empty for a join.</param>
/// <param name="Sideways">The incoming sideways edges.</param>
public sealed record DrawnRoleChoice(
    string Rule,
    string Decision,
    ImmutableArray<string> Sideways)
{
    /// <summary>The role's incoming ports.</summary>
    public ImmutableArray<DrawnPort> Incoming { get; init; } =
        ImmutableArray<DrawnPort>.Empty;

    /// <summary>The role's branches, in sense order.</summary>
    public ImmutableArray<DrawnPort> Branches { get; init; } =
        ImmutableArray<DrawnPort>.Empty;

    /// <summary>Whether every edge incident to the node is drawn.</summary>
    public bool Complete { get; init; }
}

/// <summary>An edge with the side it touches its node.</summary>
/// <param name="Edge">Edge UID.</param>
/// <param name="Side">Side: <c>incoming</c>/<c>outgoing</c>.</param>
public sealed record DrawnPort(string Edge, string Side);
