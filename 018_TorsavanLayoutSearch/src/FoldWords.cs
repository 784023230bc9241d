/*
 * Holds a single constant string, Catalogue, describing a route catalogue source; no methods or
 * state live here.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

internal static class FoldWords
{
    public const string Catalogue = "route-catalog (RouteCatalogue.ForPlan, words of at most MaxBends bends)";
}
