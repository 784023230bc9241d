
namespace Torsavan.Layout.Solver;

/// <summary>
/// Where a constraint came from: the rule, the content keys it was derived from, and
/// whether the value was authored as fixed. The keys are copied on construction.
/// </summary>
public sealed record ConstraintProvenance<TKey, TRule>
    where TKey : IEquatable<TKey>
{
    public ConstraintProvenance(TRule rule, IReadOnlyList<TKey> keys, bool authoredFixed)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // The keys are copied, so later changes to the caller's list do not reach the provenance.
        var copy = new TKey[keys.Count];
        for (int i = 0; i < copy.Length; i++)
        {
            // This check can only fire when TKey is a reference or nullable type.
            if (keys[i] is null)
            {
                throw new ArgumentException("Provenance key " + i + " is null.", nameof(keys));
            }

            copy[i] = keys[i];
        }

        Rule = rule;
        // Record equality compares Keys by reference, so two provenances with equal keys but
        // separate copies are unequal.
        Keys = Array.AsReadOnly(copy);
        AuthoredFixed = authoredFixed;
    }

    public TRule Rule { get; }

    public IReadOnlyList<TKey> Keys { get; }

    public bool AuthoredFixed { get; }
}

/// <summary>
/// A difference constraint between two variables, with its weight, its handle and its
/// provenance. Conflicts report constraints in exactly these terms.
/// </summary>
public sealed record DifferenceConstraint<TKey, TRule>
    where TKey : IEquatable<TKey>
{
    internal DifferenceConstraint(
        ConstraintHandle handle, Variable from, Variable to, Dyadic weight, ConstraintProvenance<TKey, TRule> provenance)
    {
        Handle = handle;
        From = from;
        To = to;
        Weight = weight;
        Provenance = provenance;
    }

    public ConstraintHandle Handle { get; }

    public Variable From { get; }

    public Variable To { get; }

    public Dyadic Weight { get; }

    public ConstraintProvenance<TKey, TRule> Provenance { get; }
}
