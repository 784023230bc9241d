using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Solving a candidate, stage b1c: the per-axis offset kernel and the certificate it produces. The compile lowered
/// the candidate to its axes of offset variables, so the axes solve independently:
/// <see cref="CandidateSolver.SolveAxis(CompiledCandidate, Axis, StageBudget?)"/> runs the kernel over one, bounds
/// it and cancels it by the shared <see cref="StageBudget"/>, and certifies the optimum. An interrupted run, a
/// non-optimal outcome, or a failed certificate is a refusal, never a mislabelled success.
/// </summary>
public static class CandidateSolver {
  /// <summary>The kernel work budget used when none is given.</summary>
  public const long DefaultBudget = 1L << 40;

  /// <summary>
  /// Bare entry point that bypasses <see cref="StageBudget"/> accounting and the stage cancellation token. Using this from library code is a bug.
  /// </summary>
  [Obsolete("use SolveAxis(axis, StageBudget) — the StageBudget owns the work that this overload would allocate and run unobserved")]
  public static KernelOutcome Solve(CompiledAxis axis, long budget = DefaultBudget) =>
    new CoordinateKernel().Run(axis.ToKernel(), budget, default);

  /// <summary>
  /// Solves and certifies one axis of a candidate under a shared <see cref="StageBudget"/> (stage b1c). The
  /// kernel problem's constraints and variables are charged to that budget, and the kernel runs on what remains of
  /// it under its cancellation token. A completed optimum whose certificate does not check against the lowered
  /// axis, an interrupted solve, a non-optimal outcome, or a stop of the stage budget is returned as a
  /// <see cref="SolveRefusal"/>, not thrown.
  /// </summary>
  public static SolveOutcome SolveAxis(CompiledCandidate compiled, Axis axis, StageBudget? budget = null) =>
    SolveAxis(compiled, axis, budget, null);

  internal static SolveOutcome SolveAxis(CompiledCandidate compiled, Axis axis, StageBudget? budget,
      KernelLimits? limits) {
    // With no budget given, an unlimited ledger is used so the same charging and stop paths run
    // either way.
    var ledger = budget ?? StageBudget.Unlimited();
    try {
      ledger.Enter(StagePhase.Solve);
      // Checked after entering the phase, so even a refused null input is recorded under the solve
      // phase.
      if (compiled is null || !Enum.IsDefined(axis)) {
        return SolveOutcome.Refuse(SolveRefusal.NullInput, null,
          "a null or undefined input", null);
      }
      var identity = compiled.AxisIdentity(axis, ledger);
      var lowered = compiled.Axis(axis);
      var problem = lowered.ToKernel();
      // The problem's size is charged before the kernel runs, so a budget too small for the
      // problem stops here through StopException rather than inside the kernel.
      ledger.Charge(problem.Constraints.Count + problem.Variables.Count);
      // The kernel is given the shared budget's remaining units and its cancellation token; the work it spent is
      // absorbed back into the shared ledger.
      var outcome = new CoordinateKernel(limits).Run(problem, ledger.Remaining, ledger.Cancellation);
      // Work spent is absorbed even when the kernel was interrupted, so the shared ledger reflects
      // everything done before any refusal is returned.
      ledger.Absorb(outcome.WorkSpent);
      // An interruption is checked before the outcome type, so a stopped run is never reported as
      // merely not optimal; a cancellation maps to a cancelled stop, every other reason to a
      // budget stop.
      if (outcome is KernelInterrupted stopped) {
        return SolveOutcome.Refuse(SolveRefusal.Interrupted, stopped,
          "b1c " + stopped.Phase + " " + stopped.Reason,
          stopped.Reason == KernelInterruptReason.Cancelled ? StageStop.Cancelled : StageStop.BudgetExhausted);
      }
      if (outcome is not Optimal optimal) {
        return SolveOutcome.Refuse(SolveRefusal.NotOptimal, outcome, outcome.GetType().Name, null);
      }
      // The certificate is checked against the same lowered axis the answer is built from, so a
      // certificate for a different problem cannot pass.
      var mismatch = CertificateMismatch(lowered, optimal, ledger);
      return mismatch is null
        ? SolveOutcome.Ok(new SolvedAxis(lowered, optimal, identity))
        : SolveOutcome.Refuse(SolveRefusal.CertificateMismatch, optimal, mismatch, null);
    } catch (StageBudget.StopException stopped) {
      return SolveOutcome.Refuse(SolveRefusal.Interrupted, null,
        stopped.Phase + " " + stopped.Stop, stopped.Stop);
    }
  }

  /// <summary>
  /// Matches the certificate against the axis the answer will be assembled from. The certificate must hold and
  /// carry evidence whose variable count, coefficients and constraints agree with the axis position by position:
  /// each constraint's endpoints (the origin when it has none) and weight. Returns the reason for the first
  /// disagreement, or <c>null</c> when they match.
  /// </summary>
  private static string? CertificateMismatch(CompiledAxis axis, Optimal o, StageBudget b) {
    if (!o.Certificate.Holds)
      return "the certificate does not hold: " + o.Certificate.Verdict + " " + o.Certificate.Detail;
    var evidence = o.Certificate.Input;
    if (evidence is null)
      return "the certificate carries no evidence";
    var order = axis.Order;
    var n = order.Length;
    // Variable 0 is the origin, so an axis of n ordered variables needs n + 1 values; an axis of 3
    // needs 4.
    if (evidence.VariableCount != n + 1 || o.Values.Count != n + 1)
      return "the certificate or point has " + evidence.VariableCount + " variables, the axis " + (n + 1);
    // Lengths are matched first so the positional loops below never index past either list.
    if (evidence.Coefficients.Count != n || evidence.Weights.Count != axis.Constraints.Length)
      return "the certificate's lists do not match the axis";
    // The index map is allocated through the budget, so sizing it for a large axis is charged and
    // can stop the stage.
    var index = InputSized.Map<string, int>(b, n + 1, "solve.variableIndex", StringComparer.Ordinal);
    // Constraints with a missing endpoint refer to the origin, which takes index 0 ahead of the
    // ordered variables at 1..n.
    index["origin"] = 0;
    for (var i = 0; i < n; i++) {
      b.Step();
      index[order[i].Name] = i + 1;
      if (evidence.Coefficients[i] != axis.Coefficients[i])
        return "coefficient " + i + " differs";
    }
    // Constraints compare by position k, so the certificate must list them in the axis's order,
    // not merely the same set.
    for (var k = 0; k < axis.Constraints.Length; k++) {
      b.Step();
      var c = axis.Constraints[k];
      if (evidence.From[k] != index[c.From?.Name ?? "origin"] ||
        evidence.To[k] != index[c.To?.Name ?? "origin"] ||
        evidence.Weights[k] != c.Weight) {
        return "constraint " + c.Id + " differs from the certified one";
      }
    }
    return null;
  }

  /// <summary>
  /// The answer of one axis as positions: each variable of the axis order mapped to its value in the optimum
  /// (the optimum's first value belongs to the origin and is left out), so it can be displayed and inspected.
  /// </summary>
  public static ImmutableDictionary<VarKey, Dyadic> Positions(CompiledAxis axis, Optimal optimal) {
    var positions = ImmutableDictionary.CreateBuilder<VarKey, Dyadic>();
    // Values are offset by one because index 0 is the origin; the Order length must not exceed
    // Values.Count - 1.
    for (var i = 0; i < axis.Order.Length; i++) {
      positions.Add(axis.Order[i], optimal.Values[i + 1]);
    }
    return positions.ToImmutable();
  }
}
