namespace Torsavan.Layout.Validation;

/// <summary>The drawing conventions a drawing can be verified under.</summary>
public enum DrawingConvention
{
    /// <summary>The default convention.</summary>
    V45R4 = 0,

    /// <summary>Convention V45R7.</summary>
    V45R7 = 1,

    /// <summary>Convention V45R8.</summary>
    V45R8 = 2,

    /// <summary>Convention V45R9.</summary>
    V45R9 = 3,
}
