/*
 * Holds four integers and two integer lists, and Path joins all six in declared order into one
 * slash-separated string, with the lists comma-separated.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Torsavan.Layout.Search;

internal sealed record Leaf(
    int R, int O, ImmutableArray<int> E, ImmutableArray<int> T,
    int P, int W)
{
    public string Path => this.R + "/" + this.O + "/" + string.Join(",", this.E) + "/" + string.Join(",", this.T) + "/" + this.P + "/" + this.W;
}
