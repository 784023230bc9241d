namespace Torsavan.Layout.Candidate;

/// <summary>
/// The face of a node's place in the region pair graph (<see cref="StructuralProducer.PairPlace"/>):
/// the shared place, which no side depends on, and the upstream and downstream faces.
/// </summary>
internal enum PairFace
{
    Above,
    Upstream,
    Downstream,
}
