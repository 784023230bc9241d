namespace Torsavan.Layout.Measurement;

/// <summary>An axis-aligned box in micropoints: left, top, right and bottom edges.</summary>
public sealed record Box(long L, long T, long R, long B)
{
    /// <summary>Reads a box of exactly the members <c>l</c>, <c>t</c>, <c>r</c> and <c>b</c>.</summary>
    /// <exception cref="CanonException">The value is not such a box.</exception>
    public static Box From(CanonValue v, string path)
    {
        Fields.ExactKeys(v, ["b", "l", "r", "t"], path);
        return new Box(Fields.Int(v, "l", path), Fields.Int(v, "t", path), Fields.Int(v, "r", path), Fields.Int(v, "b", path));
    }

    /// <summary>Whether this box lies within <paramref name="outer"/>, edges included.</summary>
    public bool Inside(Box outer) => L >= outer.L && T >= outer.T && R <= outer.R && B <= outer.B;

    /// <summary>How far this box reaches past <paramref name="outer"/> on its worst side; 0 when inside.</summary>
    public long Beyond(Box outer) => Math.Max(0, Math.Max(Math.Max(outer.L - L, outer.T - T), Math.Max(R - outer.R, B - outer.B)));
}
