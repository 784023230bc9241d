using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using M = Torsavan.Layout.Model;

namespace Torsavan.Layout.Candidate;

/// <summary>P02: how many times one rule fired for a node, out of how many it could.</summary>
public sealed record PlacementCount(string Rule, int Hits, int Of, ImmutableArray<string> Items)
{
    /// <inheritdoc />
    public override string ToString()
        => $"({Rule}) {Hits.ToString(CultureInfo.InvariantCulture)} of {Of.ToString(CultureInfo.InvariantCulture)}"
           + (Items.IsEmpty ? "" : ": " + string.Join(", ", Items));
}

/// <summary>P02: the rules that were evaluated for one candidate, in declaration order.</summary>
public sealed record PlacementCheck(string Rule, ImmutableArray<PlacementCount> Counts)
{
    /// <inheritdoc />
    public override string ToString()
        => Rule + " " + string.Join("; ", Counts.Select(c => c.ToString()));
}
