using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>The derived sequence-header thickness fact.</summary>
public static class HeaderExtent
{
    /// <summary>Thickness = the measured height plus an eight-unit (vertical) or twelve-unit (horizontal)
    /// margin, rounded up to the next quarter, or <c>false</c> when the total is outside the dyadic domain.</summary>
    public static bool TryThickness(Dyadic measuredHeight, bool vertical, out Dyadic thickness)
    {
        // Callers must not use this zero value when the method returns false.
        thickness = Dyadic.Zero;
        if (!Dyadic.TryAdd(measuredHeight,
                Dyadic.FromInteger(vertical ? 8 : 12), out var total))
            return false;
        // A vertical height of 9.125 gives a total of 17.125, which rounds up to a thickness of
        // 17.25.
        thickness = SizePolicy.RoundUpToQuarter(total);
        return true;
    }
}
