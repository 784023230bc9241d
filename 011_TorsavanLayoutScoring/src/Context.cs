using System.Runtime.CompilerServices;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// An opaque convention version identity established by its owning convention.
/// Equality is ordinal equality of the version's text; the default value is unestablished.
/// </summary>
public readonly struct SemanticVersion : IEquatable<SemanticVersion>
{
    /// <summary>The version's text; null when unestablished.</summary>
    public string Value { get; }

    /// <summary>
    /// The default value has a null text, so a version is established only once a non-null text was
    /// given to Of.
    /// </summary>
    public bool IsEstablished => Value is not null;

    public static SemanticVersion Unestablished => default;

    private SemanticVersion(string value) { Value = value; }

    /// <summary>Constructed only by conventions that define them; the code is the identity.</summary>
    public static SemanticVersion Of(string value) => value is null ? default : new SemanticVersion(value);

    /// <summary>
    /// Ordinal text equality, so two unestablished versions compare equal to each other and unequal
    /// to every established one.
    /// </summary>
    public bool Equals(SemanticVersion other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is SemanticVersion other && Equals(other);
    /// <summary>
    /// Null text hashes to 0 and other text by the same ordinal comparer, so equal versions always
    /// share a hash.
    /// </summary>
    public override int GetHashCode() => Value is null ? 0 : StringComparer.Ordinal.GetHashCode(Value);
    public static bool operator ==(SemanticVersion a, SemanticVersion b) => a.Equals(b);
    public static bool operator !=(SemanticVersion a, SemanticVersion b) => !a.Equals(b);
    public override string ToString() => Value ?? "(unestablished)";
}

/// <summary>
/// Shared internal plumbing of the closed comparison-context union. Internal so both arms of
/// `ComparisonContext` carry ONE set of conventions without a shared public variant: every variant still
/// carries all of its conventions, immutable once minted.
/// </summary>
internal sealed record RequestConventions(
    SemanticVersion GeometryConvention, SemanticVersion MeasurementConvention, SemanticVersion ValidationProfile)
{
    /// <summary>No C2b comparison: the only universal affirmative conventions claim is the one that makes none.</summary>
    public static RequestConventions None { get; } = new(
        SemanticVersion.Unestablished,
        SemanticVersion.Unestablished,
        SemanticVersion.Unestablished);
}

/// <summary>
/// A version-comparison context. Two cases:
/// <list type="bullet">
/// <item><description><see cref="ContextKind.C2bRegression"/>: two plans of one admitted corpus entry;
/// score policy, geometry, measurement and validation versions carried; no size convention, no basis.</description></item>
/// <item><description><see cref="ContextKind.Admitted"/>: same request by the declared policy; all standard
/// versions carried, together with the measurement basis.</description></item>
/// </list>
/// The C2b case declares no policy of its own (its <see cref="Policy"/> reads <c>ReadingForwardV1</c>, its
/// <see cref="Basis"/> is absent); the admitted case derives its policy id from the declared policy.
/// </summary>
public sealed class ComparisonContext
{
    /// <summary>
    /// C2b arm. The policy is fixed to ReadingForwardV1 whatever the caller means, and the policy
    /// id is stored exactly as passed. SizeConvention stays unestablished and Basis stays null
    /// here.
    /// </summary>
    internal ComparisonContext(
        string identity, string policyId, SemanticVersion scorePolicyVersion, RequestConventions conventions)
    {
        Kind = ContextKind.C2bRegression;
        Policy = ComparisonPolicy.ReadingForwardV1;
        Identity = identity;
        PolicyId = policyId;
        ScorePolicyVersion = scorePolicyVersion;
        GeometryConvention = conventions.GeometryConvention;
        MeasurementConvention = conventions.MeasurementConvention;
        ValidationProfile = conventions.ValidationProfile;
    }

    /// <summary>
    /// Admitted arm. No policy id is taken from the caller; it is derived from the declared policy,
    /// so the id and Policy cannot disagree.
    /// </summary>
    internal ComparisonContext(
        string identity, ComparisonPolicy policy, SemanticVersion scorePolicyVersion,
        SemanticVersion geometry, SemanticVersion measurement, SemanticVersion size, SemanticVersion validation,
        MeasurementBasis basis)
    {
        Kind = ContextKind.Admitted;
        Policy = policy;
        var policyId = ComparisonPolicies.PolicyIdOf(policy); // the encapsulated mint path derives the id itself
        Identity = identity;
        PolicyId = policyId;
        ScorePolicyVersion = scorePolicyVersion;
        GeometryConvention = geometry;
        MeasurementConvention = measurement;
        SizeConvention = size;
        ValidationProfile = validation;
        Basis = basis;
    }

    /// <summary>A re-identified union member of the SAME encapsulated mint (the request's own retry of an
    /// established decision: same sides, same basis, same conventions, only the request's identities move).</summary>
    internal ComparisonContext(string identity, string policyId, ComparisonContext orderOf)
    {
        // The retry copies every convention and the basis from orderOf. Only Identity and PolicyId
        // come from the arguments, and the kind is set to Admitted.
        Kind = ContextKind.Admitted;
        Policy = orderOf.Policy;
        Identity = identity;
        PolicyId = policyId;
        ScorePolicyVersion = orderOf.ScorePolicyVersion;
        GeometryConvention = orderOf.GeometryConvention;
        MeasurementConvention = orderOf.MeasurementConvention;
        SizeConvention = orderOf.SizeConvention;
        ValidationProfile = orderOf.ValidationProfile;
        Basis = orderOf.Basis;
    }

    public ContextKind Kind { get; }
    public string Identity { get; }
    public string PolicyId { get; }
    /// <summary>Declared comparison policy: <c>ReadingForwardV1</c> for C2bRegression; Admitted variants
    /// carry their authority.</summary>
    public ComparisonPolicy Policy { get; }
    public SemanticVersion ScorePolicyVersion { get; }
    public SemanticVersion GeometryConvention { get; }
    public SemanticVersion MeasurementConvention { get; }
    /// <summary>Unestablished for C2bRegression, where it does not apply. Admitted variants carry the
    /// declared size convention.</summary>
    public SemanticVersion SizeConvention { get; }
    public SemanticVersion ValidationProfile { get; }
    /// <summary>Admitted-only measurement-basis declaration; absent for C2bRegression.</summary>
    public MeasurementBasis? Basis { get; }

    /// <summary>This case's required fields, for shared incompleteness messaging.</summary>
    internal IEnumerable<(string Name, SemanticVersion Value)> RequiredVersions()
    {
        // The yield order is the order in which missing fields are named in incompleteness
        // messages.
        yield return ("score policy version", ScorePolicyVersion);
        yield return ("geometry convention", GeometryConvention);
        yield return ("measurement convention", MeasurementConvention);
        // Size convention is required only for Admitted. A C2b context leaves it unestablished, so
        // listing it would always report that context as incomplete.
        if (Kind == ContextKind.Admitted) { yield return ("size convention", SizeConvention); } // C2b: N/A (no policy)
        yield return ("validation profile", ValidationProfile);
    }
}

/// <summary>
/// A run's prediction-affecting provenance. <c>BudgetUnits</c> and <c>Seed</c> are present only for
/// anytime runs.
/// </summary>
public sealed record RunProvenance(
    long? BudgetUnits,
    long? Seed,
    string ExplorationOrderVersion,
    string EngineVersion,
    string? FontSource = null);
