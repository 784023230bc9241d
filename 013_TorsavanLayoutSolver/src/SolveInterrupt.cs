namespace Torsavan.Layout.Solver;

/// <summary>
/// The reason a requested stop was observed. Callers may use a caller-owned time budget, a cancellation
/// signal, or both.
/// </summary>
public enum InterruptReason
{
  /// <summary>The caller supplied cooperative time budget was exhausted.</summary>
  BudgetExhausted,

  /// <summary>The caller supplied cancellation signal requested stop.</summary>
  Cancelled,
}

/// <summary>
/// A solver phase boundary, named by its semantic outcome rather than the algorithm that produces it,
/// so waiter diagnostics stay stable while the algorithmic conditioning varies.
/// </summary>
public enum SolvePhase
{
  /// <summary>Selecting a satisfying variable assignment.</summary>
  Feasibility = 0,

  /// <summary>Recovering a witness from a reported violation.</summary>
  WitnessExtraction = 1,

  /// <summary>Computing least valid bounds.</summary>
  LowerBounds = 2,

  /// <summary>Computing greatest valid bounds.</summary>
  UpperBounds = 3,

  /// <summary>Selecting the final representative assignment.</summary>
  Assignment = 4,

  /// <summary>Verifying the published result.</summary>
  Verification = 5,

  /// <summary>Preparing a fix transaction before activation.</summary>
  FixStaging = 6,
}

/// <summary>Names the point a harnessed solver reached when reporting its abstract work spent.</summary>
internal enum ProbePoint
{
  /// <summary>A solver invocation is beginning.</summary>
  PhaseStart,

  /// <summary>One relaxation pass over the entries has finished.</summary>
  Relaxation,

  /// <summary>A conflict-witness step has finished.</summary>
  WitnessStep,

  /// <summary>A post-solve self-check has finished.</summary>
  SelfCheck,
}

/// <summary>
/// Harness hook that reports abstract work spent at a named point within a solver phase. It is
/// supplied only from tests and returns nothing.
/// </summary>
internal delegate void SolveProbe(ProbePoint point, SolvePhase phase, long workSpent);
