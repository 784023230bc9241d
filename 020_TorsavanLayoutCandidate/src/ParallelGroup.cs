/*
 * Immutable record of a component and pair, endpoints From and To, members, Forks, Joins, and
 * Outer and Inner dyadics.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

internal sealed record ParallelGroup(
    int Component,
    int Pair,
    NodeId From,
    NodeId To,
    ImmutableArray<ParallelMember> Members,
    int Forks,
    int Joins,
    Dyadic Outer,
    Dyadic Inner);
