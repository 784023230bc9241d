namespace Torsavan.Layout.Routing;

/// <summary>The caller's work budget: every unit of routing work is charged here first.</summary>
public interface IRouterMeter
{
    /// <summary>Accepts a charge of <paramref name="units"/> (zero only asks), or refuses it to stop the run.</summary>
    bool TryCharge(long units);
}
