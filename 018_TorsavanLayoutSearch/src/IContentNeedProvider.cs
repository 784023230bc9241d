/*
 * Extends the synthetic size provider with a lookup that takes an admitted context. Levels gives a
 * node's level count and Need returns a scripted need for one level. Tight and HalfInset expose
 * variant providers of the same interface.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

public interface IContentNeedProvider : ISyntheticSizeProvider
{
    ScriptedNeed Need(AdmittedContext context, NodeId node, int level);
    int Levels(AdmittedContext context, NodeId node);

    IContentNeedProvider Tight
    {
        get;
    }

    IContentNeedProvider HalfInset
    {
        get;
    }
}
