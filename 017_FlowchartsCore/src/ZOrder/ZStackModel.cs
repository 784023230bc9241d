using System.Collections.Generic;

namespace Flowcharts.Core.ZOrder;

/// <summary>
/// The set of shape-name prefixes classifying the shapes of one owned z-order stack.
/// </summary>
/// <param name="ProductPrefixes">Product names.</param>
/// <param name="PeerProductPrefixes">Peers that belong to a product's flow unit.</param>
/// <param name="CompanionPrefixes">Companion names pinned to their product by <see cref="CompanionPin"/>.</param>
/// <param name="ContainerPrefixesBottomUp">Structural container prefixes, listed <b>bottom-up</b>.</param>
public sealed record ZStackPrefixes(
    IReadOnlyList<string> ProductPrefixes,
    IReadOnlyList<string> PeerProductPrefixes,
    IReadOnlyList<string> CompanionPrefixes,
    IReadOnlyList<string> ContainerPrefixesBottomUp);

/// <summary>
/// One member shape of the owned z-order band.
/// </summary>
public readonly record struct ZShapeEntry(int Index, string Name, bool IsFloorMarked);
