using Torsavan.Layout.Candidate;
using Torsavan.Layout.Routing;

namespace Torsavan.Layout.Evaluation;

/// <summary>
/// A <see cref="ProposalSeam"/> projected into <c>torsavan-routing-input/1</c>, or the reason it is not.
/// <para>
/// A problem that stands carries no refusal, a refusal carries its gate and fact line, and a halt ends the pass with
/// no verdict either way.
/// </para>
/// </summary>
internal sealed class RouterProblemOutcome
{
    /// <summary>
    /// The constructor is private so only the factories below build outcomes, which keeps the three
    /// shapes apart. A built problem has no gate and is not stopped. A refusal has a gate but no
    /// problem. A halt has neither a problem nor a gate. Halted builds a new instance on every
    /// read, so outcomes are never shared.
    /// </summary>
    private RouterProblemOutcome(RoutingProblem problem, RouterGate gate, string detail, bool stopped)
    {
        Problem = problem;
        Gate = gate;
        Detail = detail;
        Stopped = stopped;
    }

    /// <summary>
    /// The adapted problem; present when <see cref="Gate"/> and <see cref="Stopped"/> both hold nothing.
    /// </summary>
    public RoutingProblem Problem { get; }

    /// <summary>
    /// The refusal, or <see cref="RouterGate.None"/> for a problem that stands or a pass that stopped.
    /// </summary>
    public RouterGate Gate { get; }

    /// <summary>
    /// The refusal's fact line; empty in every other outcome.
    /// </summary>
    public string Detail { get; }

    /// <summary>
    /// Whether the pass itself was halted.
    /// </summary>
    public bool Stopped { get; }

    /// <summary>
    /// Projection accepted the problem exactly.
    /// </summary>
    internal static RouterProblemOutcome Built(RoutingProblem problem) => new(problem, RouterGate.None, "", false);

    /// <summary>
    /// The pass's own withdrawal; every read gives a fresh outcome.
    /// </summary>
    internal static RouterProblemOutcome Halted => new(null, RouterGate.None, "", true);

    /// <summary>
    /// A refusal, with its gate and fact line.
    /// </summary>
    internal static RouterProblemOutcome Gated(RouterGate gate, string detail = "") => new(null, gate, detail, false);

    /// <summary>
    /// The outcome of a gate result: a stopped result is a halt, any other a refusal.
    /// </summary>
    internal static RouterProblemOutcome From(RouterGateResult r) => r.Stopped ? Halted : Gated(r.Gate, r.Detail);
}
