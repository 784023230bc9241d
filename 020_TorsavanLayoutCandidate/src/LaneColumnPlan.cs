using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// One column of a lane plan: its stacking sign and its member nodes.
/// </summary>
public sealed record LaneColumnPlan(int Sign, ImmutableArray<NodeId> Members);
