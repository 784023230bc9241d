namespace Torsavan.Layout.Evaluation;

// The emitted alternative's identities and route totals.
public sealed class RouterProvenance
{
    /// <summary>
    /// TotalLength is kept as a string, not a number.
    /// </summary>
    internal RouterProvenance(string problemIdentity, string alternativeIdentity, string searchSpace, int ordinal,
        long segments, long bends, string totalLength)
    {
        ProblemIdentity = problemIdentity;
        AlternativeIdentity = alternativeIdentity;
        SearchSpace = searchSpace;
        Ordinal = ordinal;
        Segments = segments;
        Bends = bends;
        TotalLength = totalLength;
    }

    public string ProblemIdentity { get; }

    public string AlternativeIdentity { get; }

    public string SearchSpace { get; }

    public int Ordinal { get; }

    public long Segments { get; }

    public long Bends { get; }

    public string TotalLength { get; }
}

// The structured output of one deterministic nested meter unit.
// Emitted means a validated candidate was stored; Spent is the unit's own
// measured work.
public sealed class RouterStep
{
    /// <summary>
    /// Spent and Emitted are fixed when the step is built; only the init properties may be set on
    /// top.
    /// </summary>
    internal RouterStep(RouterStepKind kind, long spent, bool emitted)
    {
        Kind = kind;
        Spent = spent;
        Emitted = emitted;
    }

    public string Detail { get; init; } = "";

    public RouterStepKind Kind { get; }

    public long Spent { get; }

    public bool Emitted { get; }

    // Every kind other than an alternative or a rejection ends the run.
    public bool Terminal => Kind is not (RouterStepKind.Alternative or RouterStepKind.Rejected);

    // A stop by cancellation or by the unit slice.
    public bool Interrupted =>
        Kind == RouterStepKind.Stopped && Cause is (RouterMeterCause.Cancelled or RouterMeterCause.UnitSlice);

    public RouterMeterCause Cause { get; init; }

    public RouterMeterDefect Defect { get; init; }

    public RouterGate Gate { get; init; }

    public RouterOutputFault Fault { get; init; }

    public LeafOutcome Leaf { get; init; }

    public RouterProvenance? Provenance { get; init; }

    // The same outcome again, without spent work or an emitted candidate.
    internal RouterStep Again()
    {
        // A spent value of zero keeps a repeated outcome from charging its work twice.
        return new RouterStep(Kind, 0, false)
        {
            Cause = Cause,
            Defect = Defect,
            Gate = Gate,
            Fault = Fault,
            Leaf = Leaf,
            Detail = Detail,
        };
    }
}

/// <summary>
/// Alternative is the default value, so a step built without a kind reads as a proposal.
/// </summary>
public enum RouterStepKind
{
    // One ordinal proposal.
    Alternative,

    Rejected,
    Ineligible,

    Exhausted,

    // The supplied scene is invalid, not wrongly refused by the library.
    InvalidProblem,

    // The step was stopped by the meter.
    Stopped,

    OutputDefect,
    MergeDefect,

    // The validator's programmer fault.
    ValidatorDefect,

    // A meter programmer fault.
    MeterDefect,

    // A charge that would push the step meter past its 64-bit ceiling.
    Overflow,
    Faulted,
}
