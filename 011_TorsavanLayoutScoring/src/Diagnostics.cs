/*
 * Declares three immutable diagnostic records: an edge's bend count and length, a node pair's
 * offsets, and a named edge end.
 */
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

public sealed record RouteDiagnostic(
    EdgeId Edge, int Bends, Dyadic Length);

public sealed record PairOffset(NodeId A, NodeId B, Dyadic Dx, Dyadic Dy);

public sealed record TerminalEnd(EdgeId Edge, string End);
