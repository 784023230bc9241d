using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// One font record per distinct element: the item it belongs to, its element id, the authored ``pt`` and
/// the final ``pt``.
/// </summary>
public sealed record FontRecord(
	string Item,
	string Id,
	Dyadic AuthoredPt,
	Dyadic FinalPt);
