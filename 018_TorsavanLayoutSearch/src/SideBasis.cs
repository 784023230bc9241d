/*
 * Internal enum naming the basis a side came from: forced, word, sketch or fallback.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

internal enum SideBasis
{
    Forced,
    Word,
    Sketch,
    Fallback
}
