using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// A host call's box: left, top, width and height as dyadic numbers.
/// </summary>
public sealed record HostCall(Dyadic Left, Dyadic Top, Dyadic Width, Dyadic Height)
{
    /// <summary>The members no binary32 equals, in <c>left, top, width, height</c> order.</summary>
    public IEnumerable<string> NotBinary32() =>
        from field in new[] { ("left", Left), ("top", Top), ("width", Width), ("height", Height) }
        let r = Binary32.Round(field.Item2)
        where r is null || r.Value != field.Item2
        select field.Item1;
}
