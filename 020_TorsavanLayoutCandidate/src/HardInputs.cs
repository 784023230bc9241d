using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>A pinned node: its centre is held where the request puts it.</summary>
public sealed record HardPin(NodeId Node, Dyadic CentreX, Dyadic CentreY);

/// <summary>A foreign obstacle on the slide: its id and rectangle.</summary>
public sealed record HardObstacle(string Id, Dyadic X, Dyadic Y, Dyadic Width, Dyadic Height);

/// <summary>The hard inputs a request carries besides its graph: pins, foreign obstacles, the
/// measured text bounds by carrier key, and the font floor. A proposal carries them so that its
/// identity and its compilation see the same inputs.</summary>
public sealed class HardInputs
{
    internal HardInputs(ImmutableArray<HardPin> pins, ImmutableArray<HardObstacle> obstacles,
        ImmutableArray<(string, Dyadic, Dyadic)> textBounds, Dyadic? fontFloorPt)
    {
        Pins = pins;
        Obstacles = obstacles;
        TextBounds = textBounds;
        FontFloorPt = fontFloorPt;
    }

    /// <summary>No pins, no obstacles, no text bounds and no font floor.</summary>
    public static HardInputs None { get; } = new([], [], [], null);

    public ImmutableArray<HardPin> Pins { get; }

    public ImmutableArray<HardObstacle> Obstacles { get; }

    /// <summary>(carrier key, measured width, measured height) per text carrier.</summary>
    public ImmutableArray<(string, Dyadic, Dyadic)> TextBounds { get; }

    public Dyadic? FontFloorPt { get; }
}
