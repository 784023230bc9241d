using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>One branch of a multiway structure: its edge and target, its kind and position in
/// its row, the side it steps to (sign), its label's extent and its target's half sizes.</summary>
internal sealed class MultiwayMember
{
    public required EdgeId Edge { get; init; }
    public required NodeId Target { get; init; }
    public required MultiwayKind Kind { get; init; }
    public int Sign { get; init; }
    public int Index { get; init; }
    public bool Labelled { get; init; }
    public Dyadic LabelW { get; init; }
    public Dyadic LabelH { get; init; }
    public Dyadic TargetHalfW { get; init; }
    public Dyadic TargetHalfH { get; init; }
}
