using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// A labelled rectangular keepout area with its exact clearance and whether that clearance was authored.
/// </summary>
public sealed record UsableAreaKeepout(
    string Id,
    Dyadic Clearance,
    bool ClearanceAuthored,
    Dyadic MinX,
    Dyadic MinY,
    Dyadic MaxX,
    Dyadic MaxY);
