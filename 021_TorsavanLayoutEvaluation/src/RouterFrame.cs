namespace Torsavan.Layout.Evaluation;

// How the callee's enumeration ended.
public enum RouterCalleeEnd
{
    /// <summary>
    /// Completed is the default value.
    /// </summary>
    Completed,
    BudgetExhausted,
    Cancelled,
}

// PRD §27.5 `RouterMeterCause`: why the meter stopped a step.
public enum RouterMeterCause
{
    /// <summary>
    /// None is the default, used when the meter caused no stop.
    /// </summary>
    None,
    Cancelled,
    UnitSlice,
    LocalGrant,
}

// A meter programmer fault reported by a step.
public enum RouterMeterDefect
{
    None,
    ProgrammerError,
    NoStep,
}
