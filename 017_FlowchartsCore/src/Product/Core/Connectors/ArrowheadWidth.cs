namespace Torsavan.Product.Core.Connectors;

/// <summary>How wide an arrowhead at one end of a connector is.</summary>
public enum ArrowheadWidth
{
    Narrow,
    Medium,
    Wide,
}
