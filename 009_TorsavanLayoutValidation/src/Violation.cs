/*
 * Pairs a broken rule with its objects and detail, and looks up the rule's citation.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

public sealed record Violation(ValidationRule Rule, ImmutableArray<string> Objects, string Detail)
{
    public string Citation => RuleTable.Citation(Rule);

    public override string ToString() => Rule + " [" + string.Join(", ", Objects) + "] " + Detail;
}
