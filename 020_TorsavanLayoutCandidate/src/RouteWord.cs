using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// One unit move of an orthogonal route along an axis.
/// </summary>
public readonly record struct Step
{
    public Step(Axis axis, int sign)
    {
        // Only the two plane axes are valid steps.
        if (axis is not (Axis.X or Axis.Y))
            throw new ArgumentOutOfRangeException(nameof(axis));
        if (sign is not (-1 or 1))
            throw new ArgumentOutOfRangeException(nameof(sign),
                "A step sign is +1 or -1.");
        Axis = axis;
        Sign = sign;
    }

    public Axis Axis { get; }

    /// <summary>+1 along the positive axis, -1 along the negative one.</summary>
    public int Sign { get; }

    /// <summary>The same axis, walked the other way.</summary>
    public Step Reversed => new(Axis, -Sign);

    /// <summary>The axis perpendicular to the step's own.</summary>
    public Axis TrackAxis => Axis == Axis.X ? Axis.Y : Axis.X;

    public override string ToString()
        => $"{(Sign > 0 ? '+' : '-')}{(Axis == Axis.X ? 'X' : 'Y')}";

    /// <summary>The axis and sign of a unit grid step.</summary>
    internal static Step Along(Vec<Plan> v) =>
        v.X.Sign == 0 ? new(Axis.Y, v.Y.Sign) : new(Axis.X, v.X.Sign);

    /// <summary>The step out of an end whose stub leaves through
    /// <paramref name="side"/>.</summary>
    public static Step Outward(Side side)
    {
        // If the map yields no value, v stays default and Along throws.
        PlaceMap.Outward(side).TryGetValue(out Vec<Plan> v);
        return Along(v);
    }
}

/// <summary>
/// An orthogonal route as its sequence of straight segments, one step per
/// segment.
/// </summary>
public sealed class RouteWord : IEquatable<RouteWord>
{
    private RouteWord(System.Collections.Immutable.ImmutableArray<Step> steps)
    {
        Steps = steps;
    }

    public System.Collections.Immutable.ImmutableArray<Step> Steps { get; }

    /// <summary>Segment count.</summary>
    public int Segments => Steps.Length;

    /// <summary>The bends between consecutive segments.</summary>
    public int Bends => Steps.Length - 1;

    /// <summary>The canonical text: steps in path order, space separated.</summary>
    public string Text => string.Join(" ", Steps.Select(s => s.ToString()));

    /// <summary>Builds a route word of at least one segment, so <c>Bends</c> is
    /// never negative.</summary>
    public static RouteWord Of(params Step[] steps)
    {
        if (steps is null || steps.Length == 0)
            throw new ArgumentException("A route word has at least one segment.", nameof(steps));
        // The input is copied first, so the caller's array cannot change the immutable steps.
        return new(ImmutableCollectionsMarshal.AsImmutableArray(steps.ToArray()));
    }

    /// <summary>Reads <see cref="Text"/> back; <c>null</c> when the text is
    /// not a route word (tokens are a sign followed by an axis, separated by
    /// single spaces).</summary>
    public static RouteWord? Parse(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Splitting on single spaces turns doubled, leading or trailing spaces into empty tokens,
        // which the length check rejects.
        var toks = text.Split(' ');
        var steps = new Step[toks.Length];
        for (int i = 0; i < toks.Length; i++)
        {
            var t = toks[i];
            if (t.Length != 2) return null;
            int sign = t[0] switch { '+' => 1, '-' => -1, _ => 0 };
            Axis? axis = t[1] switch { 'X' => Axis.X, 'Y' => Axis.Y, _ => null };
            if (sign == 0 || axis is null) return null;
            steps[i] = new Step(axis.Value, sign);
        }
        // The steps array is new and never shared, so wrapping it without a copy keeps it
        // immutable.
        return new(ImmutableCollectionsMarshal.AsImmutableArray(steps));
    }

    public bool Equals(RouteWord? other)
        => other is not null && Steps.SequenceEqual(other.Steps);

    public override bool Equals(object? obj)
        => obj is RouteWord other && Equals(other);

    public override int GetHashCode()
    {
        var h = new System.HashCode();
        foreach (var s in Steps) h.Add(s);
        return h.ToHashCode();
    }

    public override string ToString() => Text;
}
