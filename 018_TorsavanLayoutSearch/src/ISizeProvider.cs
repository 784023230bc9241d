/*
 * Defines the base size provider, which only exposes a Name. A synthetic variant's Need gives an
 * optional width and height pair per node and level.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

public interface ISizeProvider
{
    string Name
    {
        get;
    }
}

public interface ISyntheticSizeProvider : ISizeProvider
{
    (Dyadic Width, Dyadic Height)? Need(AdaptedRequest request, NodeId node, int level);
}
