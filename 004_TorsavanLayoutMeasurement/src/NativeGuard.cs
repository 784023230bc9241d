
namespace Torsavan.Layout.Measurement;

/// <summary>
/// The companion's rules, as values, so that a receipt can state the exact rules under
/// which it certified.
/// </summary>
public sealed record NativeRules
{
    /// <summary>The measured contract values every receipt must state.</summary>
    public static readonly IReadOnlyList<string> Purposes = ["control", "final", "probe"];

    /// <summary>
    /// The limit of the measured transfer domain. A width or height above it is a domain
    /// declaration, not a measurement failure.
    /// </summary>
    public const long TransferDomainLimit = 1024;

    /// <summary>Every rule on.</summary>
    public static NativeRules Current { get; } = new();

    /// <summary>Every rule off.</summary>
    public static NativeRules Replay02 { get; } = new()
    {
        MeasurementPurpose = false,
        WideLabelReference = false,
        DowngradeFromStoredStatus = false,
        RelocatedCapture = false,
        PixelRelocatedCapture = false,
        TransferDomain = false,
    };

    /// <summary>The measure record must name a role the contract knows.</summary>
    public bool MeasurementPurpose { get; init; } = true;

    /// <summary>
    /// A role-qualified wide reference overrides a regular reference that it contains.
    /// </summary>
    public bool WideLabelReference { get; init; } = true;

    /// <summary>
    /// A blocked, audit-mandatory id cannot carry a stored answer/abstain decision.
    /// </summary>
    public bool DowngradeFromStoredStatus { get; init; } = true;

    /// <summary>Measure relocated text to its capture area.</summary>
    public bool RelocatedCapture { get; init; } = true;

    /// <summary>
    /// Adds the rendered pixels as a second source.
    /// </summary>
    public bool PixelRelocatedCapture { get; init; } = true;

    /// <summary>
    /// Refuse a final box past the measured domain.
    /// </summary>
    public bool TransferDomain { get; init; } = true;
}

/// <summary>
/// The companion's answer about a final box.
/// </summary>
public sealed record NativeAnswer(
    NativeVerdict Verdict,
    string? ObservationId,
    bool? CertifiesFinalBox,
    string Rule,
    IReadOnlyList<string> Reasons)
{
    /// <summary>Only the four answered states.</summary>
    public bool Answered => Verdict <= NativeVerdict.Invalid;

    /// <summary>
    /// A rejection never carries an observation id or a final-box answer; an empty detail gives no
    /// reasons rather than one empty reason.
    /// </summary>
    public static NativeAnswer Rejected(NativeVerdict verdict, string rule, string detail = "") =>
        new(verdict, null, default, rule, detail.Length == 0 ? [] : [detail]);

    /// <summary>
    /// Optional parts are left out when absent, so a rejection reads as the verdict followed by the
    /// rule alone, for example "Verdict (rule)", while a full answer adds the id, "certifies yes"
    /// or "certifies no", and the reasons joined by "; ".
    /// </summary>
    public override string ToString() =>
        $"{Verdict}{(ObservationId is null ? "" : " " + ObservationId)}" +
        $"{(CertifiesFinalBox is { } c ? " certifies " + (c ? "yes" : "no") : "")}" +
        $" ({Rule}{(Reasons.Count > 0 ? ": " + string.Join("; ", Reasons) : "")})";
}

/// <summary>
/// The companion's answer to a measuring request: the width, block height and line count are null
/// unless measured.
/// </summary>
public sealed record NativeNeedAnswer(
    NativeVerdict Verdict,
    string? ObservationId,
    Exact? CandidateWidth,
    Exact? BlockHeight,
    int? Lines,
    string Rule,
    IReadOnlyList<string> Reasons)
{
    /// <summary>
    /// Narrower than NativeAnswer.Answered: only the Answered verdict itself counts here.
    /// </summary>
    public bool Answered => Verdict == NativeVerdict.Answered;

    /// <summary>
    /// All measured values stay null; an empty detail yields no reasons.
    /// </summary>
    public static NativeNeedAnswer Rejected(NativeVerdict verdict, string rule, string detail = "") =>
        new(verdict, null, null, null, null, rule, detail.Length == 0 ? [] : [detail]);

    /// <summary>
    /// The measurements are dropped, and the final box is left uncertified, as null, since this
    /// answer never judged it.
    /// </summary>
    public NativeAnswer ToAnswer() =>
        new(Verdict, ObservationId, default, Rule, Reasons);

    /// <summary>
    /// Each measured value appears only when present, in the order width, block, lines.
    /// </summary>
    public override string ToString() =>
        $"{Verdict}{(ObservationId is null ? "" : " " + ObservationId)}" +
        $"{(CandidateWidth is { } w ? " width " + w : "")}" +
        $"{(BlockHeight is { } h ? " block " + h : "")}" +
        $"{(Lines is { } l ? " lines " + l : "")}" +
        $" ({Rule}{(Reasons.Count > 0 ? ": " + string.Join("; ", Reasons) : "")})";
}

/// <summary>
/// Raised by callers that want a throwing surface.
/// </summary>
public sealed class NativeRefusal(NativeVerdict verdict, string rule, string detail)
    : Exception($"{rule}: {(detail.Length == 0 ? verdict.ToString() : detail)}")
{
    /// <summary>
    /// Kept apart from the message, which shows the detail in place of the verdict whenever a
    /// detail is given.
    /// </summary>
    public NativeVerdict Verdict { get; } = verdict;
    public string Rule { get; } = rule;
    public string Detail { get; } = detail;
}
