using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>A restriction the compiler holds exactly: on <paramref name="Axis"/>, the target term
/// sits at the reference term plus <paramref name="Offset"/>; <paramref name="Name"/> says which
/// rule asks it.</summary>
public sealed record MetricRestriction(string Name, Axis Axis, MetricTerm Target, MetricTerm Reference, Dyadic Offset);
