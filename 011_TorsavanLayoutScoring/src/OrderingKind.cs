/*
 * Holds one ordering entry linking a target node to an anchor at a given turn, with a dyadic
 * weight.
 */
using System;

namespace Torsavan.Layout.Scoring;

public sealed record OrderingEntry(
    int Turn,
    Model.Identity.NodeId Target,
    OrderingRelation Relation,
    Model.Identity.NodeId Anchor,
    Solver.Dyadic Weight)
{
    public OrderingKind Kind { get; init; }
    public int Sense { get; init; }
    public string Reason { get; init; }
    public string RelationName => OrderingConstraints.Name(Relation);
    public string KindName => OrderingConstraints.Name(Kind);
    /// <summary>
    /// Computes mantissa times two to the exponent, then narrows to float: mantissa 3, exponent -2
    /// gives 0.75.
    /// </summary>
    public float WeightBinary32 => (float)Math.ScaleB((double)Weight.Mantissa, Weight.Exponent);
}
