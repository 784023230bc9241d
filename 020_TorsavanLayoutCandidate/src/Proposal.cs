using System;
using System.Collections.Immutable;
using System.Linq;

namespace Torsavan.Layout.Candidate;

using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

/// <summary>An ordered sequence of ordinals, compared position by position.</summary>
public readonly struct OrdinalVector : IEquatable<OrdinalVector>, IComparable<OrdinalVector>
{
    /// <summary>
    /// A default struct leaves this array default; every read goes through Items, which maps that
    /// to empty, so a default vector equals, hashes and prints like an empty one.
    /// </summary>
    private readonly ImmutableArray<int> _items;
    /// <summary>
    /// The array is kept as given, with no copy; the vector's equality and hash follow whatever it
    /// holds.
    /// </summary>
    public OrdinalVector(ImmutableArray<int> items) => _items = items;

    /// <summary>The ordinals; empty for a default vector.</summary>
    public ImmutableArray<int> Items => _items.IsDefault ? ImmutableArray<int>.Empty : _items;
    /// <summary>Whether no ordinal at all is taken.</summary>
    public bool IsEmpty => Items.IsEmpty;
    /// <summary>How many ordinals are taken.</summary>
    public int Length => Items.Length;
    /// <summary>An ordinal, in order.</summary>
    public int this[int i] => Items[i];

    /// <summary>Order by position, the longer sequence after any it extends.</summary>
    public int CompareTo(OrdinalVector other)
    {
        // Lexicographic order: the first differing ordinal decides, so (1,5) sorts before (2)
        // whatever the lengths.
        var a = Items; var b = other.Items;
        // Only the common prefix is walked, so vectors of unequal length never index past either
        // end.
        for (int i = 0; i < a.Length && i < b.Length; i++)
            if (a[i] != b[i]) return a[i].CompareTo(b[i]);
        // With an equal prefix the shorter comes first, so (1,2) sorts before (1,2,0), and two
        // empty or default vectors compare equal.
        return a.Length.CompareTo(b.Length);
    }
    /// <summary>Whether the two vectors take the same ordinals in the same order.</summary>
    public bool Equals(OrdinalVector other) => CompareTo(other) == 0;
    /// <summary>Whether <paramref name="obj"/> is a vector taking the same ordinals in the same order.</summary>
    public override bool Equals(object? obj) => obj is OrdinalVector o && Equals(o);
    /// <summary>A code consistent with <see cref="Equals(OrdinalVector)"/>.</summary>
    public override int GetHashCode() { var h = new HashCode(); foreach (var x in Items) h.Add(x); return h.ToHashCode(); }
    /// <summary>Whether the two vectors take the same ordinals in the same order.</summary>
    public static bool operator ==(OrdinalVector a, OrdinalVector b) => a.Equals(b);
    /// <summary>Whether the two vectors differ.</summary>
    public static bool operator !=(OrdinalVector a, OrdinalVector b) => !a.Equals(b);
    /// <summary>The ordinals, separated by commas, in parentheses.</summary>
    public override string ToString() => "(" + string.Join(",", Items.Select(i => Inv.S(i))) + ")";
}

/// <summary>One candidate point: a dyadic value, gap alternative, spacing policy, arrangement
/// ordinal and place, with optional refinements that further distinguish it.</summary>
public sealed record ProposalSlot(Dyadic D, GapAlternative Gap, SpacingPolicy Spacing, int Arrangement, int Place = 0)
{
    /// <summary>How many sink rows the slot takes; zero when it does not sink.</summary>
    public int SinkRows { get; init; }
    /// <summary>The role of each edge in the point's row order.</summary>
    public OrdinalVector Roles { get; init; }
    /// <summary>The sinked rows of the point.</summary>
    public OrdinalVector Rows { get; init; }
    /// <summary>Where the point's edges take the discriminating rows.</summary>
    public OrdinalVector Forks { get; init; }
    /// <summary>The point's incoming (multiway) edges, in row order, where any arrive.</summary>
    public OrdinalVector Incoming { get; init; }
    /// <summary>The point's constructions — the node that opens and the node that closes each.</summary>
    public OrdinalVector Constructions { get; init; }
    /// <summary>The point's single-step attachments, in edge order, where it has any.</summary>
    public OrdinalVector Attachments { get; init; }
    /// <summary>The multiway edges the shared-stretch pass cut.</summary>
    public OrdinalVector Multiway { get; init; }
    /// <summary>Whether the cut edges share one stretch rather than forcing the fork.</summary>
    public bool SharedStretch { get; init; }
    /// <summary>Whether the topmost entity takes a sideways tail: 1 right, 2 left, zero none.</summary>
    public int Tail { get; init; }
    /// <summary>How many layers the laying splays its edges by; zero none.</summary>
    public int Around { get; init; }
    /// <summary>Whether the tail attaches to the other tails by joins rather than as a fork.</summary>
    public bool JoinAny { get; init; }
    /// <summary>The regions the laying splays along the ring; null leaves the default.</summary>
    public OrdinalVector? Regions { get; init; }
    /// <summary>The order the bands take down the ring; the empty vector is the default.</summary>
    public OrdinalVector BandOrder { get; init; }
    /// <inheritdoc />
    public override string ToString() => "D" + D.ToFractionString() + " " + Gap + " " + (Spacing == SpacingPolicy.UniformRequiredGap ? "UG" : "PM") + " arrangement " + Inv.S(Arrangement)
        + (Roles.IsEmpty ? "" : " roles " + Roles) + (Forks.IsEmpty ? "" : " forks " + Forks)
        + (Multiway.IsEmpty ? "" : " multiway " + Multiway + (SharedStretch ? " shared" : ""))
        + (Incoming.IsEmpty ? "" : " incoming " + Incoming + " constructions " + Constructions)
        + (Regions is { } r ? " regions " + r : "")
        + (Tail == 1 ? " tail right" : Tail == 2 ? " tail left" : "")
        + (Around > 0 ? " around " + Inv.S(Around) : "")
        + (JoinAny ? " joins" : "")
        + (SinkRows > 0 ? " sink rows " + Inv.S(SinkRows) : "")
        + (Rows.IsEmpty ? "" : " rows " + Rows)
        + (Place > 0 ? " place " + Inv.S(Place) : Place < 0 ? " returns " + Inv.S(-Place) : "")
        + (Attachments.IsEmpty ? "" : " attachments " + Attachments)
        + (BandOrder.IsEmpty ? "" : " band order " + BandOrder);
}
