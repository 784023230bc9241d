/*
 * Holds one bend licence as an immutable record and renders it as a one-line summary. The text
 * always begins with kind, decision and branch values; strict alternate path licences add the path
 * and forcing edge, and space overflow licences add need against available as fractions.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// A bend licence.  It pins a decision point to its branch collection,
/// target collection, lane set, path and forcing edge.
/// </summary>
public sealed record BendLicence(
    BendLicenceKind Kind,
    NodeId Decision,
    ImmutableArray<EdgeId> Branches,
    ImmutableArray<NodeId> Targets,
    ImmutableArray<LaneId> Lanes,
    ImmutableArray<EdgeId> Path,
    EdgeId Forcing,
    Dyadic Available,
    Dyadic Need,
    ImmutableArray<(EdgeId Edge, Dyadic Gap)> Gaps,
    ImmutableArray<(NodeId Branch, Dyadic MinimumLength)> Bounds)
{
    public override string ToString()
    {
        // Joined with commas and no spaces, and built for every kind, though only strict alternate
        // path licences print it.
        var path = string.Join(",", Path.Select(e => e.Value));
        // Targets, lanes, gaps and bounds never appear in the text. A null decision leaves an
        // empty slot between the kind and the bracketed branches.
        return $"{Kind} {Decision?.Value} [{string.Join(",", Branches.Select(b => b.Value))}]"
             + (Kind == BendLicenceKind.StrictAlternatePath
                ? $" path {path} forcing {Forcing.Value}"
                : string.Empty)
             + (Kind == BendLicenceKind.SpaceOverflow
                ? $" need {Need.ToFractionString()} against {Available.ToFractionString()}"
                : string.Empty);
    }
}
