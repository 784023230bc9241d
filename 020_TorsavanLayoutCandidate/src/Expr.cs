using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// A linear expression: <c>variable + constant</c>.
/// </summary>
internal readonly record struct Expr(VarKey Var, Dyadic Const);
