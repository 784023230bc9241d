/*
 * Frame-tagged 2D geometry over exact Dyadic values: points, vectors, sizes and axis-aligned
 * rectangles, where the TFrame parameter keeps values of different frames apart at compile time.
 * Outside callers build Size and Rect through factories that return a ModelOutcome rejection for
 * negative extents or inverted corners. Internal paths instead normalize their inputs with the
 * Exact helpers.
 */
using System.Runtime.CompilerServices;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Model.Frames;

public readonly record struct Pt<TFrame>(Dyadic X, Dyadic Y)
    where TFrame : Frame;

public readonly record struct Vec<TFrame>(Dyadic X, Dyadic Y)
    where TFrame : Frame;

public readonly record struct Size<TFrame>
    where TFrame : Frame
{
    private Size(Dyadic width, Dyadic height)
    {
        Width = width;
        Height = height;
    }

    public Dyadic Width { get; }

    public Dyadic Height { get; }

    /// <summary>
    /// Width is checked first, so if both are negative the rejection names width.
    /// </summary>
    public static ModelOutcome<Size<TFrame>> Create(Dyadic width, Dyadic height) =>
        width.Sign < 0
            ? ModelOutcome<Size<TFrame>>.Reject(ModelRejection.NegativeWidth, nameof(width))
            : height.Sign < 0
                ? ModelOutcome<Size<TFrame>>.Reject(ModelRejection.NegativeHeight, nameof(height))
                : ModelOutcome<Size<TFrame>>.Accept(new Size<TFrame>(width, height));

    /// <summary>
    /// Takes magnitudes, so a width of -3 and a height of 2 yield a 3 by 2 size.
    /// </summary>
    internal static Size<TFrame> FromAbsolute(Dyadic width, Dyadic height) =>
        new(Exact.Abs(width), Exact.Abs(height));
}

public readonly record struct Rect<TFrame>
    where TFrame : Frame
{
    private Rect(Pt<TFrame> min, Pt<TFrame> max)
    {
        Min = min;
        Max = max;
    }

    public Pt<TFrame> Min { get; }

    public Pt<TFrame> Max { get; }

    public Dyadic MinX => Min.X;

    public Dyadic MinY => Min.Y;

    public Dyadic MaxX => Max.X;

    public Dyadic MaxY => Max.Y;

    /// <summary>
    /// Equal coordinates pass, so zero-width, zero-height and single-point rects are valid. X is
    /// checked before Y, and both rejections cite min.
    /// </summary>
    public static ModelOutcome<Rect<TFrame>> Create(Pt<TFrame> min, Pt<TFrame> max) =>
        min.X > max.X
            ? ModelOutcome<Rect<TFrame>>.Reject(ModelRejection.MinExceedsMaxX, nameof(min))
            : min.Y > max.Y
                ? ModelOutcome<Rect<TFrame>>.Reject(ModelRejection.MinExceedsMaxY, nameof(min))
                : ModelOutcome<Rect<TFrame>>.Accept(new Rect<TFrame>(min, max));

    /// <summary>
    /// Takes the min and max per axis, so corners (4,1) and (2,5) give Min (2,1) and Max (4,5). The
    /// result can never be inverted.
    /// </summary>
    public static Rect<TFrame> Spanning(Pt<TFrame> a, Pt<TFrame> b) =>
        new(new Pt<TFrame>(Exact.Min(a.X, b.X), Exact.Min(a.Y, b.Y)),
            new Pt<TFrame>(Exact.Max(a.X, b.X), Exact.Max(a.Y, b.Y)));
}

/// <summary>
/// On equal inputs, Min and Max return the first argument.
/// </summary>
internal static class Exact
{
    public static Dyadic Abs(Dyadic d) => d.Sign < 0 ? -d : d;

    public static Dyadic Min(Dyadic a, Dyadic b) => a <= b ? a : b;

    public static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;
}
