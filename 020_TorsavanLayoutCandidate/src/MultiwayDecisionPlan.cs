using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>A multiway decision's structures by site, with the decision's half sizes.</summary>
internal sealed class MultiwayDecisionPlan
{
    public required NodeId Decision { get; init; }
    public Dyadic HalfW { get; init; }
    public Dyadic HalfH { get; init; }
    public MultiwayStructure? FlowEnd { get; init; }
    public MultiwayStructure? Right { get; init; }
    public MultiwayStructure? Left { get; init; }
}
