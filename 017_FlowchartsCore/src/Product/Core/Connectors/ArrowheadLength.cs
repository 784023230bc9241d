namespace Torsavan.Product.Core.Connectors;

/// <summary>How long an arrowhead at one end of a connector is.</summary>
public enum ArrowheadLength
{
    Short,
    Medium,
    Long,
}
