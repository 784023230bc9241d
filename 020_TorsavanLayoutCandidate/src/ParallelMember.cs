using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

internal sealed partial record ParallelMember(
    EdgeId Edge,
    ParallelShape Shape,
    int Side,
    Dyadic Offset,
    int ForkRank,
    int JoinRank,
    Dyadic? LabelCross,
    Dyadic? LabelFlow);
