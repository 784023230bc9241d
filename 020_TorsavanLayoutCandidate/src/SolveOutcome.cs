using Torsavan.Layout.Optimizer;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// One axis of a compiled request, solved: the compiled axis, the optimizer's result and its identity.
/// </summary>
public sealed class SolvedAxis
{
    internal SolvedAxis(CompiledAxis axis, Optimal result, string identity)
        => (Axis, Result, Identity) = (axis, result, identity);

    public CompiledAxis Axis { get; }
    public Optimal Result { get; }

    public string Identity { get; }
}

/// <summary>An axis solve's outcome: a solved axis, or a refusal with its detail.</summary>
public sealed class SolveOutcome
{
    private SolveOutcome(SolvedAxis? solved, KernelOutcome kernel, SolveRefusal? refusal, StageStop? stop, string detail)
        => (Solved, Kernel, Refusal, Stop, Detail) = (solved, kernel, refusal, stop, detail);

    /// <summary>Present only when the solve succeeded.</summary>
    public SolvedAxis? Solved { get; }
    public KernelOutcome Kernel { get; }
    public SolveRefusal? Refusal { get; }
    public StageStop? Stop { get; }
    public string Detail { get; }

    /// <summary>
    /// A success carries no refusal or stop, and its detail is empty.
    /// </summary>
    internal static SolveOutcome Ok(SolvedAxis s) => new(s, s.Result, null, null, "");

    /// <summary>
    /// A refusal never carries a solved axis, so Solved is null exactly when Refusal is set.
    /// </summary>
    internal static SolveOutcome Refuse(SolveRefusal r, KernelOutcome k, string d, StageStop? stop = null) =>
        new(null, k, r, stop, d);
}
