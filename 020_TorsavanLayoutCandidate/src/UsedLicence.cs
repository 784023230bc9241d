using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// One consumed bend licence, together with the edge it was used for.
/// </summary>
public sealed record UsedLicence(BendLicence Licence, EdgeId Bent);
