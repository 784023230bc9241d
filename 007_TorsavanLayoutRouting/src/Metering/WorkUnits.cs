namespace Torsavan.Layout.Routing.Metering;

/// <summary>
/// The work-unit costs charged to <see cref="IRouterMeter"/>. Each routine's charge is an
/// upper bound on the work it does, so a caller's budget bounds the router's CPU time.
/// </summary>
internal static class WorkUnits
{
    /// <summary>
    /// A fixed ceiling on normalized dyadic magnitude, in bits.
    /// </summary>
    public const int MaxDyadicBits = 1280;
    public const long DyadicOp = 1L;
    public const long FloatConversion = 2L;
    public const long Visit = 1L;
    public const long Element = 1L;
    public const long CharsPerUnit = 16L;
    public const long StackStep = 1L;
    public const long ViolationReport = 8L;
    public const long LabelPlacementBuild = 32L;
    public const int BulkPollInterval = 1024;
    public const long BoundsTest = 4L;
    public const long RectDistance = 16L;

    /// <summary>
    /// O(<paramref name="length"/>): one unit plus one per started block of
    /// <see cref="CharsPerUnit"/> characters.
    /// </summary>
    public static long StringScan(int length) => 1L + ((length + CharsPerUnit - 1) / CharsPerUnit);

    /// <summary>
    /// Comparing two strings: one unit plus one per started block of
    /// <see cref="CharsPerUnit"/> characters of the shorter one.
    /// </summary>
    public static long StringCompare(int lengthA, int lengthB) =>
        1L + ((Math.Min(lengthA, lengthB) + CharsPerUnit - 1) / CharsPerUnit);

    /// <summary>
    /// One full SHA-256 over <paramref name="byteCount"/> bytes: four units per 64-byte block,
    /// counting the padding block and the entry charge.
    /// </summary>
    public static long Sha256(long byteCount) =>
        MeterGate.Multiply(4L, 1L + (byteCount / 64L) + 1L);

    /// <summary>
    /// The upper bound for sorting <paramref name="count"/> items: ceil(lg
    /// <paramref name="count"/>) times <paramref name="count"/> comparisons, each costing
    /// <paramref name="unitsPerComparison"/>. Zero or one item costs one unit.
    /// </summary>
    public static long SortUpperBound(long count, long unitsPerComparison)
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        if (count <= 1)
        {
            return 1L;
        }
        // ceil(count lg count) <= (count - 1).BitLength * count for count >= 2.
        var log2 = 64 - long.LeadingZeroCount(count - 1);
        return MeterGate.Multiply(MeterGate.Multiply(count, log2), unitsPerComparison);
    }

    /// <summary>
    /// Binary search over <paramref name="count"/> ordered items with an
    /// <paramref name="unitsPerComparison"/>-unit comparator: ceil(lg2 <paramref name="count"/>)
    /// + 1 probes, one probe on an empty or single-item range.
    /// </summary>
    public static long BinarySearch(long count, long unitsPerComparison)
    {
        // For count 8, (count - 1) has bit length 3, giving 4 probes.
        var probes = count <= 1 ? 1L : 64 - long.LeadingZeroCount(count - 1) + 1;
        return MeterGate.Multiply(probes, unitsPerComparison);
    }

    /// <summary>
    /// Exact distance or clearance between two convex polygons with <paramref name="verticesA"/>
    /// and <paramref name="verticesB"/> vertices: quadratic in the total vertex count, plus a
    /// vertex-against-edge scan term in both directions.
    /// </summary>
    public static long ShapeDistance(int verticesA, int verticesB)
    {
        // Computed in long so the quadratic terms cannot overflow int for large vertex counts.
        long s = verticesA + verticesB;
        return 5L * s * s + 5L * s + 40L * verticesA * verticesB + 16L;
    }

    /// <summary>
    /// Strict open-interior test of one shape of <paramref name="vertices"/> vertices against
    /// an axis-aligned region, counting the region's four corners.
    /// </summary>
    public static long OpenInteriorTest(int vertices)
    {
        long n = vertices + 4;
        return 5L * n * n + 5L * n + 16L;
    }

    /// <summary>Testing that a shape of <paramref name="vertices"/> vertices lies inside a rectangle.</summary>
    public static long ContainmentTest(int vertices) => 4L * vertices + 4L;

    /// <summary>
    /// Building a shape over <paramref name="vertices"/> points.
    /// </summary>
    public static long ShapeBuild(int vertices) => 8L * vertices + 8L;

    /// <summary>
    /// A structural bound for printing a dyadic in decimal: the estimated output width
    /// (<paramref name="mantissaBits"/>, three bits per negative <paramref name="exponent"/>
    /// step, plus a positive <paramref name="exponent"/>) in 64-bit limbs, squared, plus a
    /// four-unit entry charge.
    /// </summary>
    public static long DecimalFormat(long mantissaBits, int exponent)
    {
        if (mantissaBits < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(mantissaBits));
        }
        // Negated in long so int.MinValue does not overflow.
        long exponentWidth = exponent < 0 ? -(long)exponent : 0;
        long estimatedOutputBits = MeterGate.Add(
            MeterGate.Add(mantissaBits, MeterGate.Multiply(3L, exponentWidth)),
            exponent > 0 ? exponent : 0);
        // The +1 keeps at least one limb, so zero bits still cost 4 + 1 = 5 units.
        long divisions = estimatedOutputBits / 64L + 1L;
        return MeterGate.Add(4L, MeterGate.Multiply(divisions, divisions));
    }

    /// <summary>
    /// The simplification over one route's <paramref name="pointCount"/> points: a fixed cost
    /// per point, charged for at least one point.
    /// </summary>
    public static long RouteShapeBuild(int pointCount) =>
        MeterGate.Multiply(96L, Math.Max(pointCount, 1));
}
