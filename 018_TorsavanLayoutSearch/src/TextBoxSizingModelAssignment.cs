using System.Numerics;
using System.Collections.Immutable;

namespace Torsavan.Layout.Search;

/// <summary>A class assignment: its total node box area in sixteenths and its cut positions.</summary>
internal sealed record ClassAssignment(BigInteger Area16, ImmutableArray<int> Cuts);
