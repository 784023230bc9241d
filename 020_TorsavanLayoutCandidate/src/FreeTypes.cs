using System.Collections.Immutable;
using Torsavan.Layout.Model;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// What the rule saw of one column's lanes: whether a lane was
/// carried on the trunk, and whether an even column was used.
/// </summary>
public sealed class LaneTrunkSeen
{
    /// <summary>
    /// Both flags only ever go from false to true.
    /// </summary>
    public bool Trunk { get; private set; }
    public bool EvenColumn { get; private set; }

    internal void SawTrunk() => Trunk = true;
    internal void SawEvenColumn() => EvenColumn = true;
}

/// <summary>
/// The work the free rule's searches cost, added up locally.
/// </summary>
public sealed class FreeTrials
{
    /// <summary>
    /// Grows with each Add and is never reset; the caller decides any budget.
    /// </summary>
    public long Spent { get; private set; }
    internal void Add(long work) => Spent += work;
}
