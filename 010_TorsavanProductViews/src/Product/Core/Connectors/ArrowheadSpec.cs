namespace Torsavan.Product.Core.Connectors;

/// <summary>The kind of arrowhead at one end of a connector. None is zero, so an unset end has no arrow.</summary>
public enum ArrowheadSpec
{
    None,
    Triangle,
    Open,
    Stealth,
    Diamond,
    Oval,
}
