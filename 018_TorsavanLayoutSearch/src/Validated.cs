using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>
/// What the search admitted: the drawing, its certificate, the context it was published under,
/// its departure from the reference, the scale it was built at and how it was reached.
/// </summary>
/// <param name="Drawing">The candidate drawing.</param>
/// <param name="Certificate">The validation verdict for that drawing and context.</param>
/// <param name="Published">The context the drawing is published under.</param>
/// <param name="Departure">
/// Σ|imported − published| over the drawing's headline interchanges.
/// </param>
/// <param name="Rung">The proportional scale the drawing was built at.</param>
/// <param name="How">
/// How the drawing was reached — <c>reproduction</c>, <c>imported convention</c>, or <c>search</c>.
/// </param>
internal sealed record Validated(MaterializedDrawing Drawing, ValidatedDrawing Certificate,
    AdmittedContext Published, float Departure, UniformScale Rung, string How);
