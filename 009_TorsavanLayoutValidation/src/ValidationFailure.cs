/*
 * Holds a failed validation's kind, violations, and the meter's spent and read counts, and derives
 * the distinct rules broken in first-seen order.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

/// Rule kinds occupy a dense enum; the dedup mask is sized to it.
public sealed class ValidationFailure
{
    internal const int RuleCapacity = 256;

    internal ValidationFailure(FailureKind kind, ImmutableArray<Violation> violations, long spent, long reads)
    {
        Kind = kind;
        Violations = violations;
        Spent = spent;
        Reads = reads;
    }

    public FailureKind Kind { get; }
    public ImmutableArray<Violation> Violations { get; }
    public long Spent { get; }
    public long Reads { get; }

    public ImmutableArray<ValidationRule> Rules
    {
        get
        {
            // Indexed by the rule's integer value, so every ValidationRule must lie in 0 to 255 or
            // the index throws.
            var seen = new bool[RuleCapacity];
            var rules = new ValidationRule[RuleCapacity];
            var count = 0;
            foreach (var violation in Violations)
            {
                if (seen[(int)violation.Rule]) continue;
                seen[(int)violation.Rule] = true;
                rules[count++] = violation.Rule;
            }
            // Rules come back in the order each first appears; rules A, B, A give A, B.
            return ImmutableArray.Create(rules, 0, count);
        }
    }

    public override string ToString() => Kind + ": " + string.Join("; ", Violations);
}
