namespace Torsavan.Layout.Routing.Rules;

using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;

/// <summary>The read-only context every rule runs against: the validated scene and the shared gate.</summary>
/// <remarks>
/// Rules never construct or recompute any of the five shared helpers (SolutionChecker L10): they consume
/// geometry from a <see cref="RouteShape"/> and test the rule, nothing else.
/// </remarks>
internal sealed class RuleContext
{
    /// <summary>Initializes a new instance of the <see cref="RuleContext"/> class.</summary>
    public RuleContext(Scene scene, MeterGate gate)
    {
        // Both arguments are checked at construction, so rules can read Scene and Gate without
        // null checks.
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(gate);
        Scene = scene;
        Gate = gate;
    }

    /// <summary>Gets the validated, sorted scene.</summary>
    public Scene Scene { get; }

    /// <summary>Gets the gate the whole check shares (head poll, per-rule charge).</summary>
    public MeterGate Gate { get; }
}
