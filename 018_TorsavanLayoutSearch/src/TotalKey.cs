using Torsavan.Layout.Candidate;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

/// <summary>
/// The total ordering of finished candidates. Crossing-free layouts sort before crossed
/// ones, and fewer crossings sort first. Reversals, hidden start changes, bends, joins,
/// offset spines and curves around other lines follow, each with the lower count first.
/// Lines against the reading direction come next. When strict reading is not in force,
/// that difference gives way to the ordinary route-curve count if the bends exceed their
/// cap. Formal reading kinds then compare turns, followed by the remaining route counts.
/// The final keys are the stage quality, the proposal slot's geometry, the balance
/// profile and the attachment order.
/// </summary>
public sealed record TotalKey : IComparable<TotalKey>
{
    public TotalKey(
        int Crossings,
        int StageClass,
        int Descriptor,
        ProposalSlot Slot,
        Dyadic Imbalance,
        int Rectangle = 0)
    {
        this.Crossings = Crossings;
        this.StageClass = StageClass;
        this.Descriptor = Descriptor;
        this.Slot = Slot;
        this.Imbalance = Imbalance;
        this.Rectangle = Rectangle;
        // Keys built through this constructor get a composition of -1, which sorts before any
        // non-negative composition unless an init sets one.
        Composition = -1;
    }

    public int Crossings { get; init; }
    public int StageClass { get; init; }
    public int Descriptor { get; init; }
    public ProposalSlot Slot { get; init; } = null!;
    public Dyadic Imbalance { get; init; }
    public int Rectangle { get; init; }
    public StageQuality Quality { get; init; } = null!;
    public int Composition { get; init; }
    public int Wave { get; init; }
    public int FamilyGroup { get; init; }
    public int Classes { get; init; }
    public int Bends { get; init; }
    public int Joins { get; init; }
    public int OffsetSpines { get; init; }
    public int Around { get; init; }

    public double AroundLength { get; init; }

    /// <summary>The lowest path whose elbow actually reverses horizontal travel.</summary>
    public int Runs { get; init; }

    public bool Backwards { get; init; }

    /// <summary>The number of hidden direction changes at the off starts.</summary>
    public int StartsOff { get; init; }

    /// <summary>Ordinary taxicab curves after reading-inferred joins are removed.</summary>
    public int RouteBends { get; init; }

    public int OverMinimum { get; init; }

    public int LabelsOff { get; init; }

    /// <summary>Starts, attachments or joins whose direction genuinely needs a label.</summary>
    public int UnderFourteen { get; init; }

    /// <summary>Lines whose strict local direction is unavailable or opposed.</summary>
    public int AgainstReading { get; init; }

    /// <summary>The extra process lines used only when strict direction is not in force.</summary>
    public int Lines { get; init; }

    public bool StrictReading { get; init; }

    public bool ReadingKinds { get; init; }

    /// <summary>Longest-road directions inferred by adjacency or unlabelled elbow.</summary>
    public int Turned { get; init; }

    /// <summary>In-line elbows, including label-bounded inferred turns, on ordinary or turned sides.</summary>
    public int Turns { get; init; }

    public double TurnAllowance { get; init; }

