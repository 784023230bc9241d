using System.Runtime.CompilerServices;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The claim-1 v2 <c>ContentExtent</c> key group: the bounding box over the sorted distinct nodes of
/// every claim-1 eligible edge's route (provisional; left-open in lane-open-ends with no replacement
/// draft, so this group is freshly derived rather than derived-and-revised). <see cref="Area"/> is the
/// product of width and height.
/// </summary>
public sealed record ContentExtent(Dyadic MinX, Dyadic MinY, Dyadic MaxX, Dyadic MaxY, Dyadic Width, Dyadic Height, Dyadic Area);
