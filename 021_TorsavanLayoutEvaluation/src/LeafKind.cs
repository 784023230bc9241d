using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Evaluation;

// The kind of a leaf's outcome.
public enum LeafKind
{
    /// <summary>
    /// Incompatible is the default value of the enum.
    /// </summary>
    Incompatible,
    GeneratorDefect,
    Rejected,
    BRefused,
    EngineDefect,
    MaterializationFailed,
    ValidationFailed,
    Scored,
    Interrupted,
    Cancelled,
    UnsupportedPolicyDomain,
    /// <summary>Validated under a contour-policy capability that contract C does not score yet.</summary>
    ValidationSucceeded,
}
