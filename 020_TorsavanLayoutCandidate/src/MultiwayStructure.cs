using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>The branches a decision sends out of one site (0 the flow end, 1 right, 2 left): a
/// direct member alone, or a through member and the low and high rows of a bus (site 0) or a
/// spine (a side site), under the tree's name.</summary>
internal sealed class MultiwayStructure
{
    public required NodeId Decision { get; init; }
    public required int Site { get; init; }
    public required string Name { get; init; }
    public MultiwayMember? Direct { get; init; }
    public MultiwayMember? Through { get; set; }
    public List<MultiwayMember> Low { get; } = [];
    public List<MultiwayMember> High { get; } = [];

    /// <summary>The site's outward step: +1 at the right, -1 at the left, 0 at the flow end.</summary>
    public int Sign => Site == 2 ? -1 : Site == 1 ? 1 : 0;
}
