using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// One entry of a pair set: the mandatory separation between two visual
/// objects, the relation the choice function returned for the pair, and the
/// row the choice was made under.
/// </summary>
/// <param name="A">The first object of the pair.</param>
/// <param name="B">The second object of the pair.</param>
/// <param name="Row">The row the pair's separation clauses were stated in.</param>
/// <param name="Relation">The pair's precedence family.</param>
/// <param name="Separation">The pair's mandatory separation.</param>
public sealed record PairEntry(
    ObjRef A,
    ObjRef B,
    PairRow Row,
    RelationKind Relation,
    SeparationChoice Separation);
