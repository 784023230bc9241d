namespace Torsavan.Layout.Candidate;

/// <summary>What a region position stands for: a branch, a chain, a merge, a role, the floor or the top.</summary>
internal enum RegionPositionKind
{
    Branch,
    Chain,
    Floor,
    Merge,
    Role,
    Top,
}