    public int CompareTo(TotalKey? other)
    {
        // A null key throws rather than sorting first or last.
        ArgumentNullException.ThrowIfNull(other);
        // Any nonzero crossing count falls into one bucket that sorts after every crossing-free
        // layout; the raw count is compared only within that bucket. Example: 0 crossings ranks
        // before 1, and 1 before 3.
        int c = (Crossings != 0 ? 1 : 0).CompareTo(other.Crossings != 0 ? 1 : 0);
        if (c != 0) return c;
        c = Crossings.CompareTo(other.Crossings);
        if (c != 0) return c;
        c = Backwards.CompareTo(other.Backwards);
        if (c != 0) return c;
        c = StartsOff.CompareTo(other.StartsOff);
        if (c != 0) return c;
        c = Bends.CompareTo(other.Bends);
        if (c != 0) return c;
        c = Joins.CompareTo(other.Joins);
        if (c != 0) return c;
        c = OffsetSpines.CompareTo(other.OffsetSpines);
        if (c != 0) return c;
        c = Around.CompareTo(other.Around);
        if (c != 0) return c;
        c = AroundLength.CompareTo(other.AroundLength);
        if (c != 0) return c;
        c = Runs.CompareTo(other.Runs);
        if (c != 0) return c;
        // Reversals, hidden start changes, bends, joins, offset spines, curves around other lines
        // and run position all sort before reading direction, so a single extra bend outweighs any
        // number of opposed lines.
        c = AgainstReading.CompareTo(other.AgainstReading);
        // When the against-reading counts differ, the result depends on strict reading. Under
        // strict reading, or when the bends stay within the cap, the against-reading order stands;
        // otherwise the route-curve count decides. The first argument is always the bend count of
        // the candidate with fewer against-reading lines.
        if (c != 0)
            return StrictReading
                || PlacementRules.WithinBendsCap(
                       c < 0 ? RouteBends : other.RouteBends,
                       c < 0 ? other.RouteBends : RouteBends,
                       Lines)
                ? c
                : RouteBends.CompareTo(other.RouteBends);
        // Turn comparison applies only when this key uses reading kinds; the other key's flag is
        // not consulted, so a mixed pair can compare differently depending on which side calls.
        if (ReadingKinds)
        {
            c = PlacementRules.CompareTurns(
                RouteBends,
                Turned,
                Turns,
                other.RouteBends,
                other.Turned,
                other.Turns,
                TurnAllowance);
            if (c != 0) return c;
        }
        // This is reached only when the against-reading counts are equal, so route curves are
        // compared here in plain order.
        c = RouteBends.CompareTo(other.RouteBends);
        if (c != 0) return c;
        c = OverMinimum.CompareTo(other.OverMinimum);
        if (c != 0) return c;
        c = LabelsOff.CompareTo(other.LabelsOff);
        if (c != 0) return c;
        c = UnderFourteen.CompareTo(other.UnderFourteen);
        if (c != 0) return c;
        c = Classes.CompareTo(other.Classes);
        if (c != 0) return c;
        c = StageClass.CompareTo(other.StageClass);
        if (c != 0) return c;
        // Quality is compared only when both keys carry one; if either is null this step is
        // skipped and the tie passes to the family group.
        if (Quality is { } quality && other.Quality is { } otherQuality && (c = quality.CompareTo(otherQuality)) != 0)
            return c;
        c = FamilyGroup.CompareTo(other.FamilyGroup);
        if (c != 0) return c;
        c = Descriptor.CompareTo(other.Descriptor);
        if (c != 0) return c;
        c = Composition.CompareTo(other.Composition);
        if (c != 0) return c;
        c = Wave.CompareTo(other.Wave);
        if (c != 0) return c;
        c = Slot.Gap.CompareTo(other.Slot.Gap);
        if (c != 0) return c;
        c = Slot.Spacing.CompareTo(other.Slot.Spacing);
        if (c != 0) return c;
        c = Slot.Arrangement.CompareTo(other.Slot.Arrangement);
        if (c != 0) return c;
        c = Slot.Roles.CompareTo(other.Slot.Roles);
        if (c != 0) return c;
        c = Slot.Forks.CompareTo(other.Slot.Forks);
        if (c != 0) return c;
        c = Slot.Multiway.CompareTo(other.Slot.Multiway);
        if (c != 0) return c;
        c = Slot.Incoming.CompareTo(other.Slot.Incoming);
        if (c != 0) return c;
        c = Slot.Constructions.CompareTo(other.Slot.Constructions);
        if (c != 0) return c;
        // A missing region count compares as the type's default value, so an absent value and a
        // zero tie.
        c = Slot.Regions.GetValueOrDefault().CompareTo(other.Slot.Regions.GetValueOrDefault());
        if (c != 0) return c;
        c = Slot.Place.CompareTo(other.Slot.Place);
        if (c != 0) return c;
        c = Slot.SinkRows.CompareTo(other.Slot.SinkRows);
        if (c != 0) return c;
        c = Slot.Rows.CompareTo(other.Slot.Rows);
        if (c != 0) return c;
        c = Imbalance.CompareTo(other.Imbalance);
        if (c != 0) return c;
        c = Rectangle.CompareTo(other.Rectangle);
        if (c != 0) return c;
        // Attachment order is the final tie-break, so two keys compare equal only when this
        // comparison also returns zero.
        return LooseTwoScene.CompareAttachments(
            Slot.Attachments,
            Slot.BandOrder,
            other.Slot.Attachments,
            other.Slot.BandOrder);
    }

    /// <summary>
    /// Returns only the six constructor values; the reading, route and quality fields are not
    /// included.
    /// </summary>
    public void Deconstruct(
        out int Crossings,
        out int StageClass,
        out int Descriptor,
        out ProposalSlot Slot,
        out Dyadic Imbalance,
        out int Rectangle)
    {
        Crossings = this.Crossings;
        StageClass = this.StageClass;
        Descriptor = this.Descriptor;
        Slot = this.Slot;
        Imbalance = this.Imbalance;
        Rectangle = this.Rectangle;
    }
}
