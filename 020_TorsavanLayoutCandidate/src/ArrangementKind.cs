namespace Torsavan.Layout.Candidate;

/// <summary>The kind of an arrangement entry the structural producer offers in order.</summary>
internal enum ArrangementKind
{
    Bend,
    Canonical,
    Exits,
    FanIn,
    FlowBucket,
    Fold,
    Loop,
    Pair,
    Placement,
    ProcessFork,
    Role,
    Solved,
    Spiral,
    Split,
    Swap,
    Tee,
    ThreeWay,
}
