/*
 * Holds two independent flip flags; the default value has neither flag set.
 */
namespace Torsavan.Layout.Model.Frames;

public readonly record struct Flips(bool FlipH, bool FlipV)
{
    public static Flips None => default;
}
