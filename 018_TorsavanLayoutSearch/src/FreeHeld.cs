/*
 * Bundles a drawn outcome with its drawing, validation certificate, published context and numeric
 * details into one immutable record compared by value.
 */
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

/// <summary>
/// Callers may omit Assigned, Inset and NudgedOff, which then default to null, false and zero.
/// </summary>
internal sealed record FreeHeld(
    FreeOutcome Drawn,
    MaterializedDrawing Drawing,
    ValidatedDrawing Certificate,
    AdmittedContext Published,
    string Name,
    UniformScale Rung,
    int Variant,
    Dyadic Departure,
    int Corners,
    AdmittedContext? Assigned = null,
    bool Inset = false,
    int NudgedOff = 0);
