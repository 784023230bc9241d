using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>A pin on the admitted form.</summary>
internal sealed record RequestPin(
    NodeId Node, string Kind, Dyadic CentreX, Dyadic CentreY);

/// <summary>An obstacle on the admitted form: exact rectangle + admitted flags.</summary>
internal sealed record RequestObstacle(
    ObstacleId Id,
    SlideBox Bounds)
{
    /// <summary>
    /// Null when the admitted input carries no background flag, kept distinct from an explicit
    /// false rather than defaulted.
    /// </summary>
    public bool? IsBackground { get; init; }

    /// <summary>
    /// Null means no clearance was admitted for this obstacle; the exact dyadic value is kept as
    /// given.
    /// </summary>
    public Dyadic? ClearancePt { get; init; }

    /// <summary>
    /// Null when the obstacle is not tied to a placeholder.
    /// </summary>
    public RequestPlaceholder? Placeholder { get; init; }
}

/// <summary>Placeholder identity on the admitted geometry path.</summary>
internal sealed record RequestPlaceholder(string Kind, bool HasText);

/// <summary>The deck's slide size and inner rectangle a writer resolves once.</summary>
internal sealed record AdmittedCanvas(
    Dyadic? SlideWidth,
    Dyadic? SlideHeight,
    SlideBox InnerRect);

/// <summary>Engine options. Absent optional limits/identity are non-semantic.</summary>
internal sealed record AdmittedOptions(
    string Mode,
    long? BudgetUnits,
    long? Seed,
    string ExplorationOrderVersion,
    string EngineVersion,
    string? FontSource = null);

/// <summary>Reference geometry a host uses when no explicit pins exist.</summary>
internal sealed record AdmittedReferences(ReferenceGeometry? CurrentGeometry = null);
