using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>Where a constraint came from, recorded when the constraint is built and carried with it: its source, its rule, and the objects it is measured on.</summary>
public sealed record Provenance(string Source, ConstraintRule Rule, ImmutableArray<ObjRef> Objects)
{
    /// <summary>
    /// Empty Objects prints as [] and a default array would throw here, because Select enumerates
    /// it.
    /// </summary>
    public override string ToString() => Source + "/" + Rule + "[" + string.Join(",", Objects.Select(o => o.ToString())) + "]";
}
