namespace Torsavan.Layout.Routing.Exact;

/// <summary>How an exact value is rounded to binary32.</summary>
internal enum RoundingDirection
{
    NearestEven,
    TowardNegative,
    TowardPositive,
}
