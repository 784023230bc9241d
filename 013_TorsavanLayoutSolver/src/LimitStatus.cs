namespace Torsavan.Layout.Solver;

/// <summary>
/// The result of an attempted structural growth, alias addition, or mutation-counter assignment against
/// a solver. A non-<see cref="Added"/> outcome does not itself leave the solver faulted: only an
/// accepted structural mutation can fault.
/// </summary>
public enum AddOutcome
{
  /// <summary>The item was added.</summary>
  Added = 0,

  /// <summary>The item was rejected because the argument was a null reference.</summary>
  NullKey = 1,

  /// <summary>The item was rejected because the key was already present.</summary>
  DuplicateKey = 2,

  /// <summary>The item was rejected because it did not belong to this solver.</summary>
  ForeignVariable = 3,

  /// <summary>The item was rejected for a null provenance value.</summary>
  NullProvenance = 4,

  /// <summary>The item was rejected because the advanced integer variable boundary was reached.</summary>
  VariableLimitReached = 5,

  /// <summary>The item was rejected because the advanced constraint boundary was reached.</summary>
  ConstraintLimitReached = 6,
}

/// <summary>Identifies which bounded solver capacity has reached its limit.</summary>
public enum CapacityKind
{
  /// <summary>The integer variable capacity.</summary>
  Variables = 0,

  /// <summary>The constraint capacity.</summary>
  Constraints = 1,
}
