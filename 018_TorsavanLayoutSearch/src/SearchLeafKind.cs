/*
 * Classifies how a single search leaf ended. The kinds run from incompatibility and refusals,
 * through engine, materialization and validation failures, to a scored result or a compile
 * refusal.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

public enum SearchLeafKind
{
    Incompatible,
    GeneratorDefect,
    Rejected,
    BRefused,
    EngineDefect,
    MaterializationFailed,
    ValidationFailed,
    Scored,
    CompileRefused
}
