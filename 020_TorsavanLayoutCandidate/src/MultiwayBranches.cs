/*
 * Immutable shapes that describe how a multiway decision's branches are laid out. A MultiwayChoice
 * groups the per-decision choices made at one level. Each MultiwayDecisionChoice pairs a decision
 * node with its branches, sites and tree shapes. A MultiwayTreeShape splits one site's branches
 * into a low group, an optional through branch and a high group. RecordOrder flattens a shape into
 * a single sequence.
 */
using System.Collections.Immutable;
using System.Numerics;

using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

public sealed class MultiwayTreeShape
{
    public required int Site { init; get; }
    public required ImmutableArray<EdgeId> Low { init; get; }
    public EdgeId? Through { init; get; }
    public required ImmutableArray<EdgeId> High { init; get; }
    public bool LowContinues { init; get; }
    public bool HighContinues { init; get; }
    /// <summary>Record order: the through branch first, then the low and
    /// high branches in their declared order.</summary>
    public ImmutableArray<EdgeId> RecordOrder()
    {
        // The capacity is the exact element count, because MoveToImmutable throws unless Count
        // equals Capacity. For example, two low branches, one high branch and a through branch
        // give a capacity of 4.
        var builder = ImmutableArray.CreateBuilder<EdgeId>(Low.Length + High.Length + (Through is null ? 0 : 1));
        if (Through is { } through) builder.Add(through);
        builder.AddRange(Low);
        builder.AddRange(High);
        return builder.MoveToImmutable();
    }
}

public sealed class MultiwayDecisionChoice
{
    public required NodeId Decision { init; get; }
    public required ImmutableArray<EdgeId> Branches { init; get; }
    public required ImmutableArray<int> Sites { init; get; }
    public required ImmutableArray<MultiwayTreeShape> Trees { init; get; }
}

public sealed class MultiwayChoice
{
    public required int Level { init; get; }
    public required ImmutableArray<MultiwayDecisionChoice> Decisions { init; get; }
    public required bool CanonicalTopology { init; get; }
}
