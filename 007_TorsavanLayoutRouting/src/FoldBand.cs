namespace Torsavan.Layout.Routing;

using System;

/// <summary>
/// A fold waist: the row band that folds in place in a folded arrangement.
/// </summary>
/// <param name="Index">The band's 0-based index.</param>
/// <param name="Sign">+1 for an extent band, -1 for a gap band.</param>
/// <param name="Form">The boundary form shared by all of the column's lanes.</param>
public sealed record FoldBand(int Index, int Sign, BoundaryForm Form);
