using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// One ordering constraint that the candidate failed to honour. It is value-equal and prints one line,
/// so it can be compared as data rather than as explanation prose.
/// </summary>
internal sealed record BrokenOrderingEntry(NodeId Target, string Relation, NodeId Anchor, Dyadic Weight, string Reason);
