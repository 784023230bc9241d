namespace Torsavan.Product.Core.Containers;

/// <summary>
/// How the shared container code treats a kind of container a diagram family owns; a family
/// hands one back for each container name it claims.
/// </summary>
public sealed class ContainerKindPolicy
{
}
