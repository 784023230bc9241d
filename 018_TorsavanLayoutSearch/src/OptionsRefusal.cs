/*
 * Each value names one option that is undefined: the convention, the side rule revision, the move
 * set or the policy.
 */
using System.Diagnostics.CodeAnalysis;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

public enum OptionsRefusal
{
    UndefinedConvention,
    UndefinedSideRuleRevision,
    UndefinedMoveSet,
    UndefinedPolicy
}
