using System.Collections.Immutable;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The outcome's order: the reading, then the room, then the form
/// and the plain cost. Each comparison is negative when this
/// outcome is the better one.
/// </summary>
public sealed partial class FreeOutcome
{
    /// <summary>
    /// The reading half of the comparison: whether the drawing reads
    /// against, where it starts off, whether it stacks against, and
    /// how many it reads against within the bends cap.
    /// </summary>
    public int CompareReading(FreeOutcome other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // With either side refused, reading cannot order them and falls through to later
        // comparisons.
        if (Drawing is null || other.Drawing is null) return 0;
        if (ReadsAgainst != other.ReadsAgainst)
            return ReadsAgainst ? 1 : -1;
        if (StartsOff != other.StartsOff)
            return StartsOff.CompareTo(other.StartsOff) <= 0 ? -1 : 1;
        if (StackedAgainst != other.StackedAgainst)
            return StackedAgainst ? 1 : -1;
        if (Against != other.Against)
        {
            // fewer is the outcome with fewer Against; on a tie both branches choose the same
            // pair.
            var (fewer, denser) = Against >= other.Against
                ? (other, this) : (this, other);
            // More Against loses only when the other keeps strict reading or stays within the
            // bends cap; otherwise this step does not decide.
            if (fewer.StrictReading
                || PlacementRules.WithinBendsCap(
                    fewer.Bends, denser.Bends, fewer.Drawing.Routes.Length))
                return Against >= other.Against ? 1 : -1;
        }
        // Only this outcome's RunOrder and RunWraps flags gate these steps, so swapping the
        // operands may not simply negate the result.
        if (RunOrder && StepsBack != other.StepsBack)
            return StepsBack ? 1 : -1;
        if (!RunWraps || WrapsBack == other.WrapsBack)
            return 0;
        return WrapsBack.CompareTo(other.WrapsBack);
    }

    /// <summary>
    /// The form half of the comparison: running straight ahead, then
    /// the turns each way when both drawings know them, then keeping
    /// to one direction within the bends cap.
    /// </summary>
    public int CompareForm(FreeOutcome other)
    {
        ArgumentNullException.ThrowIfNull(other);
        var straight = StraightAhead(other);
        if (straight != 0) return straight;
        // Turn counts decide only when both outcomes have Kinds; this outcome's worst value is the
        // one passed.
        if (Kinds is (var lefts, var rights, var worst)
            && other.Kinds is (var other_lefts, var other_rights, var other_worst))
            return PlacementRules.CompareTurns(
                Bends, lefts, rights, other.Bends, other_lefts, other_rights, worst);
        if (SameDirection == other.SameDirection) return 0;
        var (cheaper, dearer) = SameDirection ? (this, other) : (other, this);
        // The drawing is assumed present here; a refused outcome reaching this line with differing
        // SameDirection would throw.
        if (!PlacementRules.WithinBendsCap(
                cheaper.Bends, dearer.Bends, cheaper.Drawing!.Routes.Length))
            return 0;
        return SameDirection ? -1 : 1;
    }

    /// <summary>
    /// The whole preference: the reading, then the room where it may
    /// decide, then the form and the plain cost.
    /// </summary>
    public int CompareRank(FreeOutcome other)
    {
        var reading = CompareReading(other);
        if (reading != 0) return reading;
        // Room is consulted only after reading ties.
        var room = CompareRoom(other);
        // The room decides only when the drawing it prefers is at most
        // one bend dearer and has no more snakes.
        bool may = room != 0 && RoomMay(room, other);
        return may ? RoomDecides(room, other) : ComparePlain(other);
    }

    bool RoomMay(int room, FreeOutcome other)
    {
        // clear is the drawing the room prefers, cost the other.
        var (clear, cost) = room < 0 ? (this, other) : (other, this);
        return clear.Bends <= cost.Bends + 1 && clear.Snakes <= cost.Snakes;
    }

    public int Snakes { get; internal set; }

    int RoomDecides(int room, FreeOutcome other)
    {
        // The trace records only rulings where the room overturns what the plain order would
        // choose.
        if (Math.Sign(room) != Math.Sign(ComparePlain(other)))
        {
            Room?.Decide(this, other);
            // A trace shared by both outcomes is told once.
            if (other.Room is { } theirs && !ReferenceEquals(theirs, Room))
                theirs.Decide(this, other);
        }
        return room;
    }

    internal RoomTrace? Room { get; set; }

    public bool CommonFits { get; internal set; }

    /// <summary>Whether a room difference actually moved a decision
    /// this drawing took part in.</summary>
    public bool RoomDecided => Room?.Decided ?? false;

    public (int Down, int Back) Fill { get; internal set; }

    /// <summary>
    /// The room's comparison: fewer filled lanes down, then back, is
    /// the better drawing. Only drawings with the same count of runs
    /// are compared.
    /// </summary>
    public int CompareRoom(FreeOutcome other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Different run counts make fill counts incomparable, so room stays silent.
        if (Drawing is null || other.Drawing is null
            || Record is null || other.Record is null
            || Record.Runs.Length != other.Record.Runs.Length)
            return 0;
        // Fewer lanes down outweigh any difference in lanes back.
        if (Fill.Down != other.Fill.Down)
            return Fill.Down.CompareTo(other.Fill.Down);
        return Fill.Back.CompareTo(other.Fill.Back);
    }

    /// <summary>The form, then bends if they come first, then cost.</summary>
    public int ComparePlain(FreeOutcome other)
    {
        var form = CompareForm(other);
        if (form != 0) return form;
        // With BendsFirst, a bend difference between two drawings decides even against a lower cost.
        if (BendsFirst && Drawing is not null && other.Drawing is not null
            && Bends != other.Bends)
            return Bends.CompareTo(other.Bends);
        return Cost.CompareTo(other.Cost);
    }

    public bool StepsBack { get; private init; }
    public int WrapsBack { get; private init; }
    public bool FoldsBack { get; private init; }
    public bool CutShort { get; internal set; }
    public bool RunOrder { get; private init; }
    public bool RunWraps { get; private init; }
    public bool StraightTurns { get; private init; }

    /// <summary>
    /// The straight-ahead half of the comparison: when only one of
    /// the two drawings turns straight and neither is one way, that
    /// one wins unless the other keeps no single direction and is
    /// more than one bend dearer.
    /// </summary>
    public int StraightAhead(FreeOutcome other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // If either drawing is one way, straight turning is not weighed.
        if (StraightTurns == other.StraightTurns || OneWay || other.OneWay)
            return 0;
        var (turning, straight) = StraightTurns ? (this, other) : (other, this);
        // The straight drawing loses its claim only when it is both off a single direction and
        // over one bend cheaper than the turning one.
        if (!straight.SameDirection
            && turning.Bends > straight.Bends + 1)
            return 0;
        return StraightTurns ? -1 : 1;
    }
}
