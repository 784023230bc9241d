using Torsavan.Layout.Routing;

namespace Torsavan.Layout.Evaluation;

// PRD §27.2 / §40.3: why the run options of the single opaque router
// adapter were refused.
public enum EvaluationOptionsRefusal
{
    // A policy outside its own closed domain, which the opaque router
    // adapter does not model (PRD case `UnsupportedPolicyDomain`).
    UndefinedPolicy,
}
