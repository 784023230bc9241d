/*
 * Holds the outcome of one search step: either a solution's edge choices or an exhaustion
 * explanation, never both. Found is true exactly when no explanation is set, and the attribute
 * lets callers read Exhaustion without a null check once Found is false.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Search;

internal sealed class SearchStep
{
    private SearchStep(ImmutableArray<EdgeChoice> choices, ExhaustionExplanation? exhaustion)
    {
        Choices = choices;
        Exhaustion = exhaustion;
    }

    public ImmutableArray<EdgeChoice> Choices { get; }

    public ExhaustionExplanation? Exhaustion { get; }

    [MemberNotNullWhen(false, nameof(Exhaustion))]
    public bool Found => Exhaustion is null;

    public static SearchStep Solution(ImmutableArray<EdgeChoice> choices) => new(choices, null);

    public static SearchStep Exhausted(ExhaustionExplanation explanation) => new(default, explanation);
}
