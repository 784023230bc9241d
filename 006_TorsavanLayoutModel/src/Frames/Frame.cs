/*
 * Tags coordinates with a Slide or Plan frame and converts points, vectors, sizes and rectangles
 * between the two frames. Frame, Slide and Plan have only non-public constructors and serve as
 * type arguments. FrameMap holds one FlowDirection and sends every ToPlan through Forward and
 * every ToSlide through Inverse, so a value mapped one way and back comes out unchanged.
 */
using System.Diagnostics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Model.Frames;

public abstract class Frame
{
    private protected Frame() { }
}

public sealed class Slide : Frame
{
    private Slide() { }
}

public sealed class Plan : Frame
{
    private Plan() { }
}

public readonly struct FrameMap : IEquatable<FrameMap>
{
    private FrameMap(FlowDirection direction) => Direction = direction;

    public static FrameMap TopDown => new(FlowDirection.TopDown);

    public static FrameMap BottomUp => new(FlowDirection.BottomUp);

    public static FrameMap LeftRight => new(FlowDirection.LeftRight);

    public static FrameMap RightLeft => new(FlowDirection.RightLeft);

    /// <summary>
    /// Enum.IsDefined rejects values cast from undeclared integers and names the parameter, so a
    /// map built here never reaches the throwing arm of Forward or Inverse.
    /// </summary>
    public static ModelOutcome<FrameMap> Create(FlowDirection direction)
    {
        if (!Enum.IsDefined(direction))
            return ModelOutcome<FrameMap>.Reject(ModelRejection.UnknownEnumValue, field: nameof(direction));

        return ModelOutcome<FrameMap>.Accept(new FrameMap(direction));
    }

    public FlowDirection Direction { get; }

    public Pt<Plan> ToPlan(Pt<Slide> p)
    {
        var (x, y) = Forward(p.X, p.Y);
        return new Pt<Plan>(x, y);
    }

    public Pt<Slide> ToSlide(Pt<Plan> p)
    {
        var (x, y) = Inverse(p.X, p.Y);
        return new Pt<Slide>(x, y);
    }

    public Vec<Plan> ToPlan(Vec<Slide> v)
    {
        var (x, y) = Forward(v.X, v.Y);
        return new Vec<Plan>(x, y);
    }

    public Vec<Slide> ToSlide(Vec<Plan> v)
    {
        var (x, y) = Inverse(v.X, v.Y);
        return new Vec<Slide>(x, y);
    }

    /// <summary>
    /// Under BottomUp a slide size (4, 2) comes out as (4, -2), and under RightLeft the plan height
    /// is the negated slide width, so FromAbsolute can receive a signed pair.
    /// </summary>
    public Size<Plan> ToPlan(Size<Slide> s)
    {
        var (w, h) = Forward(s.Width, s.Height);
        return Size<Plan>.FromAbsolute(w, h);
    }

    public Size<Slide> ToSlide(Size<Plan> s)
    {
        var (w, h) = Inverse(s.Width, s.Height);
        return Size<Slide>.FromAbsolute(w, h);
    }

    /// <summary>
    /// Only the two corners are mapped: under BottomUp, Min (0, 1) and Max (2, 3) become (0, -1)
    /// and (2, -3), so the mapped Min has the larger y; both corners go to Spanning.
    /// </summary>
    public Rect<Plan> ToPlan(Rect<Slide> r) =>
        Rect<Plan>.Spanning(ToPlan(r.Min), ToPlan(r.Max));

    public Rect<Slide> ToSlide(Rect<Plan> r) =>
        Rect<Slide>.Spanning(ToSlide(r.Min), ToSlide(r.Max));

    private (Dyadic X, Dyadic Y) Forward(Dyadic x, Dyadic y) => Direction switch
    {
        FlowDirection.TopDown => (x, y),
        FlowDirection.LeftRight => (y, x),
        FlowDirection.BottomUp => (x, -y),
        FlowDirection.RightLeft => (y, -x),
        _ => throw new UnreachableException("FrameMap holds only declared directions.")
    };

    /// <summary>
    /// Undoes Forward arm by arm: RightLeft sends slide (3, 5) to plan (5, -3), and here (-(-3), 5)
    /// gives back (3, 5); the other three directions are their own inverses.
    /// </summary>
    private (Dyadic Px, Dyadic Py) Inverse(Dyadic px, Dyadic py) => Direction switch
    {
        FlowDirection.TopDown => (px, py),
        FlowDirection.LeftRight => (py, px),
        FlowDirection.BottomUp => (px, -py),
        FlowDirection.RightLeft => (-py, px),
        _ => throw new UnreachableException("FrameMap holds only declared directions.")
    };

    public bool Equals(FrameMap other) => Direction == other.Direction;

    public override bool Equals(object? obj) => obj is FrameMap other && Equals(other);

    public override int GetHashCode() => (int)Direction;

    public static bool operator ==(FrameMap a, FrameMap b) => a.Equals(b);

    public static bool operator !=(FrameMap a, FrameMap b) => !a.Equals(b);
}
