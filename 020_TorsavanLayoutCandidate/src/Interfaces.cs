/*
 * Declares three contracts: a sink for charged units, an integer-indexed per-line routing
 * interface with side queries and trial moves, and an assembly-internal host that receives
 * multiway rows.
 */
using System.Collections.Generic;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public interface IChargeRecorder
{
    void Charged(long units);
}

public interface ILineSideRouting
{
    int Lines { get; }

    bool CanTry { get; }

    bool Movable(int line);

    (Side, Side) Sides(int line);

    int RouteBends(int line);

    List<Side> Choices(int line, bool fromEnd);

    int LeastBends(int line, Side from, Side to);

    double Preference(int line, Side from, Side to);

    bool Try(int line, Side from, Side to);

    /// <summary>
    /// Each held side is a named tuple, and callers see the element names FromEnd, End, AtPartner,
    /// PartnerFromEnd and ClosesIfMoved.
    /// </summary>
    IReadOnlyList<(bool FromEnd, Side End, int AtPartner, bool PartnerFromEnd, bool ClosesIfMoved)> HeldSides(int line);

    /// <summary>
    /// An overload of Choices with an extra among argument, picked by argument count.
    /// </summary>
    List<Side> Choices(int line, bool fromEnd, int among);

    bool TryPair(int line, Side from, Side to, int other, Side otherFrom, Side otherTo);
}

internal interface IMultiwayRowHost
{
    Dyadic BandBelow(NodeId decision);

    void Row(MultiwayVar a, MultiwayVar b, int sign, Dyadic weight, string rule, bool band);
}
