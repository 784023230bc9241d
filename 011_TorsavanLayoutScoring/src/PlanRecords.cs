namespace Torsavan.Layout.Scoring;

using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

/// <summary>A node in plan coordinates, carrying its point size and line count.</summary>
/// <param name="Id">Node identity.</param>
/// <param name="Box">Plan-frame rectangle.</param>
/// <param name="CentreX">Exact centre x (dyadic).</param>
/// <param name="CentreY">Exact centre y (dyadic).</param>
/// <param name="FontPt">Point size as exact dyadic.</param>
/// <param name="LineCount">Line count, if any.</param>
/// <param name="Lane">Assigned lane.</param>
internal sealed record PlanNode(NodeId Id, Rect<Plan> Box, Dyadic CentreX, Dyadic CentreY, Dyadic FontPt, long? LineCount, LaneId Lane);

/// <summary>One edge in plan coordinates.</summary>
/// <param name="Id">Edge identity.</param>
/// <param name="From">Source node identity.</param>
/// <param name="To">Target node identity.</param>
/// <param name="FromSide">Side of the source box the route departs from.</param>
/// <param name="ToSide">Side of the target box the route arrives at.</param>
/// <param name="Points">Plan-frame polyline vertices in route order.</param>
internal sealed record PlanRoute(EdgeId Id, NodeId From, NodeId To, Side FromSide, Side ToSide, IReadOnlyList<Pt<Plan>> Points);

/// <summary>An edge label in plan coordinates.</summary>
/// <param name="Id">Owning edge identity.</param>
/// <param name="Box">Label rectangle.</param>
/// <param name="FontPt">Point size as exact dyadic.</param>
internal sealed record PlanLabel(EdgeId Id, Rect<Plan> Box, Dyadic FontPt);

/// <summary>One lane in plan coordinates.</summary>
/// <param name="Id">Lane identity.</param>
/// <param name="Bounds">Lane bounds.</param>
/// <param name="Header">Header rectangle, absent when the lane has no header.</param>
/// <param name="HeaderFontPt">Header point size as exact dyadic, if any.</param>
internal sealed record PlanLane(LaneId Id, Rect<Plan> Bounds, Rect<Plan>? Header, Dyadic? HeaderFontPt);
