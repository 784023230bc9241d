/*
 * Names eight values, numbered 0 to 7, so an unset value reads as Node.
 */
namespace Flowcharts.Core.Models
{
    public enum ResizedShapePart
    {
        Node,
        Lane,
        Subgraph,
        Group,
        NativeGroup,
        Connector,
        Label,
        Icon
    }
}
