
namespace Torsavan.Layout.Scoring;

/// <summary>The outcome of an operation that yields a value when admitted (L13-13).</summary>
/// <typeparam name="T">The value type.</typeparam>
/// <remarks>
/// An outcome carries either a value or a <see cref="ScoreRejection"/> with detail, never
/// both. Rejections are returned, never thrown (LD-R2 step 5, INV-05-5); they are data
/// transformations the orchestrator must inspect.
/// </remarks>
public readonly struct Outcome<T> where T : class
{
    private readonly T? _value;

    /// <summary>
    /// Accept always passes a non-null value and Reject a null one, so IsAccepted reads acceptance
    /// straight from the value.
    /// </summary>
    private Outcome(T? value, ScoreRejection rejection, string? detail)
    {
        _value = value; Rejection = rejection; Detail = detail;
    }

    internal static Outcome<T> Accept(T value) => new(value, ScoreRejection.NoOutcome, null);

    internal static Outcome<T> Reject(ScoreRejection rejection, string detail) => new(null, rejection, detail);

    /// <summary><c>true</c> when a value was delivered; <c>false</c> for a <see cref="Rejection"/>.</summary>
    public bool IsAccepted => _value is not null;

    /// <summary>The rejection when the outcome is unaccepted; <see cref="ScoreRejection.NoOutcome"/> when accepted.</summary>
    public ScoreRejection Rejection { get; }

    /// <summary>Diagnostic detail for the rejection; <c>null</c> when accepted.</summary>
    public string? Detail { get; }

    /// <summary>
    /// Delivers the value when accepted. Pair with a <see cref="Rejection"/> inspection when
    /// the outcome is not accepted.
    /// </summary>
    public bool TryGetValue(out T value)
    {
        // When rejected, the out value is null despite its non-null type; only the return value
        // says it may be used.
        value = _value!;
        return _value is not null;
    }

    /// <summary>Diagnostic rendering: "accepted" or "{Rejection}: {Detail}".</summary>
    public override string ToString() => IsAccepted ? "accepted" : $"{Rejection}: {Detail}";
}

/// <summary>
/// The outcome of scoring: a <see cref="ScoreVector"/> when accepted, otherwise a rejection,
/// with the policy-domain cause when the policy domain is unsupported.
/// </summary>
public readonly struct ScoreOutcome
{
    private readonly ScoreVector? _value;

    private ScoreOutcome(ScoreVector? value, ScoreRejection rejection, string? detail,
        PolicyDomainCause cause = PolicyDomainCause.None)
    {
        // Cause is set only through RejectDomain, so it is None for every outcome but an
        // unsupported-policy-domain rejection.
        _value = value; Rejection = rejection; Detail = detail; Cause = cause;
    }

    internal static ScoreOutcome Accept(ScoreVector value)
        => new(value, ScoreRejection.NoOutcome, null, PolicyDomainCause.None);

    internal static ScoreOutcome Reject(ScoreRejection rejection, string detail)
        => new(null, rejection, detail, PolicyDomainCause.None);

    internal static ScoreOutcome RejectDomain(PolicyDomainCause cause, string detail)
        => new(null, ScoreRejection.UnsupportedPolicyDomain, detail, cause);

    /// <summary>The policy-domain cause of an <see cref="ScoreRejection.UnsupportedPolicyDomain"/> rejection; <see cref="PolicyDomainCause.None"/> otherwise.</summary>
    public PolicyDomainCause Cause { get; }

    /// <summary><c>true</c> when a score vector was delivered.</summary>
    public bool IsAccepted => _value is not null;

    /// <summary>The rejection when the outcome is unaccepted; <see cref="ScoreRejection.NoOutcome"/> when accepted.</summary>
    public ScoreRejection Rejection { get; }

    /// <summary>Diagnostic detail for the rejection; <c>null</c> when accepted.</summary>
    public string? Detail { get; }

    /// <summary>Delivers the score vector when accepted.</summary>
    public bool TryGetValue(out ScoreVector value)
    {
        value = _value!;
        return _value is not null;
    }

    /// <summary>Diagnostic rendering: "accepted", "{Rejection}: {Detail}" or "{Rejection} ({Cause}): {Detail}".</summary>
    public override string ToString()
    {
        if (IsAccepted)
            return "accepted";
        return Cause == PolicyDomainCause.None ? $"{Rejection}: {Detail}" : $"{Rejection} ({Cause}): {Detail}";
    }
}

/// <summary>
/// The outcome of a linear-order comparison: a strict order with the term that decided it,
/// or a rejection (L13-13).
/// </summary>
/// <remarks>
/// <para>
/// Callers must inspect the outcome and quarantine the run on <c>IsAccepted == false</c>
/// rather than picking a substitute order.
/// </para>
/// </remarks>
public readonly struct ComparisonOutcome
{
    private ComparisonOutcome(bool accepted, int order, DecidingTerm decidedBy,
        ScoreRejection rejection, string? detail)
    {
        IsAccepted = accepted; Order = order; DecidedBy = decidedBy; Rejection = rejection; Detail = detail;
    }

    internal static ComparisonOutcome Of(int order, DecidingTerm decidedBy)
        => new(true, Math.Sign(order), decidedBy, ScoreRejection.NoOutcome, null);

    internal static ComparisonOutcome Reject(ScoreRejection rejection, string detail)
        => new(false, 0, DecidingTerm.None, rejection, detail);

    /// <summary><c>true</c> when a strict order was decided.</summary>
    public bool IsAccepted { get; }

    /// <summary>-1, 0, 1 when accepted; 0 for <see cref="Rejection"/>.</summary>
    public int Order { get; }

    /// <summary>The term that decided the order; <see cref="DecidingTerm.None"/> when rejected.</summary>
    public DecidingTerm DecidedBy { get; }

    /// <summary>The rejection when the outcome is unaccepted; <see cref="ScoreRejection.NoOutcome"/> when accepted.</summary>
    public ScoreRejection Rejection { get; }

    /// <summary>Diagnostic detail for the rejection; <c>null</c> when accepted.</summary>
    public string? Detail { get; }

    /// <summary>Diagnostic rendering: "{Order} by {DecidedBy}" or "{Rejection}: {Detail}".</summary>
    public override string ToString() => IsAccepted ? $"{Order} by {DecidedBy}" : $"{Rejection}: {Detail}";
}
